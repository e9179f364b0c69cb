/*
 * Reads the control system's firmware version once and caches it so callers can check it or
 * compare it against a minimum major and minor. Both public methods take the shared lock and call
 * probe, which sends the VER console command and parses the reply, so the cache and attempt
 * counter never change concurrently. Probing stops after the first success or after three failed
 * attempts; after that, version returns an empty string and atLeast returns the caller's fallback.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion version");
            lock (_lock)
            {
                probe();
                return _version;
            }
        }

        /// <summary>
        /// Example: a cached "2.3.1" gives major 2 and minor 3, so atLeast(2, 1) is true and
        /// atLeast(3, 0) is false. The unknown argument is returned only when no version could be
        /// read.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion atLeast, major: {0}, minor: {1}", major, minor));
            lock (_lock)
            {
                probe();
                if (_version == string.Empty)
                {
                    return unknown;
                }
                return (_major > major) || (_major == major && _minor >= minor);
            }
        }

        /// <summary>
        /// Each failed call uses up one of the three attempts, and that includes an exception.
        /// </summary>
        private static void probe()
        {
            if (_version != string.Empty || _attempts >= 3)
            {
                return;
            }
            ++_attempts;
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion probe v {0}", _attempts));
            
            try
            {
                var echo = string.Empty;
                var ok = CrestronConsole.SendControlSystemCommand("VER", ref echo);
                var m = parse(echo);
                onConsole?.Invoke(string.Format("SendControlSystemCommand ok: {0}, match: {1}", ok, m.Success));
                if (!m.Success)
                {
                    return;
                }
                // _version is assigned last, so if parsing throws, _version stays empty and
                // atLeast keeps returning the fallback.
                _major = int.Parse(m.Groups[2].Value);
                _minor = int.Parse(m.Groups[3].Value);
                _version = m.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHomeVersion probe failed", e);
            }
        }

        /// <summary>
        /// The "Home" label is tried first and "SIMPL+" second. Group 1 captures the full x.y.z
        /// version, group 2 the major number and group 3 the minor number. A null reply is matched
        /// as empty text.
        /// </summary>
        private static Match parse(string text)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion parse");
            var m = Match.Empty;
            foreach (var label in new[] { "Home", "SIMPL+" })
            {
                m = Regex.Match(
                    text ?? string.Empty,
                    Regex.Escape(label) + @"\s+Version:\s+((\d+)\.(\d+)\.\d+)");
                if (m.Success)
                {
                    break;
                }
            }
            return m;
        }

        private static readonly object _lock = new object();
        private static string _version = string.Empty;
        private static int _major;
        private static int _minor;
        private static int _attempts;
    }
}
