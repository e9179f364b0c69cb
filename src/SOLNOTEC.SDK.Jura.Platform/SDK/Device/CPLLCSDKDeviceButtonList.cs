/*
 * Shows a SOLNOTECListButtonsDevice as a list of buttons: a CPLLCSDKExtensionUIButtonList built in
 * the constructor holds the items, a "select" command presses one by name and publishes again, and
 * publish adds the item names with each item's level.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {
	/// <summary>
	/// An entity that shows a list of buttons; "select" presses one.
	/// </summary>
	public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice {
		protected readonly SOLNOTECListButtonsDevice device;
		protected readonly CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device) {
			this.device = device;
			// newList is virtual and runs during construction, so an override runs before a
			// subclass's own constructor body and cannot rely on its fields.
			this._list = this.newList(item, number);
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(String item, int number) {
			onConsole?.Invoke($"new CPLLCSDKExtensionUIButtonList on {device.Name} [{item}] [{number}]");
			return new CPLLCSDKExtensionUIButtonList(this.device, this.device.coverType, 100, item, number);
		}

		public override void establishActions() {
			base.establishActions();
			// Publishes right after the press so new levels show at once.
			this.owner.addCommand("select", name => { this._list.press(name); this.update(); });
		}

		protected override void publish() {
			base.publish();
			this.owner.setProperty("items", this._list.items.ToList());
			// ToDictionary throws if two items share a name.
			this.owner.setProperty("levels", this._list.items.ToDictionary(i => i, this._list.level));
		}
	}
}
