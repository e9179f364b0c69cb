using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;

namespace SOLNOTEC.SDK.Device {
	/// <summary>
	/// An on / off entity for a Relay, or for a Light that stands for one.
	/// </summary>
	public class CPLLCSDKDeviceRelay : CPLLCSDKDevice {
		public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECBaseDevice device) : base(owner, device) { }

		private bool isOn => (this.baseDevice as SOLNOTECRelayDevice)?.isOn ?? ((SOLNOTECLightDevice)this.baseDevice).isOn;

		private void set(bool on) {
			onConsole?.Invoke($"Set {this.baseDevice.Name} to {on}");
			var relay = this.baseDevice as SOLNOTECRelayDevice;
			var light = this.baseDevice as SOLNOTECLightDevice;
			if (relay != null && on) relay.setOn();
			else if (relay != null) relay.setOff();
			else if (on) light.setOn();
			else light.setOff();
			this.update();
		}

		public override void establishActions() {
			base.establishActions();
			if (!this.Settings.hasActions) return;
			this.owner.addCommand("on", _ => this.set(true));
			this.owner.addCommand("off", _ => this.set(false));
		}

		protected override void click() {
			base.click();
			if (!this.Settings.eatClick && this.Settings.hasActions) this.set(!this.isOn);
		}

		/// <summary>
		/// The state with its caption and icon, as the Settings give them.
		/// </summary>
		protected override void publish() {
			base.publish();
			var s = this.Settings;
			var on = this.isOn;
			var icons = !s.promptIcons || this.options.GetValueOrDefault("Icons", "True") == "True";
			this.owner.setProperty("isOn", on);
			this.owner.setProperty("state", on ? (s.hasClose ? s.textClose : string.Empty) : (s.hasOpen ? s.textOpen : string.Empty));
			this.owner.setProperty("icon", icons ? (on ? s.iconClose : s.iconOpen) : string.Empty);
			if (s.hasFeedbackActions) this.owner.setProperty("feedback", on ? s.uiCloseFeedback : s.uiOpenFeedback);
			if (s.hasActions) this.owner.setProperty("actions", new[] { s.uiClose, s.uiOpen });
		}
	}

	/// <summary>
	/// A Button: its press is an event.
	/// </summary>
	public class CPLLCSDKDeviceButton : CPLLCSDKDevice {
		public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device) { }
	}
}
