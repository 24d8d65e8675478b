/*
 * Each test writes a config and, where needed, earlier world files, then starts a host game. It
 * drives the game only through typed console lines: positions, spawns, drops, F7 clicks and time
 * skips. Results are checked in three places: the log in Out, the on-screen text from Screen, and
 * the world folder's text files. Pond must run before anything that needs a boundary, because only
 * fish and feed inside the circle it sets count as pond contents. Game.Wait lets frames run so
 * that scans, splits and releases finish before the asserts.
 */
using System;
using System.IO;
using System.Linq;
using PondHost;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FishFarming.Tests;

/// <summary>On a host: offspring release, stack splitting, reset, diagnostics and settings, HUD and
/// notifications, legacy import, restart; driven through PondHost's console lines as a user types them.</summary>
public class HostReleaseResetHudAndRestartTests : PluginWorld
{
    /// <summary>
    /// Item dropped as feed; each dropped unit adds 4 feed units, so 2 units give the 8/100 seen on
    /// the HUD.
    /// </summary>
    const string Feed = "tallavia_ff_balanced_fish_feed";
    /// <summary>
    /// Reads a file from this world's folder, where the plugin keeps its per-world state.
    /// </summary>
    string Text(string file) => File.ReadAllText(Path.Combine(WorldDir, file));
    /// <summary>
    /// Every live fish in the scene, in no set order; tests count them or pick one out by position.
    /// </summary>
    static Fish[] Fishes() => Object.FindObjectsByType<Fish>(FindObjectsSortMode.None);

    /// <summary>A save of this world's pond from an earlier run (the world folder's file, under the pond's header).</summary>
    void Saved(string file, string lines)
    {
        // The folder may not exist before the first Start, so it is created here to let a save be
        // seeded ahead of the run.
        Directory.CreateDirectory(WorldDir);
        // The header must name HarborPond; the last test shows that a file headed for another pond
        // is refused.
        File.WriteAllText(Path.Combine(WorldDir, file), "POND|HarborPond\n" + lines);
    }

    /// <summary>With these settings, the user stands at the water's edge (water level 30) and marks the pond centre
    /// there in F7: a 15 m circle around (0, 29, 0).</summary>
    void Pond(string settings = "")
    {
        // Replaces the whole config, so each call starts from default settings plus exactly what
        // is given.
        File.WriteAllText(Cfg, settings);
        Start();
        // The centre comes from the player's position, so pos must come before the clicks; the
        // second F7 closes the panel again.
        Run("pos 0 29 0", "key F7", "click Pond boundary", "click Set pond center to my position", "key F7");
    }

    [Fact]
    public void AGrownSurplusAdultIsReleasedAsARealFishTaggedWithThePond()
    {
        Pond();
        Run("spawn Fish1 2", "drop " + Feed + " 2");
        // Lets the plugin register the two spawned adults and take up the feed before time is
        // skipped.
        Game.Wait(5);
        Run("skiptime 4000");
        Game.Wait(8);
        Assert.Contains("Pond offspring release: Released one live Fish1 (virtual surplus -1)", Out.ToString());
        // The released fish is the only one below y 29, where the two parents were spawned.
        Fish born = Assert.Single(Fishes(), f => f.transform.position.y < 29f);
        ZDO zdo = born.GetComponent<ZNetView>().GetZDO();
        // The new fish's ZDO records the pond name, the world folder's name and quality 1.
        Assert.Equal("HarborPond", zdo.GetString("tallavia.ff.origin.pond", ""));
        Assert.Equal(Path.GetFileName(WorldDir), zdo.GetString("tallavia.ff.origin.world", ""));
        Assert.Equal(1, zdo.GetInt("quality"));
        // Two parents plus the one released fish.
        Assert.Equal(3, Fishes().Length);
    }

