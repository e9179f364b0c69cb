/*
 * Holds one JuraMachine per address string, keyed by the text exactly as given. Each machine's
 * callbacks are forwarded to this object's handlers. On every pass, Link chooses between opening a
 * machine and pairing it, depending on whether a key is saved for its ID. setConsole and Dispose
 * reach every machine in the map, and each access to the map is locked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /* Finds and links the Jura machines at the configured addresses: one JuraMachine per address. */
    public class SOLNOTECJura : IDisposable
    {
        /* The query a machine answers with its identity datagram. */
        static readonly byte[] cQuery = { 0x00, 0x00, 0x05, 0xF3 };
        /// <summary>
        /// Receive timeout for the identity reply; discover multiplies it to milliseconds.
        /// </summary>
        const int cDiscoverySeconds = 2;

        readonly Dictionary<string, JuraMachine> _machines = new Dictionary<string, JuraMachine>();

        Action<string> _console;

        public Dictionary<int, string> drinkNames = new Dictionary<int, string>();
        public string connectionName = string.Empty;

        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action<SOLNOTECBaseDevice, string> onAlert;
        public Action<JuraMachine, string> onPaired;

        public void setConsole(Action<string> console)
        {
            _console = console;
            // Machines created later still get the console, because Link copies _console into each
            // new one.
            lock (_machines) foreach (JuraMachine m in _machines.Values) m.onConsole = console;
        }

        /* "host" or "host:port"; the port defaults to the machine's. */
        public static void split(string address, out string host, out int port)
        {
            string a = (address ?? string.Empty).Trim();
            int colon = a.LastIndexOf(':');
            port = JuraMachine.cPort;
            host = a;
            int p;
            if (colon > 0 && int.TryParse(a.Substring(colon + 1), out p))
            {
                host = a.Substring(0, colon);
                port = p;
            }
        }

        /* Link each address: a new machine is asked who it is, then opened with its saved credential or paired with the PIN. */
        public void Link(IEnumerable<string> addresses, Func<string, string> savedKeyFor, string pin, bool isTesting)
        {
            _console?.Invoke($"SOLNOTECJura.Link(testing = {isTesting})");

            foreach (string address in addresses)
            {
                try
                {
                    JuraMachine m;
                    bool known;
                    lock (_machines) known = _machines.TryGetValue(address, out m);
                    // A known machine that is already paired is skipped unless testing; an
                    // unpaired known machine is tried again on every Link.
                    if (known && m.isPaired && !isTesting) continue;

                    if (!known)
                    {
                        m = new JuraMachine(address) { onConsole = _console, onException = onException, connectionName = connectionName };
                        // These lambdas read this object's handlers when they fire, so handlers
                        // assigned after Link still receive events.
                        m.onUpdate = d => onUpdate?.Invoke(d);
                        m.onAlert = (d, a) => onAlert?.Invoke(d, a);
                        m.onError = e => onError?.Invoke(e);
                        m.onPaired = (d, k) => onPaired?.Invoke(d, k);
                        // Discovery runs before the machine is stored and announced, so onAdd sees
                        // whatever identity discovery applied.
                        discover(m);
                        lock (_machines) _machines[address] = m;
                        onAdd?.Invoke(m);
                    }
                    // Hands each machine the same dictionary object, not a copy.
                    m.drinkNames = drinkNames;

                    // The ID is read only after discovery. A null or empty saved key sends the
                    // machine to pairing.
                    string saved = savedKeyFor(m.ID) ?? string.Empty;
                    if (saved.Length > 0) m.open(saved, pin);
                    else m.pair(pin);
                }
                catch (Exception x)
                {
                    // A failure on one address is reported, and the loop carries on with the next.
                    onException?.Invoke($"SOLNOTECJura.Link({address})", x);
                }
            }
        }

        /* Asks the address itself by UDP (no broadcast); a reply JuraFound accepts names and numbers the machine. */
        void discover(JuraMachine m)
        {
            _console?.Invoke($"SOLNOTECJura discovery query to {m.Address}:{m.Port}");
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    // Without this timeout, Receive would block until a datagram came; on expiry
                    // it throws a SocketException, which is caught below.
                    udp.Client.ReceiveTimeout = cDiscoverySeconds * 1000;
                    udp.Send(cQuery, cQuery.Length, m.Address, m.Port);
                    IPEndPoint from = null;
                    JuraFound found = JuraFound.parse(m.Address, udp.Receive(ref from));
                    if (found != null) m.applyFound(found);
                }
            }
            catch (SocketException x)
            {
                // A missing reply is only logged; the machine is still stored and linked.
                _console?.Invoke($"SOLNOTECJura no identity from {m.Address}:{m.Port}: {x.Message}");
            }
        }

        public void Dispose()
        {
            _console?.Invoke("SOLNOTECJura.Dispose()");
            List<JuraMachine> all;
            // The machines are copied and the map cleared under the lock, then each one is
            // disposed outside it.
            lock (_machines) { all = new List<JuraMachine>(_machines.Values); _machines.Clear(); }
            foreach (JuraMachine m in all) m.Dispose();
        }
    }
}
