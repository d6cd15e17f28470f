namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device the host shows as a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice
	{
		string strName = string.Empty;
		public string Name
		{
			get { return strName; }
			set { strName = value; }
		}
	}
}
