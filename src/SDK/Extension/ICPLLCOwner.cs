namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The host's side, handed in by the host when it creates a device.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
