/*
 * Builds its button list as an interlock list and forwards current-value reads and mode changes to
 * it through a type cast.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        #region == Constructors ==
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }
        #endregion

        #region == Methods ==
        /// <summary>
        /// Logs, then builds an interlock list from the owner, the configured cover type, a fixed
        /// 100, item and number.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(String.Format("Device '{0}' item number {1} list size {2}", Device.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(owner(), config().coverType, 100, item, number);
        }
        #endregion

        /// <summary>
        /// Empty when the list isn't an interlock list or its Current is null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Does nothing beyond logging when _list isn't an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"Device '{Device.Name}' setting interlock mode {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

    }
}
