/*
 * Adapts a SOLNOTECRelayDevice to SOLNOTECLightDevice. The constructor copies identity, address
 * and polling settings from the relay, marks the light as not dimmable and initialized, and calls
 * sync to copy the relay's state. Later relay changes appear only when sync is called again; the
 * set and polling overrides forward to the relay without changing this object's own state.
 */
namespace SOLNOTEC.SDK.Platform
{
    using BaseClass;
	using Definitions;

	public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
	{
        private SOLNOTECRelayDevice _relay;
        
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;

            ID = relay.ID;
            Name = relay.Name;

            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;

            Address = relay.Address;
            
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            isDimmable = false;
            isInitialized = true;

            // Copies the relay's console callback as it is now, so a later change on the relay is
            // not followed.
            onConsole = relay.onConsole;

            sync();
        }

        public SOLNOTECRelayDevice Relay
        {
            get
            {
                return _relay;
            }
            // The private setter fixes the relay at construction.
            private set
            {
                _relay = value;
            }
        }

		public void sync()
		{
            onConsole?.Invoke($"SOLNOTECRelayAsLight.sync({Relay.Name}, {Relay.isOn})");
            
            // no change in id or serial...
            Name = Relay.Name;

            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn ? 1.0 : 0.0;
        }

        public override void setOn()
        {
            onConsole?.Invoke("SOLNOTECRelayAsLight.setOn() = " + Name);

            Relay.setOn();
        }
        
        public override void setOff()
        {
            onConsole?.Invoke("SOLNOTECRelayAsLight.setOff() = " + Name);

            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setI({Name} = {I})");
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }
        
        public override void pollingUpdate()
        {
            onConsole?.Invoke("SOLNOTECRelayAsLight.pollingUpdate() = " + Name);

            Relay.pollingUpdate();
        }            
    }
}
