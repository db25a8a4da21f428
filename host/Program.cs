// The start: loads the plug-in into the game stand-in, runs the frames given and quits.
// Usage: dotnet run --project host -- [config-folder] [frames]
using TempestRite.Host;

string folder = args.Length > 0 ? args[0] : "./BepInEx/config";
int frames = args.Length > 1 ? int.Parse(args[1]) : 600;

GameHost host = GameHost.Start(folder);
host.Run(frames);
foreach (var message in MessageHud.instance.m_messages)
    System.Console.WriteLine($"[Message {message.m_type}] {message.m_text}");
host.Stop();
System.Console.WriteLine($"Ran {frames} frames; the plug-in was destroyed.");
