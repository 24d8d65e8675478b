/*
 * xUnit tests for the fish-farming core. CoreJobTests runs whole flows: harvest reservation and
 * delivery through PondService over in-memory fakes of the pond store and the inventory, and cast,
 * catch and time-advance flows through PondEngine on a PondPopulation built directly.
 * CoreRuleTests reuses CoreJobTests' static helpers, Service, Pond and Live, to check request
 * validation, failure paths and the small rule classes by exact expected values. The fake store
 * saves a pond only after the request body returns, so a throwing body leaves stored state
 * untouched, and its call counter shows whether validation stopped a request before the store was
 * reached.
 */
using System;
using System.Collections.Generic;
using Tallavia.FishFarming.Core;
using Xunit;

namespace FishFarming.Tests;

public class CoreJobTests
{
    /// <summary>
    /// The body works on whatever Clone returns for the stored pond, or on a new pond holding only
    /// its id when none is stored. That pond is written back under pondId only after body returns,
    /// so an exception skips the write and the earlier entry stays. Calls counts every Execute,
    /// including failed ones.
    /// </summary>
    internal sealed class Store : IPondStore
    {
        public readonly Dictionary<string, PondState> Ponds = new();
        public int Calls;
        public HarvestResult Execute(string pondId, Func<PondState, HarvestResult> body)
        {
            Calls++;
            var pond = Ponds.TryGetValue(pondId, out var p) ? p.Clone() : new PondState { PondId = pondId };
            var result = body(pond);
            Ponds[pondId] = pond;
            return result;
        }
    }

    /// <summary>
    /// CanAccept compares the count with Free alone and ignores player and item. GrantExactlyOnce
    /// records the key and deducts from Free unless Fail is set, in which case it grants nothing
    /// and returns false. It does not reject repeated keys, so Grants shows how many grants the
    /// service actually made.
    /// </summary>
    internal sealed class Inventory : IAuthoritativeInventory
    {
        public int Free = 100;
        public bool Fail;
        public readonly List<string> Grants = new();
        public bool CanAccept(string playerId, string itemId, int count) => count <= Free;
        public bool GrantExactlyOnce(string playerId, string itemId, int count, string grantKey) { if (Fail) return false; Grants.Add(grantKey); Free -= count; return true; }
    }

    /// <summary>
    /// Pond "p" starts with Fish1 adults only; the rules are a default PondRules.
    /// </summary>
    internal static (Store, Inventory, PondService) Service(int adults)
    {
        var store = new Store();
        store.Ponds["p"] = new PondState { PondId = "p", Species = { ["Fish1"] = new SpeciesStock { SpeciesId = "Fish1", Adults = adults } } };
        var inventory = new Inventory();
        return (store, inventory, new PondService(store, inventory, new PondRules()));
    }

    /// <summary>
    /// Feed defaults to 0 and capacity to 20, and only adults are set, so eggs, fry and juveniles
    /// start at zero.
    /// </summary>
    internal static PondPopulation Pond(int adults, int feed = 0, int capacity = 20, string species = "Fish1")
    {
        var pond = new PondPopulation { Feed = feed, Capacity = capacity };
        pond.Species[species] = new SpeciesStock { SpeciesId = species, Adults = adults };
        return pond;
    }

    /// <summary>
    /// This is the physical fish count per species passed to AdvanceWorld and Occupancy, with Fish1
    /// only.
    /// </summary>
    internal static Dictionary<string, int> Live(int n) => new() { ["Fish1"] = n };

