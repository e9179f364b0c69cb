using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using JuraStandin;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Jura.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using Xunit;

/* The driver against the Jura machine stand-in on loopback, joined as Crestron Home joins it. */
public class JuraTests
{
    static JuraCoffeeMachine standin()
    {
        var m = new JuraCoffeeMachine();
        m.Start();
        return m;
    }

    static Host platform(JuraCoffeeMachine m, string drinks = "", string dir = null)
    {
        var h = new Host(a => new Platform(a, new DriverImplementationResources()), dir);
        h.configure(new Dictionary<string, object> { { "Address", "127.0.0.1:" + m.Port }, { "PIN", m.pin }, { "Drinks", drinks } });
        return h;
    }

    /* The machine the driver linked, once it is paired and has read its inventory. */
    static JuraMachine paired(Host h)
    {
        // The casts assume the single paired device is a JuraMachine. Waiting for "Ready" as well
        // as isPaired lets the callers read the inventory right away.
        Host.waitFor(() => h.platform.getPairedDevices().Count == 1);
        var jm = (JuraMachine)((CPLLCSDKPlatformExtension)h.platform.getPairedDevices().Values.Single()).Device;
        Host.waitFor(() => jm.isPaired && jm.statusText == "Ready");
        return jm;
    }

    static ReflectedAttributeDriverEntity entity(Host h, JuraMachine jm)
    {
        // The sub-entity reaches Host through SubControllersUpdated, which can come after pairing,
        // so the lookup is polled.
        Host.waitFor(() => h.entity(jm.ID) != null);
        return h.entity(jm.ID);
    }

    [Fact]
    public void FindsTheMachineAtItsAddressPairsWithThePinAndStoresTheCredential()
    {
        using (var m = standin())
        using (var h = platform(m))
        {
            var jm = paired(h);
            Assert.Equal(new[] { "Jura E8", "TT237W V06.11", "4711", "Coffee-Jura-15352-4711" }, new[] { jm.Name, jm.FirmwareVersion, jm.SerialNumber, jm.ID });
            var managed = h.platform.ManagedDevices[jm.ID];
            Assert.Equal(new[] { "Jura E8", "Jura", "4711" }, new[] { managed.Name, managed.Manufacturer, managed.SerialNumber });
            // Exactly one secret issued means a single PIN pairing took place.
            Assert.Single(m.secrets);
            Host.waitFor(() => h.platform.ConfigurationController.Stored.ContainsKey("JuraKeys"));
            Assert.StartsWith(jm.ID + "=", h.platform.ConfigurationController.Stored["JuraKeys"]);
            Assert.Contains(m.secrets.Single(), h.platform.ConfigurationController.Stored["JuraKeys"]);
        }
    }

    [Fact]
    public void EmptyOrWrongPinIsRefused()
    {
        using (var m = standin())
        {
            var errors = new List<string>();
            // JuraMachine is driven without a platform here, with onError collecting the messages.
            var jm = new JuraMachine("127.0.0.1:" + m.Port) { onError = errors.Add };
            try
            {
                // With an empty PIN, the expected outcome is an error asking for the PIN and the
                // status "Wrongly paired".
                jm.pair(string.Empty);
                Host.waitFor(() => errors.Count == 1);
                Assert.Contains("enter the 4-digit PIN", errors[0]);
                Host.waitFor(() => jm.statusText == "Wrongly paired");

                jm.pair("9999");
                Host.waitFor(() => errors.Count == 2);
                Assert.Contains("refused the connection (pwref:pin)", errors[1]);
                Assert.False(jm.isPaired);
                Assert.Empty(m.secrets);
            }
            finally { jm.Dispose(); }
        }
    }

