/*
 * The entity builds its own CPLLCIO once, from the owner's creation arguments and its own
 * controller id, with an empty attribute map, and shares it through getIO. An apply from Crestron
 * Home clears the error map, copies the values into the IO and marks the entity as configured. It
 * then returns null, or one ConfigurationItemErrors built from whatever errors were collected.
 * Until the first apply, Link reports the entity as a pairing candidate. After it, license and
 * update calls reach onUpdate, the hook that subclasses override. Console output flows through
 * onExtensionConsole only while isTesting is true, while exceptions are always forwarded through
 * onExtensionException.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;
using SOLNOTEC.SDK.Fields;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform {
	/// <summary>
	/// Base of every Paired Driver: the entity Crestron Home sees for one SOLNOTEC Device.
	/// </summary>
	public class CPLLCSDKPlatformExtension : ReflectedAttributeDriverEntity, IPlatformExtension, IPlatformDevice, ICPLLCOwner {
		#region Constants
		public const string EXT_NAME = "SOLNOTEC.Paired";
		public const string EXT_BUTTON = "SOLNOTEC.Button";
		public const string UI_BINARY_SENSOR = "binarySensor";
		public const string UI_BUTTON = "button";
		public const string UI_SWITCH = "switch";
		public const string UI_APPLIANCE = "appliance";
		public const string UI_HVAC = "hvac";
		public const string _STEP_PROPERTIES = "properties";
		public const string _OPEN_CLOSED = "OpenClosed";
		public const string _BUTTON = "Button";
		public const string _TEXT_CLOSED_OPEN = "Closed / Open";
		public const string _TEXT_ON = "On";
		public const string _TEXT_OFF = "Off";
		public const string _TEXT_QMARK = "?";
		public const string _ALERT = "Alert";
		public const string _VALUE_TRUE = "true";
		#endregion

		#region Fields
		private readonly CPLLCIO io;
		protected string _module = EXT_NAME;
		protected string _name = string.Empty;
		/// <summary>
		/// Errors for the current apply, keyed by configuration item id. The map is replaced at the
		/// start of every ApplyConfigurationItems, so errors never carry over from an earlier
		/// apply.
		/// </summary>
		protected Dictionary<string, string> eDict = new Dictionary<string, string>();

		/// <summary>
		/// Called from Link while the driver is unconfigured, so the Platform can pair it again.
		/// </summary>
		public Action<CPLLCSDKPlatformExtension> onCandidate;

		public event Action<string> onExtensionConsole;
		public event Action<string, Exception> onExtensionException;
		#endregion

		public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(id) {
			// The IO and its Definition belong to this entity alone. The items its prompts add
			// land in this entity's definition, not the owner's.
			this.io = new CPLLCIO(DataDrivenConfigurationControllerArgs.FromResources(owner.getCreationArgs(), owner.getResources(), id), new Dictionary<string, ICPLLCAttribute>());
		}

		#region Properties
		public SOLNOTECBaseDevice Device { get; set; }
		public ICPLLCOwner Base { get; set; }
		public ReflectedAttributeDriverEntity Entity { get; set; }
		public DeviceUxCategory UxCategory { get; set; }
		public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		public bool isTesting { get; set; }
		public bool isLicensed { get; set; }
		/// <summary>
		/// False until the first ApplyConfigurationItems and never set back to false here. It gates
		/// both candidate() and the refresh on a license change.
		/// </summary>
		public bool hasApplied { get; private set; }
		public CPLLCIO getIO() { return this.io; }
		#endregion

		#region Console
		/// <summary>
		/// Because onConsole is null unless isTesting is set, a call written as
		/// onConsole?.Invoke($"...") skips building the interpolated string entirely when testing
		/// is off.
		/// </summary>
		protected Action<string> onConsole => this.isTesting ? this.toConsole : null;
		/// <summary>
		/// toConsole ignores isTesting, so a subclass can use it for output that must always
		/// appear.
		/// </summary>
		protected Action<string> toConsole => this.console;

		private void console(string message) {
			// With the default module the output reads, for example, "[SOLNOTEC.Paired] Trigger by
			// admin".
			this.onExtensionConsole?.Invoke($"[{this._module}] {message}");
		}

		protected void onException(string area, Exception ex) {
			// The area is prefixed with module and name, for example "SOLNOTEC.Paired Kitchen
			// Link" for area "Link" and name "Kitchen".
			this.onExtensionException?.Invoke($"{this._module} {this._name} {area}", ex);
		}
		#endregion

		#region ICPLLCOwner
		public void setProperty(string id, object value) { this.NotifyPropertyChanged(id, value); }
		public void addCommand(string id, Action<string> command) { this.RegisterCommand(id, command); }
		public void raiseEvent(string id, string data) { this.RaiseEvent(id, data); }

		public void candidate() {
			onConsole?.Invoke($"Candidate {this.ControllerId} applied = {this.hasApplied}");
			// Once a configuration has been applied, Link no longer offers the entity for pairing
			// again.
			if (!this.hasApplied) this.onCandidate?.Invoke(this);
		}
		#endregion

		#region Configuration
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			onConsole?.Invoke($"Apply Configuration items as {action} @ stepId = {stepId}");
			this.eDict = new Dictionary<string, string>();
			// Every attribute's Changed flag is set from these values before hasApplied turns
			// true. Code that runs after this line can therefore see which values differ from what
			// the IO held before.
			this.io.Update(values);
			this.hasApplied = true;
			return this.handleApplyConfigurationItemsReturn();
		}

		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			// A null result means success. Two errors, say Address → "Invalid IP Address" and
			// Password → "Invalid Username and/or Password", give one object whose message joins
			// them with a space.
			return this.eDict.Count == 0 ? null : new ConfigurationItemErrors(this.eDict, string.Join(" ", this.eDict.Values));
		}

		/// <summary>
		/// Configuration is done: the entity shows its state for the first time.
		/// </summary>
		protected void onEnd() {
			onConsole?.Invoke($"End of configuration for {this._name}");
			// onInitialize is a no-op here; only subclasses give the first display any content.
			this.onInitialize();
		}
		#endregion

		#region Overridables
		public virtual void updateDevice(SOLNOTECBaseDevice device) { this.Device = device; }
		/// <summary>
		/// The base Link does nothing but the candidate check; overrides that connect to the device
		/// should keep calling it, or an unconfigured entity is never offered for pairing.
		/// </summary>
		public virtual void Link() { this.candidate(); }
		public virtual void Update() { this.onUpdate(); }
		public virtual void onInitialize() { }
		public virtual void onUpdate() { }
		public virtual void Trigger(string user) { onConsole?.Invoke($"Trigger by {user}"); }
		#endregion

		#region Platform
		public void onLicenseStateChanged(bool b) {
			onConsole?.Invoke($"License changed to {b}");
			this.isLicensed = b;
			// Turning the license on refreshes the entity only after a configuration has been
			// applied. Turning it off just records the state and refreshes nothing.
			if (b && this.hasApplied) this.onUpdate();
		}

		public void onDebuggingStateChange(bool b) {
			this.isTesting = b;
			// The flag is copied into Settings too, so entities that read Settings.isTesting
			// follow the same debugging state.
			this.Settings.isTesting = b;
		}

		public void onPlatformDisconnect() {
			onConsole?.Invoke($"Platform disconnecting from {this._name}");
		}
		#endregion
	}
}
