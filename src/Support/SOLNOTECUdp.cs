/*
 * Wraps a UDP socket that, once started, receives datagrams on its own thread and hands each one
 * to onDataString as UTF-8 text with its sender. Start binds the socket and, for a listener on a
 * multicast address, joins the group. Send writes through that same socket. Stop clears the shared
 * client field, and clearing it is what ends the receive loop. broadcastTargets works out each
 * interface's IPv4 broadcast endpoint without needing an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A UDP socket that receives in the background. A listener binds the given port and joins the
	/// address when it is a multicast group; any other binds localPort.
	/// </summary>
	public class SOLNOTECUdp : IDisposable
	{
		const string tag = "SOLNOTECUdp: ";
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<IPEndPoint, string> onDataString;
		
		readonly string strAddress;
		readonly int nPort;
		readonly bool isListener, isMulticastLoopback, isReuseAddress, isBroadcast;
		UdpClient client;
		
		public SOLNOTECUdp(string address, int port, bool listener, bool multicastLoopback, bool reuseAddress, bool broadcast)
		{
			strAddress = address;
			nPort = port;
			isListener = listener;
			isMulticastLoopback = multicastLoopback;
			isReuseAddress = reuseAddress;
			isBroadcast = broadcast;
		}
		
		bool bTraceRx;
		public bool traceRx { get { return bTraceRx; } set { bTraceRx = value; } }
		int nLocalPort;
		public int localPort { get { return nLocalPort; } set { nLocalPort = value; } }
		/// <summary>
		/// True from a successful Start until Stop.
		/// </summary>
		public bool IsRunning { get { return client != null; } }
		
		public void Start()
		{
			onConsole?.Invoke(tag + "Start " + strAddress + ":" + nPort + (isListener ? " listener" : string.Empty));
			UdpClient c = null;
			try
			{
				// The address is parsed first, so a non-IP address throws before any socket
				// exists; the catch disposes a partly set-up socket and reports.
				IPAddress group = IPAddress.Parse(strAddress);
				c = new UdpClient(AddressFamily.InterNetwork);
				// ReuseAddress is set before Bind, because it only affects binding.
				c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, isReuseAddress);
				c.EnableBroadcast = isBroadcast;
				c.MulticastLoopback = isMulticastLoopback;
				// A non-listener whose localPort is 0 gets a port chosen by the system.
				c.Client.Bind(new IPEndPoint(IPAddress.Any, isListener ? nPort : localPort));
				byte first = group.GetAddressBytes()[0];
				if (isListener && first >= 224 && first <= 239) c.JoinMulticastGroup(group);
				// The field is set before the thread starts, so the loop's check client == c holds
				// from its first pass.
				client = c;
				new Thread(() => receive(c)) { IsBackground = true, Name = tag + strAddress }.Start();
			}
			catch (Exception e) { c?.Dispose(); onException?.Invoke(tag + "Start", e); }
		}
		
		void receive(UdpClient c)
		{
			// Stop clears client and disposes the socket, so Receive throws; the catch sees client
			// != c and reports nothing, and the loop ends. A later Start makes a new socket, which
			// also ends any older thread.
			while (client == c)
			{
				try
				{
					IPEndPoint from = null;
					string text = Encoding.UTF8.GetString(c.Receive(ref from));
					if (traceRx) onConsole?.Invoke(tag + "from " + from + ": " + text);
					onDataString?.Invoke(from, text);
				}
				catch (Exception e) { if (client == c) onException?.Invoke(tag + "receive", e); }
			}
		}
		
		public void Send(string text, IPEndPoint target)
		{
			UdpClient c = client;
			// Nothing is sent before Start or after Stop; an exception from Send reaches the
			// caller.
			if (c == null) return;
			byte[] data = Encoding.UTF8.GetBytes(text);
			c.Send(data, data.Length, target);
		}
		
		public void Stop()
		{
			UdpClient c = client;
			// The field is cleared before the dispose, so the receive thread treats the resulting
			// exception as a stop.
			client = null;
			c?.Dispose();
		}
		
		public void Dispose() { Stop(); }
		
		/// <summary>
		/// An endpoint on port at the IPv4 broadcast address of each interface that is up and not
		/// loopback.
		/// </summary>
		public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException)
		{
			List<IPEndPoint> targets = new List<IPEndPoint>();
			try
			{
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()
					.Where(o => o.OperationalStatus == OperationalStatus.Up && o.NetworkInterfaceType != NetworkInterfaceType.Loopback))
					foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses
						.Where(o => o.Address.AddressFamily == AddressFamily.InterNetwork))
					{
						byte[] a = ua.Address.GetAddressBytes(), mask = ua.IPv4Mask.GetAddressBytes();
						for (int i = 0; i < a.Length; i++) a[i] |= (byte)~mask[i];
						targets.Add(new IPEndPoint(new IPAddress(a), port));
						onConsole?.Invoke(tag + "broadcast target " + ni.Name + " " + targets.Last());
					}
			}
			catch (Exception e) { onException?.Invoke(tag + "broadcastTargets", e); }
			// After a failure this holds the endpoints found so far, possibly none.
			return targets;
		}
	}
}
