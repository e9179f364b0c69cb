/*
 * Connects the driver platform to a device-linking helper held in `jura`. The constructor
 * registers configuration inputs and wires the helper's callbacks. When a configuration apply
 * completes and nothing is paired yet, a scan is queued on the thread pool; it calls `Link` with
 * the entered addresses, the entered key and a per-ID lookup of saved keys. Each reported
 * `JuraMachine` that is not filtered out is wrapped in a paired appliance, stored by ID and
 * established with the base class, and alerts for that ID are routed to the wrapper. Keys reported
 * at pairing are saved as id=key text so later scans can reuse them.
 */
namespace SOLNOTEC.SDK.Jura.Platform
{
    using Crestron.DeviceDrivers.EntityModel;
    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
	using SOLNOTEC.SDK;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Devices;
    using SOLNOTEC.SDK.Definitions;
    using SOLNOTEC.SDK.Platform;

    public partial class Platform: SOLNOTEC.SDK.Platform.CPLLCSDKPlatform
    {
        /// <summary>
        /// Set once a scan has been queued. After that, applies only rescan in test mode or when
        /// the address or key input changed. `Jura_onAdd` also uses it to decide whether to call
        /// `onEnd`.
        /// </summary>
        private bool didScanStart;
        /// <summary>
        /// Taken around setting `drinkNames` and calling `Link`, so two queued scans cannot run
        /// `Link` at the same time or swap drink names during a link.
        /// </summary>
        private readonly object juraDeviceLock = new object();
        /// <summary>
        /// Guards the read-modify-write of the saved keys string, so two pairings stored at once
        /// cannot overwrite each other's entry.
        /// </summary>
        private readonly object configLock = new object();
        private readonly SOLNOTECJura jura = new SOLNOTECJura();
        /// <summary>
        /// Keyed by device ID, so a second add with the same ID replaces the earlier wrapper. Every
        /// access locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, SOLNOTEC.SDK.Platform.CPLLCSDKPairedAppliance> juraDevices =
            new Dictionary<string, SOLNOTEC.SDK.Platform.CPLLCSDKPairedAppliance>();

		/// <summary>
		/// Static, so every instance passes the same object to the base constructor, and its URL is
		/// registered through `addLM` in `configure`.
		/// </summary>
		static private SOLNOTEC.BaseClass.SOLNOTECBaseDevice platformDevice = new SOLNOTEC.BaseClass.SOLNOTECBaseDevice()
			{
				Name = "Coffee Maker",
				URL = "192.168.0.70",
			};
		
        /// <summary>
        ///  This is the constructor for the control system device object.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
			: base(args, resources, platformDevice, EXT_MODULE, EXT_NAME)
        {
            // Failures are reported through `onException` instead of being thrown, so construction
            // still completes if configuration fails.
            try
            {
                configure();
                configureJura();
            }
			catch (Exception ex)
			{ 
				onException("Platform()", ex); 
			}
        }
        
        /// <summary>
        /// The helper is disposed before the base class runs its own teardown.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Platform.Dispose()");
			jura.Dispose();

       		base.Dispose();
        }

        #region Debug

        protected override void handleDebug()
        {
            onConsole?.Invoke("Platform.handleDebug()");

            base.handleDebug();
            
            // Hands the helper the current console delegate after the base class has handled the
            // debug change.
            jura.setConsole(onConsole);
        }

        #endregion
        
        #region Configure

        private void configure()
        {
            onConsole?.Invoke("Platform.configure()");
            
            // The IO object must exist before any `getIO()` call below, because every input is
            // registered on it.
            setIO(new CPLLCIO(getControllerArgs(), getAttributes())); 
            // Console output is forwarded only while debugging, but exceptions are always
            // forwarded.
            if (true == isDebugging())
            {
                getIO().onConsole = toConsole;
            }
            getIO().onException = onException;
            getIO().addStep("config");
            getIO().addLM(platformDevice.URL);
            
            getIO().addString
            (
                _STR_ADDRESS, 
                _STR_ADDRESS_NAME, 
                _STR_ADDRESS_DESC, 
                _VALUE_EMPTY_STR, 
                false, 
                false
            );            
            getIO().addString
            (
                _STR_KEY, 
                _STR_KEY_NAME, 
                _STR_KEY_DESC, 
                _VALUE_EMPTY_STR, 
                false, 
                false
            );
            // Read on each apply: when set, it forces a rescan even after one has started, and it
            // is passed on to `Link`.
            getIO().addBoolean
            (
                _BOOL_TEST, 
                _BOOL_TEST_NAME,
                _BOOL_TEST_DESC, 
                false, 
                false, 
                false
            );
            // Free text of hex-code=name rows, which `getDrinkNames` turns into the helper's drink
            // name map.
            getIO().addString
            (
                _STR_APP_DRINKS, 
                _STR_APP_DRINKS_NAME,
                _STR_APP_DRINKS_DESC,
                _VALUE_EMPTY_STR, 
                false,
                false
            );

            // internal state (saved in controller)
            getIO().addSaved<string>(_SAVED_JURA_KEYS, _VALUE_EMPTY_STR);
            
            // Runs after all inputs are registered. The controller is then built from the same
            // `Args`, with `ApplyConfigurationItems` as its apply callback.
            CPLLCIO.fillIn(getIO().Args.Definition.Items);
            ConfigurationController =
                new DelegateDataDrivenConfigurationController(
                    getIO().Args,
                    ApplyConfigurationItems,
                    null,
                    null
                );            
            getIO().ConfigurationController = ConfigurationController;
        }
        
