/*
 * Finds bulbs on the network by sending a search text to a multicast group, to broadcast targets
 * and to any unicast addresses given. It listens on two UDP sockets, one for replies to those
 * searches and one for notifications. Both feed a single queue whose handler parses each text with
 * YeeLightFound.Parse. A parsed text either creates a bulb record, which opens TCP, or relinks a
 * known one. Link runs one discovery window, announces the bulbs, then starts polling that repeats
 * the searches. The bulb list is guarded by oLocker, sockets and queue are guarded by oDispose,
 * and the volatile isDestroyed flag stops every path once Dispose runs.
 */
namespace SOLNOTEC.Devices
{
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.Support;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	
	public class SOLNOTECYeeLight : SOLNOTECBaseActions
	{
		public const string searchGroup = @"239.255.255.250";
		public const int searchPort = 1982;
		public const string cSearch = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1982\r\nMAN: \"ssdp:discover\"\r\nST: wifi_bulb\r\n";
		/// <summary>
		/// Upper bound on how long Link waits for bulbs to become ready, checked every 250 ms: at
		/// most 20 checks.
		/// </summary>
		public const int cReadyMs = 5000;
		
		public SOLNOTECYeeLight()
		{ polling.onTimedout = pollBulbs; }
		
		SOLNOTECUdp searcher, notifyListener;
		PCQueue<YeeLightMessage> messages;
		/// <summary>
		/// False until Link's discovery window ends. Until then, updateBulb(bulb, text) announces
		/// nothing.
		/// </summary>
		bool isFound;
		/// <summary>
		/// Lets only the first of consecutive listen failures raise onError. A later success resets
		/// it.
		/// </summary>
		bool isStopped;
		volatile bool isDestroyed;
		/// <summary>
		/// With the default of 3, Link sleeps 1 s, then Max(1, 3-1) = 2 s, for 3 s in all. Any
		/// value of 2 or less still gives 2 s.
		/// </summary>
		int nSeconds = 3;
		string strSearchAddress = searchGroup;
		
		readonly object oLocker = new object();
		readonly List<YeeLightLight> Bulbs = new List<YeeLightLight>();
		readonly SOLNOTECPolling polling = new SOLNOTECPolling();
		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate while discovery adds
		/// bulbs.
		/// </summary>
		public List<YeeLightLight> Lights { get { lock (oLocker) return Bulbs.ToList(); } }
		List<string> unicastTargets = new List<string>();
		public int discoverySeconds
		{
			get { return nSeconds; }
			set { nSeconds = value; }
		}
		/// <summary>
		/// Where searches go and which group the notify listener joins; searchGroup unless set.
		/// </summary>
		public string searchAddress
		{
			get { return strSearchAddress; }
			set { strSearchAddress = value; }
		}
		
		readonly object oDispose = new object();
		public bool isListening { get { return searcher != null && searcher.IsRunning; } }
		public bool isHearing { get { return notifyListener != null && notifyListener.IsRunning; } }
		/// <summary>
		/// isDestroyed is set inside oDispose, the same lock under which listen and the polling
		/// restarts check it. Sockets therefore cannot be rebuilt once disposal starts. Bulbs are
		/// shut down from a snapshot outside the lock.
		/// </summary>
		public override void Dispose()
		{
			onConsole?.Invoke(dtag + "Dispose");
			try
			{
				lock (oDispose)
				{
					isDestroyed = true;
					polling.Dispose();
					deafen();
				}
				foreach (YeeLightLight bulb in Lights) bulb.shutdown();
			}
			catch (Exception e) { onException?.Invoke(dtag + "Dispose", e); }
		}
		/// <summary>
		/// Pushes the console into sockets and bulbs that already exist. Sockets built later by
		/// listen copy onConsole when created.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			onConsole = console; onConsole?.Invoke(dtag + "setConsole");
			polling.onConsole = console;
			if (searcher != null) { searcher.onConsole = console; }
			if (notifyListener != null) { notifyListener.onConsole = console; }
			foreach (YeeLightLight bulb in Lights) bulb.ConsoleEvent(console);
		}
		
