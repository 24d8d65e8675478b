/*
 * Checks the plugin's start-up log and the saving and loading of pond state on a host. Pond()
 * reads the plugin's private serverPond field by reflection, so one test can set state directly,
 * quit to save it, restart, and compare both the loaded values and the re-saved file text. The
 * field is null when the saved state could not be read.
 */
using System.IO;
using System.Reflection;
using Tallavia.FishFarming.Core;
using Xunit;

namespace FishFarming.Tests;

public class PluginStartTests : PluginWorld
{
    /// <summary>
    /// Throws if the field is not found; the cast accepts a PondPopulation or null.
    /// </summary>
    PondPopulation Pond() => (PondPopulation)Game.Plugin.GetType().GetField("serverPond", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.Plugin);

    [Fact]
    public void AwakeInstallsTheGuardsAndRegistrationWritesTheWorldFiles()
    {
        Start();
        string log = Out.ToString();
        Assert.Contains("FishingPond v2.2.2 loaded", log);
        // Each guard logs one line when it is installed, and none may report a missing target.
        foreach (string guard in new[] { "Bait guard installed", "noise filter installed on 1", "Fish.Pickup reserve guard installed", "inventory-fish pickup gates: 1", "rod-catch gate installed" })
            Assert.Contains(guard, log);
        Assert.DoesNotContain("not found", log);
        Assert.DoesNotContain("unavailable", log);
        Assert.StartsWith("POND|HarborPond", File.ReadAllText(Path.Combine(WorldDir, "PondZone.txt")));
        Assert.StartsWith("POND|HarborPond", File.ReadAllText(Path.Combine(WorldDir, "PondState.txt")));
    }

    [Fact]
    public void PondStateLoadsBackAfterTheGameRestarts()
    {
        Start();
        PondPopulation pond = Pond();
        // Values set directly on the live pond are written out by Quit.
        pond.Feed = 37;
        pond.Species["Fish1"] = new SpeciesStock { SpeciesId = "Fish1", Eggs = 1, Fry = 2, Juveniles = 3, Adults = 4 };
        pond.OffspringCohorts["Fish1"] = new() { new FishCohort(2, 0.75, 3) };
        pond.MatureOffspringQualities["Fish1"] = new() { 2, 4 };
        pond.SpawnProgressDays["Fish1"] = 0.125;
        Game.Quit();
        string saved = File.ReadAllText(Path.Combine(WorldDir, "PondState.txt"));

        Start();
        PondPopulation loaded = Pond();
        Assert.Equal(37, loaded.Feed);
        Assert.Equal(4, loaded.Species["Fish1"].Adults);
        Assert.Equal((2, 0.75, 3), (loaded.OffspringCohorts["Fish1"][0].Count, loaded.OffspringCohorts["Fish1"][0].AgeDays, loaded.OffspringCohorts["Fish1"][0].Quality));
        Assert.Equal(new[] { 2, 4 }, loaded.MatureOffspringQualities["Fish1"]);
        Game.Quit();
        // Loading and saving again gives identical text, so nothing is lost or reformatted on the
        // round trip.
        Assert.Equal(saved, File.ReadAllText(Path.Combine(WorldDir, "PondState.txt")));
    }

    [Fact]
    public void AnUnreadablePondStateLeavesThePondUninitialised()
    {
        Start();
        Game.Quit();
        // FEED holds a non-number, so reading the file fails.
        File.WriteAllText(Path.Combine(WorldDir, "PondState.txt"), "POND|HarborPond\nFEED|lots\n");
        Start();
        // A failed read leaves serverPond null rather than holding a partly filled pond.
        Assert.Null(Pond());
        Assert.Contains("Pond state read failed", Out.ToString());
    }
}
