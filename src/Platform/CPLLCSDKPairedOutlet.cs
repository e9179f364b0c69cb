/*
 * Exposes a relay as an Outlet entity, or a light as a Light entity, by filling the shared
 * Settings for an on/off tile and handing the work to a CPLLCSDKDeviceRelay. The constructor
 * declares the prompts and first properties, and Link hooks the relay's logging before linking.
 * Each configuration apply that leaves eDict empty completes the entity with attributes, commands,
 * events and initialization, then announces that its definition changed. Update, onInitialize and
 * onUpdate forward to the relay's publishing.
 */
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
	using BaseClass;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using System.Collections.Generic;

	public class CPLLCSDKPairedOutlet : CPLLCSDKPlatformExtension
	{
		#region Properties
		private CPLLCSDKDeviceRelay switchDeviceEntity { get; set; }

		#endregion

		public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
			: this(owner, (SOLNOTECBaseDevice)device, testing)
		{
		}

		/// <summary>
		/// Protected so the Light subclass can run the same setup with a light device; the public
		/// constructor casts its relay to the base type to pick this overload.
		/// </summary>
		protected CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing)
			: base(owner, device.ID)
		{
			Device = device;

			Base = this;
			Entity = this;

			isTesting = testing;
			Settings.isTesting = testing;

			UxCategory = DeviceUxCategory.Outlet;
			Settings.ui = UI_SWITCH;
			Settings.isDevice = true;
			Settings.hasActions = true;
			Settings.hasClick = true;
			Settings.hasClose = true;
			Settings.hasOpen = true;
			// "On" maps to the close texts and "off" to the open texts, because the relay entity
			// shows the close caption while the device is on.
			Settings.textClose = _TEXT_ON;
			Settings.uiClose = _TEXT_ON;
			Settings.textOpen = _TEXT_OFF;
			Settings.uiOpen = _TEXT_OFF;

			Settings.promptScreen = true;
			Settings.promptClick = true;
			Settings.defClick = true;
			Settings.defRoom = true;

			// Settings must be complete here: establishAttributes reads the prompt flags and
			// defaults to declare prompts, and points the configuration controller at
			// ApplyConfigurationItems.
			switchDeviceEntity = new CPLLCSDKDeviceRelay(Base, device);
			switchDeviceEntity.establishAttributes(ApplyConfigurationItems);
			switchDeviceEntity.establishProperties();
		}

		#region Device Overrides

		public override string ToString()
		{
			return $"{UxCategory} {Device.Name}";
		}

		public override void Link()
		{
			onConsole?.Invoke($"{GetType().Name}.Link({Device.Name}, isTesting = {isTesting})");

			_name = Device.Name;

			switchDeviceEntity.onConsole = toConsole;
			switchDeviceEntity.onException = onException;
			switchDeviceEntity.Link();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($"{GetType().Name}.ApplyConfigurationItems({Device.Name}, action={action}, stepId={stepId}");

			base.ApplyConfigurationItems(action, stepId, values);

			// done with configuration?
			if (eDict.Count == 0)
			{
				// Order matters: options are read back before handleInitialization publishes them,
				// and actions and events exist before it publishes features and the event list.
				switchDeviceEntity.RetrieveAttributes();
				switchDeviceEntity.establishActions();
				switchDeviceEntity.establishEvents();
				switchDeviceEntity.handleInitialization();
				RaiseDefinitionChangedEvent();
				onEnd();
			}
			return handleApplyConfigurationItemsReturn();
		}

		public override void Update()
		{
			switchDeviceEntity.update();
		}

		public override void onInitialize()
		{
			switchDeviceEntity.updateUIInitialize();
		}

		public override void onUpdate()
		{
			switchDeviceEntity.updateUI();
		}
		#endregion
	}

	public class CPLLCSDKPairedLight : CPLLCSDKPairedOutlet
	{
		public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false)
			: base(owner, device, testing)
		{
			// Replaces the Outlet category the base constructor set.
			UxCategory = DeviceUxCategory.Light;
		}

		/// <summary>
		/// Only a SOLNOTECRelayAsLight is synced before publishing; other lights go straight to the
		/// base update.
		/// </summary>
		public override void Update()
		{
			(Device as SOLNOTECRelayAsLight)?.sync();
			base.Update();
		}
	}
}
