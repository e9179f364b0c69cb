/*
 * Tests licensing, the debug flag, the host version check and the license-entry names. The first
 * test swaps Console.Out for a synchronized StringWriter, so it can read what the driver prints.
 * It restores the console and deletes its debug flag file in finally blocks, so later tests start
 * without debugging on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using JuraStandin;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Jura.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using Xunit;

/* Tests that switch the debug flag of the processor's debug folder; they clean up what they create. */
public class LicenseTests
{
    const string driver = "SOLNOTEC.SDK.Jura";

    static Host platform() { return new Host(a => new Platform(a, new DriverImplementationResources())); }

    [Fact]
    public void NewDriverIsUnlicensedSaysSoHoldsBackUpdatesAndRefusesAnotherKey()
    {
        // The listing taken here is compared at the end, to prove that an unlicensed run writes no
        // new license extension files.
        var before = SOLNOTECFile.List(SOLNOTECLicensePaths.cExtensions, "*");
        var output = new StringWriter();
        var console = Console.Out;
        // TextWriter.Synchronized locks on the wrapper for each write, so the polling below takes
        // the same lock before reading the StringWriter.
        var sync = TextWriter.Synchronized(output);
        Console.SetOut(sync);
        // An empty file named after the driver in the debug folder turns debugging on. The second
        // test shows this, and the console check below depends on it.
        SOLNOTECFile.WriteAtomic(SOLNOTECLicensePaths.cDebug, driver, string.Empty);
        try
        {
            using (var m = new JuraCoffeeMachine())
            using (var h = platform())
            {
                m.Start();
                Host.waitFor(() => h.platform.isDebugging());
                // The address points at the simulated machine's port on loopback, and the PIN is
                // the one the machine itself expects.
                h.configure(new Dictionary<string, object> { { "Address", "127.0.0.1:" + m.Port }, { "PIN", m.pin }, { "LicenseID", "0123-4567-89AB-CDEF-0123-4567-89AB" } });
                Host.waitFor(() => { lock (sync) return output.ToString().Contains("NO LICENSE"); });
                Assert.False(h.platform.getLicenseKey().isLicensed);
                Assert.Equal(before, SOLNOTECFile.List(SOLNOTECLicensePaths.cExtensions, "*"));

                Host.waitFor(() => h.platform.getPairedDevices().Count == 1);
                var paired = (CPLLCSDKPlatformExtension)h.platform.getPairedDevices().Values.Single();
                // The device itself reaches "Ready", but the paired extension's statusText must
                // stay "Not connected". This shows that updates are held back while the driver is
                // unlicensed.
                Host.waitFor(() => ((JuraMachine)paired.Device).statusText == "Ready");
                Assert.False(paired.isLicensed);
                Assert.Equal("Not connected", paired.Properties["statusText"]);
            }
        }
        finally
        {
            Console.SetOut(console);
            SOLNOTECFile.Delete(SOLNOTECLicensePaths.cDebug, driver);
        }
    }

    [Fact]
    public void DebugFlagFileOrAllTurnsDebugOnAndItsRemovalOff()
    {
        using (var h = platform())
        {
            // Both the driver's own name and the cAll name must switch debugging on, and removing
            // either file must switch it off.
            foreach (var name in new[] { driver, SOLNOTECLicensePaths.cAll })
            {
                SOLNOTECFile.WriteAtomic(SOLNOTECLicensePaths.cDebug, name, string.Empty);
                // The file is deleted in finally, so a failed wait does not leave debugging on for
                // other tests.
                try { Host.waitFor(() => h.platform.isDebugging()); }
                finally { SOLNOTECFile.Delete(SOLNOTECLicensePaths.cDebug, name); }
                Host.waitFor(() => !h.platform.isDebugging());
            }
        }
    }

    [Fact]
    public void HomeVersionReadsTheHostsVerAnswer()
    {
        CrestronConsole.versionLine = "Crestron Home Version: 4.2.17 (build 3)";
        // From "Crestron Home Version: 4.2.17 (build 3)" only "4.2.17" is kept. atLeast(3, 9)
        // holds because major 4 is above 3, and atLeast(4, 3) fails because minor 2 is below 3.
        Assert.Equal("4.2.17", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 2));
        Assert.True(SOLNOTECHomeVersion.atLeast(3, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 3));
    }

    [Fact]
    public void EntryNamesRoundTripAndBadKeysAreRefused()
    {
        var full = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SOLNOTEC.SOLNOTEC.Jura", "ab12-cd34", "site #7", "v1.2.3", "Toolkit"));
        Assert.True(full.isEntry);
        // Worked round trip: the key "ab12-cd34" comes back upper-cased, "site #7" loses its space
        // and '#', and "v1.2.3" loses its 'v'.
        Assert.Equal(new[] { "SOLNOTEC.SOLNOTEC.Jura", "AB12-CD34", "site7", "1.2.3", "Toolkit" }, new[] { full.sku, full.key, full.id, full.version, full.bundle });
        var plain = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SOLNOTEC.SOLNOTEC.Jura", "ab12", bundle: "Other"));
        // With no id given and bundle "Other", both id and bundle parse back as empty strings.
        Assert.Equal(new[] { "SOLNOTEC.SOLNOTEC.Jura", "AB12", "", "" }, new[] { plain.sku, plain.key, plain.id, plain.bundle });
        Assert.False(SOLNOTECLicenseFiles.parse("no-separator").isEntry);

        // A key containing 'G' and a key of 65 characters are both mapped to cBadKey.
        Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey("12G4"));
        Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
    }
}
