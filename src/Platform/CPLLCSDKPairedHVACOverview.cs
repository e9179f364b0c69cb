/*
 * Keeps a capped set of HVAC devices keyed by ID, with optional display names, and republishes one
 * "devices" property whenever a device is added, renamed or updated, or the entity initializes.
 * The names dictionary shares the lock on devices, so each published list reads both dictionaries
 * in one consistent state.
 */
namespace SOLNOTEC.SDK.Platform
{
	using BaseClass;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// One entity that lists the Platform's HVAC devices, by the names given to them, with their temperatures.
	/// </summary>
	public class CPLLCSDKPairedHVACOverview : CPLLCSDKPlatformExtension
	{
		/// <summary>
		/// Cap on how many distinct device IDs the list holds, fixed at construction.
		/// </summary>
		private readonly int maxDevices;
		private readonly Dictionary<string, CPLLCHVACDevice> devices = new Dictionary<string, CPLLCHVACDevice>();
		private readonly Dictionary<string, string> names = new Dictionary<string, string>();

		public CPLLCSDKPairedHVACOverview(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, int maxDevices, bool testing = false)
			: base(owner, device.ID)
		{
			Device = device;
			Base = this;
			Entity = this;
			this.maxDevices = maxDevices;

			isTesting = testing;
			Settings.isTesting = testing;

			UxCategory = DeviceUxCategory.Hvac;
			Settings.ui = UI_HVAC;
			Settings.uiTitle = device.Name;

			ConfigurationController = new DelegateDataDrivenConfigurationController(getIO().Args, ApplyConfigurationItems, null, null);
		}

		public void addDevice(CPLLCHVACDevice device)
		{
			onConsole?.Invoke($"{GetType().Name}.addDevice({device.Name})");
			lock (devices)
			{
				// Once maxDevices IDs are held, a new ID is dropped without notice; a device
				// already held is still replaced, so known devices keep refreshing at the cap.
				if (devices.Count >= maxDevices && !devices.ContainsKey(device.ID)) return;
				devices[device.ID] = device;
			}
			onUpdate();
		}

		public void setName(SOLNOTECBaseDevice device, string name)
		{
			onConsole?.Invoke($"{GetType().Name}.setName({device?.ID}, {name})");
			if (device == null) return;
			// A name may be set before its device is added; it takes effect once that device is in
			// the list.
			lock (devices) names[device.ID] = name;
			onUpdate();
		}

		public void update(SOLNOTECBaseDevice device)
		{
			// Updates for devices not in the list are ignored; the lock covers only the check, not
			// the publish.
			lock (devices) if (!devices.ContainsKey(device.ID)) return;
			onUpdate();
		}

		public override void onInitialize()
		{
			onUpdate();
		}

		public override void onUpdate()
		{
			lock (devices)
			{
				// Each entry is the given name or else the device name, then temperature and
				// setpoint, e.g. "Kitchen: 21 (22)".
				setProperty("devices", devices.Values.Select(d => $"{(names.TryGetValue(d.ID, out var n) ? n : d.Name)}: {d.temperature} ({d.setpoint})").ToList());
			}
		}
	}
}
