/*
 * Describes drink entries and discovered machines. JuraDrink holds a product code, a name, a count
 * and optional min/max ranges for water, milk, foam, bypass and milk break. A value of -1 means
 * unset, and a range counts as present only when its max is positive. Static code tables give
 * names and classify codes as coffee or heated. JuraFound.parse turns a raw byte reply into a
 * record holding text fields and big-endian 16-bit numbers, and returns null when the length or
 * header check fails.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
    {
    public class JuraDrink
        {
        private int _code;
        private int _count;
        private bool _hasLimits;
        private string _name = string.Empty;
        /// <summary>
        /// All range bounds start at -1, so a fresh drink reports no water, milk, foam, bypass or
        /// milk-break range until a max above zero is set.
        /// </summary>
        private int _waterMin = -1;
        private int _waterMax = -1;
        private int _milkMin = -1;
        private int _milkMax = -1;
        private int _foamMin = -1;
        private int _foamMax = -1;
        private int _bypassMin = -1;
        private int _bypassMax = -1;
        private int _milkBreakMin = -1;
        private int _milkBreakMax = -1;
        public JuraDrink()
            {
            }
        /// <summary>
        /// nameOf looks codes up here. A code with no entry, such as 9, gets a formatted fallback
        /// text instead.
        /// </summary>
        public static readonly Dictionary<int, string> cNames = new Dictionary<int, string>
            {
            { 1, JuraTexts.text(-377356739) },
            { 2, JuraTexts.text(-377359923) },
            { 3, JuraTexts.text(-377359908) },
            { 4, JuraTexts.text(-377359919) },
            { 5, JuraTexts.text(-377359874) },
            { 6, JuraTexts.text(-377359988) },
            { 7, JuraTexts.text(-377359979) },
            { 8, JuraTexts.text(-377359937) },
            { 10, JuraTexts.text(-377360049) },
            { 13, JuraTexts.text(-377360038) },
            { 15, JuraTexts.text(-377360022) },
            { 17, JuraTexts.text(-377360009) },
            { 18, JuraTexts.text(-377360123) },
            { 19, JuraTexts.text(-377360110) },
            { 40, JuraTexts.text(-377360094) },
            { 41, JuraTexts.text(-377360078) },
            { 45, JuraTexts.text(-377360186) },
            { 46, JuraTexts.text(-377360170) },
            { 48, JuraTexts.text(-377360153) }
            };
        /// <summary>
        /// isCoffee is false for these codes. For example, code 8 is neither coffee nor heated, so
        /// hasTemperature is false.
        /// </summary>
        private static readonly HashSet<int> nonCoffeeCodes = new HashSet<int>
            {
            8, 10,
				        13, 15,
				        45
			        };
        /// <summary>
        /// Only codes that are also in nonCoffeeCodes matter here, since coffee codes already
        /// report a temperature. For example, code 13 gives isCoffee false but hasTemperature true.
        /// </summary>
        private static readonly HashSet<int> heatedNonCoffeeCodes = new HashSet<int>
            {
            13, 45
        };
        public int code { get { return _code; } set { _code = value; } }
        public string name { get { return _name; } set { _name = value; } }
        public int count { get { return _count; } set { _count = value; } }
        public bool hasLimits { get { return _hasLimits; } set { _hasLimits = value; } }
        public int waterMin { get { return _waterMin; } set { _waterMin = value; } }
        public int waterMax { get { return _waterMax; } set { _waterMax = value; } }
        public int milkMin { get { return _milkMin; } set { _milkMin = value; } }
        public int milkMax { get { return _milkMax; } set { _milkMax = value; } }
        public int foamMin { get { return _foamMin; } set { _foamMin = value; } }
        public int foamMax { get { return _foamMax; } set { _foamMax = value; } }
        public int bypassMin { get { return _bypassMin; } set { _bypassMin = value; } }
        public int bypassMax { get { return _bypassMax; } set { _bypassMax = value; } }
        public int milkBreakMin { get { return _milkBreakMin; } set { _milkBreakMin = value; } }
        public int milkBreakMax { get { return _milkBreakMax; } set { _milkBreakMax = value; } }
        /// <summary>
        /// Only the max is tested, so a range whose max is 0 is treated as absent even if its min
        /// is set.
        /// </summary>
        public bool hasWater { get { return waterMax > 0; } }
        public bool hasMilk { get { return milkMax > 0; } }
        public bool hasFoam { get { return foamMax > 0; } }
        public bool hasBypass { get { return bypassMax > 0; } }
        public bool hasMilkBreak { get { return milkBreakMax > 0; } }
        public bool isCoffee
            {
            get { return !nonCoffeeCodes.Contains(code); }
            }
        public bool hasTemperature
            {
            get { return isCoffee || heatedNonCoffeeCodes.Contains(code); }
            }
        public static string nameOf(int code)
            {
            string s;
            if (!cNames.TryGetValue(code, out s))
                return string.Format(JuraTexts.text(-377360143), code);
            return s;
            }
        /// <summary>
        /// Returns the midpoint of the range, truncated down to a multiple of step, or 0 when there
        /// is no range. For example, min 25, max 240, step 10 gives 265/2 = 132, and 132 - 2 = 130.
        /// step must be nonzero, because % by zero throws.
        /// </summary>
        public static int middle(int min, int max, int step)
            {
            if (max <= 0)
                return 0;
            int i = (min + max) / 2;
            return i - i % step;
            }
        public override string ToString()
            {
            // The first entry always holds the code, name and count. Each present range and the
            // missing-limits marker are appended after it, in a fixed order.
            var l = new List<string>
                {
                string.Format(JuraTexts.text(-377360228), code, name, count)
			        };
            if (hasWater)
                l.Add(string.Format(JuraTexts.text(-377360217), waterMin, waterMax));
            if (hasMilk)
                l.Add(string.Format(JuraTexts.text(-377360306), milkMin, milkMax));
            if (hasFoam)
                l.Add(string.Format(JuraTexts.text(-377360293), foamMin, foamMax));
            if (hasBypass)
                l.Add(string.Format(JuraTexts.text(-377360284), bypassMin, bypassMax));
            if (hasMilkBreak)
                l.Add(string.Format(JuraTexts.text(-377360372), milkBreakMin, milkBreakMax));
            if (!hasLimits)
                l.Add(JuraTexts.text(-377360365));
            return string.Join(JuraTexts.text(-377356291), l);
            }
        }
    public class JuraFound
        {
        private int _article;
        private int _machine;
        private int _serial;
        private string _address = string.Empty;
        private string _firmware = string.Empty;
        private string _name = string.Empty;
        public JuraFound()
            {
            }
        public string address { get { return _address; } set { _address = value; } }
        public string firmware { get { return _firmware; } set { _firmware = value; } }
        public string name { get { return _name; } set { _name = value; } }
        public int article { get { return _article; } set { _article = value; } }
        public int machine { get { return _machine; } set { _machine = value; } }
        public int serial { get { return _serial; } set { _serial = value; } }
        public static JuraFound parse(string address, byte[] d)
            {
            // 78 bytes cover every offset read below, up to byte 73, so v needs no bounds check of
            // its own.
            if (d == null || d.Length < 78)
                return null;
            // Bytes 2 and 3 form a big-endian word, and only its low 12 bits are compared. For
            // example, 0x05,0xF3 gives 1523 and passes, and 0xF5,0xF3 also passes because the top
            // four bits are masked off.
            if ((((d[2] << 8) | d[3]) & 4095) != 1523)
                return null;
            // Reads l bytes at offset o as UTF-8. It yields an empty string if the slice runs past
            // the end or decoding throws, and it strips trailing NUL, space and 0xFF padding.
            Func<int, int, string> t = (o, l) =>
            {
                if ((o + l) > d.Length)
                    return string.Empty;
                string s;
                try
                    {
                    s = System.Text.Encoding.UTF8.GetString(d, o, l);
                    }
                catch
                    {
                    return string.Empty;
                    }
                return s.TrimEnd('\0', ' ', '\xFF');
                };
            // Big-endian 16-bit read. For example, bytes 0x01,0x2C give 300.
            Func<int, int> v = o =>
                (d[o] << 8) | d[o + 1];
            // Firmware comes from bytes 4–19, name from 20–51, and article, machine and serial
            // from 68–69, 70–71 and 72–73.
            return new JuraFound
                {
                address = address,
                firmware = t(4, 16),
                name = t(20, 32),
                article = v(68),
                machine = v(70),
                serial = v(72)
				};
			}
		/// <summary>
		/// The text holds address, name, firmware, article and serial. The machine number is not
		/// included.
		/// </summary>
		public override string ToString()
			{
			return string.Format(JuraTexts.text(-377360324),
			    address, name, firmware, article, serial);
			}
		}
    }
