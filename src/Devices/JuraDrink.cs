using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
    {
    public class JuraDrink
        {
        private int zw;
        private int zy;
        private bool zz;
        private string zx = string.Empty;
        private int aaa = -1;
        private int aab = -1;
        private int aac = -1;
        private int aad = -1;
        private int aae = -1;
        private int aaf = -1;
        private int aag = -1;
        private int aah = -1;
        private int aai = -1;
        private int aaj = -1;
        public JuraDrink()
            {
            }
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
        private static readonly HashSet<int> nonCoffeeCodes = new HashSet<int>
            {
            8, 10,
				        13, 15,
				        45
			        };
        private static readonly HashSet<int> heatedNonCoffeeCodes = new HashSet<int>
            {
            13, 45
        };
        public int code { get { return zw; } set { zw = value; } }
        public string name { get { return zx; } set { zx = value; } }
        public int count { get { return zy; } set { zy = value; } }
        public bool hasLimits { get { return zz; } set { zz = value; } }
        public int waterMin { get { return aaa; } set { aaa = value; } }
        public int waterMax { get { return aab; } set { aab = value; } }
        public int milkMin { get { return aac; } set { aac = value; } }
        public int milkMax { get { return aad; } set { aad = value; } }
        public int foamMin { get { return aae; } set { aae = value; } }
        public int foamMax { get { return aaf; } set { aaf = value; } }
        public int bypassMin { get { return aag; } set { aag = value; } }
        public int bypassMax { get { return aah; } set { aah = value; } }
        public int milkBreakMin { get { return aai; } set { aai = value; } }
        public int milkBreakMax { get { return aaj; } set { aaj = value; } }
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
        public static int middle(int min, int max, int step)
            {
            if (max <= 0)
                return 0;
            int i = (min + max) / 2;
            return i - i % step;
            }
        public override string ToString()
            {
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
        private int aap;
        private int aaq;
        private int aar;
        private string aam = string.Empty;
        private string aan = string.Empty;
        private string aao = string.Empty;
        public JuraFound()
            {
            }
        public string address { get { return aam; } set { aam = value; } }
        public string firmware { get { return aan; } set { aan = value; } }
        public string name { get { return aao; } set { aao = value; } }
        public int article { get { return aap; } set { aap = value; } }
        public int machine { get { return aaq; } set { aaq = value; } }
        public int serial { get { return aar; } set { aar = value; } }
        public static JuraFound parse(string address, byte[] d)
            {
            if (d == null || d.Length < 78)
                return null;
            if ((((d[2] << 8) | d[3]) & 4095) != 1523)
                return null;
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
            Func<int, int> v = o =>
                (d[o] << 8) | d[o + 1];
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
		public override string ToString()
			{
			return string.Format(JuraTexts.text(-377360324),
			    address, name, firmware, article, serial);
			}
		}
    }