    [Fact]
    public void HarvestReserveThenDeliver()
    {
        var (store, inventory, service) = Service(10);
        // Reserving does not remove fish: adults stay at 10 while harvestable drops to 5, and the
        // revision becomes 1.
        var r1 = service.ReserveHarvest("a", "p", "Fish1", 3, "r1", true, true);
        Assert.Equal(("RESERVED", "r1", 10, 5, 1L), (r1.Code, r1.RequestId, r1.AdultsRemaining, r1.HarvestableNow, r1.Revision));
        // The open reservation of 3 counts as taken: 10 - 2 breeders - 3 leaves 5.
        Assert.Equal("BREEDERS_PROTECTED", service.ReserveHarvest("a", "p", "Fish1", 6, "r2", true, true).Code);
        // Repeating the same request id with the same arguments returns ALREADY_PROCESSED without
        // raising the revision. The same id with a different count or a different player is
        // ID_CONFLICT.
        var again = service.ReserveHarvest("a", "p", "Fish1", 3, "r1", true, true);
        Assert.Equal(("ALREADY_PROCESSED", "r1", 1L), (again.Code, again.RequestId, again.Revision));
        Assert.Equal("ID_CONFLICT", service.ReserveHarvest("a", "p", "Fish1", 4, "r1", true, true).Code);
        Assert.Equal("ID_CONFLICT", service.ReserveHarvest("b", "p", "Fish1", 3, "r1", true, true).Code);

        // With only 2 free slots the 3 fish do not fit. The ticket must stay Reserved and the
        // adults at 10, so a refused delivery changes nothing.
        inventory.Free = 2;
        Assert.Equal("NO_SPACE", service.Deliver("a", "p", "r1", "Fish1", true, true).Code);
        Assert.Equal((HarvestStatus.Reserved, 10), (store.Ponds["p"].Harvests["r1"].Status, store.Ponds["p"].Species["Fish1"].Adults));
        inventory.Free = 100;
        // Delivery removes the 3 adults, leaving 7. Harvestable stays 5 because the delivered
        // reservation no longer counts: 7 - 2 = 5. The revision moves to 2.
        var d = service.Deliver("a", "p", "r1", "Fish1", true, true);
        Assert.Equal(("DELIVERED", 7, 5, 2L), (d.Code, d.AdultsRemaining, d.HarvestableNow, d.Revision));
        // A repeat delivery grants nothing more: the grant list holds r1 once and Free went from
        // 100 to 97 only.
        Assert.Equal("ALREADY_DELIVERED", service.Deliver("a", "p", "r1", "Fish1", true, true).Code);
        Assert.Equal(["r1"], inventory.Grants);
        Assert.Equal(97, inventory.Free);

        // Two breeders always stay: 7 adults allow 5, never 6.
        Assert.Equal("BREEDERS_PROTECTED", service.ReserveHarvest("a", "p", "Fish1", 6, "r3", true, true).Code);
        // A reservation of exactly 5 succeeds and leaves nothing harvestable.
        Assert.Equal(0, service.ReserveHarvest("a", "p", "Fish1", 5, "r3", true, true).HarvestableNow);
    }

