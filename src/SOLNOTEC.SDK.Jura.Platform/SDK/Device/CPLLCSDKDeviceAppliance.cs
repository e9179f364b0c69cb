/*
 * Adds appliance behaviour to the base entity: an applianceType property, text commands that parse
 * their argument and call the appliance's setters, its alerts as events, and a publish that writes
 * status, program, settings, modes and the start, stop and control flags. Each command and
 * property sits on the owner; state is read from the appliance on every publish.
 */
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;

namespace SOLNOTEC.SDK.Device {
	/// <summary>
	/// How Crestron Home shows an appliance: its state as properties, its commands, its alerts as events.
	/// </summary>
	public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice {
		private readonly SOLNOTECApplianceDevice device;

		public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) : base(owner, device) {
			this.device = device;
		}

		public override void establishProperties() {
			base.establishProperties();
			this.owner.setProperty("applianceType", this.device.applianceType);
		}

		/// <summary>
		/// program NAME, setting ID=VALUE, mode ID=CHOICE, start, stop.
		/// </summary>
		public override void establishActions() {
			base.establishActions();
			this.owner.addCommand("program", name => this.device.setProgram(name));
			this.owner.addCommand("setting", text => {
				double value;
				var pair = text.Split('=');
				// The argument must be ID=NUMBER with exactly one "=" and an invariant-culture
				// number: "strength=3.5" sets 3.5, while "strength=3,5" or "a=b=c" is ignored
				// without notice.
				if (pair.Length == 2 && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) this.device.setSettingValue(pair[0].Trim(), value);
			});
			this.owner.addCommand("mode", text => {
				var pair = text.Split('=');
				// Same shape as setting, but the choice stays text; both sides are trimmed.
				if (pair.Length == 2) this.device.setMode(pair[0].Trim(), pair[1].Trim());
			});
			// Start and stop exist only if the appliance supports them when actions are
			// established.
			if (this.device.hasStart) this.owner.addCommand("start", _ => this.device.setStart());
			if (this.device.hasStop) this.owner.addCommand("stop", _ => this.device.setStop());
		}

		public override void establishEvents() {
			base.establishEvents();
			// Alerts become events without duplicating names already listed, such as the close
			// caption.
			foreach (var a in this.device.alerts.Where(a => !this.events.Contains(a))) this.events.Add(a);
		}

		protected override void publish() {
			base.publish();
			var d = this.device;
			this.owner.setProperty("status", d.status.ToString());
			this.owner.setProperty("statusText", d.statusText);
			this.owner.setProperty("program", d.program);
			this.owner.setProperty("programs", d.programs.ToList());
			// Each entry reads id=value, units after a space if any, then the range, e.g. value 3,
			// no units, limits 1 and 10 gives "strength=3 (1-10)".
			this.owner.setProperty("settings", d.settings.Select(s => $"{s.id}={s.value.ToString(CultureInfo.InvariantCulture)}{(s.units.Length > 0 ? " " + s.units : string.Empty)} ({s.min}-{s.max})").ToList());
			this.owner.setProperty("modes", d.modes.Select(m => $"{m.id}={m.value} ({string.Join("|", m.choices)})").ToList());
			// Cycle and stage are not published at all for appliances without them.
			if (d.hasCycle) this.owner.setProperty("cycle", d.cycle);
			if (d.hasStage) this.owner.setProperty("stage", d.stage);
			this.owner.setProperty("lastAlert", d.lastAlert);
			this.owner.setProperty("canStart", d.canStart);
			this.owner.setProperty("canStop", d.canStop);
			this.owner.setProperty("canControl", d.canControl);
		}
	}
}
