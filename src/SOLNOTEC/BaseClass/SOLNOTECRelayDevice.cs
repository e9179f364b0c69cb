/*
 * Small device base classes. The relay and light keep an on state, and the light also keeps a
 * level I. Each setter logs its call through onConsole before it changes state. The button,
 * list-buttons and HVAC types only add fields.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }

        public virtual void setOn()
        {
            onConsole?.Invoke("SOLNOTECRelayDevice.setOn() = " + Name);
            isOn = true;
        }

        public virtual void setOff()
        {
            onConsole?.Invoke("SOLNOTECRelayDevice.setOff() = " + Name);
            isOn = false;
        }
    }

    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool isDimmable { get; set; }
        public double I { get; set; }

        public virtual void setOn()
        {
            onConsole?.Invoke("SOLNOTECLightDevice.setOn() = " + Name);
            isOn = true;
            I = 1.0;
        }

        public virtual void setOff()
        {
            onConsole?.Invoke("SOLNOTECLightDevice.setOff() = " + Name);
            isOn = false;
            I = 0.0;
        }

        public virtual void setI()
        {
            onConsole?.Invoke($"SOLNOTECLightDevice.setI({Name} = {I})");
            isOn = I > 0;
        }
    }

    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }

    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public double temperature { get; set; }
        public double setpoint { get; set; }
    }
}
