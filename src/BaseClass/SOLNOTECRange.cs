/*
 * Holds an integer min and max pair, such as 1700..6500 kelvin.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECRange
	{
		public SOLNOTECRange(int min, int max)
		{ nMin = min; nMax = max; }
		
		int nMin;
		public int min
		{
			get { return nMin; }
			set { nMin = value; }
		}
		
		int nMax;
		public int max
		{
			get { return nMax; }
			set { nMax = value; }
		}
	}
}
