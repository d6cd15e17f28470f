namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons on the host's user interface. The host draws it; the library keeps
    /// nothing of it.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int coverType, int size, string item, int number)
        {
        }
    }
}