        private void configureJura()
        {
            onConsole?.Invoke("Platform.configureJura()");
            
            jura.onException = onException;
            jura.onError = onError;
            jura.onAdd = Jura_onAdd;
            jura.onUpdate = Jura_onUpdate;
            jura.onAlert = Jura_onAlert;
            jura.onPaired = Jura_onPaired;
            jura.connectionName = _APP_NAME;
            jura.setConsole(onConsole);
        }
        
        /// <summary>
        /// Splits the saved text on the `_COMMA_NEWLINE` separators and keeps entries of the form
        /// id=key. For example, "A=k1" yields A→k1. Entries with no '=' or an empty id (an '=' at
        /// index 0) are skipped, a repeated id keeps its last key, and a null saved value parses to
        /// an empty map.
        /// </summary>
        private Dictionary<string, string> getSavedJuraDevices()
        {
            onConsole?.Invoke("Platform.getSavedIds()");

            var saved = new Dictionary<string, string>();
            var line = getIO().getSaved<string>(_SAVED_JURA_KEYS, _VALUE_EMPTY_STR) ?? _VALUE_EMPTY_STR;
            var lines = line.Split(_COMMA_NEWLINE);

            foreach (var assignment in lines)
            {
                var equals = assignment.IndexOf('=');
                if (equals > 0)
                {
                    var _id = assignment.Substring(0, equals).Trim();
                    var _access_key = assignment.Substring(equals + 1).Trim();
                    saved[_id] = _access_key;
                }
            }
            return saved;
        }


        /// <summary>
        /// Rewrites the whole saved string. Entries with empty keys are dropped when joining, so
        /// passing a null or empty key removes that id. For example, saved "A=k1" and store("A",
        /// null) gives A="" in the map, which is filtered out and leaves an empty string.
        /// </summary>
        private void storeSavedJuraDevice(string _id, string _access_key)
        {
            onConsole?.Invoke("Platform.storeSavedJuraDevice(" + _id + ")");

            try
            {
                lock (configLock)
                {
                    var _jura_keys = getSavedJuraDevices();

                    _jura_keys[_id] = _access_key ?? _VALUE_EMPTY_STR;
                        
                    getIO().storeSaved<string>
                    (
                        _SAVED_JURA_KEYS, 
                        string.Join(
                            _COMMA_NEWLINE,
                            _jura_keys
                                .Where(kvp => !string.IsNullOrEmpty(kvp.Value))
                                .Select(kvp => kvp.Key + "=" + kvp.Value)),
                        ConfigurationController
                    );
                }
            }
            catch (Exception ex)
            {
                onException("Platform.storeSavedJuraDevice()", ex);
            }
        }
        
