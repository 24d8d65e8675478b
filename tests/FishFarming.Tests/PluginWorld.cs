using System;
using System.IO;
using System.Text;
using PondHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FishFarming.Tests;

/// <summary>One stand-in game with the plug-in per test, in a fresh config folder; what it prints is kept in Out.</summary>
public abstract class PluginWorld : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ffp-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Out = new StringWriter();
    readonly TextWriter console = Console.Out;
    protected Game Game;
    protected string Cfg => Path.Combine(Dir, "tallavia.valheim.fishfarming.cfg");
    /// <summary>The default world's folder: the hex of its uid's text, as the plug-in names it.</summary>
    protected string WorldDir => Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds", Convert.ToHexString(Encoding.UTF8.GetBytes(Game.WorldUid("PondWorld").ToString())));

    protected PluginWorld() { Directory.CreateDirectory(Dir); Console.SetOut(Out); }

    protected Game Start(string world = "PondWorld", bool dedicated = false)
    {
        Game = new Game(Dir, world, dedicated);
        Game.Wait(0.5f);
        return Game;
    }

    /// <summary>Runs console lines, each followed by a frame.</summary>
    protected string Run(params string[] lines)
    {
        string output = "";
        foreach (string line in lines) { output += Game.Run(line) + "\n"; Game.Frame(); }
        return output;
    }

    protected string Screen() => Game.Run("screen");

    public void Dispose()
    {
        Game?.Quit();
        Console.SetOut(console);
    }
}
