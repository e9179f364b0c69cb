/*
 * Exposes a SOLNOTECButtonDevice as a clickable sensor tile with actions and events. The
 * constructor fills Settings, keeping any coverType already present and otherwise using _BUTTON,
 * then builds a CPLLCSDKDeviceButton entity that receives ApplyConfigurationItems. Link wires
 * logging and links the entity, and Trigger fires the entity's event. Configuration passes other
 * than the properties step go through the base class; once eDict is empty the entity is finished,
 * the definition change raised, onEnd run and one poll issued if the button device polls.
 */
using System;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Fields;

namespace SOLNOTEC.SDK.Platform
{
	using BaseClass;
	using Definitions;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using System.Collections.Generic;

	public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
	{
		#region Properties
		private SOLNOTECButtonDevice buttonDevice { get; set; }
		/// <summary>
		/// Created once in the constructor; updateDevice replaces buttonDevice but not this entity.
		/// </summary>
		private CPLLCSDKDeviceButton buttonDeviceEntity { get; set; }

		#endregion

		public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
				: base(owner, device.ID)
		{
			Device = device;
			buttonDevice = device;

			Base = this;
			Entity = this;

			// The module uses EXT_BUTTON, where the appliance and binary sensor use EXT_NAME.
			_module = EXT_BUTTON;

			isTesting = testing;
			Settings.isTesting = testing;

			UxCategory = DeviceUxCategory.Sensor;
			Settings.ui = UI_BUTTON;

			// Override class defaults and constructor.
			Settings.isDevice = true;
			// An existing coverType is kept, and null or empty falls back to _BUTTON; textClose
			// then mirrors whichever value wins.
			Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? _BUTTON : Settings.coverType;
			Settings.textClose = Settings.coverType;

			// Only the screen prompt is shown; fields, icons and the rest stay hidden.
			Settings.promptScreen = true;
            Settings.promptClick = false;
			Settings.promptFields = false;
            Settings.promptPin = false;
			Settings.promptAuto = false;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = false;
			Settings.promptPolling = false;
			Settings.promptIcons = false;

			// Click is on by default, with the tile placed in the room as tile-only.
			Settings.defClick = true;
			Settings.defFeedback = false;
			Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = _VALUE_TRUE;

			Settings.hasActions = true;
			Settings.hasEvents = true;

			// Click and tile-only are offered, and pin is not.
			Settings.hasClick = true;
			Settings.hasTileOnly = true;
			Settings.hasPin = false;

			buttonDeviceEntity = new CPLLCSDKDeviceButton(Base, buttonDevice);
			buttonDeviceEntity.establishAttributes(ApplyConfigurationItems);
			buttonDeviceEntity.establishProperties();
		}

		#region Device Overrides

		public override string ToString()
		{
			return $"button {buttonDevice.Name}";
		}

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButton.updateDevice({buttonDevice.Name} NEW)");

            // The cast throws InvalidCastException for another device type, and the entity keeps
            // the constructor's button.
            buttonDevice = (SOLNOTECButtonDevice)device;
        }

        public override void Link()
		{
            onConsole?.Invoke($"{GetType().Name}.Link({buttonDevice.Name}, isTesting = {isTesting})");

            _name = buttonDevice.Name;

            buttonDeviceEntity.onConsole = toConsole;
			buttonDeviceEntity.onException = onException;
			buttonDeviceEntity.Link();
		}

		/// <summary>
		/// user is only logged; triggerEvent receives no argument.
		/// </summary>
		public override void Trigger(String user)
		{
            onConsole?.Invoke($"CPLLCSDKPairedButton.Trigger({buttonDevice.Name}, user={user})");

			buttonDeviceEntity.triggerEvent();
		}

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($"{GetType().Name}.ApplyConfigurationItems({buttonDevice.Name}, action={action}, stepId={stepId}");
			// The properties step returns null at once and skips the base class.
			if (stepId == _STEP_PROPERTIES)
			{
				return null;
			}

			// The base result is discarded; the return value comes from
			// handleApplyConfigurationItemsReturn.
			base.ApplyConfigurationItems(action, stepId, values);

			// done with configuration?
			if (eDict.Count == 0)
			{
				// Attributes are read back before actions and events are defined, and the
				// definition change is raised after initialization.
				buttonDeviceEntity.RetrieveAttributes();
				buttonDeviceEntity.establishActions();
				buttonDeviceEntity.establishEvents();
				buttonDeviceEntity.handleInitialization();
				RaiseDefinitionChangedEvent();
				onEnd();

				// A polling button gets one immediate pollingUpdate after onEnd.
				if (buttonDevice.hasPolling)
				{
					buttonDevice.pollingUpdate();
				}
			}
			return handleApplyConfigurationItemsReturn();
		}

		public override void onInitialize()
		{
			buttonDeviceEntity.updateUIInitialize();
		}

		public override void onUpdate()
		{
			buttonDeviceEntity.updateUI();
		}
		#endregion
	}
}
