namespace SOLNOTEC.Devices
{
	using SOLNOTEC.BaseClass;
	
	public static class YeeLightModel
	{
		/// <summary>
		/// The colour-temperature range in kelvin: 1700..6500 for colour-capable lights, 2700..6500
		/// for the others.
		/// </summary>
		public static SOLNOTECRange range(string model, bool color)
		{
			return color ? new SOLNOTECRange(1700, 6500) : new SOLNOTECRange(2700, 6500);
		}
	}
}
