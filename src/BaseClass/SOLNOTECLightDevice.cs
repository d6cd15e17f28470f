using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A light as the host sees it: its identity, what it can do and its state. I, H and S run
	/// 0..1; the scales map them onto the device's own ranges.
	/// </summary>
	public abstract class SOLNOTECLightDevice
	{
		string strId = string.Empty;
		public string ID { get { return strId; } set { strId = value; } }
		string strName = string.Empty;
		public string Name { get { return strName; } set { strName = value; } }
		string strAddress = string.Empty;
		public string Address { get { return strAddress; } set { strAddress = value; } }
		string strManufacturer = string.Empty;
		public string Manufacturer { get { return strManufacturer; } set { strManufacturer = value; } }
		string strModel = string.Empty;
		public string Model { get { return strModel; } set { strModel = value; } }
		string strFirmware = string.Empty;
		public string FirmwareVersion { get { return strFirmware; } set { strFirmware = value; } }
		
		bool bIsAvailable;
		public bool isAvailable { get { return bIsAvailable; } set { bIsAvailable = value; } }
		bool bIsInitialized;
		public bool isInitialized { get { return bIsInitialized; } set { bIsInitialized = value; } }
		bool bIsOn;
		public bool isOn { get { return bIsOn; } set { bIsOn = value; } }
		bool bIsDimmable;
		public bool isDimmable { get { return bIsDimmable; } set { bIsDimmable = value; } }
		bool bIsColor;
		public bool isColor { get { return bIsColor; } set { bIsColor = value; } }
		bool bIsCCT;
		public bool isCCT { get { return bIsCCT; } set { bIsCCT = value; } }
		
		// I (level), H and S run 0..1; R, G and B 0..255; T is in kelvin within cct; TT is the
		// transition time in units of TTunitMs ms.
		double dI;
		public double I { get { return dI; } set { dI = value; } }
		double dH;
		public double H { get { return dH; } set { dH = value; } }
		double dS;
		public double S { get { return dS; } set { dS = value; } }
		int nR;
		public int R { get { return nR; } set { nR = value; } }
		int nG;
		public int G { get { return nG; } set { nG = value; } }
		int nB;
		public int B { get { return nB; } set { nB = value; } }
		int nT;
		public int T { get { return nT; } set { nT = value; } }
		long lTT;
		public long TT { get { return lTT; } set { lTT = value; } }
		int nTTunitMs = 1;
		public int TTunitMs { get { return nTTunitMs; } set { nTTunitMs = value; } }
		SOLNOTECRange rCct = new SOLNOTECRange(0, 0);
		public SOLNOTECRange cct { get { return rCct; } set { rCct = value; } }
		SOLNOTECLightMode eMode;
		public SOLNOTECLightMode Mode { get { return eMode; } set { eMode = value; } }
		
		readonly SOLNOTECScale iScale = new SOLNOTECScale();
		public SOLNOTECScale IScale { get { return iScale; } }
		readonly SOLNOTECScale hScale = new SOLNOTECScale();
		public SOLNOTECScale HScale { get { return hScale; } }
		readonly SOLNOTECScale sScale = new SOLNOTECScale();
		public SOLNOTECScale SScale { get { return sScale; } }
		
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		
		public abstract void setOn();
		public abstract void setOff();
		public abstract void setI();
		public abstract void setH();
		public abstract void setS();
		public abstract void setHSV();
		public abstract void setT();
		public abstract void setTV();
		public abstract void setRGB();
		
		/// <summary>
		/// Sets R, G and B from a packed 0xRRGGBB value.
		/// </summary>
		public static void extractRGB(SOLNOTECLightDevice light, int rgb)
		{
			light.R = (rgb >> 16) & 0xFF;
			light.G = (rgb >> 8) & 0xFF;
			light.B = rgb & 0xFF;
		}
		
		/// <summary>
		/// Packs R, G and B, each held to 0..255, into 0xRRGGBB.
		/// </summary>
		public static int createRGB(SOLNOTECLightDevice light)
		{
			return (Math.Clamp(light.R, 0, 255) << 16) | (Math.Clamp(light.G, 0, 255) << 8) | Math.Clamp(light.B, 0, 255);
		}
		
		/// <summary>
		/// Sets H, S and I from R, G and B.
		/// </summary>
		public static void RGBtoHSV(SOLNOTECLightDevice light)
		{
			double r = light.R / 255d, g = light.G / 255d, b = light.B / 255d;
			double max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
			double h = d == 0 ? 0 : max == r ? (g - b) / d : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
			light.H = (h + 6) % 6 / 6;
			light.S = max == 0 ? 0 : d / max;
			light.I = max;
		}
		
		/// <summary>
		/// Sets R, G and B from H, S and I.
		/// </summary>
		public static void HSVtoRGB(SOLNOTECLightDevice light)
		{
			double h = (light.H % 1 + 1) % 1 * 6, s = light.S, v = light.I;
			int sector = (int)h;
			double f = h - sector, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
			double[] rgb;
			switch (sector)
			{
				case 0: rgb = new[] { v, t, p }; break;
				case 1: rgb = new[] { q, v, p }; break;
				case 2: rgb = new[] { p, v, t }; break;
				case 3: rgb = new[] { p, q, v }; break;
				case 4: rgb = new[] { t, p, v }; break;
				default: rgb = new[] { v, p, q }; break;
			}
			light.R = (int)Math.Round(rgb[0] * 255);
			light.G = (int)Math.Round(rgb[1] * 255);
			light.B = (int)Math.Round(rgb[2] * 255);
		}
	}
}
