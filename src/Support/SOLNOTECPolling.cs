using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Calls onTimedout every given number of seconds on one timer.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		public Action onTimedout;
		public Action<string> onConsole;
		
		readonly Timer timer;
		bool isDisposed;
		
		public SOLNOTECPolling()
		{ timer = new Timer(o => { if (!isDisposed) onTimedout?.Invoke(); }); }
		
		/// <summary>
		/// A second Start changes the period of the same timer.
		/// </summary>
		public void Start(int seconds)
		{
			onConsole?.Invoke("SOLNOTECPolling: Start(" + seconds + ")");
			lock (timer) { if (!isDisposed) timer.Change(seconds * 1000, seconds * 1000); }
		}
		
		public void PollNow()
		{
			onConsole?.Invoke("SOLNOTECPolling: PollNow");
			if (!isDisposed) onTimedout?.Invoke();
		}
		
		public void Dispose()
		{
			lock (timer) { isDisposed = true; timer.Dispose(); }
		}
	}
}