    [Fact]
    public void CastReserveCommitReleaseExpire()
    {
        var engine = new PondEngine();
        var pond = Pond(4);
        long t = 1000;
        // A successful cast returns the reserved species id. It holds one fish, so Available is 4
        // - 2 breeders - 1 = 1.
        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c1", t));
        Assert.Equal(1, engine.Available(pond, "Fish1", t));
        // Repeating the same peer and cast id returns the species again. Another peer with that id
        // is a conflict, and the same peer with a new id is refused while its first cast is open.
        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c1", t));
        Assert.Equal("CAST_ID_CONFLICT", engine.ReserveCast(pond, "y", "FishingBait", "c1", t));
        Assert.Equal("ALREADY_FISHING", engine.ReserveCast(pond, "x", "FishingBait", "c2", t));
        // A commit needs both a verifier that answers true and the owning peer; either failure
        // leaves the 4 adults untouched.
        Assert.False(engine.CommitVerifiedCatch(pond, "x", "c1", t, (_, _, _) => false));
        Assert.False(engine.CommitVerifiedCatch(pond, "y", "c1", t, (_, _, _) => true));
        Assert.Equal(4, pond.Species["Fish1"].Adults);
        // The verifier receives peer, species and cast id. A verified catch removes one adult and
        // drops the reservation.
        Assert.True(engine.CommitVerifiedCatch(pond, "x", "c1", t, (peer, species, cast) => (peer, species, cast) == ("x", "Fish1", "c1")));
        Assert.Equal(3, pond.Species["Fish1"].Adults);
        Assert.Empty(pond.FishingReservations);

        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c2", t));
        Assert.False(engine.ReleaseCast(pond, "y", "c2"));
        // Only the owner may release. Releasing frees the held fish: 3 - 2 = 1 available.
        Assert.True(engine.ReleaseCast(pond, "x", "c2"));
        Assert.Equal(1, engine.Available(pond, "Fish1", t));

        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c3", t));
        // The cast expires at t plus CastTtl ticks. One tick earlier it still holds the fish (3 -
        // 2 - 1 = 0); at expiry it holds nothing, and a commit at that moment fails.
        long expiry = t + engine.CastTtl.Ticks;
        Assert.Equal(0, engine.Available(pond, "Fish1", expiry - 1));
        Assert.Equal(1, engine.Available(pond, "Fish1", expiry));
        Assert.False(engine.CommitVerifiedCatch(pond, "x", "c3", expiry, (_, _, _) => true));
        // Expire runs first, so the stale cast neither blocks the peer nor holds a fish.
        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c4", expiry));
        Assert.Equal(new[] { "c4" }, pond.FishingReservations.Keys);
    }

    [Fact]
    public void AdvanceRunsWholeCycles()
    {
        var engine = new PondEngine();
        var pond = Pond(4, feed: 3);
        var s = pond.Species["Fish1"];
        (s.Juveniles, s.Fry, s.Eggs) = (1, 2, 3);
        long t0 = TimeSpan.TicksPerDay;
        // The first Advance only sets the anchor time. After 29 minutes no whole cycle has passed,
        // so adults, revision (0) and anchor are unchanged.
        engine.Advance(pond, t0);
        engine.Advance(pond, t0 + TimeSpan.FromMinutes(29).Ticks);
        Assert.Equal((4, 0L, t0), (s.Adults, pond.Revision, pond.LastSimulatedUtcTicks));
        // Cycle 1: stages shift to 5/2/3/0, 2 pairs lay 2 eggs (feed 1). Cycle 2: 7/3/2/0, feed allows 1 egg of 3 pairs.
        engine.Advance(pond, t0 + TimeSpan.FromMinutes(60).Ticks);
        Assert.Equal((7, 3, 2, 1, 0), (s.Adults, s.Juveniles, s.Fry, s.Eggs, pond.Feed));
        // The anchor moves by whole cycles only, and the revision rises by one for the call, not
        // by one per cycle.
        Assert.Equal((t0 + 2 * engine.Cycle.Ticks, 1L), (pond.LastSimulatedUtcTicks, pond.Revision));
    }

    [Fact]
    public void AdvanceWorldLaysEggsThatMature()
    {
        var engine = new PondEngine();
        var pond = Pond(4, feed: 2);
        var s = pond.Species["Fish1"];
        var qualities = new Dictionary<string, List<int[]>> { ["Fish1"] = [[3, 3]] };
        // World time is in seconds. The first call at 0 only anchors, and each later call passes 4
        // live Fish1 together with one breeder pair of qualities 3 and 3.
        void At(double seconds) => engine.AdvanceWorld(pond, seconds, Live(4), breederQualityPairs: qualities);
        At(0);
        Assert.Equal((0, 0d), (s.Eggs, pond.LastWorldSeconds));
        At(900); // Fish1 spawns every half day; 2 pairs and 2 feed lay 2 eggs.
        Assert.Equal((2, 0), (s.Eggs, pond.Feed));
        // Every offspring cohort carries quality 3, the value of both breeders.
        Assert.All(pond.OffspringCohorts["Fish1"], c => Assert.Equal(3, c.Quality));
        // At 1800 seconds the two eggs laid at 900 have become fry, with none yet juveniles.
        At(1800);
        Assert.Equal((0, 2, 0), (s.Eggs, s.Fry, s.Juveniles));
        At(3600); // 1.5 days old: adults.
        // 4 adults plus 2 matured offspring give 6, and their qualities are listed per species
        // once they mature.
        Assert.Equal((6, 0, 0, 0), (s.Adults, s.Eggs, s.Fry, s.Juveniles));
        Assert.Equal([3, 3], pond.MatureOffspringQualities["Fish1"]);
        Assert.Equal(3600d, pond.LastWorldSeconds);
    }
}

