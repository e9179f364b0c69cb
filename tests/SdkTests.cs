/*
 * Tests the paired-device wrappers, the module list, the HVAC overview, the serial transport,
 * configuration errors and re-pairing on a TestPlatform inside a Host. Each test pairs devices
 * straight through p.pair, or drives the platform through h.configure with a settings dictionary
 * and an apply action. Several steps poll with Host.waitFor, because entity swaps take effect
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class SdkTests
{
    /// <summary>
    /// The serial and hvac flags go to TestPlatform. The serial and HVAC tests turn them on.
    /// </summary>
    static Host host(bool serial = false, bool hvac = false) { return new Host(a => new TestPlatform(a, serial, hvac)); }

    [Fact]
    public void BinarySensorShowsTheRelayWithTheGivenCaptionsAndIcons()
    {
        using (var h = host())
        {
            var p = (TestPlatform)h.platform;
            var relay = new SOLNOTECRelayDevice { ID = "R1", Name = "Door", isOn = true };
            // The false argument and the captions "Open Door" and "Shut" set what is shown. An on
            // relay shows "Open Door" with the closed-sensor icon.
            var paired = new CPLLCSDKPairedBinarySensor(p, relay, false, "Open Door", "Shut");
            p.pair(paired, relay, paired.UxCategory);
            Assert.Equal("Open Door", paired.Properties["state"]);
            Assert.Equal(IconType._ICON_SENSOR_CLOSED, paired.Properties["icon"]);

            relay.isOn = false;
            // Changing isOn alone is not shown. A Modified apply makes the sensor read the relay
            // again, after which it shows "Shut" with the opened-sensor icon.
            paired.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Modified, "config");
            Assert.Equal("Shut", paired.Properties["state"]);
            Assert.Equal(IconType._ICON_SENSOR_OPENED, paired.Properties["icon"]);
        }
    }

    [Fact]
    public void ButtonTriggerRaisesItsEventAndAnInterlockedListKeepsOneActive()
    {
        using (var h = host())
        {
            var p = (TestPlatform)h.platform;
            var button = new SOLNOTECButtonDevice { ID = "B1", Name = "Bell" };
            var paired = new CPLLCSDKPairedButton(p, button);
            var events = new List<string>();
            paired.EventRaised += (id, data) => events.Add(id + ":" + data);
            p.pair(paired, button, paired.UxCategory);
            paired.Trigger("user");
            Assert.Equal(new[] { "Button:Bell" }, events);

            var list = new CPLLCSDKDeviceListInterlock(paired, new SOLNOTECListButtonsDevice { ID = "L1", Name = "Scenes" }, "Scene", 3);
            // Actions must be set up before "select" commands are sent through the paired button.
            list.establishActions();
            paired.InvokeCommand("select", "Scene 2");
            paired.InvokeCommand("select", "Scene 3");
            // "Scene 9" is outside the three items, so Scene 3 stays current. The levels then read
            // 0, 0, 100.
            list.setMode("Scene 9");
            Assert.Equal("Scene 3", list.Current);
            var levels = (Dictionary<string, int>)paired.Properties["levels"];
            Assert.Equal(new[] { 0, 0, 100 }, levels.Values);
        }
    }

    [Fact]
    public void RelayNamedInTheModuleListBecomesALightThatSwitchesItAndGoesBack()
    {
        using (var h = host())
        {
            var p = (TestPlatform)h.platform;
            var relay = new SOLNOTECRelayDevice { ID = "R2", Name = "Lamp" };
            p.pair(new CPLLCSDKPairedOutlet(p, relay), relay, DeviceUxCategory.Outlet);
            Assert.Equal(DeviceUxCategory.Outlet, p.ManagedDevices["R2"].Ux);

            // The module entry "lamp" matches the relay named "Lamp". The R2 entity is replaced by
            // a light, and its UX category becomes Light.
            h.configure(new Dictionary<string, object> { { "Module", "lamp" } });
            Host.waitFor(() => h.entity("R2") is CPLLCSDKPairedLight);
            Assert.Equal(DeviceUxCategory.Light, p.ManagedDevices["R2"].Ux);
            h.entity("R2").InvokeCommand("on");
            Assert.True(relay.isOn);

            h.configure(new Dictionary<string, object> { { "Module", "" } }, action: DataDrivenConfigurationController.ApplyConfigurationAction.Modified);
            // The ?. makes the wait yield false rather than throw while no entity is registered
            // under R2.
            Host.waitFor(() => h.entity("R2")?.GetType() == typeof(CPLLCSDKPairedOutlet));
            Assert.Equal(DeviceUxCategory.Outlet, p.ManagedDevices["R2"].Ux);
        }
    }

    [Fact]
    public void HvacOverviewListsRenamesAndIsHeldBackWhileUnlicensed()
    {
        using (var h = host(hvac: true))
        {
            var p = (TestPlatform)h.platform;
            var hvac = new CPLLCHVACDevice { ID = "T1", Name = "Upstairs", temperature = 21 };
            p.pair(new CPLLCSDKPlatformExtension(p, hvac.ID) { Device = hvac }, hvac, DeviceUxCategory.Hvac);
            Assert.Equal(new List<string> { "Upstairs: 21 (0)" }, p.overview.Properties["devices"]);

            hvac.temperature = 23;
            // While unlicensed, this update leaves the overview at 21.
            p.update(hvac);
            Assert.Equal(new List<string> { "Upstairs: 21 (0)" }, p.overview.Properties["devices"]);
            // Renaming rebuilds the entry from the current state, so the overview reads "Hall: 23
            // (0)".
            p.setHVACName(hvac, "Hall");
            Assert.Equal(new List<string> { "Hall: 23 (0)" }, p.overview.Properties["devices"]);
        }
    }

    [Fact]
    public void SerialChannelCarriesDataBothWays()
    {
        using (var h = host(serial: true))
        {
            var p = (TestPlatform)h.platform;
            var sent = new List<string>();
            // Sending fails with false until a transport and a channel are configured.
            Assert.False(p.send("early"));
            p.ConfigurationController.SetTransport((channel, data) => sent.Add(channel + ":" + data));
            // The SetTransportAttributes apply sets the channel to COM2, so "AB" reaches the
            // transport as "COM2:AB".
            h.configure(new Dictionary<string, object> { { "serialSettingsChannel", "COM2" } }, "serialSettingsChannel", DataDrivenConfigurationController.ApplyConfigurationAction.SetTransportAttributes);
            Assert.True(p.send("AB"));
            p.Transport.Receive("CD");
            Assert.Equal(new[] { "COM2:AB" }, sent);
            Assert.Equal(new[] { "CD" }, p.received);
        }
    }

    [Fact]
    public void ConfigurationErrorsComeBackToTheHost()
    {
        using (var h = host())
        {
            var p = (TestPlatform)h.platform;
            // With nothing queued to fail, configure returns null rather than an error object.
            Assert.Null(h.configure(null));
            p.failWith.AddRange(new Action[] { p.failIPAddress, p.failUsernamePassword, p.failToken, p.failURL });
            var errors = h.configure(null);
            // Error keys follow the order of the failures, and the message is the first failure's
            // "Invalid IP Address".
            Assert.Equal(new[] { "Address", "Password", "Token", "URL" }, errors.Errors.Keys);
            Assert.Equal("Invalid IP Address", errors.Message);
        }
    }

    [Fact]
    public void UnconfiguredDriverIsRecordedAndPairedAgainAtMostThreeTimes()
    {
        using (var h = host())
        {
            var p = (TestPlatform)h.platform;
            var relay = new SOLNOTECRelayDevice { ID = "R3", Name = "Pump" };
            var first = new CPLLCSDKPairedOutlet(p, relay);
            // With apply off, the host does not configure the paired driver. The pairing is
            // therefore recorded in unclaimed-paired-device-drivers.txt.
            h.apply = false;
            p.pair(first, relay, DeviceUxCategory.Outlet);
            Assert.Contains("R3", File.ReadAllLines(Path.Combine(h.dir, "unclaimed-paired-device-drivers.txt")));

            // The private timer handler is called through reflection so that re-pairing can be
            // stepped by hand.
            var tick = typeof(SOLNOTEC.SDK.Platform.CPLLCSDKPlatform).GetMethod("pairTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            var drivers = new List<object> { first };
            for (int i = 0; i < 4; i++)
            {
                tick.Invoke(p, null);
                if (!drivers.Contains(p.getPairedDevices()["R3"])) drivers.Add(p.getPairedDevices()["R3"]);
            }
            // The list holds four drivers after four ticks: the first one plus three new ones. So
            // the fourth tick paired nothing new.
            Assert.Equal(4, drivers.Count);
        }
    }
}
