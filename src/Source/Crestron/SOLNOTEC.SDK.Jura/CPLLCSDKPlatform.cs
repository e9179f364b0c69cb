using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Data;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

namespace SOLNOTEC.SDK.Platform {
	/// <summary>
	/// Represents a SOLNOTEC Driver Entity that manages multiple platform devices.
	/// </summary>
	public class CPLLCSDKPlatform : ReflectedAttributeDriverEntity, IPlatform, ICPLLCConfigurable {
		#region Fields and Constants

		// Context and State
		private LicenseKey licenseKey = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);
		private SOLNOTECDebugSwitch debugSwitch;
		private bool debugging;
		private List<ConfigurableDriverEntity> subControllers = new List<ConfigurableDriverEntity>();
		private List<string> removedControllerIds = new List<string>();
		private Dictionary<string, IPlatformExtension> pairedDevices = new Dictionary<string, IPlatformExtension>();
		private Dictionary<string, ConfigurableDriverEntity> activeEntities = new Dictionary<string, ConfigurableDriverEntity>();
		private Dictionary<string, int> pairAttempts = new Dictionary<string, int>();
		private Dictionary<string, DeviceUxCategory> uxCategories = new Dictionary<string, DeviceUxCategory>();
		/// <summary>
		/// Guards the subcontroller and removed-id lists, pairedDevices, activeEntities,
		/// uxCategories, pairAttempts and unclaimedIds. The lock is reentrant within a thread.
		/// </summary>
		private readonly object registerLock = new object();
		/// <summary>
		/// null means the candidate file has not yet been read.
		/// </summary>
		private HashSet<string> unclaimedIds;
		private SOLNOTECTimer pairTimer;

		// IPlatform Implementation
		private DataDrivenConfigurationController configurationController;
		public DataDrivenConfigurationController ConfigurationController {
			get { return configurationController; }
			set { configurationController = value; }
		}

		private string module;
		private string productID;
		private string licenseID;
		private Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();

		// ICPLLCConfigurable Implementation
		/// <summary>
		/// Configuration Controller Creation Arguments.
		/// </summary>
		private DriverControllerCreationArgs creationArgs;

		/// <summary>
		/// DriverImplementationResources.
		/// </summary>
		private DriverImplementationResources resources;

		/// <summary>
		/// Configuration Controller Arguments.
		/// </summary>
		private DataDrivenConfigurationControllerArgs controllerArgs;

		/// <summary>
		/// CPLLCIO.
		/// </summary>
		private CPLLCIO io;

		/// <summary>
		/// SOLNOTEC Device.
		/// </summary>
		private SOLNOTECBaseDevice device;
		private string directory;

		/// <summary>
		/// Validation Errors asscoiated with each Configuration prompt.
		/// </summary>
		private Dictionary<string, string> errors = new Dictionary<string, string>();
		private DriverEntityTransportTxChannel transport;

		// Serial 
		private string serialChannel = string.Empty;
		private string temperatureScale = string.Empty;
		private bool hvacOverviewEnabled;

		private string hvacName = "R1 Upstairs";
		private CPLLCSDKPairedHVACOverview hvacOverviewDriver;
		private HashSet<string> lightRelayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Platform Implementation
		private IDictionary<string, PlatformManagedDevice> managedDevices = new Dictionary<string, PlatformManagedDevice>();

		// Debug
		private Action<string> debugLog;
		/// <summary>
		/// Serializes light/outlet transition passes queued from separate configuration changes.
		/// </summary>
		private readonly object edgeLock = new object();
		#endregion

		/// <summary>
		/// Event used to propagate License State to all Paired Devices.  True indicates Licensed and False indicates Not Licensed.
		/// </summary>
		public event sendBool onPlatformLicense;

		/// <summary>
		/// Event used to propagate whether Debugging is enabled or disabled to all Paired Devices.  True indicates Enabled and False indicates Disabled.
		/// </summary>
		public event sendBool onPlatformDebug;

		/// <summary>
		/// Event to indicate that the Platform is disconnecting and the Paired Devices should clean up if needed.
		/// </summary>
		public event sendNothing onPlatformDisconnect;

