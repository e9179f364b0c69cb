// Stands in for Crestron Home: the Crestron.SimplSharp members the driver calls, run on this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /* The line the processor answers to VER, given by whoever plays Crestron Home. */
        public static string versionLine = string.Empty;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = string.Equals(command.Trim(), "VER", StringComparison.OrdinalIgnoreCase) ? versionLine : string.Empty;
            return reply.Length > 0;
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /* This machine's MAC address of the first adapter that has one. */
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .OrderBy(b => BitConverter.ToString(b))
                .FirstOrDefault() ?? new byte[6];
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
