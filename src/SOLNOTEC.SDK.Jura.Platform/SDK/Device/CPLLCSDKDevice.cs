/*
 * Base of the entity adapters: turns the owner's Settings into configuration prompts, reads
 * applied values back into options, and publishes properties, commands and events on the owner.
 * The paired drivers call establishAttributes and establishProperties at construction, then after
 * configuration RetrieveAttributes, establishActions, establishEvents and handleInitialization,
 * with update or updateUI publishing state later. Subclasses extend establishActions,
 * establishEvents and publish, calling the base first. Settings are read live from the owner, so
 * captions changed by RetrieveAttributes reach later publishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;
using SOLNOTEC.SDK.Fields;

namespace SOLNOTEC.SDK.Device {
	/// <summary>
	/// What every entity does for its Paired Driver: prompts from the Settings, properties, commands and events.
	/// </summary>
	public class CPLLCSDKDevice {
		protected readonly ICPLLCOwner owner;
		protected readonly SOLNOTECBaseDevice baseDevice;
		/// <summary>
		/// Prompt id to the installer's value as text; filled by RetrieveAttributes and published
		/// as "options".
		/// </summary>
		protected readonly Dictionary<string, string> options = new Dictionary<string, string>();
		/// <summary>
		/// Names this entity may raise; alert refuses any other name, and additions skip
		/// duplicates.
		/// </summary>
		protected readonly List<string> events = new List<string>();
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device) {
			this.owner = owner;
			this.baseDevice = device;
		}

		protected CPLLCSDKSettings Settings => this.owner.Settings;

		#region Configuration
		/// <summary>
		/// The Paired Driver's configuration: the prompts its Settings ask for, with their defaults.
		/// </summary>
		public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) {
			var io = this.owner.getIO();
			var s = this.Settings;
			// Every prompt below goes under the "config" step.
			io.addStep("config");
			if (s.promptScreen) io.addBoolean("Home", "Home", "Show on the Home screen", s.defHome, false, false);
			if (s.promptScreen) io.addBoolean("Room", "Room", "Show in its Room", s.defRoom, false, false);
			if (s.promptClick) io.addBoolean("Click", "Click", "A tap acts on the device", s.defClick, false, false);
			if (s.promptFeedback) io.addBoolean("Feedback", "Feedback", "Show the state on the tile", s.defFeedback, false, false);
			if (s.promptTileOnly) io.addBoolean("TileOnly", "Tile Only", "Show the tile only", s.defTileOnly, false, false);
			if (s.promptAuto) io.addString("Auto", "Auto", "Return to the resting state by itself", s.defAuto, false, false);
			if (s.promptAutoSeconds) io.addString("AutoSeconds", "Auto Seconds", "Seconds before the automatic return", "0", false, false);
			// The description shows the allowed range, and the default is the device's current
			// polling seconds.
			if (s.promptPolling) io.addString("Polling", "Polling", $"Seconds between polls ({this.baseDevice.pollingMin} to {this.baseDevice.pollingMax})", this.baseDevice.pollingSeconds.ToString(), false, false);
			if (s.promptPin) io.addString("Pin", "PIN", "PIN asked before acting", string.Empty, false, true);
			if (s.promptIcons) io.addBoolean("Icons", "Icons", "Show state icons", true, false, false);
			if (s.promptFields) io.addString("TextOn", "Text On", "Caption when on / closed", s.textClose, false, false);
			if (s.promptFields) io.addString("TextOff", "Text Off", "Caption when off / open", s.textOpen, false, false);
			// Replaces the owner's controller so applied values reach the given delegate.
			this.owner.ConfigurationController = new DelegateDataDrivenConfigurationController(io.Args, apply, null, null);
		}

		/// <summary>
		/// Reads back what the installer set for each prompt.
		/// </summary>
		public void RetrieveAttributes() {
			onConsole?.Invoke($"Retrieve Attributes for {this.baseDevice.Name}");
			var io = this.owner.getIO();
			// Copies every declared item, including ones not declared here; ids without a value
			// become empty strings.
			foreach (var item in io.Args.Definition.Items) this.options[item.Id] = io.getString(item.Id);
			// The indexer needs TextOn and TextOff, which exist only if promptFields was already
			// set when establishAttributes ran.
			if (this.Settings.promptFields) this.Settings.textClose = this.Settings.uiCloseFeedback = this.options["TextOn"];
			if (this.Settings.promptFields) this.Settings.textOpen = this.Settings.uiOpenFeedback = this.options["TextOff"];
			int seconds;
			// Out-of-range entries are clamped, e.g. with limits 5 to 300 an entry of 1 becomes 5;
			// unparsable text leaves pollingSeconds unchanged.
			if (this.Settings.promptPolling && int.TryParse(this.options["Polling"], out seconds)) this.baseDevice.pollingSeconds = Math.Max(this.baseDevice.pollingMin, Math.Min(this.baseDevice.pollingMax, seconds));
		}
		#endregion

		#region Entity
		public virtual void establishProperties() {
			onConsole?.Invoke($"Establish Properties for {this.baseDevice.Name}");
			this.owner.setProperty("name", this.baseDevice.Name);
			this.owner.setProperty("ui", this.Settings.ui);
			this.owner.setProperty("title", this.Settings.uiTitle);
			this.owner.setProperty("coverType", this.Settings.coverType);
		}

		public virtual void establishActions() {
			onConsole?.Invoke($"Establish Actions for {this.baseDevice.Name}");
			if (this.Settings.hasClick) this.owner.addCommand("click", _ => this.click());
		}

		public virtual void establishEvents() {
			onConsole?.Invoke($"Establish Events for {this.baseDevice.Name}");
			// The event is named after the close caption and added only when events are on and
			// that caption is not empty.
			if (this.Settings.hasEvents && this.Settings.textClose.Length > 0 && !this.events.Contains(this.Settings.textClose)) this.events.Add(this.Settings.textClose);
		}

		/// <summary>
		/// Publishes what the UI needs beside the state: the installer's choices, features and events.
		/// </summary>
		public void handleInitialization() {
			onConsole?.Invoke($"Handle Initialization for {this.baseDevice.Name}");
			var s = this.Settings;
			// Published as a copy, so later changes to options do not alter the published value.
			this.owner.setProperty("options", new Dictionary<string, string>(this.options));
			// The click feature is reported off whenever clicks are eaten, even if hasClick is
			// set.
			this.owner.setProperty("features", new Dictionary<string, bool> {
				{ "device", s.isDevice }, { "auto", s.hasAuto }, { "actions", s.hasActions }, { "feedbackActions", s.hasFeedbackActions },
				{ "click", s.hasClick && !s.eatClick }, { "tileOnly", s.hasTileOnly }, { "pin", s.hasPin }, { "events", s.hasEvents }
			});
			this.owner.setProperty("events", this.events.ToList());
		}

		public void Link() {
			onConsole?.Invoke($"Link {this.baseDevice.Name}");
			this.owner.candidate();
		}

		public virtual void update() { this.updateUI(); }
		public void updateUI() { this.publish(); }
		public void updateUIInitialize() { this.publish(); }

		/// <summary>
		/// The base publishes only availability; subclasses add their state after calling it.
		/// </summary>
		protected virtual void publish() {
			this.owner.setProperty("available", this.baseDevice.isAvailable);
		}

		/// <summary>
		/// A tap on the tile; eaten where the Settings say so.
		/// </summary>
		protected virtual void click() {
			onConsole?.Invoke($"Click on {this.baseDevice.Name} eaten = {this.Settings.eatClick}");
			// An eaten click raises nothing; otherwise every listed event is raised.
			if (!this.Settings.eatClick) this.triggerEvent();
		}

		public bool alert(string name) {
			onConsole?.Invoke($"Alert {name} on {this.baseDevice.Name}");
			// Returns false without raising anything for a name not in the list.
			if (!this.events.Contains(name)) return false;
			this.owner.raiseEvent(name, this.baseDevice.Name);
			return true;
		}

		public void triggerEvent() {
			foreach (var e in this.events) this.alert(e);
		}
		#endregion
	}
}
