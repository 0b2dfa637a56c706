// A stand-in for Android: the device's console. It launches the app on the stand-in, then reads one
// command a line from standard input and prints the screen after each.
//   dotnet run --project stubs/Device -- [--data DIR]
using System;
using System.IO;
using Android.StandIn;

string dataDir = args.Length == 2 && args[0] == "--data" ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
Device device = new Device(typeof(ISOCraft.Android.Main.ISOCraftActivity).Assembly, dataDir);
Console.Write(device.Launch());
Console.WriteLine("commands: menu [TITLE], tap N, hold N, click ID, type TEXT, press TEXT, pick [PATH...], back, wait, screen, quit");
string line;
while (!device.Ended && (line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim() != "")
    {
        Console.Write(device.Run(line));
    }
}
