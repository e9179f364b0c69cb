/*
 * Builds and parses framed ASCII messages. frame wraps a body in a start byte 42, a key byte, a
 * nibble-scrambled payload and CR LF, escaping reserved values. decode turns one frame body back
 * into text, and Reader splits an incoming byte stream into frame bodies and decodes them. Both
 * directions pass each payload nibble through NextFour with the same key and a position counter
 * that advances by two per byte, so a frame must be processed from its first body byte. checksum
 * is separate and returns a one-byte complement sum as hex.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.Devices
{
    public static class JuraWire
    {
        /// <summary>
        /// Shared by all callers, so RandomKey locks it, since a System.Random instance is not
        /// thread-safe.
        /// </summary>
        private static readonly Random _prng = new Random();

        /// <summary>
        /// Values that would clash with framing or escaping: 0x00, LF, CR, ESC (27) and 0x26. Emit
        /// prefixes these with ESC.
        /// </summary>
        private static bool IsReserved(int b)
        {
            return b == 0x00 || b == 0x0a || b == 0x0d || b == 0x1b || b == 0x26;
        }

        /// <summary>
        /// Maps a nibble at payload position i through three table lookups mixed with i and both
        /// key arguments. Each intermediate is masked to a byte and then reduced mod 16, so the
        /// result is always 0 to 15. Bits 4 and up of i also feed in, so positions 16 and beyond
        /// are mixed differently from lower ones.
        /// </summary>
        private static int NextFour(int b, int i, int key, int keyLow)
        {
            int input = ((b + i + key) & 0xff) % 16;
            int introPrev = (i >> 4) & 0xff;
            int mid = ((introPrev + _mix[input] + keyLow - i - key) & 0xff) % 16;
            int feedIndex = ((_feed[mid] + key + i - keyLow - introPrev) & 0xff) % 16;
            return ((_mix[feedIndex] - i - key) & 0xff) % 16;
        }

        /// <summary>
        /// Both tables are permutations of 0 to 15 and are only ever indexed with values in that
        /// range.
        /// </summary>
        private static readonly int[] _mix = { 1, 0, 3, 2, 15, 14, 8, 10, 6, 13, 7, 12, 11, 9, 5, 4 };
        private static readonly int[] _feed = { 9, 12, 6, 11, 10, 15, 2, 14, 13, 0, 4, 3, 1, 8, 7, 5 };

        /// <summary>
        /// Draws keys 0 to 255 but redraws any key whose low nibble is 14 or 15, such as 0x3E or
        /// 0x7F, which leaves 224 possible keys.
        /// </summary>
        private static int RandomKey()
        {
            lock (_prng)
            {
                int key;
                do
                {
                    key = _prng.Next(256);
                } while ((key & 15) >= 14);
                return key;
            }
        }

        /// <summary>
        /// A negative key means RandomKey picks one; any other value is used as given.
        /// </summary>
        public static byte[] frame(string body, int key = -1)
        {
            if (key < 0)
            {
                key = RandomKey();
            }
            
            // Null becomes empty and a trailing CR is added if absent, so even an empty body
            // yields one payload byte.
            body = body ?? string.Empty;
            if (!body.EndsWith("\r"))
            {
                body += "\r";
            }
            
            // Characters outside ASCII become '?' under Encoding.ASCII.
            byte[] arr = Encoding.ASCII.GetBytes(body);
            // The capacity covers the worst case: every payload byte escaped (2n), plus the start
            // byte, an escaped key (2) and CR LF.
            List<byte> wire = new List<byte>(arr.Length * 2 + 6);
            
            wire.Add((byte)42);
            // The key travels unscrambled right after the start byte, escaped if reserved.
            Emit(wire, key);
            
            // Only the key's high nibble is passed as NextFour's key argument; the full key goes
            // as keyLow. For example, key 0x5A gives keyHigh 5.
            int keyHigh = (key >> 4) & 15;
            // i counts nibbles: the high nibble of byte j uses 2j and the low nibble uses 2j+1,
            // and decode uses the same numbering.
            int i = 0;
           
            for (int j = 0; j < arr.Length; j++)
            {
                byte b = arr[j];
                int high = NextFour(((b >> 4) & 15), i, keyHigh, key);
                int low = NextFour((b & 15), i + 1, keyHigh, key);
                // Escaping is decided on the scrambled byte, not on the original character.
                Emit(wire, (high << 4) | low);
                i += 2;
            }
            // CR LF closes the frame. Key and payload bytes equal to CR or LF are always escaped,
            // so Reader can search for this pair.
            wire.Add(13);
            wire.Add(10);
            return wire.ToArray();
        }

        /// <summary>
        /// Writes ESC and then the value with its top bit flipped, so 0x0D becomes 27, 0x8D; any
        /// other value is written as one byte.
        /// </summary>
        private static void Emit(List<byte> wire, int b)
        {
            if (IsReserved(b))
            {
                wire.Add(27);
                wire.Add((byte)(b ^ 0x80));
                return;
            }
            wire.Add((byte)b);
        }

        /// <summary>
        /// Expects a frame body without the start byte or CR LF: the key, possibly as an ESC pair,
        /// followed by scrambled bytes. A zero or negative count gives an empty string.
        /// </summary>
        public static string decode(byte[] data, int start, int count)
        {
            if (count <= 0)      return string.Empty;

            int i = start;

            int key;
            // An ESC counts as an escape only when another byte lies within the range; a lone ESC
            // is taken as the key itself.
            if (data[i] == 27 && i + 1 < start + count)
            {
                key = data[i + 1] ^ 0x80;
                i += 2;
            }
            else
            {
                key = data[i++];
            }

            int keyHigh = (key >> 4) & 15;
     
            // k starts at 0 for the first payload byte, matching frame's position numbering.
            int k = 0;
            var sb = new StringBuilder(count);
            int end = start + count;

            while (i < end)
            {
                int cell = data[i++];
                if (cell == 27)
                {
                    // An ESC at the very end has nothing to unescape and is dropped.
                    if (i >= end) break;
                    cell = data[i++] ^ 0x80;
                }
                int high = NextFour(((cell >> 4) & 15), k, keyHigh, key);
                int low = NextFour((cell & 15), k + 1, keyHigh, key);
                sb.Append((char)((high << 4) | low));
                k += 2;
            }

            // Strips the CR that frame appended, along with any trailing LF.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Adds the UTF-16 code of each character and returns the one's complement of the low byte
        /// as two uppercase hex digits. For example, "A" sums to 65 and (-1-65)&amp;0xff is 190,
        /// giving "BE"; null or empty text gives "FF".
        /// </summary>
        public static string checksum(string text)
        {
            int sum = 0;
            string str = text ?? string.Empty;
            var j = 0;
            while(j < str.Length)
            {
                char c = str[j];
                sum += c;

                j++;
            }
            return ((-1 - sum) & 0xff).ToString("X2");
        }

        /// <summary>
        /// Collects bytes across add calls and returns the decoded bodies of every complete frame
        /// found. Locking makes add and clear exclusive on the buffer.
        /// </summary>
        public class Reader
        {
            private readonly List<byte> _buf = new List<byte>();

            public Reader() { }

            public List<string> add(byte[] data)
            {
                var messages = new List<string>();
                lock (_buf)
                {
                    _buf.AddRange(data);
                    while (true)
                    {
                        // Anything before the first start byte is treated as noise.
                        int open = _buf.IndexOf((byte)42);
                        if (open < 0)
                        {
                            // With no start byte at all, the whole buffer is discarded.
                            _buf.Clear();
                            break;
                        }

                        int close = -1;
                        // Looks for the first CR LF after the start byte; the bound keeps i+1
                        // inside the buffer.
                        for (int i = open + 1; i + 1 < _buf.Count; i++)
                        {
                            if (_buf[i] == 13 && _buf[i + 1] == 10)
                            { close = i; break; }
                        }

                        if (close < 0)
                        {
                            // For an incomplete frame, only the bytes from its start byte onward
                            // are kept until more data arrives.
                            if (open > 0) _buf.RemoveRange(0, open);
                            break;
                        }

                        // The body excludes the start byte and CR LF. The buffer is then cut just
                        // past the LF, and the loop tries for another frame.
                        byte[] body = _buf.GetRange(open + 1, close - open - 1).ToArray();
                        _buf.RemoveRange(0, close + 2);
                        messages.Add(decode(body, 0, body.Length));
                    }
                }
                return messages;
            }

            public void clear() { lock (_buf) _buf.Clear(); }
        }
    }
}