		public bool Link(IEnumerable<string> addresses = null)
		{
			onConsole?.Invoke(dtag + "Link");
			bool b_success = false;
			try
			{
				if (isDestroyed) return false;
				onBegin?.Invoke();
				List<string> a_all = (addresses ?? new string[0])
					.Select(o => o ?? string.Empty)
					.Select(o => o.Trim())
					.Where(o => o != string.Empty)
					.Distinct()
					.ToList();
				foreach (string s_ip in a_all.Where(o => !isValidAddress(o)))
				{ onConsole?.Invoke(dtag + "Link: " + s_ip + " IS NOT A VALID IP ADDRESS"); onInvalidIP?.Invoke(); }
				lock (oLocker) { unicastTargets = a_all.Where(isValidAddress).ToList(); }
				b_success = listen();
				// Even when the sockets cannot be set up, isFound is set and polling starts, so
				// each later poll retries listen.
				if (!b_success) { lock (oLocker) { isFound = true; } lock (oDispose) { if (!isDestroyed) { polling.Start(pollingSeconds); } } return false; }
				
				// Two searches one second apart, then the rest of the discovery window.
				interrogate();
				Thread.Sleep(1000); // a moment for responses
				interrogate();
				Thread.Sleep(Math.Max(1, discoverySeconds - 1) * 1000); // rest of the window
				for (int i = 0; i < cReadyMs && !isDestroyed && Lights.Any(o => !o.isReady); i += 250)	Thread.Sleep(250);
				if (isDestroyed) return false;
				List<YeeLightLight> a_notyet;
				// Before isFound is set, updateBulb(bulb, text) announces nothing, so every bulb not
				// yet added, ready or not, is added here. isFound is set in the same lock, so a
				// second Link finds nothing pending.
				lock (oLocker) { a_notyet = isFound ? new List<YeeLightLight>() : Bulbs.Where(o => !o.isAdded).ToList(); isFound = true; }
				foreach (YeeLightLight bulb in a_notyet) addBulb(bulb);
				// Polling still starts when nothing is found, so bulbs that appear later are
				// picked up.
				if (Lights.Count == 0) { onError?.Invoke(@"YeeLight not found"); }

				lock (oDispose) { if (!isDestroyed) { polling.Start(pollingSeconds); } }
			}
			catch (Exception e) { onException?.Invoke(dtag + "Link", e); }
			finally { if (!isDestroyed) { onEnd?.Invoke(); } }
			return b_success;
		}
		
		/// <summary>
		/// Returns true at once if the searcher is running. Otherwise it tears everything down and
		/// rebuilds the queue and both sockets. Success depends only on the searcher; a notify
		/// listener that fails to run is only logged.
		/// </summary>
		bool listen()
		{
			onConsole?.Invoke(dtag + "listen");
			lock (oDispose) // destructive 
			{
				if (isDestroyed) return false;
				if (isListening) return true;
				deafen();
				messages = new PCQueue<YeeLightMessage>
				(
					"YeeLight Controller",
					ThreadPriority.Normal,
					100
				);
				messages.onException = onException;
				// Parsing runs on the queue's consumer thread, not on the socket receive
				// callbacks.
				messages.onDequeued = lightFound;

				// searchLight sends through searcher, so replies to searches arrive here. Data on
				// notifyListener is queued marked as notify.
				searcher = new SOLNOTECUdp(searchAddress, searchPort, false, false, true, true)
				{
					onConsole = onConsole,
					onException = onException,
					traceRx = false,
					localPort = 0
				};
				searcher.onDataString = (a, s) => replyReceived(a, s);
				searcher.Start();
				if (isListening)
				{
					isStopped = false;
					notifyListener = new SOLNOTECUdp(searchAddress, searchPort, true, false, true, true)
					{
						onConsole = onConsole,
						onException = onException,
						traceRx = false,
					};
					notifyListener.onDataString = (a, s) => notifyReceived(a, s);
					notifyListener.Start();
					if (!isHearing) onConsole?.Invoke($"The UdpClient socket might bind to the SRWS port ({searchPort})..");
					return true;
				}
				deafen();
				// if this is the second attempt to get everything set up and for some reason we again failed, then we should bail
				if (isStopped) return false; else { isStopped = true; }
			}
			onError?.Invoke(@"YeeLight send not possible");
			return false;
		}
		/// <summary>
		/// Both callers hold oDispose. Fields are nulled before Stop and Dispose, so searchLight
		/// reading them sees null rather than a disposed socket. Handlers are detached first so no
		/// data reaches the disposed queue.
		/// </summary>
		void deafen() // destructive
		{
			onConsole?.Invoke(dtag + "deafen");
			SOLNOTECUdp c0 = searcher;
			searcher = null;
			if (c0 != null) { c0.onDataString = null; c0.Stop(); c0.Dispose(); }
			SOLNOTECUdp c1 = notifyListener;
			notifyListener = null;
			if (c1 != null) { c1.onDataString = null; c1.Stop(); c1.Dispose(); }
			messages?.Dispose();
			messages = null;
		}
		
