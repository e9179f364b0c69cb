/*
 * Derives a license key from a DLL name and the controller's MAC address. MAC reads the MAC of
 * Ethernet adapter 0 in upper case. getKey upper-cases both inputs, joins them as "DLL:MAC",
 * hashes the UTF-16 bytes with MD5 and formats the hex digest into dashed groups. Any failure
 * yields an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseKey
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static string MAC()
        {
            onConsole?.Invoke("Mac");
            try
            {
                return CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant();
            }
            catch (Exception e)
            {
                onException?.Invoke("Mac", e);
                return string.Empty;
            }
        }

        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke("Get Key: " + dll);
            try
            {   
                return formatKey(MD5(dll, mac));
            }
            catch (Exception e)
            {
                onException?.Invoke("Get Key", e);
            }
            return string.Empty;
        }

        private static string MD5(string dll, string mac)
        {
            onConsole?.Invoke("MD5 Function: " + dll);
            string data = dll.ToUpperInvariant() + ":" + mac.ToUpperInvariant();
            var uEncode = Encoding.Unicode.GetEncoder();

            // UTF-16 uses two bytes per char, so the buffer holds exactly the encoded string.
            byte[] unicodeText = new byte[data.Length * 2];
            uEncode.GetBytes(data.ToCharArray(), 0, data.Length, unicodeText, 0, true);

            using (var csp = new MD5CryptoServiceProvider())
            {
                var result = csp.ComputeHash(unicodeText);
                var sb = new StringBuilder();

                foreach (var value in result)
                {
                    // Each hash byte becomes two upper-case hex digits, giving a 32-character
                    // string.
                    sb.Append(value.ToString("X2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Copies the first 28 of the 32 hex characters in seven groups of four with dashes between
        /// them, for a 34-character key. Once j reaches 28, the loop breaks before adding a
        /// trailing dash.
        /// </summary>
        private static string formatKey(string key)
        {
            onConsole?.Invoke("FormatKey");
            var formatted = new StringBuilder();

            for (var i = 0; i < (4 * 7); i += 4)
            {
                var j = 0;
                for (j = i; j < (4 + i); j++)
                {
                    formatted.Append(key[j]);
                }
                if (j == (4 * 7))
                {
                    break;
                }
                formatted.Append('-');
            }

            return formatted.ToString();
        }
    }
}
