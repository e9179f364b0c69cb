// Stands in for a Jura coffee machine: dotnet run --project stubs/JuraCoffeeMachine -- --port N --pin NNNN [--name TEXT] [--serial N]
using System;
using System.Threading;

namespace JuraStandin
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            JuraCoffeeMachine m = new JuraCoffeeMachine { log = Console.WriteLine };
            int port = SOLNOTEC.Devices.JuraMachine.cPort;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--pin") m.pin = args[i + 1];
                if (args[i] == "--name") m.name = args[i + 1];
                if (args[i] == "--serial") m.serial = int.Parse(args[i + 1]);
            }
            m.Start(port);
            foreach (var d in m.drinks) Console.WriteLine($"  drink {d.Key:X2} {SOLNOTEC.Devices.JuraDrink.nameOf(d.Key)}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
