using System.IO;
using System.Linq;
using PondHost;
using Xunit;

namespace FishFarming.Tests;

/// <summary>Fishing, pickup and containment at a square pond (-10..10 in x and z; water at 30), as a user plays it in PondHost.</summary>
public class FishingJobsTests : PluginWorld
{
    const string Notice = "[Message Center] Not enough fish left - Perch";
    const string WrongBait = "[Message Center] $msg_fishing_wrongbait";

    /// <summary>Writes the settings and the world's PondZone.txt (corners, or none for a circle), then starts the game.</summary>
    void StartAtPond(string settings = "", string corners = "VERTEX|-10|-10\nVERTEX|10|-10\nVERTEX|10|10\nVERTEX|-10|10\n")
    {
        File.WriteAllText(Cfg, settings);
        Directory.CreateDirectory(WorldDir);
        File.WriteAllText(Path.Combine(WorldDir, "PondZone.txt"), "POND|HarborPond\nENABLED|1\nX|0\nY|0\nZ|0\nRADIUS|10\nHEIGHT|8\n" + corners);
        Start();
    }

    const string Protect = "[Fishing]\nProtectLastBreedingPair = true\n";

    int Count(string text) => Out.ToString().Split('\n').Count(l => l.Trim() == text);

    [Fact]
    public void TheLastPairIsRefusedToPickupInventoryPickupAndReel()
    {
        StartAtPond(Protect);
        // One perch at the float, two more 7 m off; the one at the float bites while there are three.
        Run("spawn Fish1", "pos 5 0 5", "spawn Fish1 2", "pos 0 0 0", "wait 3", "cast FishingBait", "wait 2", "pos 5 0 5");
        Assert.Equal("Picked up Fish1", Game.Run("pickup"));
        Assert.Equal("Could not pick it up", Game.Run("pickup"));
        Assert.Equal("Could not pick it up", Game.Run("pickup item"));
        Run("pos 0 0 0");
        Assert.Equal("The fish got away", Game.Run("reel"));
        Assert.Contains(Notice, Out.ToString());
        Assert.Equal(2, Run("list").Split('\n').Count(l => l.Contains(" Fish1 ")));
    }

    [Fact]
    public void WithoutTheSettingEveryFishMayGo()
    {
        StartAtPond();
        Run("spawn Fish1 3", "wait 3", "cast FishingBait", "wait 2");
        Assert.Equal("Caught Fish1", Game.Run("reel"));
        Assert.Equal("Picked up Fish1", Game.Run("pickup item"));
        Assert.Equal("Picked up Fish1", Game.Run("pickup"));
        Assert.DoesNotContain(Notice, Out.ToString());
    }

    [Fact]
    public void AProtectedFishDoesNotBiteAndTheNoticeShows()
    {
        StartAtPond(Protect);
        // The fish just inside the shore, the float just outside it, so only the bite guard speaks.
        Run("pos 9.5 0 0", "spawn Fish1 2", "pos 11 0 0", "wait 3", "cast FishingBait", "wait 3");
        Assert.Equal("Nothing bit", Game.Run("reel"));
        Assert.Contains(Notice, Out.ToString());
    }

    [Fact]
    public void FishOutsideThePondAreNotProtectedAndBite()
    {
        StartAtPond(Protect);
        Run("pos 40 0 0", "spawn Fish1 2", "wait 3", "cast FishingBait", "wait 2");
        Assert.Equal("Caught Fish1", Game.Run("reel"));
    }

    [Fact]
    public void CastingBaitOnlyAPairWouldTakeWarnsOnce()
    {
        StartAtPond();
        // The float lands 7 m from the perch: no fish within reach, so only the cast is checked.
        Run("spawn Fish1 2", "wait 3", "pos 5 0 5", "cast FishingBait", "wait 8");
        Assert.Equal(1, Count(Notice));
    }

    [Fact]
    public void NoCastWarningWhenAnotherSpeciesTakingTheBaitCanGiveOne()
    {
        StartAtPond();
        // Pike takes the same bait and there is one of it, so the cast may catch that instead.
        Run("spawn Fish1 2", "spawn Fish2", "wait 3", "pos 5 0 5", "cast FishingBait", "wait 3");
        Assert.Equal(0, Count(Notice));
    }

    [Fact]
    public void TheWrongBaitMessageIsSuppressedAtThePondAndShownAway()
    {
        StartAtPond();
        Run("spawn Fish1", "wait 1", "cast FishingBaitOcean", "wait 2", "reel");
        Assert.Equal(0, Count(WrongBait));
        Run("pos 100 0 100", "spawn Fish1", "cast FishingBaitOcean", "wait 2");
        Assert.True(Count(WrongBait) > 0);
    }

    [Fact]
    public void AFishLeavingThePondIsPutBackBelowTheWater()
    {
        StartAtPond();
        Run("pos 0 29.6 0", "spawn Fish1", "wait 3", "move 1 20 0 0", "wait 0.5");
        // The last safe point, lowered to 0.55 below the water.
        Assert.Contains(" Fish1 (0.00, 29.45, 0.00)", Run("list"));
        Run("move 1 3 35 3", "wait 0.5");
        Assert.Contains(" Fish1 (3.00, 35.00, 3.00)", Run("list"));
        Run("wait 1.5");
        Assert.Contains(" Fish1 (0.00, 29.45, 0.00)", Run("list"));
    }

    [Fact]
    public void AFishFirstSeenOutsideIsLeftAlone()
    {
        StartAtPond();
        Run("pos 12 0 0", "spawn Fish1", "wait 3");
        Assert.Contains(" Fish1 (12.00, 0.00, 0.00)", Run("list"));
    }

    [Fact]
    public void FeedInThePondFloatsAtTheSurfaceUntilConsumed()
    {
        StartAtPond();
        // 30 sacks are 120 units, more than the store's 100, so they stay in the water.
        Run("drop tallavia_ff_balanced_fish_feed 30", "pos 14 0 0", "drop tallavia_ff_balanced_fish_feed 30", "wait 3");
        string list = Run("list");
        Assert.Contains(" tallavia_ff_balanced_fish_feed (0.00, 30.20, 0.00) stack=30", list);
        // Outside the shore it is left where it lies.
        Assert.Contains(" tallavia_ff_balanced_fish_feed (14.00, 0.00, 0.00) stack=30", list);
    }

    [Fact]
    public void CornersMarkedInF7AreOutlinedNearThePondAndHiddenAway()
    {
        Start();
        Run("key F7", "click Pond boundary", "pos -10 0 -10", "click Add boundary corner at my position (0/48)", "pos 10 0 -10", "click Add boundary corner at my position (1/48)", "wait 1");
        Assert.DoesNotContain("Line:", Run("screen"));
        Run("pos 10 0 10", "click Add boundary corner at my position (2/48)", "key F7", "wait 1");
        Assert.Contains("Line: (-10.00, 30.35, -10.00) (10.00, 30.35, -10.00) (10.00, 30.35, 10.00)", Run("screen"));
        Run("pos 100 0 100", "wait 1");
        Assert.DoesNotContain("Line:", Run("screen"));
    }

    [Fact]
    public void ACirclePondHasNoOutline()
    {
        StartAtPond(corners: "");
        Run("wait 1");
        Assert.Contains("FISH POND", Run("screen"));
        Assert.DoesNotContain("Line:", Run("screen"));
    }
}
