using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A TCP client that connects in the background, hands on what it reads, sends heartbeats
	/// while connected and, with autoReconnect, tries again after a drop.
	/// </summary>
	public class SOLNOTECTcp : IDisposable
	{
		const string tag = "SOLNOTECTcp: ";
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<Exception> onInvalidAddress;
		public Action onConnected;
		public Action onDisconnected;
		public Action onHeartbeat;
		public Action<byte[]> onRx;
		
		bool bTraceRx;
		public bool traceRx { get { return bTraceRx; } set { bTraceRx = value; } }
		bool bAutoReconnect;
		public bool autoReconnect { get { return bAutoReconnect; } set { bAutoReconnect = value; } }
		// connectTimeout, reconnectDelay and the heartbeat times are in seconds.
		int nConnectTimeout = 5;
		public int connectTimeout { get { return nConnectTimeout; } set { nConnectTimeout = value; } }
		int nReconnectDelay = 5;
		public int reconnectDelay { get { return nReconnectDelay; } set { nReconnectDelay = value; } }
		int nHeartbeatInterval;
		public int heartbeatInterval { get { return nHeartbeatInterval; } set { nHeartbeatInterval = value; } }
		int nHeartbeatTimeout = 5;
		public int heartbeatTimeout { get { return nHeartbeatTimeout; } set { nHeartbeatTimeout = value; } }
		
		TcpClient client;
		readonly object oTx = new object();
		readonly CancellationTokenSource unlinked = new CancellationTokenSource();
		public bool isConnected { get { TcpClient c = client; return c != null && c.Connected; } }
		
		/// <summary>
		/// An address that is not an IP address goes to onInvalidAddress; else the link is made in
		/// the background.
		/// </summary>
		public void Link(string address, int port, bool noDelay)
		{
			onConsole?.Invoke(tag + "Link " + address + ":" + port);
			IPAddress ip;
			try { ip = IPAddress.Parse(address); }
			catch (Exception e) { onInvalidAddress?.Invoke(e); return; }
			IPEndPoint target = new IPEndPoint(ip, port);
			new Thread(() => run(target, noDelay)) { IsBackground = true, Name = tag + target }.Start();
		}
		
		void run(IPEndPoint target, bool noDelay)
		{
			CancellationToken stop = unlinked.Token;
			while (!stop.IsCancellationRequested)
			{
				TcpClient c = new TcpClient(target.AddressFamily) { NoDelay = noDelay };
				try
				{
					using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
					{
						timeout.CancelAfter(connectTimeout * 1000);
						c.ConnectAsync(target, timeout.Token).AsTask().GetAwaiter().GetResult();
					}
					client = c;
					if (!stop.IsCancellationRequested) { onConnected?.Invoke(); receive(c, stop); }
				}
				catch (Exception e) { if (!stop.IsCancellationRequested) onException?.Invoke(tag + target, e); }
				client = null;
				c.Dispose();
				if (stop.IsCancellationRequested) return;
				onDisconnected?.Invoke();
				if (!autoReconnect || stop.WaitHandle.WaitOne(reconnectDelay * 1000)) return;
			}
		}
		
		/// <summary>
		/// Reads until the link closes, calling onHeartbeat every heartbeatInterval s and dropping
		/// a link that has received nothing for heartbeatInterval + heartbeatTimeout s.
		/// </summary>
		void receive(TcpClient c, CancellationToken stop)
		{
			NetworkStream stream = c.GetStream();
			byte[] buffer = new byte[4096];
			DateTime lastRx = DateTime.UtcNow, lastBeat = lastRx;
			while (!stop.IsCancellationRequested)
			{
				DateTime now = DateTime.UtcNow;
				if (heartbeatInterval > 0)
				{
					if ((now - lastRx).TotalSeconds >= heartbeatInterval + heartbeatTimeout) { onConsole?.Invoke(tag + "heartbeat timed out"); return; }
					if ((now - lastBeat).TotalSeconds >= heartbeatInterval) { lastBeat = now; onHeartbeat?.Invoke(); }
				}
				if (!c.Client.Poll(250000, SelectMode.SelectRead)) continue;
				int n = stream.Read(buffer, 0, buffer.Length);
				if (n <= 0) return;
				lastRx = DateTime.UtcNow;
				byte[] data = new byte[n];
				Array.Copy(buffer, data, n);
				if (traceRx) onConsole?.Invoke(tag + "rx " + Encoding.UTF8.GetString(data));
				onRx?.Invoke(data);
			}
		}
		
		public void TxSend(string text)
		{
			TcpClient c = client;
			if (c == null) return;
			try
			{
				byte[] data = Encoding.UTF8.GetBytes(text);
				lock (oTx) c.GetStream().Write(data, 0, data.Length);
			}
			catch (Exception e) { onException?.Invoke(tag + "TxSend", e); }
		}
		
		/// <summary>
		/// Closes the link for good.
		/// </summary>
		public void UnLink()
		{
			onConsole?.Invoke(tag + "UnLink");
			unlinked.Cancel();
			client?.Dispose();
		}
		
		public void Dispose() { UnLink(); }
	}
}