public class CoreRuleTests
{
    [Fact]
    public void PondServiceRejectsBeforeTheStoreAndKeepsStateOnFailure()
    {
        var (store, inventory, service) = CoreJobTests.Service(10);
        // Every check in this block must fail before the store is reached, as the zero call count
        // confirms. The cases are a whitespace player, a request id of 129 characters, either
        // authorization flag false, and counts of 0 or 101.
        Assert.Equal("BAD_REQUEST", service.ReserveHarvest(" ", "p", "Fish1", 1, "r", true, true).Code);
        Assert.Equal("BAD_REQUEST", service.ReserveHarvest("a", "p", "Fish1", 1, new string('r', 129), true, true).Code);
        Assert.Equal("NOT_AUTHORIZED", service.ReserveHarvest("a", "p", "Fish1", 1, "r", false, true).Code);
        Assert.Equal("NOT_AUTHORIZED", service.ReserveHarvest("a", "p", "Fish1", 1, "r", true, false).Code);
        Assert.Equal("BAD_COUNT", service.ReserveHarvest("a", "p", "Fish1", 0, "r", true, true).Code);
        Assert.Equal("BAD_COUNT", service.ReserveHarvest("a", "p", "Fish1", 101, "r", true, true).Code);
        Assert.Equal("BAD_REQUEST", service.Deliver("a", "p", "", "Fish1", true, true).Code);
        Assert.Equal("NOT_AUTHORIZED", service.Deliver("a", "p", "r", "Fish1", false, true).Code);
        Assert.Equal(0, store.Calls);

        // These cases do reach the store: an unknown species, and 501 adults, which the test
        // expects to be reported as CORRUPT_STATE.
        Assert.Equal("UNKNOWN_SPECIES", service.ReserveHarvest("a", "p", "Fish2", 1, "r", true, true).Code);
        store.Ponds["p"].Species["Fish1"].Adults = 501;
        Assert.Equal("CORRUPT_STATE", service.ReserveHarvest("a", "p", "Fish1", 1, "r", true, true).Code);
        store.Ponds["p"].Species["Fish1"].Adults = 10;
        Assert.Equal("RESERVED", service.ReserveHarvest("a", "p", "Fish1", 3, "r", true, true).Code);
        // Delivery by a different player, or with an id that was never reserved, is NOT_FOUND.
        Assert.Equal("NOT_FOUND", service.Deliver("b", "p", "r", "Fish1", true, true).Code);
        Assert.Equal("NOT_FOUND", service.Deliver("a", "p", "other", "Fish1", true, true).Code);
        inventory.Fail = true;
        // An inventory refusal gives DELIVERY_FAILED. The ticket stays Reserved and the adults
        // stay 10.
        Assert.Equal("DELIVERY_FAILED", service.Deliver("a", "p", "r", "Fish1", true, true).Code);
        Assert.Equal((HarvestStatus.Reserved, 10), (store.Ponds["p"].Harvests["r"].Status, store.Ponds["p"].Species["Fish1"].Adults));
        inventory.Fail = false;
        store.Ponds["p"].Species["Fish1"].Adults = 4; // 4 - 3 would leave one breeder
        // Deliver throws here. Because the fake store saves only after the body returns, the adult
        // count stays at the 4 set above.
        Assert.Throws<InvalidOperationException>(() => service.Deliver("a", "p", "r", "Fish1", true, true));
        Assert.Equal(4, store.Ponds["p"].Species["Fish1"].Adults);

        // With valid arguments the test expects NOT_IMPLEMENTED for an amount of 100, while 101
        // fails validation as BAD_REQUEST.
        Assert.Equal("NOT_IMPLEMENTED", service.DepositFeed("a", "p", "Feed", 100, "f", true, true).Code);
        Assert.Equal("BAD_REQUEST", service.DepositFeed("a", "p", "Feed", 101, "f", true, true).Code);
        Assert.Equal("NOT_AUTHORIZED", service.DepositFeed("a", "p", "Feed", 1, "f", true, false).Code);
    }

