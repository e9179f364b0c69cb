/*
 * Holds the identity, reachability and polling settings that describe one device, along with
 * console and exception callbacks. Setters are public and nothing is validated. The strings start
 * out empty rather than null. pollingUpdate is the overridable polling hook, and here it only logs
 * the device name when a console callback is set.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;

        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public DateTime lastSeen { get; set; }

        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; }
        public int pollingMin { get; set; }
        public int pollingMax { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public virtual void pollingUpdate()
        {
            onConsole?.Invoke("SOLNOTECBaseDevice.pollingUpdate() = " + Name);
        }
    }
}
