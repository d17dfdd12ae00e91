// dotnet run --project example -- host|join [--port N] [--dir FOLDER] [--name NAME]
// Loads RunSaves into a game folder, plays frames in real time and takes the game's actions from standard
// input, one a line. It stops at the end of its input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "host";
string dir = null, name = mode == "host" ? "Host" : "Guest";
int port = 7777;
for (int i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--dir") dir = args[i + 1];
    else if (args[i] == "--name") name = args[i + 1];
    else if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
dir ??= Path.Combine(Path.GetTempPath(), "RunSaves-example-" + Guid.NewGuid().ToString("N")[..8]);
Console.WriteLine($"Game folder: {dir}");
Play.Load(dir, name);
Unity.Netcode.NetworkManager.Singleton.NetworkConfig.Port = port;
if (mode == "host") GameScenes.HostLobby();
else if (mode == "join") GameScenes.Join();
else { Console.Error.WriteLine($"Unknown mode '{mode}'; use host or join."); return 1; }

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0, playUntil = 0;
bool ending = false;
while (true)
{
    double now = clock.Elapsed.TotalSeconds;
    if (now >= playUntil)
    {
        if (ending) break;
        if (lines.TryTake(out string line)) { playUntil = now + Play.Do(line); continue; }
        // At the end of the input one more second is played, so saves being written finish.
        if (lines.IsCompleted) { ending = true; playUntil = now + 1; }
    }
    FrameLoop.Step((float)(now - last));
    last = now;
    Thread.Sleep((int)(Play.Frame * 1000));
}
return 0;