    [Fact]
    public void CastsNeedValidIdsEligibleBaitAndSurplus()
    {
        var engine = new PondEngine();
        var pond = CoreJobTests.Pond(6);
        // An empty peer, a cast id of 97 characters and a bait that is not eligible for Fish1 are
        // each refused.
        Assert.Equal("BAD_REQUEST", engine.ReserveCast(pond, "", "FishingBait", "c", 0));
        Assert.Equal("BAD_REQUEST", engine.ReserveCast(pond, "x", "FishingBait", new string('c', 97), 0));
        Assert.Equal("NO_ELIGIBLE_SURPLUS", engine.ReserveCast(pond, "x", "HotFishingBait", "c", 0));
        // Baskets count by size, Delivered ones not at all: 6 - 2 - 1 cast - 2 = 1.
        pond.BasketReservations["b"] = new HarvestTicket { SpeciesId = "Fish1", Count = 2, Status = HarvestStatus.Reserved };
        pond.BasketReservations["d"] = new HarvestTicket { SpeciesId = "Fish1", Count = 3, Status = HarvestStatus.Delivered };
        Assert.Equal("Fish1", engine.ReserveCast(pond, "x", "FishingBait", "c", 0));
        Assert.Equal(1, engine.Available(pond, "Fish1", 0));
        // A species the pond does not hold has nothing available.
        Assert.Equal(0, engine.Available(pond, "Fish2", 0));
        // A null verifier makes the commit return false rather than throw.
        Assert.False(engine.CommitVerifiedCatch(pond, "x", "c", 0, null));
        pond.Species["Fish1"].Adults = 2;
        // With adults cut to 2, a commit would reach into the breeders, so it fails; a new cast by
        // another peer finds no surplus either.
        Assert.False(engine.CommitVerifiedCatch(pond, "x", "c", 0, (_, _, _) => true));
        Assert.Equal("NO_ELIGIBLE_SURPLUS", engine.ReserveCast(pond, "y", "FishingBait", "c2", 0));
        long revision = pond.Revision;
        // Expiring at tick 1, long before the cast's TTL, must leave the revision as it was.
        engine.Expire(pond, 1);
        Assert.Equal(revision, pond.Revision);
    }

