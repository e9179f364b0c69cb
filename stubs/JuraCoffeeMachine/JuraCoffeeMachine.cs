// Stands in for a Jura coffee machine: plays one machine on loopback, TCP for the framed protocol
// (JuraWire) and the same port by UDP for the identity datagram, written from what JuraMachine sends and expects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;

namespace JuraStandin
{
    /// <summary>
    /// Plays one coffee machine on a loopback port. TCP clients exchange JuraWire frames, and the
    /// same port answers any UDP datagram with a 78-byte identity record. A client must pass the PW
    /// handshake before its other commands are answered. Status bits, the brew state and the
    /// counters live in public fields that tests set and read. Status and brew-state lines are
    /// pushed to every paired client.
    /// </summary>
    public class JuraCoffeeMachine : IDisposable
    {
        public string name = "Jura E8", firmware = "TT237W V06.11", pin = "1234";
        public int article = 15352, serial = 4711;
        public double brewSeconds = 2;
        public bool wrongChecksum;
        public Action<string> log = _ => { };

        /* Limits by drink code: water min/max ml, milk min/max s, foam min/max s, bypass min/max ml, milk break min/max s. */
        public readonly Dictionary<int, int[]> drinks = new Dictionary<int, int[]>
        {
            { 0x02, new[] { 15, 80, 0, 0, 0, 0, 0, 0, 0, 0 } },
            { 0x03, new[] { 25, 240, 0, 0, 0, 0, 0, 0, 0, 0 } },
            { 0x04, new[] { 25, 240, 0, 120, 0, 120, 0, 0, 0, 0 } },
            { 0x0D, new[] { 25, 450, 0, 0, 0, 0, 0, 0, 0, 0 } }
        };
        public readonly int[] counters = new int[64];
        public int cleaning = 80, filter = 60, descale = 40;
        public readonly HashSet<string> secrets = new HashSet<string>();

        /* The last recipe asked for (16 bytes) and how its brew went: idle, brewing, complete, interrupted. */
        public byte[] recipe;
        public string brew = "idle";

        public int Port { get; private set; }

        readonly byte[] status = new byte[6];
        readonly List<Client> clients = new List<Client>();
        TcpListener listener;
        UdpClient udp;
        volatile bool interrupt;

        class Client { public TcpClient tcp; public bool paired; }

        /* Listens on 127.0.0.1:port (0 takes a free one), TCP and UDP alike. */
        public void Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            new Thread(accept) { IsBackground = true }.Start();
            new Thread(identify) { IsBackground = true }.Start();
            log($"{name} (serial {serial}) listening on 127.0.0.1:{Port}, PIN {pin}");
        }

        public void Stop()
        {
            listener?.Stop();
            udp?.Close();
            lock (clients) { foreach (Client c in clients) c.tcp.Close(); clients.Clear(); }
            log($"{name} stopped");
        }

        public void Dispose() { Stop(); }

        public void setStatusBit(int bit, bool on)
        {
            lock (status)
            {
                if (on) status[bit / 8] |= (byte)(1 << (7 - bit % 8));
                else status[bit / 8] &= (byte)~(1 << (7 - bit % 8));
            }
            broadcast(statusLine());
        }

        string statusLine() { lock (status) return "at01" + hex(status); }

        static string hex(IEnumerable<byte> b) { return string.Concat(b.Select(x => x.ToString("X2"))); }

        static void put(byte[] d, int at, string text, int length)
        {
            byte[] t = Encoding.UTF8.GetBytes(text);
            Array.Copy(t, 0, d, at, Math.Min(t.Length, length));
        }

