namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which one entry is current at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, int coverType, int size, string item, int number) : base(owner, coverType, size, item, number)
        {
        }

        private string _current = string.Empty;

        /// <summary>
        /// Empty before any mode is set.
        /// </summary>
        public string Current => _current;

        public void setMode(string mode)
        {
            _current = mode;
        }
    }
}