    [Fact]
    public void AdvanceNeedsAuthorizedPairsAndRoomAndCapsCycles()
    {
        var engine = new PondEngine();
        long t0 = TimeSpan.TicksPerDay, cycle = engine.Cycle.Ticks;
        var pond = CoreJobTests.Pond(4, feed: 10);
        pond.Species["Fish2"] = new SpeciesStock { SpeciesId = "Fish2", Adults = 4 };
        engine.Advance(pond, t0);
        // Only species named in the dictionary lay eggs. Fish1's 3 gives one pair and so one egg;
        // Fish2, not named, lays none.
        engine.Advance(pond, t0 + cycle, new Dictionary<string, int> { ["Fish1"] = 3 });
        Assert.Equal((1, 0), (pond.Species["Fish1"].Eggs, pond.Species["Fish2"].Eggs));

        var full = CoreJobTests.Pond(4, feed: 10, capacity: 5);
        engine.Advance(full, t0);
        // 5000 cycles after the anchor, the anchor advances only MaxSimulatedCyclesPerCall cycles,
        // and all stages together end exactly at capacity 5.
        engine.Advance(full, t0 + 5000 * cycle);
        Assert.Equal(t0 + PondEngine.MaxSimulatedCyclesPerCall * cycle, full.LastSimulatedUtcTicks);
        var s = full.Species["Fish1"];
        Assert.Equal(5, s.Adults + s.Juveniles + s.Fry + s.Eggs);

        // Pairs are half the count rounded down, and a negative count gives 0.
        Assert.Equal((2, 0), (PondEngine.BreedingPairs(5), PondEngine.BreedingPairs(-3)));
        // Fish1 cycles every 900 seconds; an unknown species falls back to 1800. A null species
        // gets an egg interval of 1 day and a maturity of 3 days, and Fish10 matures in 4.
        Assert.Equal((900, 1800), (PondEngine.CycleSecondsFor("Fish1"), PondEngine.CycleSecondsFor("Unknown")));
        Assert.Equal((1.0, 3.0, 4.0), (PondEngine.EggIntervalDays(null), PondEngine.MaturityDays(null), PondEngine.MaturityDays("Fish10")));
    }

    static int EggsAfterOneSpawn(int live, int feed = 10, int capacity = 20, int feedUnitsPerEgg = 1)
    {
        var pond = CoreJobTests.Pond(4, feed, capacity);
        var engine = new PondEngine();
        engine.AdvanceWorld(pond, 0, CoreJobTests.Live(live));
        engine.AdvanceWorld(pond, 900, CoreJobTests.Live(live), feedUnitsPerEgg: feedUnitsPerEgg);
        return pond.Species["Fish1"].Eggs;
    }

    [Fact]
    public void AdvanceWorldEggsNeedPairsFeedCapacityAndQuota()
    {
        // Expected values: 4 live fish make 2 pairs and 2 eggs; 1 live fish is no pair. Feed 1
        // allows one egg, and feed 3 at 2 units per egg also allows only one.
        Assert.Equal(2, EggsAfterOneSpawn(4));
        Assert.Equal(0, EggsAfterOneSpawn(1));
        Assert.Equal(1, EggsAfterOneSpawn(4, feed: 1));
        Assert.Equal(1, EggsAfterOneSpawn(4, feed: 3, feedUnitsPerEgg: 2));
        Assert.Equal(1, EggsAfterOneSpawn(4, capacity: 7)); // 4 live + 2 virtual adults occupy 6

        // Capacity 14 gives each species a quota of 7: Fish1 (6 live, 3 pairs) lays only one egg.
        var pond = CoreJobTests.Pond(0, feed: 10, capacity: 14);
        pond.Species["Fish2"] = new SpeciesStock { SpeciesId = "Fish2" };
        var live = new Dictionary<string, int> { ["Fish1"] = 6, ["Fish2"] = 2 };
        var engine = new PondEngine();
        engine.AdvanceWorld(pond, 0, live);
        engine.AdvanceWorld(pond, 900, live);
        // Fish2's 2 live fish make one pair and lay one egg. Feed falls from 10 by the 2 eggs laid
        // to 8.
        Assert.Equal((1, 1, 8), (pond.Species["Fish1"].Eggs, pond.Species["Fish2"].Eggs, pond.Feed));

        // Catch-up stops at 8 days; a clock that went back only re-anchors; NaN is ignored.
        var capped = CoreJobTests.Pond(4);
        engine.AdvanceWorld(capped, 0, CoreJobTests.Live(4));
        engine.AdvanceWorld(capped, 100 * 1800, CoreJobTests.Live(4));
        // In these tests a world day is 1800 seconds. A jump of 100 days is simulated only up to 8
        // days, 14400 seconds.
        Assert.Equal(8 * 1800d, capped.LastWorldSeconds);
        engine.AdvanceWorld(capped, 10, CoreJobTests.Live(4));
        engine.AdvanceWorld(capped, double.NaN, CoreJobTests.Live(4));
        // Going back to 10 seconds moves the anchor there, and the NaN call after it leaves the
        // anchor at 10.
        Assert.Equal(10d, capped.LastWorldSeconds);
    }