    [Fact]
    public void ReleasesStopAtTheHourlyLimitAndAtTheLiveFishCap()
    {
        // The seeded stock's last field is 6 and each release lowers it by one, so two releases
        // leave the 4 asserted at the end.
        Saved("PondState.txt", "SPECIES|Fish1|0|0|0|6\n");
        // One release per species per world hour, and at most 4 loaded pond fish.
        Pond("[Offspring]\nMaxReleasesPerSpeciesPerHour = 1\nMaxLoadedPondFishV2 = 4\n");
        Run("spawn Fish1 2", "key F7", "click Food & breeding");
        Game.Wait(15);
        // The first release happens within the first hour: 2 spawned fish plus 1 released.
        Assert.Equal(3, Fishes().Length);
        Assert.Contains("Release paused: species hourly limit reached for Perch", Screen());
        // A world hour is 1800 s / 24 = 75 s.
        Run("skiptime 80");
        Game.Wait(6);
        Assert.Equal(4, Fishes().Length);
        // Another hour passes, but the cap of 4 now blocks the release, so the stock stays at 4.
        Run("skiptime 80");
        Game.Wait(6);
        Assert.Equal(4, Fishes().Length);
        Assert.Contains("Loaded-fish capacity reached", Screen());
        Assert.Contains("SPECIES|Fish1|0|0|0|4", Text("PondState.txt"));
    }

    [Fact]
    public void TheReleaseButtonNeedsTwoLiveParentsAndGivesTheMaturedQuality()
    {
        // Three surplus fish are held, one of them matured at quality 3, and Fish1 is already an
        // active breeder.
        Saved("PondState.txt", "SPECIES|Fish1|0|0|0|3\nMATURE|Fish1|3\n");
        Saved("ActivatedBreeders.txt", "BREEDER|Fish1\n");
        Pond("[Offspring]\nAutoRelease = false\n");
        Run("spawn Fish1", "key F7", "click Food & breeding");
        Game.Wait(3);
        // With only one live parent, the button is refused.
        Run("click Release one grown surplus fish now");
        Assert.Contains("Release paused: fewer than two registered live Fish1 parents", Screen());
        Run("spawn Fish1");
        Game.Wait(8);
        Assert.Equal(2, Fishes().Length);
        Run("click Release one grown surplus fish now");
        Fish born = Assert.Single(Fishes(), f => f.transform.position.y < 29f);
        // The released fish takes the matured quality 3 rather than 1, and that MATURE entry is
        // used up; 3 - 1 leaves 2 in stock.
        Assert.Equal(3, born.GetComponent<ZNetView>().GetZDO().GetInt("quality"));
        Assert.Contains("Released one live Fish1 (virtual surplus -1)", Screen());
        Assert.Contains("SPECIES|Fish1|0|0|0|2", Text("PondState.txt"));
        Assert.DoesNotContain("MATURE", Text("PondState.txt"));
    }

    [Fact]
    public void AFishStackDroppedInThePondBecomesSingleFishOnePerPass()
    {
        Pond();
        // One dropped item with a stack size of 3, inside the pond.
        Run("drop Fish1 3");
        Game.Wait(6);
        string log = Out.ToString();
        // Splitting takes one fish off the stack per pass (3 → 2 → 1), and the log must show
        // budget 1/2 before 2/2.
        Assert.True(log.IndexOf("now 2, split budget 1/2, created 1 individual quality 1") < log.IndexOf("now 1, split budget 2/2"));
        string[] fish = Game.Run("list").Split('\n').Where(l => l.Contains(" Fish1 ")).ToArray();
        Assert.Equal(3, fish.Length);
        Assert.All(fish, l => Assert.Contains("stack=1 ", l));
        // The first list line is taken as the source; its id names the stack in the ledger and in
        // each child's ZDO.
        string source = fish[0].Split(' ')[0];
        // Ledger entry: source id, original stack size 3, and 2 splits done.
        Assert.Equal("POND|HarborPond\nSTACK|" + source + "|3|2\n", Text("FishStackSplits.txt"));
        Assert.All(Fishes().Skip(1), f => Assert.Equal(source, f.GetComponent<ZNetView>().GetZDO().GetString("tallavia.ff.stack.child", "")));
    }

