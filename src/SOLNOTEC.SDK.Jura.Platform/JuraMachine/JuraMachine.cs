/*
 * Drives a networked coffee machine over a framed TCP text protocol and presents it as an
 * appliance with settings, a temperature mode, status text and start/stop. open or pair first
 * closes any link, then calls connect, which builds a transport whose callbacks route link, drop,
 * heartbeat and received bytes back into this class. Each link queues a handshake on the thread
 * pool that either pairs or authenticates with the held secret, then marks the machine ready.
 * Incoming frames are either unsolicited status and drink-state updates or the reply to the single
 * outstanding request, which is serialised by _requestLock and handed back through _replyEvent.
 * Pairing flags and status bits feed derive, which sets status, statusText and the
 * can-start/stop/control flags before onUpdate fires; shared fields are guarded by _lock, and
 * _generation lets a late handshake see that a close has superseded it.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public partial class JuraMachine : SOLNOTEC.BaseClass.SOLNOTECApplianceDevice
    {
        /* Default TCP port */
        public const int cPort = 51515;

        /// <summary>
        /// Keys matching the ids of the settings and the mode built in the constructor; the lookups
        /// below use the same text as literals.
        /// </summary>
        public const string cWater = "water";
        public const string cStrength = "strength";
        public const string cMilk = "milk";
        public const string cFoam = "foam";
        public const string cTemperature = "temperature";
        public const string cDrinkFinished = "Drink Finished";

        /// <summary>
        /// Raised after most state changes, from whichever thread made the change: the transport's
        /// receive path, a thread-pool handshake or refresh, or the caller of a setter.
        /// </summary>
        public System.Action<JuraMachine> onUpdate;
        /// <summary>
        /// Receives each alert name newly raised by the status bits, and "Coffee Ready" when a
        /// drink reaches its completion state.
        /// </summary>
        public System.Action<JuraMachine, string> onAlert;
        /// <summary>
        /// Receives readable failure messages, such as a refused pairing, a missing counter page or
        /// a drink the machine would not start.
        /// </summary>
        public System.Action<string> onError;
        /// <summary>
        /// Receives the credential whenever the handshake yields a new secret or the drink codes
        /// change afterwards; passing it back to open reconnects without pairing.
        /// </summary>
        public System.Action<JuraMachine, string> onPaired;

        public JuraMachine(string address)
        {
            string host;
            int port;
            // Address Port and Address come from the split of the given address; the port is also
            // used to build the ID below.
            SOLNOTECJura.split(address, out host, out port);
            Address = host;
            setPort(port);
            Manufacturer = "Jura";
            Model = "Coffee Machine";
            applianceType = "Coffee Machine";
            ID = $"Coffee-Jura-{new string((host + (port == cPort ? string.Empty : $":{port}")).Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '-').ToArray())}";
            Name = "Jura Coffee Machine";
            // The alert catalogue is every distinct status-bit alert plus the completion alert
            // that onDrinkState raises.
            alerts = statusAlerts.Values.Distinct().ToList();
            alerts.Add("Coffee Ready");
            // setSettingValue clamps values to these min/max ranges, and selectDrink overwrites
            // water, milk and foam from the chosen drink's limits.
            settings = new List<SOLNOTEC.BaseClass.SOLNOTECApplianceSetting>
            {
                // Water in ml.
                new SOLNOTEC.BaseClass.SOLNOTECApplianceSetting { id = "water",    name = "Water Amount", isNumber = true, min = 15, max = 300, step = 5, units = "ml", value = 40 },
                new SOLNOTEC.BaseClass.SOLNOTECApplianceSetting { id = "strength", name = "Coffee Strength", isNumber = true, min = 1, max = 10, step = 1, units = "", value = 5 },
                // Milk and foam in seconds.
                new SOLNOTEC.BaseClass.SOLNOTECApplianceSetting { id = "milk", name = "Milk", isNumber = true, min = 0, max = 60, step = 1, units = "sec", value = 0 },
                new SOLNOTEC.BaseClass.SOLNOTECApplianceSetting { id = "foam", name = "Foam", isNumber = true, min = 0, max = 60, step = 1, units = "sec", value = 0 }
            };
            // The choices come from cTemperatures, whose index setStart passes to brew as the
            // temperature byte.
            modes = new List<SOLNOTEC.BaseClass.SOLNOTECApplianceMode>
            {
                new SOLNOTEC.BaseClass.SOLNOTECApplianceMode { id = "temperature", name = "Coffee Temperature", choices = cTemperatures.ToList(), value = "normal" }
            };
            hasCycle = true;
            hasStage = true;
            hasStart = true;
            hasStop = true;
            // Nothing is known until a handshake or status frame arrives, so the device starts
            // unknown and unavailable.
            status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.unknown;
            statusText = "Not connected";
            isAvailable = false;
        }

        /// <summary>
        /// Order matters: setStart sends a choice's position in this array (0, 1 or 2) to the
        /// machine.
        /// </summary>
        public static readonly string[] cTemperatures = { "low", "normal", "high" };

        /* -------- Public State -------- */
        int _port = cPort;

        public int Port { get { return _port; } }

        void setPort(int v) { _port = v; }

        /* Stored so that reconnecting needs no pairing - consumers persist this */
        public string credential { get { return _secret.Length == 0 ? string.Empty : _hostName + "," + _secret + ";" + drinkCodes; } }

        /// <summary>
        /// Set by open and pair, trimmed; it is placed first in the handshake's PW command.
        /// </summary>
        string _pin = string.Empty;

        /* PIN sent with the handshake */
        public string pin { get { return _pin; } }

        void setPin(string v) { _pin = v; }

        /// <summary>
        /// pairingHost keeps only letters, digits, '.' and '-' of this name and appends a UTC
        /// timestamp.
        /// </summary>
        string _connectionName = "JURA CLARISSA";

        /* Name the pairing announces, before a timestamp is added */
        public string connectionName { get { return _connectionName; } set { _connectionName = value; } }

        /// <summary>
        /// Used as the handshake's reply timeout while pairing; a handshake with a saved secret
        /// waits 15 seconds instead.
        /// </summary>
        int _pairSeconds = 60;

        /* Seconds to hold the pairing window before abandoning it */
        public int pairSeconds { get { return _pairSeconds; } set { _pairSeconds = value; } }

        bool _isPaired;

        public bool isPaired { get { return _isPaired; } }

        void setPaired(bool v) { _isPaired = v; }

        bool _isPairing;

        public bool isPairing { get { return _isPairing; } }

        void setPairing(bool v) { _isPairing = v; }

        /// <summary>
        /// Set by setNotPaired and cleared by open and pair; while set, derive leaves statusText
        /// alone so the refusal text stays visible.
        /// </summary>
        bool _pairRefused;

        public bool pairRefused { get { return _pairRefused; } }

        void setPairRefused(bool v) { _pairRefused = v; }

        bool _isBrewing;

        public bool isBrewing { get { return _isBrewing; } }

        void setBrewing(bool v) { _isBrewing = v; }

        /// <summary>
        /// -1 means unknown; a brew start sets 0, completion sets 100, and drink-state frames
        /// update it only with values up to 100.
        /// </summary>
        int _percent = -1;

        /* Percent done for the brew in progress, from the status stream */
        public int percent { get { return _percent; } }

        void setPercent(int v) { _percent = v; }

        string _articleNumber = string.Empty;

        public string articleNumber { get { return _articleNumber; } set { _articleNumber = value; } }

        /// <summary>
        /// Raw hex text of the last status frame, compared with the next frame to decide whether
        /// anything changed.
        /// </summary>
        string _statusBits = string.Empty;

        public string statusBits { get { return _statusBits; } }

        void setStatusBits(string v) { _statusBits = v; }

        /// <summary>
        /// Replaced as a whole on each changed status frame, holding the names of all alert bits
        /// currently set.
        /// </summary>
        List<string> _activeAlerts = new List<string>();

        public List<string> activeAlerts { get { return _activeAlerts; } }

        void setActiveAlerts(List<string> v) { _activeAlerts = v; }

        /* -------- Drink Memory -------- */
        public List<JuraDrink> drinks
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate while setDrinks
                // swaps the list; the JuraDrink objects themselves are shared.
                lock (_lock) { return _drinks.ToList(); }
            }
        }

        /// <summary>
        /// Counter 0 from readCounters; stays -1 until counters have been read.
        /// </summary>
        int _totalDrinks = -1;

        public int totalDrinks { get { return _totalDrinks; } }

        void setTotalDrinks(int v) { _totalDrinks = v; }

        /* Remaining until the Clean / Filter / Descale wizards are due */
        int _cleaningPercent = -1;

        /// <summary>
        /// -1 until readMaintenance succeeds, and also when the machine reports 255 for the value.
        /// </summary>
        public int cleaningPercent { get { return _cleaningPercent; } }

        void setCleaningPercent(int v) { _cleaningPercent = v; }

        int _filterPercent = -1;

        public int filterPercent { get { return _filterPercent; } }

        void setFilterPercent(int v) { _filterPercent = v; }

        int _descalePercent = -1;

        public int descalePercent { get { return _descalePercent; } }

        void setDescalePercent(int v) { _descalePercent = v; }

        /// <summary>
        /// Consulted by drinkName when setDrinks builds the inventory and when drink-state frames
        /// name the running cycle.
        /// </summary>
        Dictionary<int, string> _drinkNames = new Dictionary<int, string>();

        /* Customised recipe names, keyed by machine code */
        public Dictionary<int, string> drinkNames { get { return _drinkNames; } set { _drinkNames = value; } }

        /* -------- Commands (background) -------- */
        readonly object _lock = new object();

        /// <summary>
        /// Held for the whole of request so only one reply prefix is awaited at a time; _lock is
        /// taken only briefly inside it.
        /// </summary>
        readonly object _requestLock = new object();

        /// <summary>
        /// Reset before each request is sent and set by onLine when a matching reply arrives.
        /// </summary>
        readonly System.Threading.ManualResetEvent _replyEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Reset by connect and set either after a successful handshake or by setNotPaired, so a
        /// waiter wakes on refusal as well as success.
        /// </summary>
        readonly System.Threading.ManualResetEvent _readyEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Reassembles frames across received chunks; cleared on each connect and link so a partial
        /// frame from an older link is dropped.
        /// </summary>
        readonly JuraWire.Reader _reader = new JuraWire.Reader();

        /// <summary>
        /// setDrinks swaps in a new list rather than editing this one; readCounters updates each
        /// drink's count in place.
        /// </summary>
        List<JuraDrink> _drinks = new List<JuraDrink>();

        /// <summary>
        /// Lower-case prefix of the reply being awaited, or null when no request is waiting, in
        /// which case onLine ignores ordinary replies.
        /// </summary>
        string _replyPrefix;

        string _reply;

        /// <summary>
        /// Announced hex-encoded in the handshake and stored as the first part of the credential.
        /// </summary>
        string _hostName = string.Empty;

        /// <summary>
        /// Empty means no credential: the next handshake pairs instead of authenticating, and
        /// derive reports "Not connected".
        /// </summary>
        string _secret = string.Empty;

        bool _disposed;

        /// <summary>
        /// Last time a completion state was seen; derive reports the drink as finished for fifteen
        /// seconds after it.
        /// </summary>
        System.DateTime _completedAt = System.DateTime.MinValue;

        /* Alerts the previous poll reported, to notice raisings */
        readonly System.Collections.Generic.HashSet<string> _raisedAlerts = new System.Collections.Generic.HashSet<string>();

        /* Alert named by each status bit */
        static readonly Dictionary<int, string> statusAlerts = new Dictionary<int, string>
        {
            { 0, "Heating" }, { 1, "Pre-Clean" }, { 2, "Grinding" }, { 3, "Compressing" },
            { 4, "Cleaning" }, { 5, "Cleaning - Cycle Active" }, { 6, "Cleaning - Insert Tablet" },
            { 8, "Add Milk / Press Center" }, { 10, "Press Center Key" },
            { 20, "Add Descaler" }, { 21, "Descaling Starting" }, { 30, "Filter Replaced" },
            { 32, "Add Cleaning Tablet" }, { 33, "Cleaning Starting" }, { 34, "Cleaning Running" },
            { 35, "Empty Waste Container" }, { 40, "Insert Filter" }, { 41, "Filter Starting" }
        };

        /* Status bits that mean a start is not safe. */
        static readonly System.Collections.Generic.HashSet<int> blockingBits = new System.Collections.Generic.HashSet<int> { 0, 1, 2, 3, 4, 5, 6, 8, 17, 20, 21, 29, 30, 40, 47 };


        /* ============================================================
         *  Discovery output
         * ============================================================ */

        /* Called by the discovery sweep. */
        internal void applyFound(JuraFound b)
        {
            // Only non-empty or positive fields overwrite current values; a serial also replaces
            // the address-based ID, so article 15084 with serial 12345 gives
            // Coffee-Jura-15084-12345.
            onConsole?.Invoke($"Jura machine drink marker found: {b}");

            if (b.name.Length > 0) Name = b.name;
            if (b.firmware.Length > 0) FirmwareVersion = b.firmware;
            if (b.article > 0) articleNumber = b.article.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (b.serial > 0)
            {
                SerialNumber = b.serial.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ID = $"Coffee-Jura-{b.article}-{b.serial}";
            }
        }


        /* ============================================================
         *  Connection
         * ============================================================ */

        /*
         * Open using a persisted credential - no pairing needed. When asked to
         * wait, returns true once the machine has answered the handshake.
         */
        public bool open(string savedCredential, string machinePin = "", int wait = 0)
        {
            onConsole?.Invoke($"Jura machine '{Name}' starting connection using {(string.IsNullOrEmpty(savedCredential) ? "default credential" : "saved credential")}");

            lock (_lock)
            {
                // The credential has the form host,secret;codes, so "pc,AB12;02,0B" gives host
                // "pc", secret "AB12" and drink codes "02,0B".
                string cred = (savedCredential ?? string.Empty).Trim();
                int semi = cred.IndexOf(';');
                string codes = semi >= 0 ? cred.Substring(semi + 1) : string.Empty;
                if (semi >= 0) cred = cred.Substring(0, semi);

                setPin((machinePin ?? string.Empty).Trim());
                setPairRefused(false);

                // A comma must come after at least one character; with none, or a leading comma,
                // host and secret are both left empty and no connection is made.
                int comma = cred.IndexOf(',');
                _hostName = comma > 0 ? cred.Substring(0, comma) : string.Empty;
                _secret = comma > 0 ? cred.Substring(comma + 1) : string.Empty;

                // Saved codes only seed an empty inventory; a list already loaded is kept.
                if (_drinks.Count == 0) setDrinks(codes);
            }

            // Closing first drops any previous transport and moves the generation on, so a
            // handshake still running for the old link discards its result.
            close();
            // Without a secret there is nothing to authenticate with, so pair must be used
            // instead.
            if (_secret.Length == 0)
            {
                statusText = "Not connected";
                onUpdate?.Invoke(this);
                return false;
            }

            connect(); 
            // With wait at zero or below this returns true at once; otherwise true only means the
            // handshake finished, since a refusal also sets the ready event, so isPaired or
            // pairRefused tells which.
            return wait <= 0 || waitReady(wait);
        }

        /* Pair by holding the machine open; the credential arrives later. */
        public void pair(string machinePin = "")
        {
            onConsole?.Invoke($"Jura machine '{Name}' starting connection without a credential for pairing");

            // Closed before the pairing state is written, so no earlier handshake sees the cleared
            // secret.
            close();
            
            lock (_lock)
            {
                // A null argument falls back to the PIN already held; the default empty string
                // replaces it.
                setPin((machinePin ?? pin ?? string.Empty).Trim());
                _secret = string.Empty;
                // Each pairing announces a freshly timestamped name, which becomes the host part
                // of the credential.
                _hostName = pairingHost();
                setPairRefused(false);
            }
            
            connect();
        }

        /* Block until the machine answers a handshake, or the time runs out. */
        public bool waitReady(int seconds)
        {
            onConsole?.Invoke($"Jura machine '{Name}' wait up to {seconds} seconds for ready");
            // Returns true when the event is set by a handshake, whether it succeeded or was
            // refused, and false on timeout.
            return _readyEvent.WaitOne(System.TimeSpan.FromSeconds(seconds));
        }

        /* Display name the PC announces. */
        string pairingHost()
        {
            onConsole?.Invoke($"Jura machine '{Name}' building pairing host");

            // The default connection name "JURA CLARISSA" loses its space, giving JURACLARISSA
            // followed by a dash and the UTC time as yyyyMMddHHmmss.
            string cleaned = new string((connectionName ?? "gokoffee.local").Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
            return $"{cleaned}-{System.DateTime.UtcNow:yyyyMMddHHmmss}";
        }


        /* ============================================================
         *  TCP
         * ============================================================ */

        int _generation;
        SOLNOTEC.Support.SOLNOTECTcp _tcp;

        void connect()
        {
            onConsole?.Invoke($"Jura machine '{Name}' connecting to machine {Address }:{Port} ");

            lock (_lock)
            {
                // A disposed device never opens a new link.
                if (_disposed) return;
                // Reset here so waitReady waits for this link's handshake, not an earlier one.
                _readyEvent.Reset();
                _reader.clear();
                // The transport reconnects on its own after drops, and each new link fires
                // onLinked again, so the handshake repeats on every reconnect.
                _tcp = new SOLNOTEC.Support.SOLNOTECTcp() { autoReconnect = true, reconnectDelay = 20, connectTimeout = 5, heartbeatInterval = 15, heartbeatTimeout = 10, traceRx = false, onConsole = onConsole, onException = onException };
                _tcp.onConnected = onLinked;
                _tcp.onDisconnected = onDropped;
                _tcp.onRx = onBytes;
                _tcp.onHeartbeat = onBeat;
                _tcp.Link(Address, Port, false);
            }
        }

        public void close()
        {
            onConsole?.Invoke($"Jura machine '{Name}' closing initiated");

            SOLNOTEC.Support.SOLNOTECTcp c;
            lock (_lock)
            {
                // Swapping under the lock means send and request see no transport from here on;
                // disposal happens outside the lock.
                c = _tcp; _tcp = null;
                // Any handshake that captured the old generation discards its result when it
                // finishes.
                _generation++;
                setPaired(false); setPairing(false);
            }
            if (c == null) return;

            // An empty-body frame is sent before disposal; a failure is reported and disposal
            // still happens.
            try { c.TxSend(JuraWire.frame(string.Empty, -1)); } catch (System.Exception x) { onException?.Invoke($"Jura machine '{Name}' closing", x); }
            c.Dispose();
        }

        void onLinked()
        {
            onConsole?.Invoke($"Jura machine '{Name}' link handler");

            int gen;
            // The generation captured here ties the queued handshake to this link.
            lock (_lock) { _reader.clear(); gen = _generation; }

            /* Handshake off the transport thread, since it waits for the reply. */
            System.Threading.ThreadPool.QueueUserWorkItem(_ => handshake(gen));
        }

        void onDropped()
        {
            onConsole?.Invoke($"Jura machine '{Name}' dropped initiated");

            // Pairing and brewing flags are cleared on every drop.
            lock (_lock) { setPaired(false); setPairing(false); setBrewing(false); }
            // Repeated drops while already unavailable produce no further update.
            if (!isAvailable) return;
            isAvailable = false;
            derive();
            onUpdate?.Invoke(this);
        }

        /* Handshake after each link; pairs when no credential is held */
        void handshake(int gen)
        {
            // Runs once per link on the thread pool; whether it pairs or authenticates depends
            // only on whether a secret is held.
            onConsole?.Invoke($"Jura machine '{Name}' service handshake start {(_secret.Length == 0 ? "for pairing" : "with saved credential")}");
            try
            {
                bool pairing = _secret.Length == 0;
                if (pairing)
                {
                    // Covers a reconnect during pairing without a host name chosen by pair.
                    if (_hostName.Length == 0) _hostName = pairingHost();
                    setPairing(true);
                    statusText = "Holding open for pairing";
                    onUpdate?.Invoke(this);
                }

                // Each character becomes two hex digits of its code, so "pc" is sent as 7063.
                string name = string.Concat(_hostName.Select(c => ((int)c).ToString("X2")));

                // Waits pairSeconds while pairing, giving time to confirm on the machine, and 15
                // seconds otherwise.
                string reply = request(
                    "PW" + pin + "," + name + "," + _secret,
                    "pw", pairing ? pairSeconds : 15);

                setPairing(false);

                /* Gone by now - a close moved the counter on and another connect
                 * owns the state this would be writing over. */
                if (gen != _generation) return;

                // A timeout while authenticating only reports the error; the link stays up and the
                // ready event is not set.
                if (reply == null)
                {
                    onError?.Invoke(pairing ? Name + " is not accepting a pairing" : Name + " did not answer the pairing handshake");
                    if (pairing) setNotPaired("Not connected");
                    return;
                }

                reply = reply.Trim();
                // Text after the first colon becomes the new secret; a bare "pw:" keeps the
                // current secret but still counts as success.
                if (reply.StartsWith("pw:", System.StringComparison.OrdinalIgnoreCase))
                {
                    int colon = reply.IndexOf(':');
                    if (colon > 0 && reply.Length > colon + 1)
                    {
                        _secret = reply.Substring(colon + 1);
                        onPaired?.Invoke(this, credential);
                    }
                    setPaired(true);
                    isAvailable = true;
                    lastSeen = System.DateTime.Now;

                    // Codes are compared around inventory so the credential is reported again only
                    // when the drink list changed.
                    string before = drinkCodes;
                    inventory();
                    if (drinkCodes != before) onPaired?.Invoke(this, credential);

                    // Set only after the inventory has loaded, so a waiting open returns with
                    // drinks already known.
                    _readyEvent.Set();
                    derive();
                    onUpdate?.Invoke(this);
                    return;
                }

                // Text past the fifth character, colons trimmed, is the refusal code; an empty
                // code or "cs" triggers the PIN hint when no PIN was given.
                string code = reply.Length > 5 ? reply.Substring(5).Trim(':') : string.Empty;
                if (code == string.Empty || code == "cs")
                {
                    onError?.Invoke(Name + " refused the connection: " + (pin.Length == 0 ? "enter the 4-digit PIN the machine displays" : string.Empty));
                    setNotPaired("Wrongly paired");
                }
                else
                {
                    onError?.Invoke(Name + " refused the connection (" + reply + ")");
                    setNotPaired("Wrongly paired");
                }
            }
            catch (System.Exception x) { onException?.Invoke($"Jura machine '{Name}' service handshake error", x); }
        }

        void setNotPaired(string text)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting reply to '{text}'");

            // Closing disposes the transport, so its auto-reconnect stops and the refused
            // credential is not retried.
            close();
            setPairRefused(true);
            statusText = text;
            status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.unknown;
            // Wakes any waitReady caller so it does not wait out its full timeout on a refusal.
            _readyEvent.Set(); 
            onUpdate?.Invoke(this);
        }

        public void Dispose()
        {
            onConsole?.Invoke($"Jura machine '{Name}' disposing");

            // The flag is set before close so no connect can start a new link afterwards.
            _disposed = true; close();
        }


        /* ============================================================
         *  Framed exchange
         * ============================================================ */

        /* Frame and send, using the current open handle. */
        bool send(string b)
        {
            // Returns false when no transport is open; PW commands are masked in the log because
            // they carry the PIN and secret.
            onConsole?.Invoke($"Jura machine '{Name}' sending '{(b.StartsWith("PW") ? "PW...credentials" : b)}'");
            SOLNOTEC.Support.SOLNOTECTcp c;
            lock (_lock) { c = _tcp; }
            return c != null && c.TxSend(JuraWire.frame(b, -1));
        }

        /* Send a command and wait for the first reply whose text begins with the
         * given prefix (case-insensitive). */
        public string request(string command, string replyPrefix, int seconds = 6)
        {
            onConsole?.Invoke($"Jura machine '{Name}' sending '{(command.StartsWith("PW") ? "PW...credentials" : command)}'");

            lock (_requestLock)
            {
                // Prefix and event are reset before sending so a reply arriving immediately is not
                // lost.
                lock (_lock) { _replyPrefix = (replyPrefix ?? string.Empty).ToLowerInvariant(); _reply = null; _replyEvent.Reset(); }
                if (!send(command)) { lock (_lock) { _replyPrefix = null; } return null; }

                // Returns null after a timeout, since _reply stays null unless a matching frame
                // arrived.
                _replyEvent.WaitOne(System.TimeSpan.FromSeconds(seconds));
                // Clearing the prefix stops later frames from overwriting the reply once the
                // caller has it.
                lock (_lock) { _replyPrefix = null; onConsole?.Invoke($"Jura machine '{Name}' reply is '{(shown(_reply) ?? "None")}'"); return _reply; }
            }
        }

        /* Pairing replies carry the credential, so they are not logged. */
        static string shown(string text)
        {
            // Any reply starting with "pw", in any case, is masked.
            return text != null && text.StartsWith("pw", System.StringComparison.OrdinalIgnoreCase) ? "pw...credentials" : text;
        }

        void onBytes(byte[] b)
        {
            onConsole?.Invoke($"Jura machine '{Name}' chunk: {b.Length} bytes");

            // Each reassembled frame is handled on its own, so an exception in one is reported and
            // the rest are still processed.
            foreach (string frame in _reader.add(b))
                try { onLine(frame); }
                catch (System.Exception x) { onException?.Invoke($"Jura machine '{Name}' frame '{shown(frame)}'", x); }
        }

        void onLine(string line)
        {
            onConsole?.Invoke($"Jura machine '{Name}' frame '{shown(line)}'");
            lastSeen = System.DateTime.Now;

            // Status, drink-state and brew-start frames are handled first and never satisfy a
            // pending request; for the first two the payload starts after the fourth character.
            if (line.StartsWith("at"))        { onStatusBytes(line.Substring(4)); return; }   /* status bytes     */
            if (line.StartsWith("as"))        { onDrinkState(line.Substring(4)); return; }    /* drink state      */
            if (line == "tq")                 { onBrewStarted(); return; }                    /* brew began       */
            // Three-character frames of '@' and two capitals are dropped before reply matching.
            if (line.Length == 3 && line[0] == '@' && char.IsUpper(line[1]) && char.IsUpper(line[2]))
                return;

            lock (_lock)
            {
                if (_replyPrefix == null) return;

                string l = line.ToLowerInvariant();
                // A frame matches when it starts with the awaited prefix, ignoring case, or with
                // "!r:", which ends any pending request.
                if (!l.StartsWith(_replyPrefix) && !l.StartsWith("!r:")) return;

                _reply = line;
                _replyEvent.Set();
            }
        }


        /* ============================================================
         *  Drink inventory
         * ============================================================ */

        /* Codes of the drinks on offer, as kept in the credential. */
        public string drinkCodes
        {
            // Two upper-case hex digits per drink, so codes 2 and 11 give "02,0B".
            get { lock (_lock) { return string.Join(",", _drinks.Select(d => d.code.ToString("X2"))); } }
        }

        void setDrinks(string list)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting available drinks to '{(list)}'");

            List<JuraDrink> fresh = new List<JuraDrink>();
            // Parts are hex; only codes from 1 to 63 are kept, so "02, 0B,zz,40" yields codes 2
            // and 11.
            foreach (string part in (list ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int code;
                if (int.TryParse(part.Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code) && code > 0 && code < 64)
                    fresh.Add(new JuraDrink() { code = code, name = drinkName(code) });
            }
            // An empty or unparsable list leaves the current inventory and programs untouched.
            if (fresh.Count == 0) return;

            _drinks = fresh;
            programs = fresh.Select(d => d.name).ToList();
            // Selecting the first drink also overwrites the water, milk and foam settings from its
            // limits.
            selectDrink(programs[0]);
        }

        public string drinkName(int code)
        {
            string n;
            // A non-blank custom name wins, trimmed; otherwise the built-in name for the code is
            // used.
            if (drinkNames != null && drinkNames.TryGetValue(code, out n) && !string.IsNullOrWhiteSpace(n)) return n.Trim();
            return JuraDrink.nameOf(code);
        }

        /* All 64 counters, folded onto the inventory. Null if the reply is short. */
        public int[] readCounters()
        {
            onConsole?.Invoke($"Jura machine '{Name}' reading statistics");

            // Sixteen pages of four counters cover all 64 codes.
            const int c_codes = 64;

            int[] counts = new int[c_codes];
            for (int page = 0; page < 16; page++)
            {
                // The page goes out as two hex digits, so page 10 sends "&Pq0A" and expects a
                // payload after "Eq0A".
                string reply = request("&Pq" + page.ToString("X2"), "Eq", 6);
                byte[] data = reply == null ? null : payload(reply, "Eq" + page.ToString("X2"));
                // Any missing, unparsable or short page abandons the whole read and returns null
                // without touching the drink counts.
                if (data == null || data.Length < 8)
                {
                    onError?.Invoke($"{Name} did not return counter page {page}: {reply ?? "silence"}");
                    return null;
                }
                /* Four counters per page, most significant byte first. */
                for (int i = 0; i < 4; i++) counts[page * 4 + i] = (data[i * 2] << 8) | data[i * 2 + 1];
            }
            setTotalDrinks(counts[0]);

            // Codes are kept below 64 by setDrinks, so each drink's code indexes the counters
            // directly.
            lock (_lock) { foreach (JuraDrink d in _drinks) d.count = counts[d.code]; }
            return counts;
        }

        /* One recipe's limits, read with a checksummed request. */
        public bool readLimits(JuraDrink drink)
        {
            onConsole?.Invoke($"Jura machine '{Name}' reading recipe parameters for code {drink.code}");

            byte[] limits = null;

            /* Field one is the recipe's own code. */
            System.Func<int, int, int> v = (o, unit) => limits[o] * unit;

            string body = "RT" + drink.code.ToString("X2");
            // The body "RT" plus the two-digit code is sent after '+' with its checksum appended,
            // so code 2 sends "+RT02" followed by the checksum.
            string reply = request("+" + body + JuraWire.checksum(body), "Et", 4);
            limits = reply == null ? null : payload(reply, "Et0");
            // The reply must echo the requested code in its first byte and carry at least 13
            // bytes.
            if (limits == null || limits.Length < 13 || limits[0] != drink.code) return false;

            /* A wrong checksum discards the reply. */
            string paramBody = reply.Substring(7);
            // The last two characters of the reply after its seventh character are the checksum,
            // compared upper-case with JuraWire.checksum of "Et" plus the rest.
            string wire = paramBody.Substring(paramBody.Length - 2);
            if (JuraWire.checksum("Et" + paramBody.Substring(0, paramBody.Length - 2)) != wire.ToUpperInvariant())
            {
                onConsole?.Invoke($"Jura machine '{Name}' recipe {drink.code} parameters failed checksum ({reply})");
                return false;
            }

            // Water and bypass are stored in units of 5 ml; milk, foam and milk break are used as
            // sent.
            drink.waterMin = v(1, 5); drink.waterMax = v(2, 5);
            drink.milkMin = v(3, 1); drink.milkMax = v(4, 1);
            drink.foamMin = v(5, 1); drink.foamMax = v(6, 1);
            drink.bypassMin = v(7, 5); drink.bypassMax = v(8, 5);
            drink.milkBreakMin = v(9, 1); drink.milkBreakMax = v(10, 1);
            drink.hasLimits = true;
            return true;
        }

        /* Remaining until Clean/Filter/Descale; ff reads as unknown, not zero. */
        public void readMaintenance()
        {
            onConsole?.Invoke($"Jura machine '{Name}' reading maintenance memory");

            string reply = request("&Pl", "El", 6);
            byte[] d = reply == null ? null : payload(reply, "El");
            // A missing or short reply leaves the previous values in place.
            if (d == null || d.Length < 3) return;

            // 255 maps to -1 so it reads as unknown, not as a percentage.
            setCleaningPercent(d[0] == 255 ? -1 : d[0]);
            setFilterPercent(d[1] == 255 ? -1 : d[1]);
            setDescalePercent(d[2] == 255 ? -1 : d[2]);
        }

        static byte[] payload(string line, string prefix)
        {
            // The prefix check ignores case; a line without it gives null.
            if (!line.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return null;
            return hex(line.Substring(prefix.Length));
        }

        public static byte[] hex(string text)
        {
            text = (text ?? string.Empty).Trim();
            // An odd length gets a trailing '0', so "ABC" parses as AB C0; empty text gives an
            // empty array.
            if (text.Length % 2 != 0) text += "0";
            byte[] d = new byte[text.Length / 2];
            for (int i = 0; i < d.Length; i++)
                if (!byte.TryParse(text.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out d[i])) return null;
            return d;
        }

        /* Bit n of the data, most significant bit first */
        public static bool bit(byte[] data, int n)
        {
            // With data {0x80}, bit 0 is set and bit 7 tests 0x01; a bit beyond the data reads as
            // clear.
            return n / 8 < data.Length && (data[n / 8] & (1 << (7 - n % 8))) != 0;
        }


        /* ============================================================
         *  Status bytes
         * ============================================================ */

        byte[] _statusBytes = new byte[0];

        void onStatusBytes(string hexs)
        {
            onConsole?.Invoke($"Jura machine '{Name}' status '{(hexs)}'");

            // Unparsable status text is ignored and leaves the previous status in place.
            byte[] b = hex(hexs);
            if (b == null) return;

            System.Collections.Generic.List<string> now = statusAlerts.Where(p => bit(b, p.Key)).Select(p => p.Value).ToList();
            // Change is judged on the raw text, so an identical frame repeated causes no update or
            // alerts.
            bool chg = hexs != statusBits;
            setStatusBits(hexs);
            _statusBytes = b;
            // The first frame after a drop marks the machine available and forces an update even
            // if the bits are unchanged.
            if (!isAvailable) { isAvailable = true; chg = true; }

            if (!chg) return;

            // Only alerts absent from the previous changed frame are raised, so an alert that
            // stays set is announced once.
            List<string> raised = now.Where(a => !_raisedAlerts.Contains(a)).ToList();
            _raisedAlerts.Clear();
            foreach (string n in now) _raisedAlerts.Add(n);

            setActiveAlerts(now);
            derive();
            // Alerts are raised after derive, so handlers see the updated status.
            foreach (string a in raised) { lastAlert = a; lastAlertTime = System.DateTime.Now; onAlert?.Invoke(this, a); }
            onUpdate?.Invoke(this);
        }

        /* A brew began. */
        void onBrewStarted()
        {
            onConsole?.Invoke($"Jura machine '{Name}' brew finished");

            // Marks the brew as running at 0 percent; drink-state frames then move the stage and
            // percent on.
            setBrewing(true);
            setPercent(0);
            stage = "Ready";
            derive();
            onUpdate?.Invoke(this);
        }


        /* ============================================================
         *  Live drink state
         * ============================================================ */

        int _lastState = -1;

        void onDrinkState(string args)
        {
            onConsole?.Invoke($"Jura machine '{Name}' status: '{(args)}'");

            // Frames whose third character is a comma are dropped.
            if (args.Length > 2 && args[2] == ',') return;

            byte[] b = hex(args);
            if (b == null || b.Length == 0) return;

            byte st = b[0];
            // A non-zero second byte names the running cycle through drinkName.
            if (b.Length > 1 && b[1] != 0) cycle = drinkName(b[1]);

            // State 0x3e is completion; repeats only refresh the completion time, so the alert and
            // refresh happen once per drink.
            if (st == 0x3e)
            {
                var changed = _lastState != 0x3e;
                _lastState = st;
                _completedAt = System.DateTime.Now;
                if (!changed) return;

                setBrewing(false);
                setPercent(100);
                stage = "Complete";
                lastAlert = "Coffee Ready";
                lastAlertTime = System.DateTime.Now;
                derive();
                onAlert?.Invoke(this, "Coffee Ready");
                onUpdate?.Invoke(this);
                // Counters and maintenance are reloaded on the thread pool, since those requests
                // block while waiting for replies.
                System.Threading.ThreadPool.QueueUserWorkItem(refresh);
                return;
            }

            _lastState = st;
            setBrewing(true);
            // Byte 14 is the percent when present and at most 100; otherwise the previous value is
            // kept.
            setPercent(b.Length > 14 && b[14] <= 100 ? b[14] : percent);
            // State 3 with 40 percent shows "Grinding 40%"; with percent -1 only the name is
            // shown.
            stage = stateName(st) + (percent >= 0 ? $" {percent}%" : string.Empty);
            derive();
            onUpdate?.Invoke(this);
        }

        /* Distinct states of the drink status */
        public static string stateName(int state)
        {
            switch (state)
            {
                case 1: return "Heating";
                case 2: return "Pre-Brewing";
                case 3: return "Grinding";
                case 4: return "Compressing";
                case 19: return "Infusing";
                case 21: return "Pumping";
                case 30: return "Releasing";
                case 32: return "Finishing";
                case 33: return "Disposing";
                case 35: return "Flushing Milk Lines";
                case 49: case 57: return "Complete";
                case 50: return "Milk";
                case 51: return "Signalling";
                case 52: return "Added";
                case 55: case 60: return "Water Amount";
                case 62: return "Complete";
                case 64: case 65: return "Descaling";
                case 66: case 67: return "Cleaning";
                // Unlisted states keep their number, so 7 shows "Brewing (state 7)".
                default: return "Brewing (state " + state + ")";
            }
        }


        /* ============================================================
         *  Derived state
         * ============================================================ */

        public void derive()
        {
            onConsole?.Invoke($"Jura machine '{Name}' deriving state");

            /* Any of these bits makes a start unsafe. */
            List<int> blocked = blockingBits.Where(isSet).ToList();

            // Flags are computed before the early returns below, so they are current whichever
            // status branch is taken.
            canStart = isPaired && isAvailable && !isBrewing && blocked.Count == 0;
            canStop = isPaired && isBrewing;
            canControl = isPaired && isAvailable;

            // Checks run in priority order: pairing, refusal, no credential, offline, brewing,
            // recent completion, then the status bits.
            if (isPairing) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.unknown; statusText = "Holding open for pairing"; return; }
            if (pairRefused) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.unknown; return; }
            if (_secret.Length == 0) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.unknown; statusText = "Not connected"; return; }
            if (!isAvailable || !isPaired) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.offline; statusText = "Offline"; return; }
            if (isBrewing) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.running; statusText = "Brewing " + cycle; return; }

            /* A finished drink is reported for fifteen seconds. */
            if ((System.DateTime.Now - _completedAt).TotalSeconds < 15) { status = SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.finished; statusText = "Complete"; return; }

            // Bit 36 makes an idle machine report finished.
            status = bit(_statusBytes, 36) ? SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.finished : SOLNOTEC.BaseClass.SOLNOTECApplianceStatus.idle;

            string label;
            int first = blocked.FirstOrDefault();
            if (blocked.Count > 0)
                statusText = statusAlerts.TryGetValue(first, out label) && bit(_statusBytes, first) ? label : "Maintenance Due";
            else if (bit(_statusBytes, 12)) statusText = "Disposing";
            else if (bit(_statusBytes, 36)) statusText = "Needs sorting";
            else if (activeAlerts.Count > 0) statusText = activeAlerts[0];
            else if (bit(_statusBytes, 39)) statusText = "Not connected";
            else statusText = "Ready";
        }


        /* ============================================================
         *  High-level commands
         * ============================================================ */

        public override void setProgram(string name)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting program to '{name}'");
            selectDrink(name);
            onUpdate?.Invoke(this);
        }

        void selectDrink(string name)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting current drink value '{name}'");

            // The name is stored even when no drink matches; the settings are then left as they
            // were.
            program = name ?? string.Empty;
            JuraDrink d = find(program);
            if (d == null) return;

            // Water keeps its current value for drinks without water; milk and foam drop to 0 when
            // the drink has none.
            if (d.hasWater) setting("water").value = JuraDrink.middle(d.waterMin, d.waterMax, 5);
            setting("milk").value = d.hasMilk ? JuraDrink.middle(d.milkMin, d.milkMax, 1) : 0;
            setting("foam").value = d.hasFoam ? JuraDrink.middle(d.foamMin, d.foamMax, 1) : 0;
        }

        SOLNOTEC.BaseClass.SOLNOTECApplianceSetting setting(string id)
        {
            // Throws when the id is absent, so it is used only with ids created in the
            // constructor.
            return settings.First(t => t.id == id);
        }

        public JuraDrink find(string name)
        {
            lock (_lock)
            {
                // Names match regardless of case; null when none matches.
                return _drinks.FirstOrDefault(d => string.Equals(d.name, name, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        public JuraDrink find(int code)
        {
            lock (_lock) { return _drinks.FirstOrDefault(d => d.code == code); }
        }

        public override void setSettingValue(string id, double value)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting value of {id} to {value}");

            SOLNOTEC.BaseClass.SOLNOTECApplianceSetting s = settings.FirstOrDefault(t => t.id == id);
            if (s == null) return;
            // Values are clamped but not rounded to the step, so water 400 becomes 300.
            s.value = System.Math.Max(s.min, System.Math.Min(s.max, value));
            onUpdate?.Invoke(this);
        }

        public override void setMode(string id, string choice)
        {
            onConsole?.Invoke($"Jura machine '{Name}' setting mode '{id}' to '{choice}'");

            SOLNOTEC.BaseClass.SOLNOTECApplianceMode mode = modes.FirstOrDefault(t => t.id == id);
            // An unknown mode id or choice is ignored with no update.
            if (mode == null || !mode.choices.Contains(choice)) return;
            mode.value = choice;
            onUpdate?.Invoke(this);
        }

        public override void setStart()
        {
            onConsole?.Invoke($"Jura machine '{Name}' brew start for '{program}'");

            JuraDrink d = find(program);
            if (d == null) { onError?.Invoke(Name + " has no drink selected to brew"); return; }

            /* Temperature by its place in the list; an unknown choice brews at normal (1). */
            int mode = System.Array.IndexOf(cTemperatures, modes.First(t => t.id == "temperature").value);

            // Setting values are read now on the caller's thread; brew and its blocking request
            // run on the thread pool.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => brew(d,
                (int)setting("water").value, (int)setting("strength").value,
                mode < 0 ? 1 : mode,
                (int)setting("milk").value, (int)setting("foam").value));
        }

        public override void setStop()
        {
            onConsole?.Invoke($"Jura machine '{Name}' stopping brew");

            // Runs on the thread pool because the stop request waits for its reply.
            System.Threading.ThreadPool.QueueUserWorkItem(interrupt);
        }

        /* Start a drink. */
        public bool brew(JuraDrink drink, int water = 0, int strength = 0, int temperature = 1, int milk = -1, int foam = -1, int bypass = 0, int milkBreak = 0)
        {
            onConsole?.Invoke($"Jura machine '{Name}' brewing '{drink?.name}' water={water} strength={strength} temperature={temperature} milk={milk} foam={foam} bypass={bypass}");

            if (drink == null) return false;
            // Requires a completed handshake; availability and blocking status bits are not
            // checked here.
            if (!isPaired) { onError?.Invoke(Name + " is not paired"); return false; }

            // Byte 0 holds the code, 2 strength, 3 water in 5 ml steps, 4 milk, 5 foam, 6
            // temperature, 9 bypass in 5 ml steps, 10 milk break; byte 8 is always 1.
            byte[] a = new byte[16];
            a[0] = (byte)drink.code;
            a[8] = 1;

            // Strength is sent only for coffee drinks and is capped at 20.
            if (drink.isCoffee && strength > 0) a[2] = (byte)System.Math.Min(strength, 20);
            if (drink.hasTemperature) a[6] = (byte)System.Math.Max(0, System.Math.Min(temperature, 2));
            if (drink.hasWater || !drink.hasLimits)
            {
                // A drink whose limits were never read falls back to the 15-300 ml range.
                int min = drink.hasWater ? drink.waterMin : 15, max = drink.hasWater ? drink.waterMax : 300;
                if (water <= 0) water = JuraDrink.middle(min, max, 5);
                // Water of 42 ml stays within range and is sent as 42 / 5 = 8, which is 40 ml.
                a[3] = (byte)(System.Math.Max(min, System.Math.Min(max, water)) / 5);
            }
            // A negative milk or foam amount means the middle of the drink's range; any amount is
            // clamped to it.
            if (drink.hasMilk) a[4] = (byte)clamp(milk < 0 ? JuraDrink.middle(drink.milkMin, drink.milkMax, 1) : milk, drink.milkMin, drink.milkMax);
            if (drink.hasFoam) a[5] = (byte)clamp(foam < 0 ? JuraDrink.middle(drink.foamMin, drink.foamMax, 1) : foam, drink.foamMin, drink.foamMax);
            if (drink.hasBypass && bypass > 0) a[9] = (byte)(clamp(bypass, drink.bypassMin, drink.bypassMax) / 5);
            if (drink.hasMilkBreak && milkBreak > 0) a[10] = (byte)clamp(milkBreak, drink.milkBreakMin, drink.milkBreakMax);

            // The 16 bytes are sent as 32 upper-case hex digits after "&Nq".
            string cmd = "&Nq" + string.Concat(a.Select(b => b.ToString("X2")));
            string reply = request(cmd, "nq", 6);

            /* One retry before giving up. */
            if (reply == null || !isAccepted(reply))
                reply = bit(_statusBytes, 36) || reply == null ? request(cmd, "nq", 6) : reply;

            // Success records the drink as the running cycle; the brew-start and drink-state
            // frames then drive status.
            if (reply != null && isAccepted(reply)) { cycle = drink.name; return true; }

            onError?.Invoke(Name + " would not start " + drink.name + ": " + (reply ?? "no response") +
                            " - machine may need emptying or a clean first"
                            + (drink.isCoffee && strength > 0 ? $"; strength {strength}" : string.Empty));
            return false;
        }

        static bool isAccepted(string reply)
        {
            string r = reply.Trim().ToLowerInvariant();
            // "nq0" counts as a rejection, any other "nq" reply as acceptance.
            return r.StartsWith("nq") && !r.StartsWith("nq0");
        }

        static int clamp(int v, int min, int max)
        {
            return System.Math.Max(min, System.Math.Min(max, v));
        }


        /* ============================================================
         *  Reporting
         * ============================================================ */

        public override string ToString()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder($"{Name} | {ID} | {Address}:{Port} | {status} | {statusText}");
            // The drink totals are shown only when paired, and maintenance figures only once one
            // of them is known.
            if (FirmwareVersion.Length > 0) s.Append(" | Firmware " + FirmwareVersion);
            if (isPaired) s.Append($" | Drinks {_drinks.Count} Total {totalDrinks}");
            if (cleaningPercent >= 0 || descalePercent >= 0)
                s.Append($" | Clean {cleaningPercent}% Filter {filterPercent}% Descale {descalePercent}%");
            if (statusBits.Length > 0) s.Append(" | Status " + statusBits);
            return s.ToString();
        }

        void onBeat()
        {
            // Sent on each transport heartbeat through send, so nothing waits for a reply.
            send("HP401");
        }

        /* Counters and maintenance, reloaded after a finished drink. */
        void refresh(object state)
        {
            // readCounters and readMaintenance each block on their own requests, so this runs off
            // the transport thread.
            readCounters();
            readMaintenance();
            onUpdate?.Invoke(this);
        }

        bool isSet(int b)
        {
            return bit(_statusBytes, b);
        }

        void interrupt(object state)
        {
            // Only a reply starting with "*" or "!r:" is captured; the result is not checked.
            request("&!RI1", "*", 6);
        }
    }
}