		/// <summary>
		/// Constructs with parameters.
		/// </summary>
		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID) : base(nameof(CPLLCSDKPlatform)) {
			this.creationArgs = args;
			this.resources = resources;
			this.Device = device;
			this.module = module;
			this.productID = licenseID;

			this.debugSwitch = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());

			// Route debug output through the Debug Switch.
			this.debugLog = this.logDebug;

			// Establish Debug
			this.debugging = this.getDebugSwitch().isOn;

			onConsole?.Invoke($"[.cctr] Creating Platform isTesting = {this.isDebugging()}");

			// Establish License Setting
			this.establishLicense();

			// Establish Debugging Setting
			this.establishDebugging();

			// base.ControllerId is available here because the base constructor has already run.
			this.controllerArgs = DataDrivenConfigurationControllerArgs.FromResources(this.creationArgs, this.resources, base.ControllerId);
			this.Directory = args.DriverDataDirectoryPath;
		}

		/// <summary>
		/// SOLNOTEC License Key with which to validate the License of this driver.  Uses the Library's Assembly and a refresh frame of 7200.
		/// </summary>
		internal LicenseKey getLicenseKey() { return this.licenseKey; }
		internal void setLicenseKey(LicenseKey b) { this.licenseKey = b; }

		/// <summary>
		/// Allows the SOLNOTEC SDK to Log messages in Debug Mode.
		/// </summary>
		internal SOLNOTECDebugSwitch getDebugSwitch() { return this.debugSwitch; }
		internal void setDebugSwitch(SOLNOTECDebugSwitch b) { this.debugSwitch = b; }

		/// <summary>
		/// Used to interface with Crestron Logging to verify correct behavior of the Platform.  Bubbled up from the DebugSwitch.
		/// </summary>
		internal SOLNOTECLogger getLogger() { return this.getDebugSwitch().Logger; }

		/// <summary>
		/// Indicates whether the SOLNOTEC SDK is in Test/Debug Mode or not.
		/// </summary>
		internal bool isDebugging() { return this.debugging; }
		internal void setDebugging(bool b) { this.debugging = b; }

		/// <summary>
		/// Subcontroller Paired Driver Entities.
		/// </summary>
		internal List<ConfigurableDriverEntity> getSubControllers() { return this.subControllers; }
		internal void setSubControllers(List<ConfigurableDriverEntity> b) { this.subControllers = b; }

		/// <summary>
		/// Controller Ids corresponding to devices marked as Removed.
		/// </summary>
		internal List<string> getRemovedControllerIds() { return this.removedControllerIds; }
		internal void setRemovedControllerIds(List<string> b) { this.removedControllerIds = b; }

		/// <summary>
		/// Dictionary of SOLNOTEC Device ID to Platform Extension (Paired Device Driver).
		/// </summary>
		internal Dictionary<string, IPlatformExtension> getPairedDevices() { return this.pairedDevices; }
		internal void setPairedDevices(Dictionary<string, IPlatformExtension> b) { this.pairedDevices = b; }

		/// <summary>
		/// Module name, used to tag error output.
		/// </summary>
		internal string getModule() { return this.module; }
		internal void setModule(string b) { this.module = b; }

		/// <summary>
		/// Identifier handed to the License Key to select which license to check.
		/// </summary>
		internal string getProductID() { return this.productID; }
		internal void setProductID(string b) { this.productID = b; }

		/// <summary>
		///  LicenseID or Key which distinguishes a claim against a single license via URL or other means.
		/// </summary>
		internal string getLicenseID() { return this.licenseID; }
		internal void setLicenseID(string b) { this.licenseID = b; }

		/// <summary>
		/// Dictionary mapping label to ICPLLCAttribute.
		/// </summary>
		internal Dictionary<string, ICPLLCAttribute> getAttributes() { return this.attributes; }
		internal void setAttributes(Dictionary<string, ICPLLCAttribute> b) { this.attributes = b; }

		/// <summary>
		/// Creation Arguments.
		/// </summary>
		internal DriverControllerCreationArgs getCreationArgs() { return this.creationArgs; }
		internal void setCreationArgs(DriverControllerCreationArgs b) { this.creationArgs = b; }

		/// <summary>
		/// Driver Implementation Resources.
		/// </summary>
		internal DriverImplementationResources getResources() { return this.resources; }
		internal void setResources(DriverImplementationResources b) { this.resources = b; }

		/// <summary>
		/// Configuration Arguments.
		/// </summary>
		internal DataDrivenConfigurationControllerArgs getControllerArgs() { return this.controllerArgs; }
		internal void setControllerArgs(DataDrivenConfigurationControllerArgs b) { this.controllerArgs = b; }

		/// <summary>
		/// Configuration IO implementation.
		/// </summary>
		internal CPLLCIO getIO() { return this.io; }
		internal void setIO(CPLLCIO b) { this.io = b; }

		public SOLNOTECBaseDevice Device {
			get { return this.device; }
			set { this.device = value; }
		}
		public string Directory {
			get { return this.directory; }
			set { this.directory = value; }
		}

		/// <summary>
		/// Errors stored for each ruling on Configuration Prompt.
		/// </summary>
		internal Dictionary<string, string> getErrors() { return this.errors; }
		internal void setErrors(Dictionary<string, string> b) { this.errors = b; }

		#region Serial Management
		public DriverEntityTransportTxChannel Transport {
			get { return this.transport; }
		}
		private void setTransport(DriverEntityTransportTxChannel b) { this.transport = b; }

		#endregion
		#region Platform Operation and Debug

		/// <summary>
		/// Indicates whether the device is reported in Fahrenheit or Celsius and is used by the Paired Devices.  Must be either F or C.
		/// </summary>
		public string tempScale {
			get { return this.temperatureScale; }
		}
		private void setTempScale(string b) { this.temperatureScale = b; }

		/// <summary>
		/// Opt-in to using an Add-On HVAC style monitor/controller.
		/// </summary>
		protected bool useHVACOverview {
			get { return this.hvacOverviewEnabled; }
			set { this.hvacOverviewEnabled = value; }
		}

		/// <summary>
		/// The HVAC set Text Name.  This will only be applied upon first creation.
		/// </summary>
		protected string hvacOverviewName {
			get { return this.hvacName; }
			set { this.hvacName = value; }
		}

		/// <summary>
		/// The set of Relay names that should be regarded as Lights.
		/// </summary>
		private HashSet<string> getLightRelayNames() { return this.lightRelayNames; }
		private void setLightRelayNames(HashSet<string> b) { this.lightRelayNames = b; }

		/// <summary>
		/// The Paired managed HVAC monitor/controller.
		/// </summary>
		protected CPLLCSDKPairedHVACOverview hvacOverview {
			get { return this.hvacOverviewDriver; }
		}
		private void setHvacOverview(CPLLCSDKPairedHVACOverview b) { this.hvacOverviewDriver = b; }
		#endregion

		#region Platform Implementation

		/// <summary>
		/// Create and update driver entities for each SDK device managed by this platform and is required by IPlatform
		/// </summary>
		[Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = "platform:managedDevices")]
		public IDictionary<string, PlatformManagedDevice> ManagedDevices {
			get { return this.managedDevices; }
			set { this.managedDevices = value; }
		}
		#endregion
		#region Debug

		/// <summary>
		/// Establish Debug.
		/// </summary>
		protected void establishDebugging() {
			onConsole?.Invoke($"[.cctr] Establish Debugging");
			// Always do this.
			this.getDebugSwitch().onException = this.onException;

			// Set to print to console if and only if required.
			this.getDebugSwitch().onConsole = this.isDebugging() ? this.toConsole : null;

			// Establish a Debug Change handler to auto-detect a State Switch.  
			this.getDebugSwitch().onChanged = this.debugSwitched;

			// Establish our internal debug.
			this.getDebugSwitch().Start();
		}

		/// <summary>
		/// Manages a transition to and from Debug.  Can be overridden by Paired Drivers.
		/// </summary>
		protected virtual void handleDebug() {
			var newState = this.getDebugSwitch().isOn;

			// Do not handle state transition if isDebugging is same state as before.
			if (newState == this.isDebugging()) return;

			// Update our internal debugging.
			this.setDebugging(newState);

			// Update our Internal Logger enabled state.
			this.getDebugSwitch().onConsole = newState ? this.toConsole : null;

			onConsole?.Invoke($"[.cctr] Debug changed to {newState}");

			// Update Transport Debugging State if we have that.
			if (this.getIO() != null) this.getIO().onConsole = newState ? this.toConsole : null;

			// Send a message to any registered Paired Devices if we have a callback.
			onPlatformDebug?.Invoke(newState);
		}

		/// <summary>
		/// Default Disconnect handler.  Can be overridden by Paired Drivers.
		/// </summary>
		protected virtual void handleDisconnect() {
			// Send a message to any registered Paired Devices if we have a callback.
			onConsole?.Invoke($"[.cctr] Disconnecting");
			onPlatformDisconnect?.Invoke();
		}
		#endregion

		#region Standard SDK Implementation

		/// <summary>
		/// SDK Dispose method used to shut down the logger, license, and debug switch.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke($"[.cctr] Disposing");

			// Clean up the serial, if it has been established.
			if (this.Transport != null) this.Transport.DataReceived -= this.serialReceived;

			// Free our license.
			this.getLicenseKey()?.Dispose();

			// Free the debug switch.
			this.getDebugSwitch()?.Dispose();

			// Stop the auto-pair timer.
			this.pairTimer?.Dispose();

			// Base disposal runs last, after the license, debug switch and timer are released.
			base.Dispose();
		}

		/// <summary>
		/// Establish License.
		/// </summary>
		protected void establishLicense() {
			onConsole?.Invoke($"[.cctr] Establish License current = {this.getLicenseKey().isLicensed}");

			// Set the ID.  Required to know which license to ask the server about.
			this.getLicenseKey().setID(this.getProductID());

			// Establish the License Handler.
			this.getLicenseKey().onLicensed = this.licenseChanged;
		}
		#endregion
		#region ICPLLCConfigurable Implementation
		/// <summary>
		///Applies configuration items and returns the errors if the item is not correctly set.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			onConsole?.Invoke($"[.cctr] Apply Configuration items as {action} @ stepId = {stepId}");

			// Reset existing Errors.			
			this.setErrors(new Dictionary<string, string>());

			// Ignore when query Order.
			if (stepId == "queryOrderId") return null;

			// Update our CPLLCIO with configuration values.
			this.getIO().Update(values);

			// Update our temperature scale.
			if (this.getAttributes().ContainsKey("Locale")) this.setTempScale(this.getIO().getString("Locale"));

			// Update the list of Relays regarded as Lights.
			if (this.getAttributes().ContainsKey("Module")) this.setLightList(this.getIO().getString("Module"));

			// Update our License ID.
			var licensed = this.getAttributes().ContainsKey("LicenseID");
			// Short-circuits so the LicenseID attribute is indexed only when present, avoiding
			// KeyNotFoundException.
			var changed = licensed && this.getAttributes()["LicenseID"].Changed;
			if (changed) this.setLicenseID(this.getIO().getString("LicenseID"));

			// Set the License ID on our License Key if there was a change.
			this.getLicenseKey().applyKey(licensed, changed, this.getLicenseID());

			return null;
		}
		#endregion

		/// <summary>
		/// Filters for whether we should have a Paired Device for this device or not.  Feel free to alter as needed by other platforms.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device) {
			onConsole?.Invoke("[.cctr] Filter Paired Device for " + device.ID);
			// Returns true only when a driver is already registered under this device ID.
			return this.getPairedDevices().ContainsKey(device.ID);
		}

		#region Platform Management Methods

		/// <summary>
		/// Inserts an already created Paired Driver, as provided by the user, with the Platform.  New device models will have their own Paired Device type.
		/// The derived class should check the nature of a returned Paired device if it matters.
		/// </summary>

		protected void establishPairedDevice(IPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory ux) {
			onConsole?.Invoke($"[.cctr] Creating Paired Device Driver for ID = {device.ID} assuming Ux = {ux}");

			// Automatically switch an Outlet Driver to a Light if the Relay is within the light list.
			var relay = device as SOLNOTECRelayDevice;
			// The upgrade applies only to Outlet drivers for relays named in the light list. The
			// caller's driver is replaced and the category becomes Light.
			if (paired is CPLLCSDKPairedOutlet && relay != null && this.isLightRelay(relay)) {
				var light = new SOLNOTECRelayAsLight(relay);
				paired = new CPLLCSDKPairedLight(this, light, this.isDebugging());
				ux = DeviceUxCategory.Light;
			}

			// If this is a Thermostat, then see if we have an Overview for 'HVAC'.
			if (device is CPLLCHVACDevice && this.useHVACOverview && this.hvacOverview == null) this.establishHVACOverview();

			// Establish Platform Access
			this.onPlatformLicense += paired.onLicenseStateChanged;
			this.onPlatformDebug += paired.onDebuggingStateChange;
			this.onPlatformDisconnect += paired.onPlatformDisconnect;

			// Establish local tracking of Platform-Paired interaction.
			var d = (ReflectedAttributeDriverEntity)paired;
			var p = (IPlatformDevice)paired;
			var ede = new ConfigurableDriverEntity(d.ControllerId, d, p.ConfigurationController);
			lock (registerLock) {
				this.getSubControllers().Add(ede);
				this.activeEntities[d.ControllerId] = ede;
			}
			// Configure a Platform Managed Device and set the corresponding properties
			this.ManagedDevices.Add(d.ControllerId, new PlatformManagedDevice(ux, device.Name, device.Manufacturer, device.Model, device.SerialNumber));
			paired.onExtensionConsole += this.extensionConsole;
			paired.onExtensionException += this.onException;

			// Allow the extension to record itself as a pairing candidate.
			if (paired is CPLLCSDKPlatformExtension cpx) {
				cpx.onCandidate = this.recordCandidate;
			}

			// These flags are set before Link so the driver starts in the platform's current debug
			// and license state.
			paired.isTesting = this.isDebugging();
			paired.isLicensed = this.getLicenseKey().isLicensed;
			paired.Link();

			// Record SOLNOTEC to Paired Device Driver mapping and 'Ux'.
			lock (registerLock) {
				// Dictionary.Add throws on a duplicate device ID. Callers that re-pair must remove
				// the old entry first, as switchRelay and releasePairing do. By this point the
				// events are already subscribed.
				this.getPairedDevices().Add(device.ID, paired);
				// This Dictionary is specifically for determining whether we should check Paired Device Driver Eligibility for a device.  Therefore I can have a Light Relay be a Relay.
				this.uxCategories[device.ID] = ux;
			}

			// Notify HVAC Overview if applicable.
			if (device is CPLLCHVACDevice hvac) this.hvacOverview?.addDevice(hvac);
		}

		/// <summary>
		/// Checks whether this Relay should be a Light or not (as determined by the common Platform)
		/// </summary>
		private bool isLightRelay(SOLNOTECRelayDevice b) {
			lock (this.getLightRelayNames()) {
				// A null name is treated as empty. The name is trimmed to match the trimmed
				// entries, and case is ignored by the set's comparer.
				return this.getLightRelayNames().Contains((b.Name ?? string.Empty).Trim());
			}
		}

		/// <summary>
		/// Configurable List for who should regard their Relay as a Light and nothing else (it is auto-switched to a Light).
		/// Spaces are significant.  For multiple entries separate by commas.
		/// </summary>
		private void setLightList(string b) {
			onConsole?.Invoke($"[.cctr] Configurable List for Lights = {b}");

			// Create the Set from the comma-delimited string.
			var interestedInLights = new HashSet<string>((b ?? string.Empty).Split(',').Select(_ => _.Trim()).Where(_ => _ != string.Empty), StringComparer.OrdinalIgnoreCase);

			// Validate the contents.
			lock (this.getLightRelayNames()) {
				// An unchanged set, compared case-insensitively through the new set's comparer,
				// queues no transition work.
				if (interestedInLights.SetEquals(this.getLightRelayNames())) return;
				this.getLightRelayNames().Clear();
				this.getLightRelayNames().UnionWith(interestedInLights);
			}

			// Runs on the thread pool because switchRelay sleeps 2 s per relay. For example, three
			// changed relays would hold the configuration call for at least 6 s.
			ThreadPool.QueueUserWorkItem(this.edgeTransitionWork);
		}

		/// <summary>
		/// Checks for devices that flip between Light and Outlet.
		/// </summary>
		private void handleEdgeTransition() {
			onConsole?.Invoke($"[.cctr] Handling Edge Transition");

			// Don't lock so far as to invoke external events while locked.
			try {
				// edgeLock allows only one transition pass at a time. The ids are copied under
				// registerLock so that switchRelay can remove and re-add entries while the loop
				// runs.
				lock (this.edgeLock) {
					List<string> ids;
					lock (registerLock) ids = this.getPairedDevices().Keys.ToList();
					foreach (var key in ids) {
						// An exception from any key, including a non-extension driver, ends the
						// whole pass in the catch below. The remaining keys wait for the next
						// light-list change.
						var current = ((CPLLCSDKPlatformExtension)this.getPairedDevices()[key]).Device;
						var relay = (current as SOLNOTECRelayAsLight);
						// A relay counts as an outlet here only while its driver is a
						// CPLLCSDKPairedOutlet.
						var outlet = (this.getPairedDevices()[key] is CPLLCSDKPairedOutlet ? current as SOLNOTECRelayDevice : null);
						if (relay != null && !this.isLightRelay(relay.Relay)) {
							this.switchRelay(key, relay.Relay, false);
							continue;
						} else if (outlet != null && this.isLightRelay(outlet)) {
							this.switchRelay(key, outlet, true);
							continue;
						}
					}
				}
			} catch (Exception e) {
				this.onException(nameof(handleEdgeTransition), e);
			}
		}

		/// <summary>
		/// Switches a Relay between its Outlet and Light Paired Device Drivers.
		/// </summary>
		private void switchRelay(string key, SOLNOTECRelayDevice o, bool upgrade) {
			onConsole?.Invoke($"[.cctr] Altering {key} ({o.Name}) to {(upgrade
				? $"Light"
				: $"Outlet")}");


			var pair = this.getPairedDevices()[key];
			var d = (ReflectedAttributeDriverEntity)pair;

			// Remove from Platform Access
			this.onPlatformLicense -= pair.onLicenseStateChanged;
			this.onPlatformDebug -= pair.onDebuggingStateChange;
			this.onPlatformDisconnect -= pair.onPlatformDisconnect;
			pair.onPlatformDisconnect();

			// Remove local tracking of Platform-Paired interaction.
			lock (registerLock) {
				this.getRemovedControllerIds().Add(d.ControllerId);
				this.activeEntities.Remove(d.ControllerId);
			}

			// Deactivate
			this.ManagedDevices.Remove(d.ControllerId);
			// Removing the key before re-establishing prevents the duplicate-key throw in
			// establishPairedDevice.
			lock (registerLock) this.getPairedDevices().Remove(key);
			// Posts the removal on its own. The 2 s sleep that follows blocks this thread-pool
			// worker before the replacement is created and posted by the second onEnd.
			this.onEnd();

			Thread.Sleep(2000);

			// Redo.
			if (upgrade == false) // Downgrading
			{
				this.establishPairedDevice(new CPLLCSDKPairedOutlet(this, o, this.isDebugging()), o, DeviceUxCategory.Outlet);
			} else // Upgrading
			{
				var light = new SOLNOTECRelayAsLight(o);
				this.establishPairedDevice(new CPLLCSDKPairedLight(this, light, this.isDebugging()), light, DeviceUxCategory.Light);
			}

			this.onEnd();
		}


		/// <summary>
		/// Establish Paired Device for an HVAC overview monitor/controller.
		/// </summary>
		private void establishHVACOverview() {
			onConsole?.Invoke($"[.cctr] Establishing Paired HVAC Overview named: {this.hvacOverviewName}");

			// The fixed ID keys the overview in pairedDevices, so a platform has at most one
			// overview. The name is read only here, which is why later changes to hvacOverviewName
			// do not apply.
			var v = new SOLNOTECBaseDevice {
				ID = "PAIREDHVACOverview", Name = this.hvacOverviewName, Manufacturer = this.Device?.Manufacturer ?? string.Empty, Model = "Overview"
			};
			this.setHvacOverview(new CPLLCSDKPairedHVACOverview(this, v, 20, this.isDebugging()));
			this.establishPairedDevice(this.hvacOverview, v, DeviceUxCategory.Hvac);
		}
		// Property Handler.
		internal bool isUsingHVACOverview() { return this.useHVACOverview; }

		/// <summary>
		/// Used to initiate an override for the name of a HVAC device.
		/// </summary>
		internal void setHVACName(SOLNOTECBaseDevice d, string name) {
			onConsole?.Invoke($"[.cctr] Try update HVAC Overview for {d?.ID} with name as {name}");
			this.hvacOverview?.setName(d, name);
		}

		/// <summary>
		/// Signal the end of device construction and notify crestron of a collection update.
		/// </summary>
		protected void onEnd() {
			onConsole?.Invoke($"[.cctr] Closing SOLNOTEC Register with {this.getSubControllers().Count} items");

			// Copy the new subordinates we construct.
			var subNew = new List<ConfigurableDriverEntity>();
			var subDead = new List<string>();

			// Lock from interlacing.
			lock (this.registerLock) {
				subNew = this.getSubControllers().ToList();
				subDead = this.getRemovedControllerIds().ToList();

				this.getSubControllers().Clear();
				this.getRemovedControllerIds().Clear();
			}

			// Post new and dead subordinates
			base.UpdateSubControllers(subNew, subDead);

			// The full ManagedDevices map is republished on every call, not only the changes.
			base.NotifyPropertyChanged(nameof(this.ManagedDevices), this.CreateValueForEntries(this.ManagedDevices));

			// Each call with additions replaces the timer, so the 60 s countdown restarts from the
			// latest batch of new drivers.
			if (subNew.Count > 0) this.startPairTimer();
		}

		/// <summary>
		/// Used to override actions needed to re-pair an already paired device.
		/// </summary>
		protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) {
			onConsole?.Invoke($"[.cctr] Pair Again for ID = {device?.ID}");

			// Generalized solution in SDK which is 'good enough' for all cases as 
			// dictated by the interface of the Platform and the Paired Device Driver.
			try {
				// Picks the first public constructor shaped (platform, device, bool), as used by
				// the Outlet and Light drivers. The search order follows reflection. It returns
				// null if none fits or the constructor throws.
				foreach (var ctor in old.GetType().GetConstructors()) {
					var parms = ctor.GetParameters();
					if (parms.Length != 3) continue;
					if (!parms[0].ParameterType.IsAssignableFrom(this.GetType())) continue;
					if (!parms[1].ParameterType.IsInstanceOfType(device)) continue;
					if (parms[2].ParameterType != typeof(bool)) continue;
					return (IPlatformExtension)ctor.Invoke(new object[] { this, device, this.isDebugging() });
				}
			} catch (Exception e) {
				this.onException(nameof(pairAgain), e);
			}
			return null;
		}

		/// <summary>
		/// Establish a re-pairing timer so long as we have had at least one subordinate controller established.
		/// </summary>
		private void startPairTimer() {
			onConsole?.Invoke($"[.cctr] Established auto-pair timer");
			this.pairTimer?.Dispose();
			this.pairTimer = new SOLNOTECTimer(this.pairTimerElapsed, 60.0 /* Seconds */, false, false);
		}

		/// <summary>
		/// A timer we have established to attempt to re-pair driver entities corresponding to SOLNOTEC devices.
		/// </summary>
		private void pairTimerElapsed() {
			onConsole?.Invoke($"[.cctr] Auto-pair Started");
			try {
				// Find Paired Device Drivers that don't have an available SOLNOTEC Device to pair with.
				var probablyClaimed = new List<CPLLCSDKPlatformExtension>();
				lock (this.registerLock) {
					// Establish a Platform-wide pairing attempt if the device is eligible 3 or fewer times.
					foreach (var pair in this.getPairedDevices()) {
						var paired = pair.Value as CPLLCSDKPlatformExtension;
						// A pairing is retried only when its driver has not applied configuration,
						// still points at the device it is keyed under, and is still active.
						// Drivers already released are skipped because releasePairing removes them
						// from activeEntities.
						if (paired == null || paired.hasApplied || paired.Device == null || paired.Device.ID != pair.Key || !this.activeEntities.ContainsKey(paired.ControllerId)) continue;

						// Do not attempt to establish a Light when we know it is a Light.
						if (this.uxCategories.TryGetValue(pair.Key, out var ux) && ux == DeviceUxCategory.Light) continue;

						// isUnclaimedCandidate takes registerLock again. Monitor locks are
						// reentrant, so this nested call does not deadlock.
						if (!this.isUnclaimedCandidate(paired.ControllerId)) continue;

						// Make sure we aren't repeating more than 3 times.
						this.pairAttempts.TryGetValue(paired.ControllerId, out var attempts);
						if (attempts >= 3) continue;

						this.pairAttempts[paired.ControllerId] = attempts + 1;

						probablyClaimed.Add(paired);
					}
				}

				// Generate an attempt to create a Device Driver.
				var newPairings = new List<KeyValuePair<CPLLCSDKPlatformExtension, IPlatformExtension>>();
				// The reflective constructor calls run outside registerLock, so constructor code
				// cannot block or deadlock against registration.
				foreach (var paired in probablyClaimed) {
					var newDriver = this.pairAgain(paired, paired.Device);
					onConsole?.Invoke($"[.cctr] Attempting to pair again {paired.ControllerId} with {(newDriver != null ? "a new Driver" : "no Driver")}");
					if (newDriver != null) newPairings.Add(new KeyValuePair<CPLLCSDKPlatformExtension, IPlatformExtension>(paired, newDriver));
				}

				// Bail early if we had no pairings.
				if (newPairings.Count == 0) return;

				// Remove old bindings.
				foreach (var old in newPairings) {
					// Every replaced driver is released before the first onEnd. Crestron therefore
					// sees all removals in one batch, then all additions in a second batch 2 s
					// later.
					this.releasePairing(old.Key);
				}

				// Notify that we lost these devices.
				this.onEnd();

				Thread.Sleep(2000);

				// Establish the new pairings.
				foreach (var n in newPairings) {
					DeviceUxCategory ux;
					lock (this.registerLock) {
						// releasePairing leaves uxCategories untouched, so the category recorded
						// at first pairing survives the release. A missing entry yields the enum's
						// default value.
						this.uxCategories.TryGetValue(n.Key.Device.ID, out ux);
					}
					this.establishPairedDevice(n.Value, n.Key.Device, ux);
				}

				// Notify of new pairings.
				this.onEnd();
			} catch (Exception e) {
				this.onException(nameof(pairTimerElapsed), e);
			}
		}

		/// <summary>
		/// Check whether we think an old Device Driver may be eligible for pairing.
		/// </summary>
		private bool isUnclaimedCandidate(string controllerId) {
			onConsole?.Invoke($"[.cctr] Is the Paired Device Driver/Unclaimed Device file locally known for controllerId = {controllerId}");
			// Lock so we are consistent with our file system.
			lock (this.registerLock) {
				// The file is read at most once per instance. If the read fails, the set stays
				// empty but non-null, so no retry happens and no id counts as a candidate.
				if (this.unclaimedIds == null) {
					this.unclaimedIds = new HashSet<string>();
					try {
						var file = (string.IsNullOrEmpty(this.Directory) ? string.Empty : Path.Combine(this.Directory, "unclaimed-paired-device-drivers.txt"));
						if (file.Length > 0 && File.Exists(file)) {
							var lines = File.ReadAllLines(file);
							// Lines are trimmed and blank lines ignored, so ids with surrounding
							// spaces still match a trimmed ControllerId.
							foreach (var line in lines) if (line.Trim().Length > 0) this.unclaimedIds.Add(line.Trim());
						}
					} catch (Exception e) {
						this.onException(nameof(isUnclaimedCandidate), e);
					}
				}
				return this.unclaimedIds.Contains(controllerId);
			}
		}

		/// <summary>
		/// Record a Paired Device Driver Id (ControllerId) in our persistent list of candidates for pairing.
		/// </summary>
		private void recordCandidate(CPLLCSDKPlatformExtension paired) {
			onConsole?.Invoke($"[.cctr] Record as candidate for SOLNOTEC Device: {paired.ControllerId}");
			try {
				string b;
				lock (this.registerLock) {
					// Make sure we do not have this in our set yet.  If we are in the file we don't need to re-write it.
					this.isUnclaimedCandidate(paired.ControllerId);
					// Add returns false for a duplicate, so a known id never triggers a rewrite.
					// With no Directory, the id is kept in memory only and is lost on restart.
					if (!this.unclaimedIds.Add(paired.ControllerId) || string.IsNullOrEmpty(this.Directory)) {
						return;
					}

					// Dump it to file
					b = string.Join("\r\n", this.unclaimedIds.OrderBy(d => d)) + "\r\n";
				}

				// This isn't perfectly concurrent friendly but good enough.
				SOLNOTECFile.WriteAtomic(this.Directory, "unclaimed-paired-device-drivers.txt", b);
			} catch (Exception e) {
				this.onException(nameof(recordCandidate), e);
			}
		}

		/// <summary>
		/// Remove prior to eventual removal
		/// </summary>
		private void releasePairing(CPLLCSDKPlatformExtension paired) {
			onConsole?.Invoke($"[.cctr] Remove prior to eventual removal of {paired.ControllerId}");

			// Remove from Platform Access
			this.onPlatformLicense -= paired.onLicenseStateChanged;
			this.onPlatformDebug -= paired.onDebuggingStateChange;
			this.onPlatformDisconnect -= paired.onPlatformDisconnect;
			paired.onPlatformDisconnect();

			// Remove local tracking of Platform-Paired interaction.
			lock (registerLock) {
				this.getRemovedControllerIds().Add(paired.ControllerId);
				this.activeEntities.Remove(paired.ControllerId);
			}

			// Deactivate
			this.ManagedDevices.Remove(paired.ControllerId);
			// The filter in pairTimerElapsed guarantees Device.ID equals the key, so this removes
			// the same entry it selected.
			lock (registerLock) this.getPairedDevices().Remove(paired.Device.ID);
		}

		/// <summary>
		/// Call when a SOLNOTEC Device within the common Platform has changed state.  Used to propagate the state to the Paired Device Driver Entity.
		/// </summary>
		protected void onUpdate(SOLNOTECBaseDevice device) {
			try {
				onConsole?.Invoke($"[.cctr] Update for device ID = {device.ID} with license {this.getLicenseKey().isLicensed}");
				// Updates are dropped while unlicensed. The driver is not refreshed when a license
				// arrives except through licenseChanged.
				if (this.getLicenseKey().isLicensed && this.getPairedDevices().ContainsKey(device.ID)) this.getPairedDevices()[device.ID].Update();

				if (this.getLicenseKey().isLicensed && device is CPLLCHVACDevice) this.hvacOverview?.update(device);
			} catch (Exception e) {
				this.onException(nameof(onUpdate) + ":Platform", e);
			}
		}
		#endregion
		#region Serial
		/// <summary>
		/// Attempts to establish the serial conduit.
		/// </summary>
		protected void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None") {
			onConsole?.Invoke($"[.cctr] Establish Serial @ {baud} and bits = {databits}: stopbits = {stopbits} w/ parity = {parity}");
			this.getIO().establishSerial(baud, databits, stopbits, parity);
			this.setTransport(new DriverEntityTransportTxChannel());
			// getIO must already be set. The handler is detached in Dispose.
			this.Transport.DataReceived += this.serialReceived;
		}

		/// <summary>
		/// Data (noted as being hexadecimal characters) from our serial port.  Empty strings indicate no data is available.
		/// </summary>
		protected virtual void serialReceived(object sender, GenericEventArgs<string> e) {
			onConsole?.Invoke($"[.cctr] Serial string received = {SOLNOTECDump.Hex(string.Empty, e?.Data ?? string.Empty)}");
		}

		/// <summary>
		///  Establish Controller.
		/// </summary>
		protected void establishController() {
			onConsole?.Invoke($"[.cctr] Establish Controller has Transport = {this.Transport != null}");

			// Establish the Configuration Controller.
			if (this.Transport != null) this.ConfigurationController = new DelegateDataDrivenConfigurationController(this.getIO().Args, this.ApplyConfigurationItems, this.Transport.SetTransportImplementation, this.Transport.UnsetTransportImplementation);
			else this.ConfigurationController = new DelegateDataDrivenConfigurationController(this.getIO().Args, this.ApplyConfigurationItems, null, null);
			this.getIO().ConfigurationController = this.ConfigurationController;
		}

		/// <summary>
		/// Returns whether the current step corresponds to serial setup.
		/// </summary>
		protected bool isSerialStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId) {
			onConsole?.Invoke($"[.cctr] Check whether action = {action} is serial step for stepId = {stepId}");
			// SetTransport counts for any step. SetTransportAttributes counts only on the
			// serialSettingsChannel step.
			return action == DataDrivenConfigurationController.ApplyConfigurationAction.SetTransport || (action == DataDrivenConfigurationController.ApplyConfigurationAction.SetTransportAttributes && stepId == "serialSettingsChannel");
		}

		/// <summary>
		/// Update our serial tx channel id if we have configured it to be different.
		/// </summary>
		protected bool setSerialChannel() {
			var id = (this.getIO().getString("serialSettingsChannel") ?? string.Empty).Trim();
			onConsole?.Invoke($"[.cctr] Serial channel = {id} vs. {this.serialChannel}");

			// We don't have a serial port or the input is empty.
			if (this.Transport == null || id == string.Empty) return false;

			// We already have it set.
			if (id == this.serialChannel) return true;

			// Set the channel.
			this.Transport.SetChannelId(id);
			this.serialChannel = id;

			return true;
		}

		/// <summary>
		/// Attempts to send a string payload over the serial as if it had no header or delimiters.
		/// </summary>
		protected bool sendSerial(string payload) {
			onConsole?.Invoke($"[.cctr] Serial string sent = {SOLNOTECDump.Hex(string.Empty, payload)}");
			// Sending is refused until setSerialChannel has stored a non-empty channel.
			if (this.Transport == null || this.serialChannel == string.Empty) {
				onConsole?.Invoke($"[.cctr] Transport or Port not available");
				return false;
			}

			try {
				this.Transport.Send(payload);
				return true;
			} catch (Exception e) {
				this.onException(nameof(sendSerial), e);
			}
			return false;
		}
		#endregion
		#region IO Configuration Wrappers

		/// <summary>
		/// Configuration Prompt has an invalid IP Address.
		/// </summary>
		protected void invalidIPAddress() {
			onConsole?.Invoke($"[.cctr] Configuration Prompt has Invalid IP Address");
			CPLLCIO.invalidIPAddress(this.getErrors(), this.getIO());
		}

		/// <summary>
		/// Configuration Prompt has an invalid Username/Password
		/// </summary>
		protected void invalidUsernamePassword() {
			onConsole?.Invoke($"[.cctr] Configuration Prompt has Invalid Username and/or Password");
			CPLLCIO.invalidUsernamePassword(this.getErrors(), this.getIO());
		}

		/// <summary>
		/// Configuration Prompt has an invalid Token (indicates the Username/Password are no longer valid).
		/// </summary>
		protected void invalidToken() {
			onConsole?.Invoke($"[.cctr] Configuration Prompt has Invalid Token");
			CPLLCIO.invalidToken(this.getErrors(), this.getIO());
		}

		/// <summary>
		/// Configuration Prompt has an Invalid URL.
		/// </summary>
		protected void invalidURL() {
			onConsole?.Invoke($"[.cctr] Configuration Prompt has Invalid URL");
			CPLLCIO.invalidURL(this.getErrors(), this.getIO());
		}

		/// <summary>
		/// A List Item not covered by any other typed method has an invalid choice, this inidcates such.
		/// </summary>
		protected void invalidOption(string id, string message) {
			onConsole?.Invoke($"[.cctr] Invalid Option for ID = {id} with message = {message}");

			// Add an error message, filtering for multiples.
			string error;
			// Repeated errors for the same prompt are joined with a space. For example, "Bad" then
			// "Range" gives "Bad Range".
			this.getErrors()[id] = this.getErrors().TryGetValue(id, out error) ? error + " " + message : message;
		}

		/// <summary>
		/// Depending on whether we have any errors this method will instruct the ConfigurationController to either Prompt the user to fix stated problems or succeed.
		/// </summary>
		/// <returns>ConfigurationItemErrors if there were errors and null otherwise.</returns>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			onConsole?.Invoke($"[.cctr] Handle Configuration Items Return with {this.getErrors().Count} error(s)");
			if (this.getErrors().Count <= 0) return null;
			// The second argument is the first message in the dictionary's enumeration order.
			return new ConfigurationItemErrors(this.getErrors(), this.getErrors().Values.ToList()[0]);
		}
		#endregion
		#region Debug

		/// <summary>
		/// Prints a string to Crestron Debug if Debugging is enabled.
		/// </summary>
		protected Action<string> toConsole {
			get { return this.debugLog; }
		}

		/// <summary>
		/// Internal Debugging Method which forwards Console to toConsole if Debugging is enabled.
		/// </summary>
		protected Action<string> onConsole => this.isDebugging() ? this.toConsole : null;

		/// <summary>
		/// Generate a Crestron API Exception message.
		/// </summary>
		protected void onException(string area, Exception ex) {
			this.onError(area + " :: " + ex.Message);
			// The ErrorLog entry is written whether or not debugging is on, while onError prints
			// only when debugging.
			Crestron.SimplSharp.ErrorLog.Error(area + " :: " + ex.Message);
		}

		/// <summary>
		/// Generate a Crestron Log Error message.
		/// </summary>
		protected void onError(string message) {
			onConsole?.Invoke("[SOLNOTEC]-" + this.getModule() + "-----------------");
			onConsole?.Invoke("[SOLNOTEC]-" + this.getModule() + " :: " + message);
			onConsole?.Invoke("[SOLNOTEC]-" + this.getModule() + "-----------------");
		}
		private void logDebug(string log) {
			this.getDebugSwitch().Log(log);
		}

		// Catch debug switching.
		private void debugSwitched(bool isOn) {
			this.handleDebug();
		}
		#endregion

		#region Licensing
		private void licenseChanged() {
			onConsole?.Invoke($"[.cctr] License Invoked with text = {this.getLicenseKey().isLicensed}");

			// Inform Paired Device Drivers if we have a License change.
			this.onPlatformLicense?.Invoke(this.getLicenseKey().isLicensed);

			// Check License State of Driver Implementation.
			if (this.getLicenseKey().isLicensed) this.onConsole?.Invoke("[SOLNOTEC]-" + this.getModule() + "-Licensed-");
			else this.onError("[SOLNOTEC]-" + this.getModule() + "-NO LICENSE");

			// Update Paired Driver Entities
			foreach (var p in this.getPairedDevices()) {
				p.Value.isLicensed = this.getLicenseKey().isLicensed;
				p.Value.onLicenseStateChanged(this.getLicenseKey().isLicensed);
			}
		}
		#endregion

		/// <summary>
		/// Relays messages from extensions (or rather the Paired Drivers).
		/// </summary>
		private void extensionConsole(string message) {
			this.onConsole?.Invoke(message);
		}

		/// <summary>
		/// Asynchronous method to correct Light-Outlet transition.  No need to block the Crestron API threads.
		/// </summary>
		private void edgeTransitionWork(object state) {
			// handleEdgeTransition catches its own exceptions, so none escape to the thread pool,
			// where an unhandled one would end the process.
			this.handleEdgeTransition();
		}
	}
}