		/// <summary>
		/// Polls at once and refreshes only bulbs that are ready.
		/// </summary>
		public void Refresh()
		{
			onConsole?.Invoke(dtag + "Refresh");
			polling.PollNow();
			foreach (YeeLightLight o in Lights.Where(o => o.isReady)) o.Refresh();
		}
		#region Discovery
		/// <summary>
		/// Calls listen first so sockets that stopped are rebuilt before searching again.
		/// </summary>
		void pollBulbs()
		{
			onConsole?.Invoke(dtag + "pollBulbs");
			try
			{
				if (!listen()) return;
				interrogate();
			}
			catch (Exception e) { onException?.Invoke(dtag + "pollBulbs", e); }
		}
		internal void addBulb(YeeLightLight bulb)
		{
			onConsole?.Invoke(dtag + "addBulb(" + bulb + ")");
			// Check and set happen under one lock, so onAdd fires at most once per bulb even if
			// Link and updateBulb race.
			lock (oLocker) { if (bulb.isAdded || isDestroyed) return; else bulb.isAdded = true; }
			onAdd?.Invoke(bulb);
		}
		internal void updateBulb(YeeLightLight bulb)
		{
			onConsole?.Invoke(dtag + "updateBulb(" + bulb + ")");
			if (isDestroyed) return;
			onUpdate?.Invoke(bulb);
		}
		/// <summary>
		/// Silent before discovery ends or while the bulb is not ready. An unadded bulb is added.
		/// Otherwise onUpdate fires only when the bulb's ToString differs from fulltext.
		/// </summary>
		internal void updateBulb(YeeLightLight bulb, string fulltext)
		{
			onConsole?.Invoke($"updateBulb({bulb.ID}, {bulb.isReady})");
			bool b_isf;
			lock (oLocker) b_isf = isFound;
			if (!b_isf || !bulb.isReady) return;
			if (!bulb.isAdded)		addBulb(bulb);
			else if (bulb.ToString() != fulltext)		updateBulb(bulb);
		}
		static bool isValidAddress(string address) { IPAddress ip; return IPAddress.TryParse(address, out ip); }
		/// <summary>
		/// If searchAddress does not parse as an IP, Parse throws. The caller's handler catches it,
		/// and no broadcast or unicast searches go out that round.
		/// </summary>
		void interrogate()
		{
			onConsole?.Invoke(dtag + "interrogate");
			List<string> targets;
			lock (oLocker) { targets = unicastTargets.ToList(); }
			searchLight(new IPEndPoint(IPAddress.Parse(searchAddress), searchPort));
			foreach (IPEndPoint b in SOLNOTECUdp.broadcastTargets(searchPort, onConsole, onException)) searchLight(b);
			foreach (string ip in targets) searchLight(new IPEndPoint(IPAddress.Parse(ip), searchPort));
		}
		void searchLight(IPEndPoint target)
		{
			onConsole?.Invoke(dtag + "searchLight(" + target + ")");
			try
			{
				// Read once into a local because deafen can null searcher from another thread.
				SOLNOTECUdp c_searcher = searcher;
				if (c_searcher == null) return;
				c_searcher.Send(cSearch, target);
			}
			catch (Exception e) { onException?.Invoke(dtag + "searchLight to " + target + " failed.", e); }
		}
		/// <summary>
		/// This handles the messages received by the messages.onDequeued event.
		/// </summary>
		/// <param name="message">This is the enqueued object.</param>
		void lightFound(YeeLightMessage message) // listen messages queue processor
		{
			onConsole?.Invoke(dtag + "queueHandler (" + (message.isNotify ? "notify" : string.Empty) + " from " + message.From + "): " + message.Text);
			try
			{
				YeeLightFound yf = YeeLightFound.Parse(message.Text); if (yf == null) return;
				bool b_isnew = false;
				YeeLightLight bulb;
				lock (oLocker)
				{
					if (isDestroyed) return;
					bulb = Bulbs.FirstOrDefault(o => o.ID == yf.Id);
					if (bulb == null) { bulb = new YeeLightLight(this, yf) { onConsole = onConsole, onException = onException }; Bulbs.Add(bulb); b_isnew = true; }
				}
				if (b_isnew) bulb.OpenTcp(); else bulb.Relink(yf.Address, yf.Port);
			}
			catch (Exception e) { onException?.Invoke(dtag + "UDPService.Message.onDequeued", e); }
		}
		/// <summary>
		/// This sends a raw instruction to the targeted light.
		/// The first parameter is the light's id.
		/// The method is required, see documentation for acceptable values.
		/// The parameters are passed directly, acceptable values depend on the method type.
		/// </summary>
		/// <param name="light"></param>
		/// <param name="method"></param>
		/// <param name="parameters"></param>
		public void Command(string light, string method, string parameters)
		{
			onConsole?.Invoke(dtag + "Command > " + light + @" | " + method + @" | " + parameters);
			YeeLightLight bulb = Lights.FirstOrDefault(o => o.ID == light);
			bulb?.Command(method, parameters);
		}