        /// <summary>
        /// Maps hex codes to drink names. For example, "1A = Espresso" becomes 26→"Espresso". Rows
        /// whose code is not valid hex, or whose name is empty after trimming, are skipped, and a
        /// later row with the same code overrides an earlier one.
        /// </summary>
        private Dictionary<int, String> getDrinkNames()
        {
            onConsole?.Invoke("Platform.getDrinkNames()");

            var drinks = new Dictionary<int, String>();
            var line = getIO().getString(_STR_APP_DRINKS);
            var rows = line.Split(_COMMA_SEMICOLON, StringSplitOptions.RemoveEmptyEntries);

            foreach (var row in rows)
            {
                var equals = row.IndexOf('=');
                if (equals > 0)
                {
                    int code;
                    var hex = row.Substring(0, equals).Trim();

                    if (int.TryParse(
                        hex,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out code))
                    {
                        var drink = row.Substring(equals + 1).Trim();
                        if (drink.Length > 0)
                        {
                            drinks[code] = drink;
                        }
                    }
                }
            }
            return drinks;
        }
            
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"Platform.ApplyConfigurationItems(action={action}, stepId={stepId})");
            try
            {
                // Changes on the properties step return before the base apply and skip the scan
                // logic entirely.
                if (stepId == _STEP_PROPERTIES)
                {
                    return null;
                }

                base.ApplyConfigurationItems(action, stepId, values);

                // do scan
                var configurationCompleted = 
                    action == DataDrivenConfigurationController.ApplyConfigurationAction.Added ||
                    (
                        action == DataDrivenConfigurationController.ApplyConfigurationAction.Modified &&
                        stepId == _STEP_CONFIG
                    );

                bool isTesting = getIO().getBool(_BOOL_TEST);

                // Configuration counts as complete on any Added action or on a Modified action for
                // the config step. A scan is considered only when no device is paired yet.
                if (configurationCompleted && getPairedDevices().Count == 0)
                {
                    // if we weren't just linked (re-initializing) scan for jura
                    if (!didScanStart || isTesting || isAppLinkChanged())
                    {
                        didScanStart = true;

                        // Runs on the thread pool, so the apply returns without waiting for
                        // `Link`. The test flag is captured at apply time.
                        ThreadPool.QueueUserWorkItem((_) => scanJura(isTesting));
                    }
                }
            }
            catch (Exception ex)
            {
                onException("Platform.ApplyConfigurationItems()", ex);
            }
            
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// True when either the address or the key attribute reports a change. An attribute that is
        /// not present counts as unchanged.
        /// </summary>
        private bool isAppLinkChanged()
        {
            onConsole?.Invoke("Platform.isAppLinkChanged()");

            return 
                new[] { _STR_ADDRESS, _STR_KEY }
                    .Any(isInputChanged);
        }

        private void scanJura(bool isTesting)
        {
            onConsole?.Invoke("Platform.scanJura()" + (isTesting ? " testing" : _VALUE_EMPTY_STR));

            try
            {
                // query
                var addresses = getIO().getString(_STR_ADDRESS).Split(_COMMA_SEMICOLON_SPACE, StringSplitOptions.RemoveEmptyEntries);

                // saved keys by id, for machines paired before
                var saved = getSavedJuraDevices();

                // The saved keys are read before taking the lock, so the lookup passed to `Link`
                // uses this snapshot even if a pairing stores a new key during the link.
                var key = getIO().getString(_STR_KEY).Trim();

                lock (juraDeviceLock)
                {
                    jura.drinkNames = getDrinkNames();
                    // For each ID, the lookup returns the saved key if there is one, otherwise an
                    // empty string. The entered key is passed separately.
                    jura.Link(addresses, id => saved.ContainsKey(id) ? saved[id] : _VALUE_EMPTY_STR, key, isTesting);
                }

                // Called after `Link` returns, outside the device lock.
                onEnd();
            }
            catch (Exception ex)
            {
                onException("Platform.scanJura()", ex);
            }
        }

        #endregion

        #region Jura
        
        private void Jura_onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Platform.Jura_onAdd({device.ID}, {device.Name})");
                
            try
            {
                // Only `JuraMachine` instances that `filterPairedDevice` does not reject are
                // wrapped. Other devices are ignored without a message.
                if (device is JuraMachine jd && !filterPairedDevice(device))
                {
                    var juraDevice = new CPLLCSDKPairedAppliance(this, jd, isDebugging());
                    lock (juraDevices)
                    {
                        juraDevices[jd.ID] = juraDevice;
                    }
                    
                    // Runs outside the dictionary lock, so the lock is held only for the map
                    // write.
                    establishPairedDevice(juraDevice, device, juraDevice.UxCategory);

                    // Adds that happen before any scan has been queued do not call `onEnd`.
                    if (didScanStart)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                onException("Platform.Jura_onAdd()", ex);
            }
        }

        private void Jura_onUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Platform.Jura_onUpdate({device.ID})");

            try
            {
                onUpdate(device);
            }
            catch (Exception ex)
            {
                onException("Platform.Jura_onUpdate()", ex);
            }
        }
        
        private void Jura_onAlert(SOLNOTECBaseDevice device, string name)
        {
            onConsole?.Invoke($"Platform.Jura_onAlert({device.ID}, {name})");
            
            try
            {
                CPLLCSDKPairedAppliance entity;
                lock (juraDevices)
                {
                    // An unknown ID leaves `entity` null, so the alert is dropped.
                    juraDevices.TryGetValue(device.ID, out entity);
                }
                entity?.alert(name);
            }
            catch (Exception ex)
            {
                onException("Platform.Jura_onAlert()", ex);
            }
        }
        
        private void Jura_onPaired(JuraMachine device, string key)
        {
            // No try/catch is needed here because `storeSavedJuraDevice` reports its own
            // exceptions.
            storeSavedJuraDevice(device.ID, key);
        }
        
        private bool isInputChanged(string key)
        {
            // Checks that the attribute exists before reading `Changed`, so a missing key returns
            // false instead of throwing.
            return getAttributes().ContainsKey(key) && getAttributes()[key].Changed;
        }
        
        #endregion
    }
}
