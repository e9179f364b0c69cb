/*
 * Presents a SOLNOTECRelayDevice as a binary sensor tile with no actions. The constructor maps the
 * closed state to an alert caption and the open state to a question mark, each replaceable through
 * textOn or textOff, then builds a CPLLCSDKDeviceRelay entity that receives
 * ApplyConfigurationItems. Link wires logging and links the entity. Configuration passes other
 * than the properties step go through the base class, and when eDict is empty the entity is
 * finished and updated once, the definition change raised, onEnd run and a poll started if the
 * relay polls. Update, onInitialize and onUpdate forward to the entity.
 */
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Fields;

namespace SOLNOTEC.SDK.Platform
{
	using BaseClass;
	using Definitions;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using System.Collections.Generic;

	public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
	{
		#region Properties
		private SOLNOTECRelayDevice relayDevice { get; set; }
		/// <summary>
		/// Created once in the constructor; updateDevice replaces relayDevice but not this entity.
		/// </summary>
		private CPLLCSDKDeviceRelay relayDeviceEntity { get; set; }

		#endregion

		/// <summary>
		/// textOn and textOff are optional, and null or empty keeps the default captions.
		/// </summary>
		public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false, string textOn = null, string textOff = null)
	                       : base (owner, device.ID)
		{
			Device = device;
            relayDevice = device;

            Base = this;
            Entity = this;

            _module = EXT_NAME;
            
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = UI_BINARY_SENSOR;
			// Auto, actions and feedback actions are off, so the tile offers no commands.
			Settings.hasAuto = false;
			Settings.hasActions = false;
			Settings.hasFeedbackActions = false;
            
			Settings.eatClick = true;
			Settings.coverType = _OPEN_CLOSED; // binary sensor only
			Settings.uiTitle = _TEXT_CLOSED_OPEN;
			Settings.iconClose = IconType._ICON_SENSOR_CLOSED;
			// Closed uses the alert caption for label, button and feedback; open uses a question
			// mark for the same three.
			Settings.textClose = _ALERT;
			Settings.uiClose = _ALERT;
			Settings.uiCloseFeedback = _ALERT;
			Settings.hasClose = true;
			Settings.iconOpen = IconType._ICON_SENSOR_OPENED;
			Settings.textOpen = _TEXT_QMARK;
			Settings.uiOpen = _TEXT_QMARK;
			Settings.uiOpenFeedback = _TEXT_QMARK;
			Settings.hasOpen = true;
			
			// pass on boolean captions
            if(false == string.IsNullOrEmpty(textOn))
            {
                // textOn replaces all three closed captions together, e.g. textOn "Wet" sets
                // textClose, uiClose and uiCloseFeedback to "Wet"; textOff does the same for the
                // open side.
                Settings.textClose = textOn;
                Settings.uiClose = textOn;
                Settings.uiCloseFeedback = textOn;
            }
            if(false == string.IsNullOrEmpty(textOff))
            {
                Settings.textOpen = textOff;
                Settings.uiOpen = textOff;
                Settings.uiOpenFeedback = textOff;
            }
            
			// The setup screen shows fields and icons; every other prompt set here is hidden.
			Settings.promptScreen = true;
			Settings.promptClick = false;
            Settings.promptFields = true;
            Settings.promptPin = false;
			Settings.promptAuto = false;
			Settings.promptAutoSeconds = false;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = false;
			Settings.promptPolling = false;
			Settings.promptIcons = true;
			
			// Defaults place the tile in the room, not on home, as tile-only, with defAuto set to
			// _VALUE_TRUE.
			Settings.defClick = false;
			Settings.defFeedback = false;
			Settings.defHome = false;
            Settings.defRoom = true;
			Settings.defTileOnly = true;
			Settings.defAuto = _VALUE_TRUE;

            // Settings are complete before the entity is built from Base, and establishAttributes
            // receives ApplyConfigurationItems before properties are established.
            relayDeviceEntity = new CPLLCSDKDeviceRelay(Base, relayDevice);
            relayDeviceEntity.establishAttributes(ApplyConfigurationItems);
			relayDeviceEntity.establishProperties();
		}

		#region Device Overrides

		public override string ToString()
		{
			return $"relay as binary {relayDevice.Name}";
		}

		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($"CPLLCSDKPairedBinarySensor.updateDevice({relayDevice.Name}, NEW)");

            // The cast throws InvalidCastException for another device type; Device and the entity
            // keep the constructor's relay.
            relayDevice = (SOLNOTECRelayDevice)device;
		}

		public override void Link()
		{
            onConsole?.Invoke($"{GetType().Name}.Link({relayDevice.Name}, isTesting = {isTesting})");

            // _name follows the current relay each time Link runs.
            _name = relayDevice.Name;

            relayDeviceEntity.onConsole = toConsole;
			relayDeviceEntity.onException = onException;
            relayDeviceEntity.Link();
		}


		protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($"{GetType().Name}.ApplyConfigurationItems({relayDevice.Name}, action={action}, stepId={stepId}");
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
                // Finishing order: attributes read back, actions and events defined,
                // initialization handled.
                relayDeviceEntity.RetrieveAttributes();
				relayDeviceEntity.establishActions();
				relayDeviceEntity.establishEvents();
				relayDeviceEntity.handleInitialization();
                // Unlike the appliance and button, an entity update runs here, before
                // RaiseDefinitionChangedEvent.
                relayDeviceEntity.update();
				RaiseDefinitionChangedEvent();
				onEnd();
                
                // A polling relay gets one immediate pollingUpdate after onEnd.
                if (relayDevice.hasPolling)
                {
                    relayDevice.pollingUpdate();
                }
			}
			
			return handleApplyConfigurationItemsReturn();
		}

        public override void Update()
        {
			relayDeviceEntity.update();
        }

		public override void onInitialize()
		{
			relayDeviceEntity.updateUIInitialize();
		}

		public override void onUpdate()
		{
			relayDeviceEntity.updateUI();
		}
        #endregion
    }
}
