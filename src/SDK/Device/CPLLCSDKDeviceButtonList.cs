using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A host device shown as a list of buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// The settings the device reads.
        /// </summary>
        public class Settings
        {
            private int _coverType;
            public int coverType { get { return _coverType; } set { _coverType = value; } }
        }

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;
        private readonly Settings _settings = new Settings();
        protected CPLLCSDKExtensionUIButtonList _list;
        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        public SOLNOTECListButtonsDevice Device { get { return _device; } }

        public ICPLLCOwner owner() { return _owner; }

        public Settings config() { return _settings; }

        /// <summary>
        /// Builds the plain list; a derived device may build another kind.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner(), config().coverType, 100, item, number);
        }
    }
}
