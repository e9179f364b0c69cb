/*
 * The logger forwards messages to displayMessage only between Start and Stop, and a new logger
 * drops everything until Start. SOLNOTECDump writes each character's code in hex.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private bool isRunning;

        public void Start()
        {
            isRunning = true;
        }

        public void Stop()
        {
            isRunning = false;
        }

        public void Log(string message)
        {
            if (isRunning)
            {
                displayMessage?.Invoke(message);
            }
        }
    }

    public static class SOLNOTECDump
    {
        /* The text's characters as hex pairs, after the prefix. */
        public static string Hex(string prefix, string text)
        {
            var s = prefix ?? string.Empty;
            foreach (var c in text ?? string.Empty)
            {
                // 'A' gives "41 ". X2 pads to at least two digits, so characters above 0xFF give
                // more, and TrimEnd drops the last space.
                s += ((int)c).ToString("X2") + " ";
            }
            return s.TrimEnd();
        }
    }
}
