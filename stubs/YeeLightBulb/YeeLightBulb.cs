// Stand-in for a YeeLight bulb, not the device: it answers searches on UDP 1982 and takes
// YeeLightLight's commands on TCP 55443, one JSON object a line, keeping its state in memory. Every
// word of the protocol comes from ak.jp with the number YeeLightLight uses in the same place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
	public class YeeLightBulb : IDisposable
	{
		public const int searchPort = 1982;
		public const int controlPort = 55443;
		
		// The methods the bulb takes, as YeeLightLight.sendState sends them: the method's number, the
		// colour mode it leaves (0: none), then the properties its leading parameters set. Model
		// "color" takes them all, any other the first two.
		static readonly int[][] methods =
		{
			new[] { 2102488982, 0, 2102487263 },
			new[] { 2102488023, 0, 2102487243 },
			new[] { 2102488006, 2, 2102487845 },
			new[] { 2102488037, 3, 2102487834, 2102487808 },
			new[] { 2102488059, 1, 2102487852 },
		};
		
		readonly string strAddress, strId, strModel, strName;
		readonly int[][] taken;
		readonly Dictionary<string, string> state = new Dictionary<string, string>();
		readonly List<TcpClient> connections = new List<TcpClient>();
		UdpClient udp;
		TcpListener listener;
		volatile bool isDisposed;
		
		public YeeLightBulb(string address, string id, string model, string name)
		{
			strAddress = address;
			strId = id;
			strModel = model;
			strName = name;
			taken = methods.Take(model == "color" ? methods.Length : 2).ToArray();
			// Off at full level; with colour, also at 4000 K in colour mode 2.
			set(2102487263, ak.jp(2102485217));
			set(2102487243, "100");
			if (taken.Length > 2) { set(2102487845, "4000"); set(2102487852, "16777215"); set(2102487834, "0"); set(2102487808, "0"); set(2102487862, "2"); }
		}
		
		/// <summary>
		/// The properties by the words YeeLightLight reads them under; lock it to use it.
		/// </summary>
		public Dictionary<string, string> State { get { return state; } }
		
		void set(int property, string value) { state[ak.jp(property)] = value; }
		
		public void Start()
		{
			IPAddress ip = IPAddress.Parse(strAddress);
			udp = new UdpClient(AddressFamily.InterNetwork);
			udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udp.Client.Bind(new IPEndPoint(ip, searchPort));
			listener = new TcpListener(ip, controlPort);
			listener.Start();
			new Thread(answerSearches) { IsBackground = true }.Start();
			new Thread(acceptConnections) { IsBackground = true }.Start();
		}
		
		void answerSearches()
		{
			string support = string.Join(" ", new[] { ak.jp(2102488190) }.Concat(taken.Select(o => ak.jp(o[0]))));
			byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nCache-Control: max-age=3600\r\nLocation: yeelight://" + strAddress + ":" + controlPort
				+ "\r\nid: " + strId + "\r\nmodel: " + strModel + "\r\nfw_ver: 1\r\nsupport: " + support + "\r\nname: " + strName + "\r\n");
			while (!isDisposed)
			{
				try
				{
					IPEndPoint from = null;
					if (Encoding.UTF8.GetString(udp.Receive(ref from)).StartsWith("M-SEARCH")) udp.Send(reply, reply.Length, from);
				}
				catch (Exception) { ; }
			}
		}
		
		void acceptConnections()
		{
			while (!isDisposed)
			{
				try
				{
					TcpClient c = listener.AcceptTcpClient();
					lock (connections) connections.Add(c);
					new Thread(() => serve(c)) { IsBackground = true }.Start();
				}
				catch (Exception) { ; }
			}
		}
		
		/// <summary>
		/// Answers each line, which ends where YeeLightLight ends what it sends, until the peer
		/// closes or sends what is not JSON.
		/// </summary>
		void serve(TcpClient c)
		{
			string end = ak.jp(2102488262);
			StringBuilder text = new StringBuilder();
			byte[] buffer = new byte[4096];
			try
			{
				NetworkStream stream = c.GetStream();
				for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0; )
				{
					text.Append(Encoding.UTF8.GetString(buffer, 0, n));
					for (int cut; (cut = text.ToString().IndexOf(end, StringComparison.Ordinal)) >= 0; )
					{
						string line = text.ToString(0, cut).Trim();
						text.Remove(0, cut + end.Length);
						if (line != string.Empty) answer(c, JObject.Parse(line));
					}
				}
			}
			catch (Exception) { ; }
			lock (connections) connections.Remove(c);
			c.Dispose();
		}
		
		/// <summary>
		/// A property read answers each asked property in order, "" for one the bulb lacks. A method
		/// it takes changes the state, answers a result and notifies every connection of what
		/// changed. Any other method gets an error.
		/// </summary>
		void answer(TcpClient c, JObject request)
		{
			string method = (string)request[ak.jp(2102488132)];
			JArray p = request[ak.jp(2102488247)] as JArray ?? new JArray();
			int[] row = taken.FirstOrDefault(o => ak.jp(o[0]) == method);
			JObject reply = new JObject { [ak.jp(2102487903)] = request[ak.jp(2102487903)] };
			JObject changed = new JObject();
			lock (state)
			{
				if (method == ak.jp(2102488190))
					reply[ak.jp(2102489037)] = new JArray(p.Select(o => state.TryGetValue((string)o, out string v) ? v : string.Empty).ToArray());
				else if (row != null)
				{
					for (int i = 2; i < row.Length && i - 2 < p.Count; i++) changed[ak.jp(row[i])] = (string)p[i - 2];
					if (row[1] > 0) changed[ak.jp(2102487862)] = row[1].ToString();
					foreach (JProperty o in changed.Properties()) state[o.Name] = (string)o.Value;
					reply[ak.jp(2102489037)] = new JArray();
				}
				else reply[ak.jp(2102489002)] = new JObject { [ak.jp(2102489024)] = -1, [ak.jp(2102489046)] = "unsupported " + method };
			}
			send(c, reply);
			if (changed.Count == 0) return;
			JObject notice = new JObject { [ak.jp(2102488132)] = ak.jp(2102489022), [ak.jp(2102488247)] = changed };
			List<TcpClient> all;
			lock (connections) all = connections.ToList();
			foreach (TcpClient o in all) send(o, notice);
		}
		
		static void send(TcpClient c, JObject message)
		{
			byte[] data = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\r\n");
			try { lock (c) c.GetStream().Write(data, 0, data.Length); }
			catch (Exception) { ; }
		}
		
		public void Dispose()
		{
			isDisposed = true;
			udp?.Dispose();
			listener?.Stop();
			lock (connections) foreach (TcpClient c in connections) c.Dispose();
		}
	}
}
