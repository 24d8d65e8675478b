/*
 * Drives a hosted game through PluginWorld's console lines and checks what PondHost writes to the
 * current world's folder: PondZone.txt, RegisteredFish.txt, ActivatedBreeders.txt, PondState.txt
 * and ConsumedDrops.txt. Most tests first mark a pond through the F7 panel. They then spawn fish,
 * drop feed or skip time, and assert on file lines, panel text (Screen) and the log (Out).
 * Game.Quit followed by Start acts as a restart, so state must come back from those files. Every
 * file opens with a POND| header line, and a header naming another pond is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using PondHost;
using UnityEngine;
using Xunit;

namespace FishFarming.Tests;

/// <summary>On a host: feed items, world zone files, the F7 panel, boundary edits, registration, feeding and breeding;
/// driven through PondHost's console lines as a user types them.</summary>
public class HostPondSetupFeedingAndBreedingTests : PluginWorld
{
    /// <summary>
    /// Prefab name of the feed item, used by spawn, drop and list.
    /// </summary>
    const string Feed = "tallavia_ff_balanced_fish_feed";
    /// <summary>
    /// Reads a file from the current world's folder; File.ReadAllLines throws on a missing file, so
    /// tests that expect no file use File.Exists instead.
    /// </summary>
    string[] Lines(string file) => File.ReadAllLines(Path.Combine(WorldDir, file));
    /// <summary>
    /// Keeps the "list" lines naming the prefab between spaces, so Fish1 does not match a longer
    /// name; the first space-separated token of such a line is used as the entity id.
    /// </summary>
    string[] Listed(string prefab) => Game.Run("list").Split('\n').Where(l => l.Contains(" " + prefab + " ")).ToArray();
    /// <summary>
    /// Overwrites the settings file; the tests call it before Start so the values are read at
    /// startup.
    /// </summary>
    void Settings(string text) => File.WriteAllText(Cfg, text);

    /// <summary>Standing at water level (y 30), the user marks the pond centre at (10, 30, 10): a 15 m circle.</summary>
    void StartWithPond(params string[] then)
    {
        Start();
        // The position must be set before the centre button is clicked, since the centre is taken
        // from where the user stands.
        Run("pos 10 30 10", "key F7", "click Pond boundary", "click Set pond center to my position");
        Run(then);
    }

    [Fact]
    public void FeedItemsRegisterOnceAndCanBeSpawned()
    {
        // Registration happens during Start, so the log is read right after it.
        Start();
        string log = Out.ToString();
        foreach (string seed in new[] { "Carrot", "Turnip", "Onion" })
            Assert.Contains("Registered Windmill conversion: " + seed + "Seeds -> tallavia_ff_" + seed.ToLowerInvariant() + "_powder", log);
        Assert.Contains("Pondkeeper's Feed Bin registered", log);
        Assert.Contains("Feed registration OK", log);
        Assert.Equal("Spawned 2 " + Feed, Game.Run("spawn " + Feed + " 2"));
        // A spawn count of 2 yields two separate listed entities, not one stack.
        Assert.Equal(2, Listed(Feed).Length);
        foreach (string prefab in new[] { "tallavia_ff_pondkeepers_guide", "tallavia_ff_feed_bin", "tallavia_ff_onion_powder" })
            Assert.Equal("Spawned 1 " + prefab, Game.Run("spawn " + prefab));
        // After a full success the handler is unsubscribed: a later event registers nothing twice.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        // Exactly one registration line means the second event did not run the registration again.
        Assert.Single(Out.ToString().Split('\n'), l => l.Contains("Registering fish-farming items"));
    }

    [Fact]
    public void ANewWorldGetsItsOwnDisabledZoneFileAndTheNextRunLoadsIt()
    {
        // A zone in the settings file belongs to another world: a new world does not inherit it.
        Settings("[PondZone]\nEnabled = true\nCenterX = 5\n");
        Start();
        // Only one world folder exists after the first start, and it is this world's folder.
        Assert.Equal(WorldDir, Directory.GetDirectories(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds")).Single());
        // The new world's file takes X from the settings but is written with ENABLED|0.
        Assert.Equal(new[] { "POND|HarborPond", "ENABLED|0", "X|5" }, Lines("PondZone.txt").Take(3));
        Game.Quit();
        Start();
        Run("key F7", "click Settings & diagnostics");
        Assert.Contains("Boundary loaded from this world's PondZone.txt.", Screen());
        Assert.Contains("Pond: HarborPond | Boundary: disabled", Screen());
    }

    [Fact]
    public void AnotherWorldInTheSameProcessUsesItsOwnFolder()
    {
        StartWithPond();
        Run("world Other");
        Game.Wait(2.5f);
        string[] dirs = Directory.GetDirectories(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds"));
        Assert.Equal(2, dirs.Length);
        // The other world's folder ends with the hex of the UTF-8 bytes of its UID text; for a UID
        // printed as "12" the suffix would be "3132".
        string other = dirs.Single(d => d.EndsWith(Convert.ToHexString(Encoding.UTF8.GetBytes(Game.WorldUid("Other").ToString()))));
        Assert.Equal("ENABLED|0", File.ReadAllLines(Path.Combine(other, "PondZone.txt"))[1]);
        // The first world keeps the enabled pond set by StartWithPond, while the new world starts
        // disabled.
        Assert.Equal("ENABLED|1", File.ReadAllLines(Path.Combine(dirs.Single(d => d != other), "PondZone.txt"))[1]);
    }

    [Fact]
    public void ZoneFilesOfAnotherPondAreRefusedAndAPolygonAtTheOriginIsRecentred()
    {
        Start();
        Game.Quit();
        File.WriteAllLines(Path.Combine(WorldDir, "PondZone.txt"), new[] { "POND|OtherPond", "ENABLED|1", "X|1", "Y|30", "Z|1", "RADIUS|15", "HEIGHT|8" });
        Start();
        Assert.Contains("refusing to use another pond's coordinates", Out.ToString());
        Assert.Contains("Cannot identify world", Out.ToString());
        // A refused file is left as it was, not rewritten with this pond's header.
        Assert.Equal("POND|OtherPond", Lines("PondZone.txt")[0]);
        Game.Quit();
        // A polygon whose stored centre is (0, 0) while its corners lie elsewhere.
        File.WriteAllLines(Path.Combine(WorldDir, "PondZone.txt"), new[] { "POND|HarborPond", "ENABLED|1", "X|0", "Y|30", "Z|0", "RADIUS|15", "HEIGHT|8", "VERTEX|0|0", "VERTEX|30|0", "VERTEX|30|30" });
        Start();
        Assert.Contains("Migrated polygon center", Out.ToString());
        // The centre moves to the mean of the corners: x (0+30+30)/3 = 20, z (0+0+30)/3 = 10; Y
        // stays 30.
        Assert.Equal(new[] { "X|20", "Y|30", "Z|10" }, Lines("PondZone.txt").Skip(2).Take(3));
    }

    [Fact]
    public void F7OpensThePanelEveryTabDrawsAndCloseOrF7ClosesIt()
    {
        Start();
        Assert.DoesNotContain("POND MANAGER", Screen());
        Run("key F7");
        Assert.Contains("POND MANAGER", Screen());
        // Game input stays blocked while the panel is open and is released when it closes.
        Assert.True(GUIManager.InputBlocked);
        foreach (var (tab, heading) in new[] { ("Pond boundary", "Define pond boundary"), ("Fish population", "VIRTUAL BREEDING STOCK (SERVER)"),
                     ("Food & breeding", "Floating food / breeding"), ("Settings & diagnostics", "Diagnostics and interface"), ("Overview", "Pond overview") })
        {
            Run("click " + tab);
            Assert.Contains(heading, Screen());
        }
        // The button label is matched verbatim, double space included.
        Run("click \"Close  [F7]\"");
        Assert.DoesNotContain("POND MANAGER", Screen());
        Assert.False(GUIManager.InputBlocked);
        Run("key F7");
        // Reopening shows Overview, the tab selected last before closing.
        Assert.Contains("Pond overview", Screen());
        Run("key F7");
        Assert.DoesNotContain("POND MANAGER", Screen());
    }

    [Fact]
    public void BoundaryEditsFollowIntoPondZoneTxtAndSurviveARestart()
    {
        StartWithPond();
        // The circle from StartWithPond: centre (10, 30, 10), radius 15, height 8, and no VERTEX
        // lines.
        Assert.Equal(new[] { "POND|HarborPond", "ENABLED|1", "X|10", "Y|30", "Z|10", "RADIUS|15", "HEIGHT|8" }, Lines("PondZone.txt"));
        int i = 0;
        foreach (string corner in new[] { "0 30 0", "20 30 0", "20 30 20", "0 30 20" })
            Run("pos " + corner, "click Add boundary corner at my position (" + i++ + "/48)");
        // Corners are stored as x and z only, after the seven circle lines.
        Assert.Equal(new[] { "VERTEX|0|0", "VERTEX|20|0", "VERTEX|20|20", "VERTEX|0|20" }, Lines("PondZone.txt").Skip(7));
        Run("click Undo last corner", "click Radius + 5 m");
        // Undo drops the corner (0, 20), and the radius goes from 15 to 20; Skip(5) starts the
        // comparison at RADIUS.
        Assert.Equal(new[] { "RADIUS|20", "HEIGHT|8", "VERTEX|0|0", "VERTEX|20|0", "VERTEX|20|20" }, Lines("PondZone.txt").Skip(5));
        Game.Quit();

        Start();
        Run("key F7", "click Pond boundary");
        Assert.Contains("Custom polygon: 3 corner points", Screen());
        // Clearing the corners returns to circle mode; 20 minus 5 gives the 15 m shown next.
        Run("click Clear corners / circle mode", "click Radius - 5 m");
        Assert.Contains("Circular boundary: 15.0 m radius", Screen());
        // Seven lines means every VERTEX line was removed from the file.
        Assert.Equal(7, Lines("PondZone.txt").Length);
        Run("click Enable / disable pond boundary");
        Assert.Equal("ENABLED|0", Lines("PondZone.txt")[1]);
        Assert.Contains("No active pond zone", Screen());
        Run("click Enable / disable pond boundary");
        Assert.Equal("ENABLED|1", Lines("PondZone.txt")[1]);
    }

    [Fact]
    public void RadiusStaysWithinTwoAndAHundredAndFewerThanThreeCornersKeepTheCircle()
    {
        StartWithPond("click Undo last corner");
        // 15 → 10 → 5 → clamped to 2 → stays 2.
        for (int i = 0; i < 4; i++) Run("click Radius - 5 m");
        Assert.Equal("RADIUS|2", Lines("PondZone.txt")[5]);
        // 2 plus 5 per click passes 100 by the 20th click and is held there.
        for (int i = 0; i < 21; i++) Run("click Radius + 5 m");
        Assert.Equal("RADIUS|100", Lines("PondZone.txt")[5]);
        Run("pos 0 30 0", "click Add boundary corner at my position (0/48)", "pos 5 30 0", "click Add boundary corner at my position (1/48)");
        Assert.Contains("Add 1 more corner(s) to complete the polygon.", Screen());
        Assert.Contains("Circular boundary: 100.0 m radius", Screen());
        // With only two corners the file keeps the seven circle lines and no VERTEX lines.
        Assert.Equal(7, Lines("PondZone.txt").Length);
    }

    [Fact]
    public void TwoFishInsideThePondAreRegisteredAndActivatedAsBreeders()
    {
        // The fish at x 40 lies 30 m from the centre, outside the 15 m circle; the pair at (12,
        // 29, 10) lies 2 m from the centre and 1 m under the water level.
        StartWithPond("pos 40 29 10", "spawn Fish1", "pos 12 29 10", "spawn Fish1 2");
        Game.Wait(6f);
        string[] inside = Listed("Fish1").Where(l => l.Contains("(12.00, 29.00, 10.00)")).Select(l => l.Split(' ')[0]).ToArray();
        // Both sides are sorted, so the order in which fish ids are written does not matter.
        Assert.Equal(inside.Select(id => "FISH|" + id + "|Fish1").Prepend("POND|HarborPond").OrderBy(l => l), Lines("RegisteredFish.txt").OrderBy(l => l));
        Assert.Equal(new[] { "POND|HarborPond", "BREEDER|Fish1" }, Lines("ActivatedBreeders.txt"));
        Assert.Contains("SPECIES|Fish1|0|0|0|2", Lines("PondState.txt"));
        Run("click Fish population");
        // Fish1 is shown on the panel as Perch.
        Assert.Contains("Perch: 2 adults | 1 active pairs (including reserve) | 2 protected | 0 surplus", Screen());
        Assert.Contains("Observed fish: 2 (loaded entities, not breeder registrations)", Screen());
    }

    [Fact]
    public void TheRegistryButtonsRegisterLoadedFishAndReportWhatTheyActivateOrRecover()
    {
        // Slow scans leave the freshly spawned fish to the button.
        Settings("[Performance]\nFishScanIntervalSeconds = 10\n");
        StartWithPond("click Fish population");
        Run("click Recover previous breeder activation (legacy save)");
        Assert.Contains("Legacy activation file not found.", Screen());
        // The legacy file sits in the top folder, not in the world folder.
        File.WriteAllLines(Path.Combine(Dir, "TALLAVIA_FishFarming_ActivatedBreeders.txt"), new[] { "POND|OtherPond", "BREEDER|Fish1" });
        Run("click Recover previous breeder activation (legacy save)");
        Assert.Contains("Recovery refused: legacy pond ID does not match this pond.", Screen());
        Run("pos 12 29 10", "spawn Fish1 2");
        Game.Wait(3f);
        // No scan has run yet, so no registry file exists.
        Assert.False(File.Exists(Path.Combine(WorldDir, "RegisteredFish.txt")));
        Run("click Register observed fish now");
        Assert.Contains("Added 2 new fish IDs; skipped 0 without a valid network ID.", Screen());
        // Three lines: the POND header and two FISH lines.
        Assert.Equal(3, Lines("RegisteredFish.txt").Length);
        // The button's rescan activates the pair at once, so the activation button finds nothing new.
        Assert.Equal("BREEDER|Fish1", Lines("ActivatedBreeders.txt")[1]);
        // The recovery button is no longer drawn once breeders are active.
        Assert.DoesNotContain("Recover previous breeder activation", Screen());
        Run("click Activate breeding pairs from registered live fish");
        Assert.Contains("0 new species activated.", Screen());
    }

    [Fact]
    public void ASingleFishIsRegisteredButNotActivated()
    {
        // One Fish2 and one Fish1 are two registered fish of different species, so neither species
        // has a pair.
        StartWithPond("pos 12 29 10", "spawn Fish2", "spawn Fish1");
        Game.Wait(6f);
        Assert.Equal(3, Lines("RegisteredFish.txt").Length);
        Assert.False(File.Exists(Path.Combine(WorldDir, "ActivatedBreeders.txt")));
        Run("click Food & breeding");
        Assert.Contains("No activated breeder species. Two registered live fish are needed.", Screen());
    }

    [Fact]
    public void FeedDroppedInThePondIsConsumedAfterItSettles()
    {
        StartWithPond("drop " + Feed + " 2");
        string id = Listed(Feed).Single().Split(' ')[0];
        // Half a second after the drop the feed is still there, since it is consumed only after it
        // settles.
        Game.Wait(0.5f);
        Assert.Single(Listed(Feed));
        Game.Wait(4f);
        Assert.Empty(Listed(Feed));
        Assert.Contains("FEED|8", Lines("PondState.txt"));
        // The ledger keeps the id of the consumed drop under the pond header.
        Assert.Equal(new[] { "POND|HarborPond", "DROP|" + id }, Lines("ConsumedDrops.txt"));
        Run("click Food & breeding");
        Assert.Contains("8 / 100 feed units", Screen());
    }

    [Fact]
    public void FeedOutsideOrPastCapacityStaysAndTheLastFittingStackIsTaken()
    {
        Start();
        Run("pos 10 30 10", "drop " + Feed + " 1");
        Game.Wait(2f);
        // Before a pond exists the first drop stays in the world; once the pond is set it lies
        // inside and is consumed.
        Assert.Single(Listed(Feed));  // no pond boundary yet
        Run("key F7", "click Pond boundary", "click Set pond center to my position", "click Food & breeding");
        // The drop at (60, 60) lies outside the circle. With 4 units already stored, 25 items
        // would make 104, and 101 items would make 408; both are over the 100 cap, so both stay.
        Run("pos 60 30 60", "drop " + Feed + " 1", "pos 12 30 12", "drop " + Feed + " 25", "drop " + Feed + " 101");
        Game.Wait(3f);
        Assert.Contains("4 / 100 feed units", Screen());
        Assert.Contains("Feed storage full: world drop retained.", Screen());
        Assert.Contains("Rejected feed ZDO", Out.ToString());
        Assert.Contains("(60.00, 30.00, 60.00) stack=1", Listed(Feed)[0]);
        // Waiting stacks float on the water (level 30 plus SurfaceOffsetY 0.2).
        Assert.Contains("(12.00, 30.20, 12.00) stack=25", Listed(Feed)[1]);
        // 24 items add 96 units: 4 + 96 = 100, which fits exactly.
        Run("drop " + Feed + " 24");
        Game.Wait(3f);
        Assert.Contains("100 / 100 feed units", Screen());
        // The outside stack, the 25 stack and the 101 stack remain.
        Assert.Equal(3, Listed(Feed).Length);
    }

    [Fact]
    public void AConsumedDropLedgerOfAnotherPondTurnsFeedingOff()
    {
        StartWithPond();
        Game.Quit();
        File.WriteAllLines(Path.Combine(WorldDir, "ConsumedDrops.txt"), new[] { "POND|OtherPond" });
        Start();
        Run("drop " + Feed + " 1");
        Game.Wait(3f);
        Assert.Contains("Feed ledger load failed; feeding disabled", Out.ToString());
        // The drop stays in the world because feeding is off.
        Assert.Single(Listed(Feed));
    }

    [Fact]
    public void AFedPairLaysEggsThatGrowIntoVirtualAdultsOfTheParentsQuality()
    {
        // Two Fish1 of quality 3 and one feed item (4 units). Automatic release is off, so
        // offspring stay virtual.
        StartWithPond("click Food & breeding", "click Disable automatic offspring release", "pos 12 29 10", "spawn Fish1 2 3", "drop " + Feed + " 1");
        Game.Wait(4f);
        Run("click Fish population");
        // Each 900 s step lays a new egg cohort and moves older cohorts on a stage: eggs, then
        // fry, then juveniles.
        string[] stages = { "0 juveniles / 0 fry / 1 eggs", "0 juveniles / 1 fry / 1 eggs", "1 juveniles / 1 fry / 1 eggs" };
        for (int day = 0; day < 3; day++)
        {
            Run("skiptime 900");
            Game.Wait(2.5f);
            Assert.Contains(stages[day], Screen());
            // One feed unit is used per step: 4 goes to 3, then 2, then 1.
            Assert.Contains("FEED|" + (3 - day), Lines("PondState.txt"));
        }
        Run("skiptime 900");
        Game.Wait(2.5f);
        // The fourth step matures the juvenile into a third adult, counted as surplus beyond the
        // protected pair.
        Assert.Contains("Perch: 3 adults | 1 active pairs (including reserve) | 2 protected | 1 surplus", Screen());
        Assert.Contains("1 juveniles / 1 fry / 1 eggs", Screen());
        Assert.Equal(new[] { "FEED|0", "MATURE|Fish1|3" }, Lines("PondState.txt").Where(l => l.StartsWith("FEED") || l.StartsWith("MATURE")));
        // Every cohort carries the parents' quality, 3.
        Assert.All(Lines("PondState.txt").Where(l => l.StartsWith("COHORT")), l => Assert.EndsWith("|3", l));
    }

    [Fact]
    public void NoEggsWithoutFoodOrWithoutALivePairAndMixedParentsPassEitherQuality()
    {
        // Two Fish1 with qualities 2 and 4, and no feed yet.
        StartWithPond("click Food & breeding", "click Disable automatic offspring release", "pos 12 29 10", "spawn Fish1 1 2", "spawn Fish1 1 4");
        Game.Wait(4f);
        Run("skiptime 1800");
        Game.Wait(2.5f);
        Assert.Contains("Perch | 2 live | NO NEW EGGS: no food (existing offspring still grow)", Screen());
        Assert.DoesNotContain(Lines("PondState.txt"), l => l.StartsWith("COHORT"));
        Run("drop " + Feed + " 2");
        Game.Wait(3f);
        Run("skiptime 3600");
        Game.Wait(2.5f);
        string[] qualities = Lines("PondState.txt").Where(l => l.StartsWith("COHORT") || l.StartsWith("MATURE")).Select(l => l.Split('|').Last()).ToArray();
        Assert.NotEmpty(qualities);
        // Each offspring takes one parent's quality, 2 or 4.
        Assert.All(qualities, q => Assert.Contains(q, new[] { "2", "4" }));
        // One parent is taken out: the virtual adults do not breed without a live pair.
        Run("pickup");
        // The wait lets a scan notice that the fish was picked up.
        Game.Wait(8f);
        Assert.Contains("PAUSED: fewer than 2 live fish", Screen());
        string feed = Lines("PondState.txt").Single(l => l.StartsWith("FEED"));
        Run("skiptime 1800");
        Game.Wait(2.5f);
        // While breeding is paused the FEED line stays the same across 1800 s.
        Assert.Equal(feed, Lines("PondState.txt").Single(l => l.StartsWith("FEED")));
    }
}