        void identify()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    udp.Receive(ref from);
                    byte[] d = new byte[78];
                    d[2] = 0x05; d[3] = 0xF3;
                    put(d, 4, firmware, 16);
                    put(d, 20, name, 32);
                    d[68] = (byte)(article >> 8); d[69] = (byte)article;
                    d[70] = 0; d[71] = 1;
                    d[72] = (byte)(serial >> 8); d[73] = (byte)serial;
                    udp.Send(d, d.Length, from);
                }
            }
            catch (Exception) { /* closed */ }
        }

        void accept()
        {
            try
            {
                while (true)
                {
                    Client c = new Client { tcp = listener.AcceptTcpClient() };
                    lock (clients) clients.Add(c);
                    new Thread(() => serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { /* stopped */ }
        }

        void serve(Client c)
        {
            JuraWire.Reader reader = new JuraWire.Reader();
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = c.tcp.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    foreach (string line in reader.add(buffer.Take(n).ToArray()))
                        if (line.Length > 0) { string reply = answer(c, line); if (reply != null) send(c, reply); }
            }
            catch (Exception) { /* gone */ }
            lock (clients) clients.Remove(c);
            c.tcp.Close();
        }

        void send(Client c, string line)
        {
            byte[] f = JuraWire.frame(line, -1);
            lock (c) c.tcp.GetStream().Write(f, 0, f.Length);
        }

        void broadcast(string line)
        {
            List<Client> all;
            lock (clients) all = clients.Where(c => c.paired).ToList();
            foreach (Client c in all) try { send(c, line); } catch (Exception) { /* gone */ }
        }

        string answer(Client c, string line)
        {
            if (line.StartsWith("PW")) return handshake(c, line.Substring(2).Split(','));
            if (line == "HP401") return c.paired ? statusLine() : null;
            if (!c.paired) return "!r:not paired";
            if (line.StartsWith("+RT")) return limits(line.Substring(3));
            if (line.StartsWith("&Pq"))
            {
                int page = Convert.ToInt32(line.Substring(3, 2), 16);
                return "Eq" + line.Substring(3, 2) + hex(Enumerable.Range(page * 4, 4).SelectMany(i => new[] { (byte)(counters[i] >> 8), (byte)counters[i] }));
            }
            if (line == "&Pl") return "El" + hex(new[] { (byte)cleaning, (byte)filter, (byte)descale });
            if (line.StartsWith("&Nq")) return start(line.Substring(3));
            if (line == "&!RI1") { interrupt = true; return "*RI"; }
            return "!r:unknown command";
        }

        /* A known secret is accepted; the right PIN gets a new secret; an empty or wrong PIN is refused. */
        string handshake(Client c, string[] p)
        {
            string given = p[0], secret = p.Length > 2 ? p[2] : string.Empty;
            lock (secrets)
            {
                if (secret.Length > 0 && secrets.Contains(secret)) { c.paired = true; log("known secret accepted"); return "pw:"; }
                if (given.Length == 0) { log("refused: no PIN"); return "pwref:cs"; }
                if (given != pin) { log("refused: wrong PIN " + given); return "pwref:pin"; }
                secret = Guid.NewGuid().ToString("N");
                secrets.Add(secret);
            }
            c.paired = true;
            log("paired with PIN, new secret issued");
            return "pw:" + secret;
        }

        string limits(string args)
        {
            string code = args.Substring(0, 2);
            if (JuraWire.checksum("RT" + code) != args.Substring(2)) return "!r:checksum";
            int[] l;
            if (!drinks.TryGetValue(Convert.ToInt32(code, 16), out l)) return "!r:unknown recipe " + code;
            int[] units = { 5, 5, 1, 1, 1, 1, 5, 5, 1, 1 };
            string body = code + hex(l.Select((v, i) => (byte)(v / units[i]))) + "00";
            return "Et0" + body + (wrongChecksum ? "00" : JuraWire.checksum("Et" + body.Substring(4)));
        }

        /* Accepts a known recipe when no status bit is set and nothing brews, then brews it through its states. */
        string start(string args)
        {
            byte[] a = JuraMachine.hex(args);
            if (a == null || a.Length < 16 || !drinks.ContainsKey(a[0])) return "!r:unknown recipe";
            lock (status) if (brew == "brewing" || status.Any(b => b != 0)) return "nq0";
            recipe = a;
            brew = "brewing";
            interrupt = false;
            log($"brewing {JuraDrink.nameOf(a[0])}: strength {a[2]}, water {a[3] * 5} ml, milk {a[4]} s, foam {a[5]} s, temperature {a[6]}");
            new Thread(brewing) { IsBackground = true }.Start();
            return "nq1";
        }

        void brewing()
        {
            int code = recipe[0];
            broadcast("tq");
            int[] states = { 3, 4, 21, 21, 21 };
            for (int i = 0; i < states.Length && !interrupt; i++)
            {
                byte[] s = new byte[16];
                s[0] = (byte)states[i]; s[1] = (byte)code; s[14] = (byte)(i * 100 / states.Length);
                broadcast("as01" + hex(s));
                Thread.Sleep((int)(brewSeconds * 1000 / states.Length));
            }
            if (!interrupt) { counters[0]++; counters[code]++; }
            brew = interrupt ? "interrupted" : "complete";
            log(brew);
            broadcast("as01" + hex(new byte[] { 0x3e, (byte)code }.Concat(new byte[14])));
        }
    }
}
