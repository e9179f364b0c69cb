/*
 * Turns debug logging on and off for one assembly, either permanently from construction or by
 * watching two flag files in the debug folder: one named after the assembly and one named ALL.
 * Start must be called to read the driver version and begin watching the flags. On each flag
 * change, refresh recomputes the state from all three sources. Only when the state really changes
 * does it start or stop the logger, print to the console and raise onChanged.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            _assembly = assembly;
            _module = module; 
            _alwaysStart = atStart;
 
            Logger = new SOLNOTECLogger();
            isOn = atStart;
            if (isOn)
            {
                startLog();
            }
        }

        public SOLNOTECLogger Logger { get; private set; }
        public bool isOn { get; private set; }

        /// <summary>
        /// This placeholder stays until Start reads the version, and it is restored when the lookup
        /// returns empty.
        /// </summary>
        public string driverVersion { get; private set; } = "X.X.X.X";

        public void Dispose()
        {   
            onConsole?.Invoke("Debug Switch Disposed");
            // The flag watchers are null until Start runs, hence the null-conditional calls.
            _onFile?.Dispose();
            _offFile?.Dispose();
            Logger?.Stop();
        }

        public void Start()
        {
            var name = _assembly.GetName().Name;

            driverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);
            if (driverVersion == string.Empty)
            {
                driverVersion = "X.X.X.X";
            }

            onConsole?.Invoke("Debug Switch Created for: " + name);

            if (_alwaysStart)
            {
                CrestronConsole.PrintLine(_module + ", " + driverVersion + " debug logging - enabled @ startup");
            }

            _onFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
            _offFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);

            foreach (SOLNOTECFileFlag flag in new[] { _onFile, _offFile })
            {
                flag.onException = onWatcherException;
                flag.onChanged = onDebugFlagChanged;
                flag.Start();
            }
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void refresh()
        {
            onConsole?.Invoke("Debug Switch Refresh");
            // Logging stays on while atStart was true or either file flag is set; before Start,
            // both flags count as unset.
            var on = _alwaysStart || (_onFile?.isSet ?? false) || (_offFile?.isSet ?? false);
            if (on == isOn)
            {
                return;
            }

            CrestronConsole.PrintLine(_module + ", " + driverVersion + " debug flag - " + (on ? "set" : "reset"));
            isOn = on;
            if (on)
            {
                startLog();
            }
            else
            {
                Logger.Stop();
            }

            onChanged?.Invoke(on);
        }

        private void startLog()
        {
            Logger.Start();
            // An existing displayMessage handler is kept, so console output is only a default.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = writeConsole;
            }
        }

        public Action<bool> onChanged;

        private void onWatcherException(string operation, Exception e)
        {
            onException?.Invoke(operation, e);
        }

        public Action<string, Exception> onException;

        /// <summary>
        /// The reported value is ignored and refresh reads both flags again, since one flag
        /// clearing does not mean logging should stop.
        /// </summary>
        private void onDebugFlagChanged(bool b)
        {
            refresh();
        }

        public Action<string> onConsole;

        private void writeConsole(string message)
        {
            CrestronConsole.PrintLine(_module + ", " + message);
        }

        private readonly bool _alwaysStart;
        private readonly Assembly _assembly;
        private readonly string _module;
        private SOLNOTECFileFlag _onFile;
        private SOLNOTECFileFlag _offFile;
    }
}
