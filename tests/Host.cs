/*
 * Lets a test play Crestron Home. Host makes a data directory, or uses a given one, and builds a
 * platform through the factory it is passed. It records every sub-entity the platform hands over
 * and applies the "config" step to each unless apply is false. configure forwards values to the
 * platform's configuration controller, entity looks up a recorded sub-entity, and waitFor polls a
 * condition and then asserts it. TestPlatform is a minimal CPLLCSDKPlatform with a "config" step
 * and two string items. It exposes protected members, runs the failures a test injects through
 * failWith on each apply, and records the serial data it receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using Xunit;

/* Plays Crestron Home for a test: creates a platform with a data directory, configures it and each sub-entity it hands over. */
public class Host : IDisposable
{
    public readonly string dir;
    private readonly bool own;
    public readonly CPLLCSDKPlatform platform;
    public readonly List<ConfigurableDriverEntity> subs = new List<ConfigurableDriverEntity>();
    public bool apply = true;

    public Host(Func<DriverControllerCreationArgs, CPLLCSDKPlatform> create, string dir = null)
    {
        // own is true only when no directory is given, so Dispose deletes only directories this
        // Host made. Hosts that share a passed directory keep its stored data from one to the
        // next.
        own = dir == null;
        this.dir = dir ?? Path.Combine(Path.GetTempPath(), "jura-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(this.dir);
        platform = create(new DriverControllerCreationArgs(this.dir));
        platform.SubControllersUpdated += (added, removed) =>
        {
            foreach (var s in added)
            {
                // The event may be raised on another thread, so subs is locked here and in entity.
                // Entries in removed are never taken out of subs.
                lock (subs) subs.Add(s);
                // With apply set to false, the sub-entities are recorded but left unconfigured. A
                // sub-entity without a controller is skipped by the null-conditional.
                if (apply) s.Controller?.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Added, "config");
            }
        };
    }

    public ConfigurationItemErrors configure(Dictionary<string, object> values, string step = "config",
        DataDrivenConfigurationController.ApplyConfigurationAction action = DataDrivenConfigurationController.ApplyConfigurationAction.Added)
    {
        return platform.ConfigurationController.Apply(action, step, values);
    }

    /* The newest sub-entity handed over for the device. */
    public ReflectedAttributeDriverEntity entity(string id)
    {
        // LastOrDefault returns the newest entity if a device was handed over more than once. It
        // returns null until one arrives, which is why callers poll through waitFor.
        lock (subs) return subs.LastOrDefault(s => s.Id == id)?.Entity;
    }

    public static void waitFor(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked every 50 ms until it holds or the deadline passes, so 15 s
        // gives about 300 checks. The final Assert evaluates the condition once more, which turns
        // a timeout into a test failure.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until) Thread.Sleep(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        platform.Dispose();
        // An IOException while deleting is swallowed, so a failed cleanup does not fail the test.
        if (own) try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}

/* A platform derived from CPLLCSDKPlatform, joined as a product's own platform would join it. */
public class TestPlatform : CPLLCSDKPlatform
{
    public readonly List<Action> failWith = new List<Action>();
    public readonly List<string> received = new List<string>();

    public TestPlatform(DriverControllerCreationArgs args, bool serial = false, bool hvac = false)
        : base(args, new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Test", Manufacturer = "SOLNOTEC" }, "Test", "SOLNOTEC.SOLNOTEC.Test")
    {
        useHVACOverview = hvac;
        // The IO definition is built and its items filled in before the optional serial setup.
        // establishController is called last, after both are in place.
        setIO(new CPLLCIO(getControllerArgs(), getAttributes()));
        getIO().addStep("config");
        getIO().addString("Address", "Address", "Address", string.Empty, false, false);
        getIO().addString("Module", "Lights", "Relays shown as lights", string.Empty, false, false);
        CPLLCIO.fillIn(getIO().Args.Definition.Items);
        if (serial) establishSerial();
        establishController();
    }

    public void pair(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory ux)
    {
        establishPairedDevice(paired, device, ux);
        onEnd();
    }

    public void update(SOLNOTECBaseDevice device) { onUpdate(device); }
    public bool send(string payload) { return sendSerial(payload); }
    public CPLLCSDKPairedHVACOverview overview => hvacOverview;

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
    {
        // The base result is discarded. The serial channel is set only for the serial step, and
        // each injected failure runs before handleApplyConfigurationItemsReturn builds the value
        // returned.
        base.ApplyConfigurationItems(action, stepId, values);
        if (isSerialStep(action, stepId)) setSerialChannel();
        foreach (var fail in failWith) fail();
        return handleApplyConfigurationItemsReturn();
    }

    public void failIPAddress() { invalidIPAddress(); }
    public void failUsernamePassword() { invalidUsernamePassword(); }
    public void failToken() { invalidToken(); }
    public void failURL() { invalidURL(); }

    protected override void serialReceived(object sender, Crestron.DeviceDrivers.SDK.Events.GenericEventArgs<string> e)
    {
        // Base handling runs first, then the payload is kept in received for the test to inspect.
        base.serialReceived(sender, e);
        received.Add(e.Data);
    }
}