    [Fact]
    public void FishInheritanceRules()
    {
        // Qualities are clamped into 1 to 5: 0 becomes 1 and 9 becomes 5.
        Assert.Equal((1, 3, 5), (FishInheritance.ClampQuality(0), FishInheritance.ClampQuality(3), FishInheritance.ClampQuality(9)));
        var rng = new Random(7);
        // 7 and 9 both clamp to 5, so the parents are equal and 5 is returned without using the
        // generator.
        Assert.Equal(5, FishInheritance.RandomParentQuality(7, 9, rng));
        Assert.Equal(new Random(7).Next(), rng.Next()); // equal parents take no draw
        var seen = new HashSet<int>();
        // With unequal parents the result is always one of the two parent values, and over 50
        // draws both appear.
        for (int i = 0; i < 50; i++) seen.Add(FishInheritance.RandomParentQuality(2, 4, rng));
        Assert.True(seen.SetEquals([2, 4]));
        Assert.Throws<ArgumentNullException>(() => FishInheritance.RandomParentQuality(1, 2, null));
        // These cases pin MustProtectLastPair's expected answers. Only the first, with true, 3 and
        // 1, must protect.
        Assert.True(FishInheritance.MustProtectLastPair(true, 3, 1));
        Assert.False(FishInheritance.MustProtectLastPair(true, 4, 1));
        Assert.False(FishInheritance.MustProtectLastPair(true, 3, -5));
        Assert.False(FishInheritance.MustProtectLastPair(false, 2, 0));
        Assert.False(FishInheritance.MustProtectLastPair(true, 0, 0));
        Assert.True(FishInheritance.ProtectBreederReserve(2, 0));
    }

    [Fact]
    public void PondContainmentRules()
    {
        // A 0.5 margin puts 10.6 above the water level of 10 and 10.4 below it. A NaN height is
        // never above.
        Assert.True(PondContainment.IsAboveWater(10.6f, 10f, 0.5f));
        Assert.False(PondContainment.IsAboveWater(10.4f, 10f, 0.5f));
        Assert.True(PondContainment.IsAboveWater(10.1f, 10f, -1f));
        Assert.False(PondContainment.IsAboveWater(float.NaN, 10f, 0f));
        // With margin 0.1 the expected return is 9.75, a gap of 0.25 below the water. A height
        // already below the level stays as it is, NaN gives level minus margin (9), and an
        // infinite level keeps the height.
        Assert.Equal(9.75f, PondContainment.SafeReturnHeight(20f, 10f, 0.1f));
        Assert.Equal(5f, PondContainment.SafeReturnHeight(5f, 10f, 1f));
        Assert.Equal(9f, PondContainment.SafeReturnHeight(float.NaN, 10f, 1f));
        Assert.Equal(20f, PondContainment.SafeReturnHeight(20f, float.PositiveInfinity, 1f));
    }

    [Fact]
    public void PondStackRulesRules()
    {
        // A stack is valid only within 1 to the given maximum: 0, and 6 against a maximum of 5,
        // both fail.
        Assert.True(PondStackRules.ValidStack(1, 1));
        Assert.False(PondStackRules.ValidStack(0, 5));
        Assert.False(PondStackRules.ValidStack(6, 5));
        // Feed units are count times units per item, 3 x 4 = 12. 50000 x 50000 exceeds int, and
        // the test expects an OverflowException rather than a wrapped value.
        Assert.Equal((12, 0), (PondStackRules.FeedUnits(3, 4), PondStackRules.FeedUnits(0, 4)));
        Assert.Throws<OverflowException>(() => PondStackRules.FeedUnits(50000, 50000));
        // A stack of 5 yields 4 additional fish, and an empty stack none.
        Assert.Equal((4, 0), (PondStackRules.AdditionalFish(5), PondStackRules.AdditionalFish(0)));
        Assert.True(PondStackRules.MaySpawnAnother(3, 1));
        Assert.False(PondStackRules.MaySpawnAnother(3, 2));
        Assert.False(PondStackRules.MaySpawnAnother(101, 0));
    }

