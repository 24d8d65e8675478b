// PondHost: starts the plug-in the way the game, BepInEx and Jotunn do, runs frames in step with the wall clock and
// takes console lines from standard input between frames.
//   dotnet run --project examples/PondHost -- --config DIR [--world NAME] [--server] [--port PORT] [--admin ID]
//                                              [--client HOST:PORT --id PLATFORM_ID]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using PondHost;

string config = null, world = "PondWorld";
bool server = false, client = false;
List<string> admins = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--config": config = args[++i]; break;
        case "--world": world = args[++i]; break;
        case "--server": server = ZNet.s_listen = true; break;
        case "--port": ZNet.s_listen = true; ZNet.s_port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--client":
            client = true;
            string[] address = args[++i].Split(':');
            ZNet.s_address = address[0]; ZNet.s_port = int.Parse(address[1], CultureInfo.InvariantCulture); break;
        case "--id": ZNet.s_clientId = args[++i]; break;
        case "--admin": admins.Add(args[++i]); break;
        default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
    }
}
if (config == null || client != (ZNet.s_clientId != null))
{
    Console.Error.WriteLine("Usage: PondHost --config DIR [--world NAME] [--server] [--port PORT] [--admin ID] | [--client HOST:PORT --id PLATFORM_ID]");
    return 2;
}

Game game = new Game(System.IO.Path.GetFullPath(config), world, server, admins);
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
double gameTime = 0, waitUntil = 0;
while (true)
{
    game.Frame();
    gameTime += Game.FrameSeconds;
    double ahead = gameTime - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
    if (gameTime < waitUntil) continue;
    // The end of standard input closes the game as quit does.
    if (lines.IsCompleted) break;
    if (!lines.TryTake(out string command)) continue;
    string trimmed = command.Trim();
    if (trimmed == "quit") break;
    if (trimmed.StartsWith("wait ", StringComparison.Ordinal)) { waitUntil = gameTime + double.Parse(trimmed.Substring(5), CultureInfo.InvariantCulture); continue; }
    string output = game.Run(trimmed);
    if (output.Length > 0) Console.WriteLine(output);
}
game.Quit();
return 0;