    [Fact]
    public void SavedCredentialReconnectsWithoutPairing()
    {
        using (var m = standin())
        using (var other = new JuraCoffeeMachine { serial = 4712 })
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jura-reconnect-" + Guid.NewGuid().ToString("N"));
            string saved;
            using (var h = platform(m, dir: dir))
            {
                var jm = paired(h);
                Host.waitFor(() => h.platform.ConfigurationController.Stored.ContainsKey("JuraKeys"));
                saved = jm.ID + "=" + jm.credential;
            }
            other.Start();
            using (var h = platform(other, dir: dir))
            {
                var jm = paired(h);
                // With the same data directory, the first machine's entry is expected to stay and
                // the second one to be appended after ",\n".
                Host.waitFor(() => h.platform.ConfigurationController.Stored["JuraKeys"] == saved + ",\n" + jm.ID + "=" + jm.credential);
            }
            // With the PIN changed to "0000", reconnecting to m can only go through the saved
            // secret. Assert.Single then shows that no new secret was issued.
            m.pin = "0000";
            using (var h = platform(m, dir: dir))
            {
                paired(h);
                Assert.Single(m.secrets);
            }
            // This directory was passed in, so the hosts did not delete it and the test removes it
            // itself.
            System.IO.Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void InventoryReadsDrinksWithOwnNamesLimitsCountersAndMaintenance()
    {
        using (var m = standin())
        {
            m.counters[0] = 7;
            m.counters[2] = 3;
            using (var h = platform(m, "02=My Shot;03=Big Cup"))
            {
                var jm = paired(h);
                // Codes 02 and 03 take the configured names, while 04 and 0D keep the names
                // Cappuccino and Hot Water.
                Assert.Equal(new[] { "My Shot", "Big Cup", "Cappuccino", "Hot Water" }, jm.programs);
                var shot = jm.find("My Shot");
                Assert.Equal(new[] { 2, 15, 80, 3 }, new[] { shot.code, shot.waterMin, shot.waterMax, shot.count });
                Assert.False(shot.hasMilk || shot.hasFoam);
                Assert.Equal(new[] { 0, 120 }, new[] { jm.find("Cappuccino").milkMin, jm.find("Cappuccino").milkMax });
                Assert.Equal(new[] { 7, 80, 60, 40 }, new[] { jm.totalDrinks, jm.cleaningPercent, jm.filterPercent, jm.descalePercent });
            }
        }
    }

    [Fact]
    public void BrewsTheChosenRecipeToCompleteAndIsRefusedWhileBlocked()
    {
        using (var m = standin())
        using (var h = platform(m))
        {
            var jm = paired(h);
            var e = entity(h, jm);
            var events = new List<string>();
            var stages = new List<string>();
            var errors = new List<string>();
            e.EventRaised += (id, data) => events.Add(id);
            var update = jm.onUpdate;
            // The driver's own handlers are wrapped, not replaced, so the driver keeps working
            // while stages and errors are recorded.
            jm.onUpdate = d => { lock (stages) stages.Add(d.stage); update(d); };
            var error = jm.onError;
            jm.onError = text => { errors.Add(text); error(text); };

            e.InvokeCommand("program", "Coffee");
            e.InvokeCommand("setting", "water=100");
            e.InvokeCommand("setting", "strength=7");
            e.InvokeCommand("mode", "temperature=high");
            e.InvokeCommand("start");
            Host.waitFor(() => m.brew == "complete" && jm.totalDrinks == 1);
            // Byte 3 holds water in 5 ml units, so 100 ml arrives as 20 and 20 × 5 = 100. The test
            // expects temperature "high" to arrive as 2 in byte 6.
            Assert.Equal(new[] { 3, 7, 100, 2 }, new[] { m.recipe[0], m.recipe[2], m.recipe[3] * 5, m.recipe[6] });
            lock (stages) Assert.Contains(stages, s => s.StartsWith("Pumping"));
            Assert.Equal("Complete", jm.stage);
            // Exactly one event is expected for the whole brew.
            Assert.Equal(new[] { "Coffee Ready" }, events);
            Assert.Equal(1, m.counters[3]);

            m.setStatusBit(0, true);
            Host.waitFor(() => !jm.canStart);
            e.InvokeCommand("start");
            Host.waitFor(() => errors.Any(t => t.Contains("would not start Coffee")));
            Assert.Equal(1, m.counters[0]);
        }
    }

    [Fact]
    public void StopInterruptsARunningBrew()
    {
        using (var m = standin())
        using (var h = platform(m))
        {
            // This is set before pairing. 20 s over five states leaves 4 s per state, giving the
            // stop command time to arrive mid-brew.
            m.brewSeconds = 20;
            var jm = paired(h);
            var e = entity(h, jm);
            e.InvokeCommand("start");
            Host.waitFor(() => m.brew == "brewing" && jm.canStop);
            e.InvokeCommand("stop");
            Host.waitFor(() => m.brew == "interrupted");
            // An interrupted brew adds nothing to the counters.
            Assert.Equal(0, m.counters[0]);
        }
    }

    [Fact]
    public void StatusBitsShowAsAlertsOnceAndTheMachineGoingAwayAndBackIsFollowed()
    {
        using (var m = standin())
        using (var h = platform(m))
        {
            var jm = paired(h);
            var events = new List<string>();
            entity(h, jm).EventRaised += (id, data) => { lock (events) events.Add(id); };
            // Bit 35 is mask 0x10 in status byte 4, and bit 40 below is mask 0x80 in byte 5. Each
            // is expected to raise one event under its alert name.
            m.setStatusBit(35, true);
            Host.waitFor(() => { lock (events) return events.Count == 1; });
            Assert.Equal("Empty Waste Container", jm.statusText);
            m.setStatusBit(40, true);
            Host.waitFor(() => { lock (events) return events.Count == 2; });
            Assert.Equal(2, jm.activeAlerts.Count);
            // With both alerts active, statusText is expected to show the second one set.
            Assert.Equal("Insert Filter", jm.statusText);
            lock (events) Assert.Equal(new[] { "Empty Waste Container", "Insert Filter" }, events);

            // Stop closes the listener and every client. Restarting on the same port lets the
            // driver reconnect, and the 60 s wait leaves room for its retry. Assert.Single shows
            // that no new secret was issued.
            m.Stop();
            Host.waitFor(() => jm.statusText == "Offline");
            m.Start(m.Port);
            Host.waitFor(() => jm.isPaired && jm.isAvailable, 60);
            Assert.Single(m.secrets);
        }
    }

    [Fact]
    public void TcpLinkWaitsForItsConnectionAndDropsAPeerSilentAfterAHeartbeat()
    {
        // Nothing ever accepts this connection; it only completes in the backlog. No heartbeat is
        // answered, so the link is expected to report a disconnect within 10 s.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var dropped = false;
        using (var tcp = new SOLNOTECTcp { heartbeatInterval = 1, heartbeatTimeout = 2, onDisconnected = () => dropped = true })
        {
            Assert.True(tcp.Link("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, true));
            Assert.True(tcp.TxSend(new byte[] { 1 }));
            Host.waitFor(() => dropped, 10);
        }
        listener.Stop();
    }

    [Fact]
    public void FramesRoundTripWithEscapesAndSplitChunks()
    {
        var reader = new JuraWire.Reader();
        var escaped = false;
        for (int key = 0; key < 256; key++)
        {
            if ((key & 15) >= 14) continue;
            var wire = JuraWire.frame("&Nq\u0026\u001b" + key, key);
            // Records whether any key produced the escape byte 27 on the wire, so the test proves
            // escaping was exercised.
            escaped |= wire.Contains((byte)27);
            var got = new List<string>();
            // Feeding one byte at a time tests reassembly across chunk boundaries. The reader is
            // shared across all keys, so any state left over would corrupt later frames.
            foreach (var b in wire) got.AddRange(reader.add(new[] { b }));
            Assert.Equal(new[] { "&Nq\u0026\u001b" + key }, got);
        }
        Assert.True(escaped);
        // Two frames in one chunk must yield two lines, in order.
        Assert.Equal(new[] { "a", "b" }, reader.add(JuraWire.frame("a", 5).Concat(JuraWire.frame("b", 9)).ToArray()));
    }

    [Fact]
    public void LimitsWithAWrongChecksumAreRefused()
    {
        using (var m = standin())
        {
            var jm = new JuraMachine("127.0.0.1:" + m.Port);
            try
            {
                jm.pair(m.pin);
                Host.waitFor(() => jm.isPaired && jm.statusText == "Ready");
                Assert.True(jm.readLimits(new JuraDrink { code = 2 }));
                m.wrongChecksum = true;
                var drink = new JuraDrink { code = 2 };
                Assert.False(jm.readLimits(drink));
                Assert.False(drink.hasLimits);
            }
            finally { jm.Dispose(); }
        }
    }

    [Fact]
    public void DrinkCodesInTheCredentialSurviveOpenAsHex()
    {
        var jm = new JuraMachine("127.0.0.1:1");
        try
        {
            // Port 1 is never contacted in this test. The codes after ";" are expected to stay as
            // hex text, map to drink names, and come back at the end of the credential.
            jm.open("host,secret;0A,28,2D");
            Assert.Equal("0A,28,2D", jm.drinkCodes);
            Assert.Equal(new[] { "Warm Milk", "Flat White", "Hot Water for Green Tea" }, jm.programs);
            Assert.EndsWith(";0A,28,2D", jm.credential);
        }
        finally { jm.Dispose(); }
    }
}
