using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Data;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK {
	/// <summary>
	/// Configuration IO: declares the prompts Crestron Home shows and holds the values it applies.
	/// </summary>
	public class CPLLCIO {
		private readonly Dictionary<string, ICPLLCAttribute> attributes;
		private string step = string.Empty;

		public CPLLCIO(DataDrivenConfigurationControllerArgs args, Dictionary<string, ICPLLCAttribute> attributes) {
			this.Args = args;
			this.attributes = attributes;
		}

		public DataDrivenConfigurationControllerArgs Args { get; }
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		/// <summary>
		/// Debug logging from start: the processor is marked for development.
		/// </summary>
		public static bool isTesting() { return SOLNOTECLicenseFiles.isDevelopment(); }

		#region Declaration
		public void addStep(string id) {
			onConsole?.Invoke($"[.io] Step {id}");
			this.step = id;
		}

		/// <summary>
		/// The "learn more" link shown with the current step.
		/// </summary>
		public void addLM(string url) {
			onConsole?.Invoke($"[.io] Learn more {url}");
			this.add(this.step + "LearnMore", "link", "Learn More", url, url, false, false);
		}

		public void addString(string id, string name, string description, string value, bool required, bool secret) {
			this.add(id, "string", name, description, value, required, secret);
		}

		public void addBoolean(string id, string name, string description, bool value, bool required, bool secret) {
			this.add(id, "bool", name, description, value, required, secret);
		}

		/// <summary>
		/// Internal state kept by Crestron Home for the driver; no prompt is shown for it.
		/// </summary>
		public void addSaved<T>(string id, T value) {
			onConsole?.Invoke($"[.io] Saved {id}");
			this.attributes[id] = new CPLLCAttribute(id, value);
		}

		private void add(string id, string type, string name, string description, object value, bool required, bool secret) {
			onConsole?.Invoke($"[.io] Item {id} ({type}) = {value}");
			this.Args.Definition.Items.Add(new ConfigurationItem { Id = id, Type = type, Name = name, Description = description, Default = value, StepId = this.step, Required = required, Secret = secret });
			this.attributes[id] = new CPLLCAttribute(id, value);
		}

		/// <summary>
		/// Adds the standard LicenseID item the Platform reads.
		/// </summary>
		public static void fillIn(List<ConfigurationItem> items) {
			if (items.Any(i => i.Id == "LicenseID")) return;
			items.Add(new ConfigurationItem { Id = "LicenseID", Type = "string", Name = "License ID", Description = "The license key for this processor", Default = string.Empty, StepId = items.LastOrDefault()?.StepId ?? string.Empty });
		}

		/// <summary>
		/// Declares the serial settings and the channel the port is reached on.
		/// </summary>
		public void establishSerial(long baud, long databits, long stopbits, string parity) {
			onConsole?.Invoke($"[.io] Serial {baud} {databits}{parity}{stopbits}");
			this.addStep("serialSettingsChannel");
			this.addString("serialSettingsBaud", "Baud Rate", "Serial baud rate", baud.ToString(), false, false);
			this.addString("serialSettingsDataBits", "Data Bits", "Serial data bits", databits.ToString(), false, false);
			this.addString("serialSettingsStopBits", "Stop Bits", "Serial stop bits", stopbits.ToString(), false, false);
			this.addString("serialSettingsParity", "Parity", "Serial parity", parity, false, false);
			this.addString("serialSettingsChannel", "Channel", "Serial channel id", string.Empty, false, false);
		}
		#endregion

		#region Values
		/// <summary>
		/// Takes the applied values; each attribute is marked Changed or not.
		/// </summary>
		public void Update(IDictionary<string, DriverEntityValue?> values) {
			onConsole?.Invoke($"[.io] Update with {values?.Count ?? 0} value(s)");
			foreach (var item in this.Args.Definition.Items.Where(i => !this.attributes.ContainsKey(i.Id))) this.attributes[item.Id] = new CPLLCAttribute(item.Id, item.Default);
			foreach (var a in this.attributes.Values) {
				DriverEntityValue? v = null;
				if (values == null || !values.TryGetValue(a.Id, out v) || v == null) {
					a.Changed = false;
					continue;
				}
				a.Changed = Convert.ToString(a.Value) != Convert.ToString(v.Value.Value);
				a.Value = v.Value.Value;
			}
		}

		public string getString(string id) {
			ICPLLCAttribute a;
			return this.attributes.TryGetValue(id, out a) ? Convert.ToString(a.Value) ?? string.Empty : string.Empty;
		}

		public bool getBool(string id) {
			bool b;
			return bool.TryParse(this.getString(id), out b) && b;
		}

		public T getSaved<T>(string id, T value) {
			ICPLLCAttribute a;
			try {
				return this.attributes.TryGetValue(id, out a) && a.Value != null ? (T)Convert.ChangeType(a.Value, typeof(T)) : value;
			} catch (Exception e) {
				onException?.Invoke("[.io] getSaved " + id, e);
			}
			return value;
		}

		/// <summary>
		/// Keeps the value and asks Crestron Home to store it with the driver.
		/// </summary>
		public void storeSaved<T>(string id, T value, DataDrivenConfigurationController controller) {
			onConsole?.Invoke($"[.io] Store {id}");
			this.addSaved(id, value);
			controller?.Store(id, value);
		}
		#endregion

		#region Errors
		public static void invalidIPAddress(Dictionary<string, string> errors, CPLLCIO io) { fail(errors, io, "Address", "Invalid IP Address"); }
		public static void invalidUsernamePassword(Dictionary<string, string> errors, CPLLCIO io) { fail(errors, io, "Password", "Invalid Username and/or Password"); }
		public static void invalidToken(Dictionary<string, string> errors, CPLLCIO io) { fail(errors, io, "Token", "Invalid Token, sign in again"); }
		public static void invalidURL(Dictionary<string, string> errors, CPLLCIO io) { fail(errors, io, "URL", "Invalid URL"); }

		/// <summary>
		/// The error goes to the first prompt whose id names the value, else to the value's name.
		/// </summary>
		private static void fail(Dictionary<string, string> errors, CPLLCIO io, string hint, string message) {
			var id = io?.Args.Definition.Items.Select(i => i.Id).FirstOrDefault(i => i.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) ?? hint;
			errors[id] = message;
		}
		#endregion
	}
}
