/*
 * Keeps the pressed state of a list-buttons device as a locked set of item names. The constructor
 * builds the names from the item text and a count, so item "Cup" with number 3 gives "Cup 1", "Cup
 * 2" and "Cup 3". press ignores unknown names, and level reads the set. The interlock subclass
 * routes press through setMode, which leaves exactly one member in the set and records it in
 * Current.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension {
	/// <summary>
	/// Numbered buttons ("item 1" .. "item number"); a press turns one on or off, shown at the full level.
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList {
		/// <summary>
		/// Every read and write of this set takes a lock on the set itself.
		/// </summary>
		protected readonly HashSet<string> active = new HashSet<string>();

		public CPLLCSDKExtensionUIButtonList(SOLNOTECListButtonsDevice device, string coverType, int full, string item, int number) {
			this.device = device;
			this.coverType = coverType;
			this.full = full;
			this.items = Enumerable.Range(1, number).Select(i => $"{item} {i}").ToList();
		}

		public SOLNOTECListButtonsDevice device { get; }
		public string coverType { get; }
		public int full { get; }
		public List<string> items { get; }

		public int level(string item) {
			lock (this.active) return this.active.Contains(item) ? this.full : 0;
		}

		public virtual void press(string item) {
			if (!this.items.Contains(item)) return;
			// Remove returns false when the item was off, so the same call adds it instead;
			// pressing twice leaves it off.
			lock (this.active) if (!this.active.Remove(item)) this.active.Add(item);
		}
	}

	/// <summary>
	/// Buttons of which one is active at a time.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {
		public CPLLCSDKExtensionUIListInterlock(SOLNOTECListButtonsDevice device, string coverType, int full, string item, int number) : base(device, coverType, full, item, number) { }

		public string Current { get; private set; } = string.Empty;

		public void setMode(string mode) {
			if (!this.items.Contains(mode)) return;
			lock (this.active) {
				this.active.Clear();
				this.active.Add(mode);
				this.Current = mode;
			}
		}

		public override void press(string item) { this.setMode(item); }
	}
}
