namespace SOLNOTEC.Devices
{
	using System.Net;
	
	/// <summary>
	/// A datagram as SOLNOTECYeeLight queues it: who sent it, its text, and whether it came to the
	/// notify listener rather than as a reply to a search.
	/// </summary>
	public class YeeLightMessage
	{
		IPEndPoint epFrom;
		public IPEndPoint From { get { return epFrom; } set { epFrom = value; } }
		string strText = string.Empty;
		public string Text { get { return strText; } set { strText = value; } }
		bool bIsNotify;
		public bool isNotify { get { return bIsNotify; } set { bIsNotify = value; } }
	}
}
