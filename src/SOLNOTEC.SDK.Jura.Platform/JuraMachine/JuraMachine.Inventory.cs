using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public partial class JuraMachine
    {
        /* The drinks on offer are the known codes whose limits the machine returns; then counters and maintenance. */
        void inventory()
        {
            onConsole?.Invoke($"Jura machine '{Name}' reading drink inventory");

            List<JuraDrink> found = new List<JuraDrink>();
            foreach (int code in JuraDrink.cNames.Keys)
            {
                JuraDrink d = new JuraDrink() { code = code, name = drinkName(code) };
                if (readLimits(d)) found.Add(d);
            }

            if (found.Count > 0)
            {
                lock (_lock) { _drinks = found; }
                programs = found.Select(d => d.name).ToList();
                selectDrink(programs[0]);
            }

            readCounters();
            readMaintenance();
        }
    }
}
