// Stands in for Crestron Home: the Device Drivers SDK types the driver uses, and the plain host side
// that lets a program play Crestron Home (apply configuration, see sub-entities, properties, commands, events).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }
        public object Value { get; }
        public override string ToString() { return Convert.ToString(Value) ?? string.Empty; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>();

        protected ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        /* Host side: the last value of each property, and who watches them. */
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public event Action<string, object> PropertyChanged;
        public event Action<string, string> EventRaised;
        public event Action<List<ConfigurableDriverEntity>, List<string>> SubControllersUpdated;
        public event Action DefinitionChanged;

        protected void NotifyPropertyChanged(string name, object value)
        {
            lock (Properties) Properties[name] = value;
            PropertyChanged?.Invoke(name, value);
        }

        protected object CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new Dictionary<string, T>(entries);
        }

        protected void UpdateSubControllers(List<ConfigurableDriverEntity> added, List<string> removed)
        {
            SubControllersUpdated?.Invoke(added, removed);
        }

        protected void RaiseDefinitionChangedEvent() { DefinitionChanged?.Invoke(); }

        protected void RegisterCommand(string id, Action<string> command) { lock (commands) commands[id] = command; }

        protected void RaiseEvent(string id, string data) { EventRaised?.Invoke(id, data); }

        /* Host side: a user's tap. False when the entity has no such command. */
        public bool InvokeCommand(string id, string argument = "")
        {
            Action<string> command;
            lock (commands) commands.TryGetValue(id, out command);
            command?.Invoke(argument);
            return command != null;
        }

        public virtual void Dispose() { }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverDataDirectoryPath) { DriverDataDirectoryPath = driverDataDirectoryPath; }
        public string DriverDataDirectoryPath { get; }
    }

    public class DriverImplementationResources { }
}

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public enum DeviceUxCategory { Sensor, Light, Outlet, Hvac, Appliance }

    public class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory ux, string name, string manufacturer, string model, string serialNumber)
        {
            Ux = ux; Name = name; Manufacturer = manufacturer; Model = model; SerialNumber = serialNumber;
        }
        public DeviceUxCategory Ux { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        public string SerialNumber { get; }
    }

    public interface IPlatformDevice
    {
        DataDrivenConfigurationController ConfigurationController { get; }
    }

    public interface IPlatform : IPlatformDevice
    {
        IDictionary<string, PlatformManagedDevice> ManagedDevices { get; }
    }

    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string id, Crestron.DeviceDrivers.EntityModel.ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController controller)
        {
            Id = id; Entity = entity; Controller = controller;
        }
        public string Id { get; }
        public Crestron.DeviceDrivers.EntityModel.ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController Controller { get; }
    }

    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public object Default { get; set; }
        public string StepId { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public string ControllerId { get; private set; }
        public string DataDirectory { get; private set; }
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs { ControllerId = controllerId, DataDirectory = args?.DriverDataDirectoryPath };
        }
    }

    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors, string message)
        {
            Errors = new Dictionary<string, string>(errors); Message = message;
        }
        public IDictionary<string, string> Errors { get; }
        public string Message { get; }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Added, Modified, SetTransport, SetTransportAttributes }

        private Dictionary<string, string> stored;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

        public DataDrivenConfigurationControllerArgs Args { get; }

        /* Host side: what the installer has set so far, each item's default until then. */
        public Dictionary<string, DriverEntityValue?> Values { get; } = new Dictionary<string, DriverEntityValue?>();

        /* The values a driver stored, kept in a file of its data directory and handed back when it is created again. */
        private string file => string.IsNullOrEmpty(Args.DataDirectory) ? null : Path.Combine(Args.DataDirectory, Args.ControllerId + ".stored.json");

        public Dictionary<string, string> Stored
        {
            get
            {
                if (stored == null) stored = file != null && File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
                return stored;
            }
        }

        public void Store(string id, object value)
        {
            lock (Values)
            {
                Stored[id] = Convert.ToString(value);
                Values[id] = new DriverEntityValue(Stored[id]);
                if (file == null) return;
                Directory.CreateDirectory(Args.DataDirectory);
                File.WriteAllText(file, JsonSerializer.Serialize(Stored));
            }
        }

        /* Host side: apply the installer's values over the defaults and the stored values. */
        public ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, object> values = null)
        {
            Dictionary<string, DriverEntityValue?> all;
            lock (Values)
            {
                foreach (var item in Args.Definition.Items.Where(i => !Values.ContainsKey(i.Id))) Values[item.Id] = new DriverEntityValue(item.Default);
                foreach (var kv in Stored.Where(kv => !Values.ContainsKey(kv.Key))) Values[kv.Key] = new DriverEntityValue(kv.Value);
                foreach (var kv in values ?? new Dictionary<string, object>()) Values[kv.Key] = new DriverEntityValue(kv.Value);
                all = new Dictionary<string, DriverEntityValue?>(Values);
            }
            return ApplyConfigurationItems(action, stepId, all);
        }

        /* Host side: hands over the serial port; the driver's data leaves through transmit(channel, data). */
        public abstract void SetTransport(Action<string, string> transmit);

        protected abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;
        private readonly Action<Action<string, string>> setTransport;
        private readonly Action unsetTransport;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Action<Action<string, string>> setTransport, Action unsetTransport) : base(args)
        {
            this.apply = apply; this.setTransport = setTransport; this.unsetTransport = unsetTransport;
        }

        public override void SetTransport(Action<string, string> transmit)
        {
            if (transmit == null) unsetTransport?.Invoke(); else setTransport?.Invoke(transmit);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }

    public class DriverEntityTransportTxChannel
    {
        private Action<string, string> transmit;

        public event EventHandler<GenericEventArgs<string>> DataReceived;
        public string ChannelId { get; private set; } = string.Empty;

        public void SetChannelId(string id) { ChannelId = id; }
        public void SetTransportImplementation(Action<string, string> tx) { transmit = tx; }
        public void UnsetTransportImplementation() { transmit = null; }

        public void Send(string data)
        {
            if (transmit == null) throw new InvalidOperationException("no transport is set");
            transmit(ChannelId, data);
        }

        /* Host side: data that arrived on the port. */
        public void Receive(string data) { DataReceived?.Invoke(this, new GenericEventArgs<string>(data)); }
    }
}
