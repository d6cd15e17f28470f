using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Maps a value of 0..1 onto a device's range deviceMin..deviceMax and back.
	/// </summary>
	public class SOLNOTECScale
	{
		long lDeviceMin = 0;
		public long deviceMin
		{
			get { return lDeviceMin; }
			set { lDeviceMin = value; }
		}
		
		long lDeviceMax = 100;
		public long deviceMax
		{
			get { return lDeviceMax; }
			set { lDeviceMax = value; }
		}
		
		public double fromDevice(double n)
		{
			return (n - deviceMin) / (deviceMax - deviceMin);
		}
		
		/// <summary>
		/// Rounds half away from zero, so 0.125 on 0..100 gives 13.
		/// </summary>
		public long toDevice(double x)
		{
			return (long)Math.Round(deviceMin + x * (deviceMax - deviceMin), MidpointRounding.AwayFromZero);
		}
	}
}