		/// <summary>
		/// The queue may be null after deafen, and then the text is dropped.
		/// </summary>
		void replyReceived(IPEndPoint from, string text) { messages?.TryEnqueue(new YeeLightMessage { From = from, Text = text }); }
		void notifyReceived(IPEndPoint from, string text) { messages?.TryEnqueue(new YeeLightMessage { From = from, Text = text, isNotify = true }); }
		#endregion Discovery
	}

	/// <summary>
	/// Its setters are private, so only Parse fills an instance.
	/// </summary>
	public class YeeLightFound
	{
		private string strId = string.Empty;
		private string strAddress = string.Empty;
		private int nPort = YeeLightLight.controlPort;
		private string strModel = string.Empty;
		private string strFirmware = string.Empty;
		private string strName = string.Empty;
		private List<string> lstSupport = new List<string>();
		private Dictionary<string, string> dicProps = new Dictionary<string, string>();

		public YeeLightFound() {}

		/// <summary>
		/// Only these headers are copied into Props; other headers are ignored.
		/// </summary>
		static readonly string[] vPropKeys = new string[] 
		{
			@"on",@"bright",@"ct",@"rgb",@"hue",@"sat",@"color_mode"
		};
		
		public string Id { get { return strId; } }
		void setId(string o) { strId = o; }
		public string Address { get { return strAddress; } }
		void setAddress(string o) { strAddress = o; }
		public int Port { get { return nPort; } }
		void setPort(int o) { nPort = o; }
		public string Model { get { return strModel; } }
		void setModel(string o) { strModel = o; }
		public string Firmware { get { return strFirmware; } }
		void setFirmware(string o) { strFirmware = o; }
		public string Name { get { return strName; } }
		void setName(string o) { strName = o; }
		public List<string> Support { get { return lstSupport; } }
		void setSupport(List<string> o) { lstSupport = o; }
		public Dictionary<string, string> Props { get { return dicProps; } }
		void setProps(Dictionary<string, string> o) { dicProps = o; }
		
		public static YeeLightFound Parse(string text)
		{
			List<string> lines = (text??string.Empty).Split(new char[]{'\n'}).Select(l => l.Trim('\r','\n')).Where(l => l != string.Empty).ToList();
			if (lines.Count == 0) return null;
			
			if (!lines[0].StartsWith(@"HTTP/1.1",StringComparison.OrdinalIgnoreCase) && !lines[0].StartsWith(@"M-SEARCH",StringComparison.OrdinalIgnoreCase) && !lines[0].StartsWith(@"NOTIFY",StringComparison.OrdinalIgnoreCase)) return null;
			Dictionary<string, string> dicHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Splits at the first colon only, so Location keeps its own colons. Header names match
			// case-insensitively, a repeated header keeps the last value, and lines with no name
			// before a colon are skipped.
			foreach (string line in lines.Skip(1)) { int i = line.IndexOf(':'); if (i > 0) dicHeaders[line.Substring(0, i).Trim()] = line.Substring(i+1).Trim(); }
			
			string location, ID;
			if (!dicHeaders.TryGetValue(@"Location",out location) || !dicHeaders.TryGetValue(@"id",out ID) || ID == string.Empty) return null;
			if (!location.StartsWith(@"yeelight://",StringComparison.OrdinalIgnoreCase)) return null;
			string[] ep = location.Substring(11).Trim('/').Split(new char[] {':'});
			IPAddress ip; if (!IPAddress.TryParse(ep[0], out ip)) return null;
			YeeLightFound output = new YeeLightFound();
			output.setId(ID.ToLowerInvariant());
			output.setAddress(ip.ToString());
			// The port stays controlPort when it is missing, not numeric, or not above zero.
			int port; if (ep.Length > 1 && int.TryParse(ep[1], out port) && port > 0) output.setPort(port);
			string temp;
			if (dicHeaders.TryGetValue(@"model",out temp)) output.setModel(temp);
			if (dicHeaders.TryGetValue(@"fw_ver",out temp)) output.setFirmware(temp);
			if (dicHeaders.TryGetValue(@"name",out temp)) output.setName(temp);
			if (dicHeaders.TryGetValue(@"support",out temp)) output.setSupport(temp.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries).ToList());
			foreach (string key in vPropKeys) { if (dicHeaders.TryGetValue(key, out temp)) output.Props[key] = temp; }
			return output;
		}
	}
}