    [Fact]
    public void PondEcologyRules()
    {
        var rect = new List<double[]> { new[] { 0d, 0 }, new[] { 4d, 0 }, new[] { 4d, 3 }, new[] { 0d, 3 } };
        // A 4 by 3 rectangle has area 12 in either winding order, and two points enclose no area.
        Assert.Equal(12d, PondEcology.PolygonArea(rect));
        rect.Reverse();
        Assert.Equal(12d, PondEcology.PolygonArea(rect));
        Assert.Equal(0d, PondEcology.PolygonArea(rect.GetRange(0, 2)));

        // Expected values: area 30 at 4 per fish gives 7, the floor of 7.5. Area 1 still gives at
        // least 2. A maximum of 50 caps the result, yet a maximum of 0 still yields 2. Zero area
        // or a NaN rate gives 0.
        Assert.Equal(7, PondEcology.CapacityFromArea(30, 4, 100));
        Assert.Equal(2, PondEcology.CapacityFromArea(1, 4, 100));
        Assert.Equal(50, PondEcology.CapacityFromArea(1000, 1, 50));
        Assert.Equal(2, PondEcology.CapacityFromArea(1000, 1, 0));
        Assert.Equal(0, PondEcology.CapacityFromArea(0, 4, 100));
        Assert.Equal(0, PondEcology.CapacityFromArea(30, double.NaN, 100));

        var pond = CoreJobTests.Pond(5);
        pond.Species["Fish1"].Eggs = 1;
        pond.Species["Fish4"] = new SpeciesStock { SpeciesId = "Fish4", Adults = 5 };
        var occupied = PondEcology.Occupancy(pond, new Dictionary<string, int> { ["Fish1"] = 2, ["Fish2"] = 3, ["Fish3"] = 0, ["Fish4"] = 1 });
        // Fish1: 2 physical + 3 virtual adults + 1 egg; Fish4 has too few physical fish for virtual ones.
        Assert.Equal(new Dictionary<string, int> { ["Fish1"] = 6, ["Fish2"] = 3, ["Fish4"] = 1 }, occupied);

        // Empty and duplicate ids are dropped, and 20 is split over the three remaining species.
        // The remainder goes to Fish1 and Fish2, the first in ordinal order, so Fish3 gets 6
        // though listed first. A negative capacity gives 0 quotas, and no species gives an empty
        // result.
        Assert.Equal(new Dictionary<string, int> { ["Fish1"] = 7, ["Fish2"] = 7, ["Fish3"] = 6 }, PondEcology.SpeciesQuotas(20, ["Fish3", "Fish1", "", "Fish1", "Fish2"]));
        Assert.Equal(new Dictionary<string, int> { ["Fish1"] = 0 }, PondEcology.SpeciesQuotas(-5, ["Fish1"]));
        Assert.Empty(PondEcology.SpeciesQuotas(20, []));
    }

    [Fact]
    public void SpeciesCatalogRules()
    {
        // The bait name matches without regard to case, the species id with it. HotFishingBait is
        // not eligible for Fish1, and a null bait gives false rather than throwing.
        Assert.True(SpeciesCatalog.IsEligible("fishingbait", "Fish2"));
        Assert.False(SpeciesCatalog.IsEligible("FishingBait", "fish1"));
        Assert.False(SpeciesCatalog.IsEligible("HotFishingBait", "Fish1"));
        Assert.False(SpeciesCatalog.IsEligible(null, "Fish1"));
    }
}