    [Fact]
    public void AnInvalidSplitLedgerTurnsSplittingOff()
    {
        // A stack of 3 gives at most 2 more fish, so 5 attempts cannot be a real entry.
        Saved("FishStackSplits.txt", "STACK|1:1|3|5\n");
        Pond();
        Run("drop Fish1 3");
        Game.Wait(5);
        // Reading the bad entry switches splitting off, so the stack of 3 stays one entity.
        Assert.Contains("Fish stack splitting disabled", Out.ToString());
        Assert.Single(Fishes());
        Assert.Contains(" Fish1 (0.00, 29.00, 0.00) stack=3 ", Game.Run("list"));
    }

    [Fact]
    public void ResetBacksUpTheFilesDeletesThePondsFishAndFeedThenClearsTheCounters()
    {
        // Room for one sack only: the second one stays floating in the pond.
        Pond("[Feeding]\nMaxFeedUnits = 4\n");
        // The third fish stands at x 40, outside the 15 m circle, so the reset must leave it in
        // place.
        Run("spawn Fish1 2", "drop " + Feed + " 1", "pos 40 29 0", "spawn Fish1", "pos 0 29 0");
        Game.Wait(3);
        Run("drop " + Feed + " 1");
        Game.Wait(3);
        // The cap of 4 units held: the first sack filled it and the second was not taken in.
        Assert.Contains("FEED|4", Text("PondState.txt"));
        // Reset takes two clicks: prepare arms it, and confirm must follow within 15 seconds.
        Run("key F7", "click Fish population", "click Prepare RESET FISH POPULATION");
        Assert.Contains("Confirm again within 15 seconds to delete fish.", Screen());
        Run("click CONFIRM RESET — DELETE FISH + FOOD");
        Game.Wait(4);
        Assert.Contains("OK: Reset verified. Removed 2 physical fish; food 0. Backup: " + WorldDir, Screen());
        // Before deleting anything, the reset copies the pond's files into exactly one new folder
        // under ResetBackups.
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(WorldDir, "ResetBackups")));
        Assert.Contains("FEED|4", File.ReadAllText(Path.Combine(backup, "PondState.txt")));
        // After the POND header line, the backed-up registry lists the two pond fish.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(backup, "RegisteredFish.txt")).Length - 1);
        string left = Game.Run("list");
        Assert.DoesNotContain(Feed, left);
        // Only the fish outside the boundary remains.
        Assert.Equal(40f, Assert.Single(Fishes()).transform.position.x);
        Assert.Contains("FEED|0", Text("PondState.txt"));
        Assert.DoesNotContain("SPECIES", Text("PondState.txt"));
        // The registry and breeder files keep only their header after the reset.
        Assert.Equal("POND|HarborPond\n", Text("RegisteredFish.txt"));
        Assert.Equal("POND|HarborPond\n", Text("ActivatedBreeders.txt"));
    }

    [Fact]
    public void AResetConfirmationExpiresAndAPondWithoutBoundaryIsNotReset()
    {
        // No Pond call, so this world has no boundary.
        Start();
        Run("spawn Fish1 2", "key F7", "click Fish population", "click Prepare RESET FISH POPULATION");
        Assert.Contains("[CONFIRM RESET — DELETE FISH + FOOD]", Screen());
        // Half a second past the 15-second window, the confirm button turns back into prepare.
        Game.Wait(15.5f);
        Assert.Contains("[Prepare RESET FISH POPULATION]", Screen());
        // A fresh prepare and a confirm in time still fail because no pond boundary exists, and
        // both fish survive.
        Run("click Prepare RESET FISH POPULATION", "click CONFIRM RESET — DELETE FISH + FOOD");
        Assert.Contains("DENIED: server pond is not ready", Screen());
        Assert.Equal(2, Fishes().Length);
    }

    [Fact]
    public void DiagnosticsAreExportedAndInterfaceSettingsAreSaved()
    {
        Pond();
        // Clicks run in order; the HUD and notification buttons switch those settings off, as the
        // saved config shows.
        Run("key F7", "click Settings & diagnostics", "click Export pond diagnostic report", "click Larger (+0.1)",
            "click Nearby pond HUD: ON", "click Pond notifications: ON");
        string report = Text("Diagnostics.txt");
        Assert.Contains("Pond: HarborPond\nPond zone: HarborPond | CIRCLE | Center: 0.0, 29.0, 0.0 | Radius: 15.0 m", report);
        Assert.Contains("Saved diagnostic snapshot: " + Path.Combine(WorldDir, "Diagnostics.txt"), Screen());
        Assert.Contains("F7 window scale: 1.1x", Screen());
        // Each setting is in the config file before any quit, so it is written as soon as it
        // changes.
        string cfg = File.ReadAllText(Cfg);
        foreach (string setting in new[] { "PanelScale = 1.1\n", "ShowPondHUD = false\n", "ShowPopulationNotifications = false\n" })
            Assert.Contains(setting, cfg);
    }

    [Fact]
    public void PanelScaleStaysWithinItsRangeAndExportNeedsTechnicalDiagnostics()
    {
        // With technical diagnostics off, the export button is hidden.
        File.WriteAllText(Cfg, "[Client]\nShowTechnicalDiagnostics = false\n");
        Start();
        Run("key F7", "click Settings & diagnostics");
        // Six steps of 0.1 from 1.0 would reach 1.6, but the scale stops at 1.4.
        for (int i = 0; i < 6; i++) Run("click Larger (+0.1)");
        Assert.Contains("F7 window scale: 1.4x", Screen());
        Assert.Contains("PanelScale = 1.4\n", File.ReadAllText(Cfg));
        Run("click Reset interface scale");
        // The reset writes the scale back as 1, with no decimal part.
        Assert.Contains("PanelScale = 1\n", File.ReadAllText(Cfg));
        Assert.DoesNotContain("[Export pond diagnostic report]", Screen());
    }

    [Fact]
    public void NearThePondTheHudShowsCountsCapacityAndFoodAndCountChangesAreAnnounced()
    {
        Pond();
        Run("spawn Fish1 2", "drop " + Feed + " 2");
        Game.Wait(6);
        string hud = Screen();
        // HUD lines: header, total against a cap of 256, pond name, each species with its stage
        // and count, then food 8 of 100 from the two dropped units.
        Assert.Contains("FISH POND\nTOTAL: 2/256\nHarborPond    |    F7 to manage\nPerch (Breeding)\n2\nPond food\n8/100", hud);
        // Each count change goes to the Message Center once, with its delta and the new total.
        Assert.Contains("[Message Center] Perch +2 | 2 in pond", Out.ToString());
        // 5 m from the centre is still inside the circle, so the third fish joins the pond.
        Run("pos 0 29 5", "spawn Fish1");
        Game.Wait(6);
        Assert.Contains("Perch (Breeding)\n3\n", Screen());
        Assert.Contains("[Message Center] Perch +1 | 3 in pond", Out.ToString());
    }

    [Fact]
    public void AwayFromThePondOrWithNotificationsOffNothingIsShown()
    {
        Pond("[HUD]\nShowPopulationNotifications = false\n");
        Run("spawn Fish1 2");
        Game.Wait(6);
        // The HUD still shows the count; only the announcements are off.
        Assert.Contains("TOTAL: 2/256", Screen());
        Assert.DoesNotContain("[Message", Out.ToString());
        // 15 m radius plus 8 m: 24 m away is not near.
        Run("pos 24 29 0");
        Assert.DoesNotContain("FISH POND", Screen());
    }

    [Fact]
    public void LegacyFilesAreCopiedOnceIntoANewWorldAndTheSettingTurnsOff()
    {
        // Asks for a single import of the old TALLAVIA_FishFarming_ files that sit directly in the
        // config folder.
        File.WriteAllText(Cfg, "[Persistence]\nImportLegacyFilesOnce = true\n");
        string[] legacy = { "RegisteredFish", "ActivatedBreeders", "ConsumedDrops" };
        string[] lines = { "FISH|1:1|Fish1\nFISH|1:2|Fish1\n", "BREEDER|Fish1\n", "DROP|1:9\n" };
        File.WriteAllText(Path.Combine(Dir, "TALLAVIA_FishFarming_PondState.txt"), "POND|HarborPond\nFEED|37\nSPECIES|Fish1|0|0|0|4\n");
        for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(Dir, "TALLAVIA_FishFarming_" + legacy[i] + ".txt"), "POND|HarborPond\n" + lines[i]);
        Start();
        Assert.Contains("One-time legacy migration was requested for world " + Game.WorldUid("PondWorld"), Out.ToString());
        // Each old file is copied unchanged into the world folder.
        for (int i = 0; i < 3; i++) Assert.Equal("POND|HarborPond\n" + lines[i], Text(legacy[i] + ".txt"));
        Assert.Contains("FEED|37\n", Text("PondState.txt"));
        // After importing, the plugin writes the setting back as false, which is why the second
        // world gets no copy.
        Assert.Contains("ImportLegacyFilesOnce = false\n", File.ReadAllText(Cfg));
        Run("key F7", "click Food & breeding");
        Assert.Contains("37 / 100 feed units", Screen());
        Game.Quit();
        Start("OtherWorld");
        // Of all the world folders, only the first world's folder holds RegisteredFish.txt.
        Assert.Single(Directory.GetDirectories(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds")), d => File.Exists(Path.Combine(d, "RegisteredFish.txt")));
    }

    [Fact]
    public void ImportKeepsExistingWorldFilesAndTheBoundaryFromTheSettings()
    {
        // The config already holds an enabled boundary centred at x 5, y 29.
        File.WriteAllText(Cfg, "[Persistence]\nImportLegacyFilesOnce = true\n[PondZone]\nEnabled = true\nCenterX = 5\nCenterY = 29\n");
        File.WriteAllText(Path.Combine(Dir, "TALLAVIA_FishFarming_ActivatedBreeders.txt"), "POND|HarborPond\nBREEDER|Fish1\n");
        // The world already has its own breeder file, which the import must not overwrite.
        Saved("ActivatedBreeders.txt", "BREEDER|Fish2\n");
        Start();
        Assert.Equal("POND|HarborPond\nBREEDER|Fish2\n", Text("ActivatedBreeders.txt"));
        // The pond zone file is built from the config's boundary values.
        Assert.StartsWith("POND|HarborPond\nENABLED|1\nX|5\nY|29\n", Text("PondZone.txt"));
        Run("key F7", "click Settings & diagnostics");
        Assert.Contains("Imported existing pond boundary from server config.", Screen());
    }

    [Fact]
    public void QuitSavesAndTheNextRunRestoresFeedStockCohortsRegistryAndBreeders()
    {
        Pond();
        Run("spawn Fish1 2", "drop " + Feed + " 2");
        Game.Wait(5);
        // 1000 s of game time lets the pair spawn; the saved cohort line below records it.
        Run("skiptime 1000");
        Game.Wait(3);
        Game.Quit();
        Assert.Contains("COHORT|Fish1|1|", Text("PondState.txt"));
        Start();
        Run("key F7", "click Fish population");
        string panel = Screen();
        // After the restart, these come back from the files: feed 7 (8 less what was consumed),
        // two adults, one egg, both registered ids and the breeder.
        foreach (string shown in new[] { "Feed: 7/100", "Perch: 2 adults", "0 juveniles / 0 fry / 1 eggs", "Historical registered IDs: 2", "Restored 1 active breeder species." })
            Assert.Contains(shown, panel);
    }

    [Fact]
    public void SavedRegistryAndBreedersOfAnotherPondAreRefused()
    {
        Directory.CreateDirectory(WorldDir);
        // Both files carry another pond's header.
        foreach (string file in new[] { "RegisteredFish.txt", "ActivatedBreeders.txt" }) File.WriteAllText(Path.Combine(WorldDir, file), "POND|OtherPond\n");
        Pond();
        Run("spawn Fish1 2");
        Game.Wait(5);
        string log = Out.ToString();
        Assert.Contains("Fish registry read failed; refusing new registration", log);
        Assert.Contains("Breeder record read error", log);
        // No breeder is auto-activated while the breeder file cannot be read, and the other pond's
        // registry file is left as it was.
        Assert.DoesNotContain("Auto-activated", log);
        Assert.Equal("POND|OtherPond\n", Text("RegisteredFish.txt"));
    }
}
