// Does Crestron Home's part, with the host stand-in of stubs/Crestron: creates the driver with a data directory,
// applies the installer's configuration, configures the sub-entity it hands over, shows what the host sees, and
// passes typed taps to the entity.
//   dotnet run --project example -- --address 127.0.0.1:51515 --pin 1234 [--drinks "02=My Shot"] [--test] [--data DIR]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Jura.Platform;

public static class Program
{
    /// <summary>
    /// Set from the last sub-controller the platform adds; both stay null until then, and the input
    /// loop answers "no machine yet".
    /// </summary>
    static ReflectedAttributeDriverEntity entity;
    static DataDrivenConfigurationController controller;
    /// <summary>
    /// Last text printed per id, shared by platform and entity events and the show command, hence
    /// every access is locked.
    /// </summary>
    static readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    /* Prints a value only when it differs from what was printed for it before. */
    static void print(string id, object v)
    {
        var text = show(v);
        lock (shown)
        {
            // A repeated value is skipped, e.g. a property reported as "Ready" twice prints once.
            if (shown.TryGetValue(id, out var was) && was == text) return;
            shown[id] = text;
        }
        Console.WriteLine($"  {id} = {text}");
    }

    static string show(object v)
    {
        // Dictionaries are tested first because they are enumerable too; values and items are
        // formatted recursively, and strings are kept whole.
        if (v is IDictionary d) return string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}={show(d[k])}"));
        if (v is IEnumerable e && !(v is string)) return "[" + string.Join(", ", e.Cast<object>().Select(show)) + "]";
        if (v is PlatformManagedDevice m) return $"{m.Name} | {m.Manufacturer} | {m.Model} | serial {m.SerialNumber} | {m.Ux}";
        return Convert.ToString(v);
    }

    public static void Main(string[] args)
    {
        var option = new Dictionary<string, string>();
        // Each argument becomes a key without leading dashes; the next argument is its value
        // unless it starts with "--" or is missing, then "true". "--pin 1234 --test" gives
        // pin=1234 and test=true.
        for (int i = 0; i < args.Length; i++)
            option[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
        var data = option.TryGetValue("data", out var d) ? d : Path.Combine(Directory.GetCurrentDirectory(), "jura-data");
        Directory.CreateDirectory(data);

        var platform = new Platform(new DriverControllerCreationArgs(data), new DriverImplementationResources());
        // Only the managed devices are printed, each under its own key so unchanged devices stay
        // quiet.
        platform.PropertyChanged += (id, v) =>
        {
            if (id == "ManagedDevices") foreach (var m in ((IDictionary<string, PlatformManagedDevice>)v)) print("managed device " + m.Key, m.Value);
        };
        // Attached before the configuration is applied below, so sub-controllers reported during
        // that apply are caught.
        platform.SubControllersUpdated += (added, removed) =>
        {
            foreach (var sub in added)
            {
                // With several machines each added sub replaces the last, so commands go to the
                // most recent one.
                entity = sub.Entity;
                controller = sub.Controller;
                entity.PropertyChanged += print;
                entity.EventRaised += (id, text) => Console.WriteLine($"event: {id} ({text})");
                // Applies the sub's "config" step with no values, as the host does for a new
                // entity; a null result means no errors.
                var errors = sub.Controller.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Added, "config");
                if (errors != null) Console.WriteLine("configuration error: " + errors.Message);
            }
        };

        // Test is true only when --test was given; missing options fall back to the defaults
        // shown.
        var values = new Dictionary<string, object>
        {
            { "Address", option.GetValueOrDefault("address", "127.0.0.1:51515") },
            { "PIN", option.GetValueOrDefault("pin", string.Empty) },
            { "Drinks", option.GetValueOrDefault("drinks", string.Empty) },
            { "Test", option.ContainsKey("test") }
        };
        var result = platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Added, "config", values);
        if (result != null) Console.WriteLine("configuration error: " + result.Message);

        Console.WriteLine("type: program NAME | setting ID=VALUE | mode ID=CHOICE | start | stop | show | quit");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // At most two parts, so "program My Shot" keeps "My Shot" whole as the argument.
            var words = line.Trim().Split(' ', 2);
            if (entity == null) Console.WriteLine("no machine yet");
            else if (words[0] == "show")
            {
                /* As when the installer saves the machine's settings again: the entity shows all its state anew. */
                lock (shown) shown.Clear();
                // Applying again as Modified makes the entity publish all its properties, and with
                // shown cleared every one is printed.
                controller.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Modified, "config");
            }
            else if (!entity.InvokeCommand(words[0], words.Length > 1 ? words[1] : string.Empty)) Console.WriteLine("unknown: " + words[0]);
        }
        // Reached on "quit" or end of input.
        platform.Dispose();
    }
}
