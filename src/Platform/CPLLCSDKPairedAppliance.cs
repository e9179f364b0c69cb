/*
 * Wraps a SOLNOTECApplianceDevice as a platform extension. The constructor fills Settings for an
 * appliance tile with actions and events, then builds a CPLLCSDKDeviceAppliance entity and passes
 * it ApplyConfigurationItems. Link copies the device name, wires the entity's console and
 * exception callbacks and links it. Each configuration pass other than the properties step goes
 * through the base class; once eDict is empty the entity is finished, the definition change
 * raised, onEnd run and onApplied notified. Update, onInitialize, onUpdate and alert forward to
 * the entity.
 */
using System;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Platform
{
    using BaseClass;
    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using Device;
    using Definitions;
	using Fields;
	using System.Collections.Generic;

	public class CPLLCSDKPairedAppliance: CPLLCSDKPlatformExtension
	{
		#region Device Properties
        
        private SOLNOTECApplianceDevice juraDevice { get; set; }
        /// <summary>
        /// Created once in the constructor; updateDevice swaps juraDevice but does not rebuild this
        /// entity.
        /// </summary>
        private CPLLCSDKDeviceAppliance juraDeviceEntity { get; set; }
        /// <summary>
        /// Invoked with this instance only on the configuration pass that empties eDict; null means
        /// no listener.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;
		
		#endregion

		public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false)
			: base(owner, device.ID)
		{
			// Device is the base-class slot, while juraDevice keeps the typed reference used for
			// names and the entity.
			Device = device;
			juraDevice = device;

			// Base and Entity both point at this instance, and Base is what the entity receives
			// below.
			Base = this;
			Entity = this;

			_module = EXT_NAME;

			isTesting = testing;
			Settings.isTesting = testing;

			UxCategory = DeviceUxCategory.Appliance;
			Settings.ui = UI_APPLIANCE;
			Settings.isDevice = true;
			// The tile title comes from the device's applianceType rather than a fixed caption.
			Settings.uiTitle = device.applianceType;
			Settings.hasActions = true;
			Settings.hasEvents = true;

			Settings.promptScreen = true;
			Settings.defHome = false;
			Settings.defRoom = true;

			// Settings must be filled before the entity is built from Base; establishAttributes
			// receives ApplyConfigurationItems before properties are established.
			juraDeviceEntity = new CPLLCSDKDeviceAppliance(Base, juraDevice);
			juraDeviceEntity.establishAttributes(ApplyConfigurationItems);
			juraDeviceEntity.establishProperties();
		}

		#region Overrides

		public override string ToString()
		{
			return $"machine {juraDevice.Name}";
		}

		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($"CPLLCSDKPairedAppliance.updateDevice({juraDevice.Name} NEW)");

			// The cast throws InvalidCastException for another device type, and Device and the
			// entity keep the constructor's object.
			juraDevice = (SOLNOTECApplianceDevice)device;
		}
			
        public override void Link()
        {
            onConsole?.Invoke($"{GetType().Name}.Link({juraDevice.Name}, isTesting = {isTesting})");

            // _name is refreshed on each Link, so a device swapped in by updateDevice shows its
            // name after relinking.
            _name = juraDevice.Name;

            // Callbacks are set before Link so the entity's own link output reaches this console.
            juraDeviceEntity.onConsole = toConsole;
            juraDeviceEntity.onException = onException;
            juraDeviceEntity.Link();
        }
        
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{GetType().Name}.ApplyConfigurationItems({juraDevice.Name}, action={action}, stepId={stepId}");
			// The properties step returns null at once and never reaches the base class.
			if (stepId == _STEP_PROPERTIES)
			{
				return null;
			}

			// The base result is discarded; the returned value comes from
			// handleApplyConfigurationItemsReturn.
			base.ApplyConfigurationItems(action, stepId, values);

            // done with configuration?
            if (eDict.Count == 0)
            {
                // Attributes are read back first, then actions and events are defined,
                // initialization handled, and the definition change raised only after all of
                // these.
                juraDeviceEntity.RetrieveAttributes();
				juraDeviceEntity.establishActions();
				juraDeviceEntity.establishEvents();
				juraDeviceEntity.handleInitialization();
				RaiseDefinitionChangedEvent();
				
                onEnd();

                // onApplied fires last, after onEnd.
                onApplied?.Invoke(this);
            }
            
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            juraDeviceEntity.update();
        }

        public override void onInitialize()
        {
            juraDeviceEntity.updateUIInitialize();
        }

        public override void onUpdate()
        {
            juraDeviceEntity.updateUI();
        }

        public bool alert(string name)
        {
            onConsole?.Invoke($"{GetType().Name}.alert({juraDevice.Name}, {name})");

            return juraDeviceEntity.alert(name);
        }
        #endregion
    }
}
