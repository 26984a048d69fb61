// The device stand-in (not the app): starts the app and reads commands from standard input.
//   dotnet run --project stubs/host -- [--data DIR]
using System.Collections.Concurrent;
using DeviceStandIn;

string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultiClockIn.Host");
for (int i = 0; i < args.Length - 1; i++)
	if (args[i] == "--data") dataDir = args[i + 1];

HostDevice.Start(dataDir);
// Home waits two seconds before it checks for a server.
HostDevice.Ui.PumpFor(2.5);
Console.Write(Screen.Draw());

var lines = new BlockingCollection<string>();
new Thread(() =>
{
	string l;
	while ((l = Console.ReadLine()) != null) lines.Add(l);
	lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (true)
{
	string line;
	// Replies and timers run while the device waits for input.
	while (!lines.TryTake(out line, 0))
	{
		if (lines.IsCompleted) return;
		HostDevice.Ui.RunOne(TimeSpan.FromMilliseconds(50));
	}
	if (line.Trim() == "quit") return;
	Console.WriteLine("> " + line);
	string said;
	try { said = Commands.Run(line); }
	catch (Exception e) { said = "! " + e.GetType().Name + ": " + e.Message; }
	if (said != null) Console.WriteLine(said);
	HostDevice.Ui.Settle();
	Console.Write(Screen.Draw());
}
