/*
 * Drives one YeeLight bulb over its JSON-over-TCP control connection: setters turn the wanted
 * state into commands, a paced sender writes them to the socket, and replies and notifications are
 * folded back into the light's state. Setters such as setOn, setI and applyColor go through
 * sendState, which keeps at most one pending command per slot in _awaits via Enqueue;
 * processCommands drains those slots on the command queue within a budget of 50 sends per 60 s,
 * and colour and brightness take turns. OnRx cuts the byte stream into lines for the response
 * queue, and handleMessage matches replies to sent commands by id through _lastEcho and hands
 * property values to WriteState. _syncRoot guards the shared bookkeeping and is also the monitor
 * the sender waits on. OpenTcp must run before anything is sent, and shutdown tears down the
 * connection and both queues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// JSON Protocol TCP 55443
    /// </summary>
    public class YeeLightLight : SOLNOTECLightDevice
    {
        #region Variable

        public const int controlPort = 55443;
        private int _port = controlPort;
        private List<string> _support = new List<string>();

        private SOLNOTECYeeLight _owner;
        private bool _isFlowing;
        private bool _isNightLight;
        private bool _isReady;

        internal bool isAdded;

        private SOLNOTECTcp _tcp;
        private PCQueue<string> _responseQueue;
        private PCQueue<int> _commandQueue;

        /// <summary>
        /// Sending budget: at most cQuota sends in any 60 s window, and once cQuota - cReserve are
        /// used, colour and brightness wait for the window to slide so the last slots stay free for
        /// power and refresh.
        /// </summary>
        public const int cQuota = 50;
        public const int cReserve = 10;
        public const int cPaceMs = 50;
        public const int cPaceMaxMs = 1500;
        /// <summary>
        /// cMinFadeMs is the shortest transition duration sent; cSettleMs is how long after a
        /// colour or brightness send the device's reports of that value are ignored.
        /// </summary>
        public const int cMinFadeMs = 30;
        public const int cSettleMs = 3000;

        /// <summary>
        /// Incremented under _syncRoot for every send; replies carry it back so handleMessage can
        /// find the command in _lastEcho.
        /// </summary>
        private int _commandId;
        /// <summary>
        /// Last positive level, on the IScale scale; kept while the light is off so setOn can
        /// restore it. Starts at 1.
        /// </summary>
        private double _level = 1;
        /// <summary>
        /// Set when a colour or temperature change has not been sent yet; sendState sends the
        /// colour command and a mode only while it is set.
        /// </summary>
        private bool _colorDirty;
        private bool _power;
        /// <summary>
        /// True once the device has confirmed that it is on for the latest power generation; while
        /// false, every sendState also sends a power-on command.
        /// </summary>
        private bool _reliable;

        // generation of the latest power command and the latest generation confirmed by the device
        private int _powerGen;
        /// <summary>
        /// Reset to _powerGen on each new connection, so commands sent before it no longer count as
        /// outstanding.
        /// </summary>
        private int _ackGen;

        /// <summary>
        /// Volatile because the command loop reads it outside the lock to decide whether to keep
        /// running.
        /// </summary>
        private volatile bool _closed;

        // commands waiting to be sent, one per slot
        private readonly Dictionary<string, JObject> _awaits = new Dictionary<string, JObject>();

        // sent commands waiting for their answer, by id
        private readonly Dictionary<int, JObject> _lastEcho = new Dictionary<int, JObject>();

        // send times of the commands within the last 60 s
        private readonly Queue<DateTime> _history = new Queue<DateTime>();

        /// <summary>
        /// Latest non-empty value of every property seen, merged across refresh replies and
        /// notifications so a partial update keeps the rest.
        /// </summary>
        private readonly Dictionary<string, string> _last = new Dictionary<string, string>();

        /// <summary>
        /// Send times of the last colour and brightness commands, which open the cSettleMs window;
        /// DateTime.MinValue means no window is open.
        /// </summary>
        private DateTime _colorTime = DateTime.MinValue;
        private DateTime _brightTime = DateTime.MinValue;
        /// <summary>
        /// Time and slot of the last paced send, used for the pause between sends and to alternate
        /// colour and brightness.
        /// </summary>
        private DateTime _pacedTime = DateTime.MinValue;
        private string _pacedMethod = string.Empty;

        // receive buffer
        private readonly StringBuilder _receive = new StringBuilder();
        /// <summary>
        /// Guards _awaits, _lastEcho, _history, the timing fields, _level, _power, _reliable and
        /// the generations; processCommands sleeps on it and Enqueue or shutdown wake it.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// The order matters: a refresh reply returns its values by position, and handleMessage
        /// maps them back to these keys in this order.
        /// </summary>
        private static readonly string[] refreshProps = new string[]
        {
            ak.jp(2102487263), ak.jp(2102487243), ak.jp(2102487845), ak.jp(2102487852),
            ak.jp(2102487834), ak.jp(2102487808), ak.jp(2102487862), ak.jp(2102487583),
            ak.jp(2102487561), ak.jp(2102487679), ak.jp(2102487955)
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the light from a discovery result, derives its capabilities from the
        /// supported-method list and applies the discovered properties at once.
        /// </summary>
        internal YeeLightLight(SOLNOTECYeeLight cplc, YeeLightFound found)
        {
            SetOwner(cplc);
            ID = found.Id;
            Address = found.Address;
            SetPort(found.Port);
            Manufacturer = ak.jp(2102487946);
            Model = found.Model;
            FirmwareVersion = found.Firmware;
            SetSupport(found.Support.ToList());

            // Device brightness runs 0–100, hue 0–360 and saturation up to 100; transition times
            // are in ms.
            IScale.deviceMin = 0;
            IScale.deviceMax = 100;
            HScale.deviceMax = 360;
            SScale.deviceMax = 100;
            TTunitMs = 1;

            // The model lookup gives the colour temperature range; temperature control counts only
            // when the method is supported and the range is not empty.
            SOLNOTECRange cctProp = YeeLightModel.range(found.Model, support(ak.jp(2102488059))
                || support(ak.jp(2102488037)));
            isDimmable = support(ak.jp(2102488023));
            isColor = support(ak.jp(2102488059))
                || support(ak.jp(2102488037));
            isCCT = support(ak.jp(2102488006)) && cctProp.max > cctProp.min;
            cct = cctProp;

            // Start value 4000 clamped into the range; for example a range of 2700–3500 gives
            // 3500.
            if (isCCT) T = Math.Max(cctProp.min, Math.Min(cctProp.max, 4000));
            Mode = isColor
                ? SOLNOTECLightMode.hsv
                : SOLNOTECLightMode.cct;

            // Without a discovered name, a name is built from the light kind and the last four
            // characters of the id.
            Name = found.Name != string.Empty ? found.Name
                : ak.jp(2102487605) + kindName() + ak.jp(2102485036)
                + shortId(found.Id);

            // Stays unavailable until the first refresh reply over TCP arrives in handleMessage.
            isAvailable = false;
            isInitialized = true;
            WriteState(found.Props);
        }

        #endregion

        #region Properties

        /// <summary>
        /// owning SOLNOTECYeeLight instance
        /// </summary>
        public SOLNOTECYeeLight Owner { get { return _owner; } }
        private void SetOwner(SOLNOTECYeeLight value) { _owner = value; }

        public int Port { get { return _port; } }

        private void SetPort(int value) { _port = value; }

        public List<string> Support { get { return _support; } }

        private void SetSupport(List<string> value) { _support = value; }

        public bool isFlowing { get { return _isFlowing; } }
        private void SetFlowing(bool value) { _isFlowing = value; }

        public bool isNightLight { get { return _isNightLight; } }
        private void SetNightLight(bool value) { _isNightLight = value; }

        /// <summary>
        /// Control TCP Port open
        /// </summary>
        public bool isConnected { get { return _tcp != null && _tcp.isConnected; } }
        public bool isReady { get { return _isReady; } }
        private void SetReady(bool value) { _isReady = value; }

        /// <summary>
        /// Plain membership test on the discovered method list; case and spelling must match
        /// exactly.
        /// </summary>
        private bool support(string property)
        {
            return Support.Contains(property);
        }

        #endregion

        #region Methods

        private string kindName()
        {
            if (isColor) return ak.jp(2102487659);
            if (isCCT) return ak.jp(2102487641);
            return ak.jp(2102487631);
        }

        /// <summary>
        /// Upper-cases the id and keeps the last four characters, for example "0123abcd" gives
        /// "ABCD"; null gives an empty string and ids up to four characters are kept whole.
        /// </summary>
        private static string shortId(string id)
        {
            string nm = (id ?? string.Empty).ToUpperInvariant();
            return nm.Length <= 4 ? nm : nm.Substring(nm.Length - 4);
        }

        public override string ToString()
        {
            double level;
            // Read under the lock because the command and response threads write _level.
            lock (_syncRoot) level = _level;

            // Also serves as the "before" snapshot that handleMessage passes to Owner.updateBulb.
            return string.Format(ak.jp(2102487739), ID, Name, Address, Port, Model,
                isAvailable
                ? string.Empty
                : ak.jp(2102487781), isOn
                ? ak.jp(2102487746)
                : ak.jp(2102487764), level, Mode, H, S, T, isFlowing
                ? ak.jp(2102487753)
                : string.Empty, isNightLight
                ? ak.jp(2102488378)
                : string.Empty);
        }

        /// <summary>
        /// Passes the callback on to an open connection too; connections made later by OpenTcp get
        /// it when built.
        /// </summary>
        internal void ConsoleEvent(Action<string> onConsole)
        {
            this.onConsole = onConsole;
            this.onConsole?.Invoke(ak.jp(2102488357) + ID);

            var tcp = _tcp;
            if (tcp != null) tcp.onConsole = onConsole;
        }

        /// <summary>
        /// Opens or reopens the control connection with fresh response and command queues; the
        /// heartbeat calls Refresh to poll the device state.
        /// </summary>
        internal void OpenTcp()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102488325), ID, Address, Port));
            try
            {
                // Closing first drops any earlier connection, its queues and pending commands, so
                // a second call gives a clean restart; _closed is then cleared so the new command
                // loop can run.
                shutdown();
                _closed = false;

                _responseQueue = new PCQueue<string>(ak.jp(2102488429) + ID, ThreadPriority.Normal, 100);
                _responseQueue.onException = onException;
                _responseQueue.onDequeued = handleMessage;

                _commandQueue = new PCQueue<int>(ak.jp(2102488386) + ID, ThreadPriority.Normal, 100);
                _commandQueue.onException = onException;
                _commandQueue.onDequeued = processCommands;

                _tcp = new SOLNOTECTcp
                {
                    onConsole = onConsole,
                    onException = onException,
                    onRx = OnRx,
                    onConnected = onTcpConnected,
                    onDisconnected = onTcpDisconnected,
                    traceRx = false,
                    autoReconnect = true,
                    connectTimeout = 5,
                    reconnectDelay = 5,
                    heartbeatInterval = cMinFadeMs,
                    heartbeatTimeout = 5,
                    onHeartbeat = Refresh
                };
                _tcp.onInvalidAddress = onTcpInvalidAddress;
                _tcp.Link(Address, Port, false);
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488503) + ID, e); }
        }

        /// <summary>
        /// Moves the light to a new address or port; a call with the same endpoint does nothing.
        /// </summary>
        internal void Relink(string address, int port)
        {
            onConsole?.Invoke(string.Format(ak.jp(2102488466), ID, address, port));

            if (address == Address && port == Port) return;

            Address = address;
            SetPort(port);
            // The light is reported unavailable until a refresh over the new connection succeeds.
            if (isAvailable) { isAvailable = false; Owner.updateBulb(this, null); }
            OpenTcp();
        }

        /// <summary>
        /// Stops the command loop, closes the connection and discards every pending and sent
        /// command.
        /// </summary>
        internal void shutdown()
        {
            onConsole?.Invoke(ak.jp(2102488571) + ID);

            try
            {
                _closed = true;
                // Wakes a command loop blocked in Monitor.Wait so it sees _closed and leaves.
                lock (_syncRoot) Monitor.PulseAll(_syncRoot);

                SOLNOTECTcp tcp = _tcp;
                _tcp = null;

                if (tcp != null)
                {
                    // Handlers are detached before UnLink so later callbacks from this connection
                    // reach no handler.
                    tcp.onDisconnected = null;
                    tcp.onRx = null;
                    tcp.UnLink();
                    tcp.Dispose();
                }

                var responseQueue = _responseQueue;
                var commandQueue = _commandQueue;
                _responseQueue = null;
                _commandQueue = null;
                responseQueue?.Dispose();
                commandQueue?.Dispose();

                lock (_syncRoot)
                {
                    _awaits.Clear();
                    _lastEcho.Clear();
                    _history.Clear();
                }
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488571) + ID, e); }
        }

        /// <summary>
        /// A new connection starts with an empty receive buffer and no sent-command history, so
        /// pacing starts over; power is treated as unconfirmed until the device answers again.
        /// </summary>
        private void onTcpConnected()
        {
            onConsole?.Invoke(ak.jp(2102488528) + ID);

            lock (_receive) _receive.Clear();
            lock (_syncRoot)
            {
                _lastEcho.Clear();
                _history.Clear();
                _pacedTime = DateTime.MinValue;
                // Earlier power commands can no longer be answered on this connection, so their
                // generations are counted as settled.
                _ackGen = _powerGen;
                _reliable = false;
            }

            Refresh();
        }

        /// <summary>
        /// Pending and sent commands are dropped because they cannot be answered; availability is
        /// reported only on the change from available.
        /// </summary>
        private void onTcpDisconnected()
        {
            onConsole?.Invoke(ak.jp(2102488123) + ID);

            lock (_syncRoot)
            {
                _awaits.Clear();
                _lastEcho.Clear();
            }
            if (!isAvailable) return;
            isAvailable = false;
            Owner.updateBulb(this, null);
        }

        /// <summary>
        /// Asks for all refreshProps; repeated calls before the send overwrite one slot, so they
        /// collapse into one request.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke(ak.jp(2102488067) + ID);
            Enqueue(ak.jp(2102487570), ak.jp(2102488190), new JArray(refreshProps), 0);
        }

        /// <summary>
        /// Stores the command in its slot, replacing any unsent one there, so only the latest
        /// request per slot is sent. For example three brightness changes made during a wait send
        /// only the third.
        /// </summary>
        private void Enqueue(string slot, string method, JArray p, int gen)
        {
            onConsole?.Invoke(ak.jp(2102488175) + ID + ak.jp(2102485036) + slot + ak.jp(2102485036) + method);

            lock (_syncRoot)
            {
                _awaits[slot] = new JObject { [ak.jp(2102488132)] = method, [ak.jp(2102488247)] = p, [ak.jp(2102485217)] = gen };
                Monitor.PulseAll(_syncRoot);
            }

            // The queued int is only a wake-up; processCommands works from _awaits, and an extra
            // wake-up that finds it empty returns at once.
            _commandQueue?.TryEnqueue(0);
        }

        /// <summary>
        /// Sends pending commands one at a time until none are left or the connection is gone,
        /// choosing in this order: power, then the paced colour or brightness, then refresh.
        /// </summary>
        private void processCommands(int _)
        {
            onConsole?.Invoke(ak.jp(2102488226) + ID);

            try
            {
                int waitMs = 0;
                while (!_closed)
                {
                    if (waitMs > 0) onConsole?.Invoke(string.Format(ak.jp(2102488220), ID, waitMs));
                    SOLNOTECTcp tcp = _tcp;
                    string sendText = null;
                    lock (_syncRoot)
                    {
                        // The loop ends when there is nothing to send; the next Enqueue starts it
                        // again.
                        if (_awaits.Count == 0) return;
                        // Without a connection the pending commands are discarded rather than
                        // held.
                        if (tcp == null || !tcp.isConnected) { _awaits.Clear(); return; }
                        DateTime now = DateTime.UtcNow;
                        // Drops send times older than 60 s, so _history.Count is the number of
                        // sends in the last minute.
                        while (_history.Count > 0 && (now - _history.Peek()).TotalSeconds >= 60)
                            _history.Dequeue();

                        int recent = _history.Count;
                        // Milliseconds until the oldest send leaves the window, at least 1. For
                        // example, if the oldest send was 45 s ago this is 15000.
                        double timeSpan = recent > 0
                            ? Math.Max(1, 60000 - (now - _history.Peek()).TotalMilliseconds)
                            : 1;
                        double wait = 0;
                        string method = null;
                        string paced = null;

                        // colour and brightness take turns
                        if (_awaits.ContainsKey(ak.jp(2102487589))
                            && (_pacedMethod != ak.jp(2102487589) || !_awaits.ContainsKey(ak.jp(2102487243))))
                            paced = ak.jp(2102487589);
                        else if (_awaits.ContainsKey(ak.jp(2102487243)))
                            paced = ak.jp(2102487243);

                        // The power command goes first and needs only a free budget slot, without
                        // pacing.
                        if (_awaits.ContainsKey(ak.jp(2102487263)))
                        {
                            if (recent < cQuota) method = ak.jp(2102487263);
                            else wait = timeSpan;
                        }
                        else
                        {
                            if (paced != null)
                            {
                                // Pause grows with recent traffic: 10 sends in the last minute
                                // give 500 ms after the last paced send, and 30 or more give the
                                // 1500 ms cap.
                                double paceMs = Math.Min(cPaceMaxMs, cPaceMs * recent);
                                double pace = paceMs - (now - _pacedTime).TotalMilliseconds;
                                // At 40 or more recent sends, colour and brightness also wait for
                                // the oldest send to age out, keeping the last ten slots for power
                                // and refresh.
                                if (recent >= (cQuota - cReserve)) pace = Math.Max(pace, timeSpan);

                                if (pace <= 0) method = paced;
                                else wait = pace;
                            }

                            // Refresh goes only when no paced command is ready; if both are
                            // blocked, the loop waits for the shorter of the two delays.
                            if (method == null && _awaits.ContainsKey(ak.jp(2102487570)))
                            {
                                if (recent < cQuota) method = ak.jp(2102487570);
                                else wait = wait > 0 ? Math.Min(wait, timeSpan) : timeSpan;
                            }
                        }

                        if (method == null)
                        {
                            // Waits at most 1 s between checks and at least 1 ms, even when wait
                            // is 0 because refresh is blocked by nothing but its budget.
                            waitMs = (int)Math.Max(1, Math.Min(wait, 1000));
                            // Releases the lock while waiting; Enqueue and shutdown pulse it to
                            // wake the loop early.
                            Monitor.Wait(_syncRoot, waitMs);
                            continue;
                        }

                        waitMs = 0;

                        JObject p = _awaits[method];
                        _awaits.Remove(method);

                        int id = ++_commandId;
                        // The echo table is emptied once it holds more than 100 entries, so
                        // replies that never arrive cannot make it grow without limit.
                        if (_lastEcho.Count > 100) _lastEcho.Clear();
                        _lastEcho[id] = p;

                        JObject msg = new JObject
                        {
                            [ak.jp(2102487903)] = id,
                            [ak.jp(2102488132)] = p[ak.jp(2102488132)],
                            [ak.jp(2102488247)] = p[ak.jp(2102488247)]
                        };
                        sendText = msg.ToString(Formatting.None);

                        // Send time is recorded before sending, so a failed send still counts
                        // against the budget.
                        _history.Enqueue(now);
                        if (method == ak.jp(2102487589) || method == ak.jp(2102487243))
                        {
                            _pacedTime = now;
                            _pacedMethod = method;
                        }
                        if (method == ak.jp(2102487589))
                        {
                            _colorTime = now;
                        }

                        if (method == ak.jp(2102487243))
                        {
                            _brightTime = now;
                        }
                    }

                    onConsole?.Invoke(ak.jp(2102488302) + ID + ak.jp(2102485036) + sendText);
                    // The socket write happens outside the lock so setters and the response thread
                    // are not blocked by it.
                    tcp.TxSend(sendText + ak.jp(2102488262));
                }
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488226) + ID, e); }
        }

        /// <summary>
        /// Sends any method with a JSON array of parameters; it shares the colour slot, so it
        /// replaces a pending colour command and takes turns with brightness. Invalid JSON is
        /// reported through onException.
        /// </summary>
        public void Command(string method, string parameters)
        {
            onConsole?.Invoke(ak.jp(2102488269) + ID + ak.jp(2102485036) + method + ak.jp(2102485036) + parameters);

            try
            {
                Enqueue(ak.jp(2102487589), method,
                    string.IsNullOrEmpty(parameters) ? new JArray() : JArray.Parse(parameters), 0);
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488269) + ID, e); }
        }

        /// <summary>
        /// fills the line buffer and passes complete lines to the response queue
        /// </summary>
        private void OnRx(byte[] data)
        {
            // Bytes may end mid-line; text after the last newline stays in _receive until the next
            // chunk. For example "a\nb\nc" passes "a" and "b" on and keeps "c".
            onConsole?.Invoke(string.Format(ak.jp(2102488872), ID, data != null ? data.Length : 0));

            try
            {
                int cut;
                List<string> completeLines = new List<string>();

                string text;
                lock (_receive)
                {
                    _receive.Append(Encoding.UTF8.GetString(data));
                    text = _receive.ToString();
                    cut = text.LastIndexOf('\n');
                    if (cut < 0) return;

                    completeLines.AddRange(text.Substring(0, cut).Split('\n'));
                    _receive.Remove(0, cut + 1);
                }

                foreach (string str in completeLines)
                {
                    string line = str.Trim();
                    if (line != string.Empty) _responseQueue?.TryEnqueue(line);
                }
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488949) + ID, e); }
        }

        /// <summary>
        /// Handles one JSON line: a notification carrying a property object updates state at once;
        /// any other message is treated as a reply and matched by id to the command it answers.
        /// </summary>
        private void handleMessage(string json)
        {
            onConsole?.Invoke(ak.jp(2102488919) + ID + ak.jp(2102488911) + json + ak.jp(2102489014));

            try
            {
                JObject obj = JObject.Parse(json);
                // Snapshot of the state before the change, passed to Owner.updateBulb with the new
                // state.
                string before = ToString();
                if (obj.Value<string>(ak.jp(2102488132)) == ak.jp(2102489022))
                {
                    JObject prop = obj[ak.jp(2102488247)] as JObject;
                    if (prop == null) return;
                    WriteState(prop.Properties().ToDictionary(p => p.Name, p => (string)p.Value));
                    Owner.updateBulb(this, before);
                    return;
                }

                // A message without an id gets 0, which no sent command uses, so it is ignored.
                int id = obj.Value<int?>(ak.jp(2102487903)) ?? 0;
                JObject error = obj[ak.jp(2102489002)] as JObject;

                string method;
                JObject echo;
                lock (_syncRoot)
                {
                    // Replies to unknown ids are ignored, including ones whose entry was dropped
                    // by a reconnect or by the 100-entry clear.
                    if (!_lastEcho.TryGetValue(id, out echo)) return;
                    _lastEcho.Remove(id);

                    method = echo.Value<string>(ak.jp(2102488132));
                    // An answered brightness or colour command ends its settle window early, so
                    // the next report from the device is used again.
                    if (method == ak.jp(2102488023)) _brightTime = DateTime.MinValue;
                    if (method == ak.jp(2102488006) || method == ak.jp(2102488037) || method == ak.jp(2102488059)) _colorTime = DateTime.MinValue;
                    // Power generations: an answered off command raises _ackGen; an on command
                    // answered without error for the latest generation confirms power, so
                    // sendState stops adding power-on commands.
                    if (method == ak.jp(2102488982))
                    {
                        int gen = echo.Value<int>(ak.jp(2102485217));
                        JArray parameters = echo[ak.jp(2102488247)] as JArray;
                        JToken first = parameters?.FirstOrDefault();
                        bool on = (string)first == ak.jp(2102485231);

                        if (!on && gen > _ackGen) _ackGen = gen;

                        if (on && error == null && gen == _powerGen)
                        {
                            _ackGen = gen;
                            _reliable = true;
                        }
                    }
                }

                if (error != null)
                {
                    onConsole?.Invoke(string.Format(ak.jp(2102488966), ID, method, error.Value<string>(ak.jp(2102489046)), error.Value<int?>(ak.jp(2102489024))));
                    // After a failed command the state is refreshed so it matches the device; a
                    // failed refresh does not trigger another one.
                    if (method != ak.jp(2102488190)) Refresh();
                    return;
                }

                if (method != ak.jp(2102488190)) return;

                JArray arr = obj[ak.jp(2102489037)] as JArray;
                // Only refresh replies carry values; a result array shorter than refreshProps is
                // ignored entirely.
                if (arr == null || arr.Count < refreshProps.Length) return;

                Dictionary<string, string> dict = new Dictionary<string, string>();
                for (int i = 0; i < refreshProps.Length; i++) dict[refreshProps[i]] = value(arr[i]);

                // The first successful refresh marks the light ready and available and is reported
                // with a null "before".
                bool fresh = !isReady;
                SetReady(true);
                isAvailable = true;
                WriteState(dict);
                Owner.updateBulb(this, fresh ? null : before);
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488632) + ID, e); }
        }

        /// <summary>
        /// strings without quotes, other tokens as compact JSON
        /// </summary>
        private static string value(JToken val)
        {
            // Null becomes an empty string, which WriteState skips, so a missing value keeps the
            // previous one in _last.
            if (val == null || val.Type == JTokenType.Null) return string.Empty;
            if (val.Type != JTokenType.String) return val.ToString(Formatting.None);
            return (string)val;
        }

        /// <summary>
        /// tolerant: unknown values become 0
        /// </summary>
        private static int number(Dictionary<string, string> p, string key)
        {
            // Missing keys and anything that is not a plain integer give 0; for example "12.5" and
            // "abc" both give 0.
            return p.TryGetValue(key, out string v)
                && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                ? x : 0;
        }

        internal void WriteState(Dictionary<string, string> p)
        {
            onConsole?.Invoke(ak.jp(2102488600) + ID);

            try
            {
                foreach (var kv in p.Where(kv => !string.IsNullOrEmpty(kv.Value)))
                    _last[kv.Key] = kv.Value;

                string power;
                // Power is read only from this update, not from _last, so _power changes only when
                // the device reports it.
                p.TryGetValue(ak.jp(2102487263), out power);
                SetFlowing(number(_last, ak.jp(2102487583)) == 1);
                SetNightLight(number(_last, ak.jp(2102487561)) == 1);

                // In night-light mode a positive alternate brightness value is used instead of the
                // main one.
                int bright = isNightLight && number(_last, ak.jp(2102487679)) > 0
                    ? number(_last, ak.jp(2102487679))
                    : number(_last, ak.jp(2102487243));

                double i = bright > 0 ? IScale.fromDevice(bright) : 0;

                bool on;
                bool dirty;
                bool colorEcho;
                bool brightEcho;
                double level;
                lock (_syncRoot)
                {
                    if (!string.IsNullOrEmpty(power))
                    {
                        _power = power == ak.jp(2102485231);
                        // Reported off clears _reliable; reported on sets it only when no power
                        // command is outstanding.
                        if (!_power) _reliable = false; else if (_ackGen == _powerGen) _reliable = true;
                    }

                    DateTime now = DateTime.UtcNow;

                    // While a send is recent or still pending, the device's reports may show the
                    // old value, so they must not overwrite the new local one. For example a
                    // colour sent at t and an older colour reported at t + 1 s is ignored.
                    colorEcho = (now - _colorTime).TotalMilliseconds < cSettleMs || _awaits.ContainsKey(ak.jp(2102487589));
                    brightEcho = (now - _brightTime).TotalMilliseconds < cSettleMs || _awaits.ContainsKey(ak.jp(2102487243));

                    // A reported brightness of 0 never replaces _level, so the last positive level
                    // survives.
                    if (bright > 0 && !brightEcho) _level = i;
                    // Once power is confirmed and no colour is settling, a pending colour change
                    // no longer forces a resend.
                    if (_reliable && !colorEcho) _colorDirty = false;
                    on = _power;
                    dirty = _colorDirty;
                    level = _level;
                }

                // Colour, temperature and mode are taken from the device only when nothing local
                // is waiting or settling.
                if (!dirty && !colorEcho)
                {
                    int colorMode = number(_last, ak.jp(2102487862)), ct = number(_last, ak.jp(2102487845));
                    if (isCCT && ct > 0) T = ct;

                    // Colour mode 1 takes the packed RGB value and converts it to hue and
                    // saturation; mode 3 takes hue and saturation directly.
                    if (isColor && colorMode == 1 && _last.ContainsKey(ak.jp(2102487852)))
                    {
                        SOLNOTECLightDevice.extractRGB(this, number(_last, ak.jp(2102487852)));
                        SOLNOTECLightDevice.RGBtoHSV(this);
                    }
                    else if (isColor && colorMode == 3)
                    {
                        H = HScale.fromDevice(number(_last, ak.jp(2102487834)));
                        S = SScale.fromDevice(number(_last, ak.jp(2102487808)));
                    }

                    if (isColor && (colorMode == 1 || colorMode == 3)) Mode = SOLNOTECLightMode.hsv;
                    else if (isCCT && colorMode == 2) Mode = SOLNOTECLightMode.cct;
                    else if (!isColor) Mode = SOLNOTECLightMode.cct;
                }

                isOn = on;
                // Non-dimmable lights show 1 when on; off always shows 0.
                I = isOn ? (isDimmable ? level : 1) : 0;
            }
            catch (Exception e) { onException?.Invoke(ak.jp(2102488600) + ID, e); }
        }

        #endregion

        #region Control

        /// <summary>
        /// Restores the last positive level and always includes a power-on command.
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102488692), ID, TT));

            double level;
            lock (_syncRoot) level = _level;

            isOn = true;
            I = isDimmable ? level : 1;
            sendState(false, true);
        }

        /// <summary>
        /// Switching off drops pending colour and brightness and starts a new power generation; a
        /// dropped colour is marked for sending at the next switch on.
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102488666), ID, TT));

            isOn = false;
            I = 0;

            int id;
            lock (_syncRoot)
            {
                if (_awaits.Remove(ak.jp(2102487589))) _colorDirty = true;
                _awaits.Remove(ak.jp(2102487243));
                _reliable = false;
                id = ++_powerGen;
            }
            Enqueue(ak.jp(2102487263), ak.jp(2102488982), withTransition(new JArray { ak.jp(2102485217) }), id);
        }

        /// <summary>
        /// set.toggle()
        /// </summary>
        public void setToggle()
        {
            onConsole?.Invoke(ak.jp(2102488767) + ID);
            if (isOn) setOff();
            else setOn();
        }

        /// <summary>
        /// A level that maps to 0 on the device switches off, a non-dimmable light only switches
        /// on, and otherwise the level is stored and only brightness is sent.
        /// </summary>
        public override void setI()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102488728), ID, I, TT));

            if (IScale.toDevice(I) <= 0)
            {
                setOff();
                return;
            }

            if (!isDimmable)
            {
                setOn();
                return;
            }

            lock (_syncRoot) _level = I;

            isOn = true;
            sendState(true, false);
        }

        public override void setH()
        {
            onConsole?.Invoke(ak.jp(2102488803) + ID);
            applyColor();
        }

        public override void setS()
        {
            onConsole?.Invoke(ak.jp(2102488793) + ID);
            applyColor();
        }

        public override void setHSV()
        {
            onConsole?.Invoke(ak.jp(2102489399) + ID);
            applyColor();
        }

        /// <summary>
        /// set.t()
        /// </summary>
        public override void setT()
        {
            onConsole?.Invoke(ak.jp(2102489363) + ID);
            applyCct();
        }

        public override void setTV()
        {
            onConsole?.Invoke(ak.jp(2102489353) + ID);
            applyCct();
        }

        /// <summary>
        /// set.rgb()
        /// </summary>
        public override void setRGB()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489446), ID, R, G, B));
            if (!isColor) return;

            // The conversion to hue and saturation may change I, so the level is saved around it.
            double level = I;
            SOLNOTECLightDevice.RGBtoHSV(this);
            I = level;
            applyColor();
        }

        private void applyColor()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489523), ID, H, S, I));
            if (!isColor) return;
            if (I > 0) isOn = true;

            double level = rememberLevel(I);
            I = 1;
            SOLNOTECLightDevice.HSVtoRGB(this);
            I = isOn ? level : 0;
            Mode = SOLNOTECLightMode.hsv;

            if (isOn) sendState(true, false);
        }

        /// <summary>
        /// Clamps the temperature into the model range, for example 9000 into 2700–6500 gives 6500,
        /// and sends it only while the light is on.
        /// </summary>
        private void applyCct()
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489497), ID, T, I));
            if (!isCCT) return;
            if (I > 0) isOn = true;

            double level = rememberLevel(I);
            T = Math.Max(cct.min, Math.Min(cct.max, T));
            I = isOn ? level : 0;
            Mode = SOLNOTECLightMode.cct;

            if (isOn) sendState(true, false);
        }

        /// <summary>
        /// remembers a positive level, marks the colour for sending and returns the remembered level
        /// </summary>
        private double rememberLevel(double level)
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489573), ID, level));
            lock (_syncRoot)
            {
                if (level > 0) _level = level;
                _colorDirty = true;
                if (isOn) _colorTime = DateTime.UtcNow;
                return _level;
            }
        }

        /// <summary>
        /// Turns the current local state into commands: a power-on when asked for or power is
        /// unconfirmed, one colour command when colour is dirty, and brightness when dim is set or
        /// colour changed.
        /// </summary>
        private void sendState(bool dim, bool power)
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489545), ID, dim, power, Mode));
            bool dirty;
            JArray p;
            bool reliable;
            int gen;
            lock (_syncRoot)
            {
                dirty = _colorDirty;
                reliable = _reliable;
                gen = _powerGen;
                // The dirty flag is cleared under the lock together with opening the settle
                // windows, so a reply arriving meanwhile does not overwrite the new colour.
                _colorDirty = false;
                if (dirty)
                {
                    if (isCCT || isColor)
                        _colorTime = DateTime.UtcNow;
                }

                if (isDimmable && (dim || dirty))
                    _brightTime = DateTime.UtcNow;
            }

            if (power || !reliable)
            {
                p = withTransition(new JArray { ak.jp(2102485231) });
                // With a pending colour, the power-on also carries a mode number: 1 for
                // temperature, 3 when the hue-saturation method is supported, otherwise 2.
                if (dirty) p.Add(Mode == SOLNOTECLightMode.cct && isCCT ? 1 : support(ak.jp(2102488037)) ? 3 : 2);
                Enqueue(ak.jp(2102487263), ak.jp(2102488982), p, gen);
            }

            // Temperature mode sends T; colour lights send hue modulo 360 and saturation when that
            // method is supported, or else the packed RGB value, which is at least 1.
            if (dirty && Mode == SOLNOTECLightMode.cct && isCCT)
                Enqueue(ak.jp(2102487589), ak.jp(2102488006), withTransition(new JArray { T }), 0);
            else if (dirty && isColor && support(ak.jp(2102488037)))
                Enqueue(ak.jp(2102487589), ak.jp(2102488037), withTransition(new JArray { (int)(HScale.toDevice(H) % 360L), (int)SScale.toDevice(S) }), 0);
            else if (dirty && isColor)
                Enqueue(ak.jp(2102487589), ak.jp(2102488059), withTransition(new JArray { Math.Max(1L, SOLNOTECLightDevice.createRGB(this)) }), 0);

            // Brightness is sent even when only the colour changed, since the colour was computed
            // at full level.
            if (isDimmable && (dim || dirty))
            {
                Enqueue(ak.jp(2102487243), ak.jp(2102488023), withTransition(new JArray { brightValue() }), 0);
            }
        }

        /// <summary>
        /// Adds the transition effect and duration in ms: at TT of 30 or more one effect word and
        /// TT itself, below that the other word and 30. For example TT 0 gives 30 and TT 500 gives
        /// 500.
        /// </summary>
        private JArray withTransition(JArray p)
        {
            onConsole?.Invoke(string.Format(ak.jp(2102489104), ID, TT));
            p.Add(TT >= cMinFadeMs ? ak.jp(2102489186) : ak.jp(2102489207));
            p.Add((int)Math.Max(cMinFadeMs, Math.Min(int.MaxValue, TT)));

            return p;
        }

        private int brightValue()
        {
            onConsole?.Invoke(ak.jp(2102489197) + ID);
            double level;
            lock (_syncRoot) level = _level;
            // Never below 1, so a brightness command on its own cannot be used to switch the light
            // off.
            return (int)Math.Max(1L, IScale.toDevice(level));
        }

        private void onTcpInvalidAddress(Exception e)
        {
            onConsole?.Invoke(ak.jp(2102489162) + ID + ak.jp(2102489277) + Address + ak.jp(2102485036) + e.Message);
        }
        #endregion
    }
}
