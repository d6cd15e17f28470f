using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The callbacks a device class reports through to the host, and its shared settings.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onBegin;
		public Action onEnd;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action<SOLNOTECLightDevice> onAdd;
		public Action<SOLNOTECLightDevice> onUpdate;
		
		/// <summary>
		/// The prefix of console lines: the class's name.
		/// </summary>
		protected string dtag { get { return GetType().Name + ": "; } }
		
		int nPollingSeconds = 60;
		public int pollingSeconds
		{
			get { return nPollingSeconds; }
			set { nPollingSeconds = value; }
		}
		
		public virtual void Dispose()
		{ ; }
	}
}
