// The library's example: a caller of Tallavia.FishFarming.Core. Reads one command a line from standard input
// and prints what each call returns. The token "" stands for an empty argument (e.g. a blank player).
using System;
using System.Collections.Generic;
using Tallavia.FishFarming.Core;

// Two separate models share only MemoryInventory. The stock, reserve, deliver and feed commands
// work on ponds kept in MemoryPondStore through PondService. The pstock, cast, commit, release,
// available, advance and show commands touch only the one PondPopulation below, so stocking one
// model never shows in the other.
var store = new MemoryPondStore();
var inventory = new MemoryInventory();
var service = new PondService(store, inventory, new PondRules());
var engine = new PondEngine();
// `feed` goes to PondService, so the engine's pond starts with DepositFeed's default maxFeed of 100.
var population = new PondPopulation { PondId = "example", Feed = 100 };
long now = DateTime.UnixEpoch.Ticks;
engine.Advance(population, now);

string? line;
while ((line = Console.ReadLine()) != null)
{
    // A null separator array splits on any whitespace and drops empty entries, so extra spaces do
    // not matter and a blank line is skipped.
    var a = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    string S(int i) => i < a.Length && a[i] != "\"\"" ? a[i] : "";
    // A missing or "" number reaches int.Parse(""), which throws FormatException and is reported
    // by the catch below.
    int N(int i) => int.Parse(S(i));
    // Format, invalid-operation and overflow exceptions print an error and the loop goes on; any
    // other exception ends the program.
    try
    {
        switch (a[0])
        {
            // This writes the pond directly, not through PondService. The species entry is
            // replaced, so Adults is set rather than added and the younger stages start from their
            // defaults, and Revision goes up by one; pstock instead keeps an existing entry's
            // young.
            case "stock": store.Execute(S(1), p => { p.Species[S(2)] = new SpeciesStock { SpeciesId = S(2), Adults = N(3) }; p.Revision++; return new HarvestResult(); }); break;
            case "capacity": inventory.Slots[S(1)] = N(2); break;
            case "reserve": Print(service.ReserveHarvest(S(1), S(2), S(3), N(4), S(5), S(6) != "far", true)); break;
            case "deliver": Print(service.Deliver(S(1), S(2), S(3), S(4), S(5) != "far", true)); break;
            case "feed": Print(service.DepositFeed(S(1), S(2), S(3), N(4), S(5), true, true)); break;
            case "pstock":
                if (!population.Species.TryGetValue(S(1), out var stock)) population.Species[S(1)] = stock = new SpeciesStock { SpeciesId = S(1) };
                stock.Adults = N(2); break;
            case "cast": Console.WriteLine(engine.ReserveCast(population, S(1), S(2), S(3), now)); break;
            // Each verified catch is granted as one item keyed by its cast id, so a grant repeated
            // for the same cast finds the key in MemoryInventory and adds nothing.
            case "commit": Console.WriteLine(engine.CommitVerifiedCatch(population, S(1), S(2), now, (peer, species, castId) => inventory.GrantExactlyOnce(peer, species, 1, castId))); break;
            case "release": Console.WriteLine(engine.ReleaseCast(population, S(1), S(2))); break;
            case "available": Console.WriteLine(engine.Available(population, S(1), now)); break;
            // advance 90 adds 90 × 600,000,000 = 54,000,000,000 ticks, and then Advance is called
            // with the new time.
            case "advance": now += TimeSpan.FromMinutes(N(1)).Ticks; engine.Advance(population, now); break;
            case "show":
                foreach (var s in population.Species.Values) Console.WriteLine($"{s.SpeciesId} adults={s.Adults} juveniles={s.Juveniles} fry={s.Fry} eggs={s.Eggs}");
                Console.WriteLine($"feed={population.Feed} capacity={population.Capacity} casts={population.FishingReservations.Count} revision={population.Revision}"); break;
            default: Console.WriteLine($"unknown command: {a[0]}"); break;
        }
    }
    catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException) { Console.WriteLine($"error: {e.Message}"); }
}

static void Print(HarvestResult r) => Console.WriteLine($"{r.Code} {r.Message} adults={r.AdultsRemaining} harvestable={r.HarvestableNow} revision={r.Revision}");

/// <summary>One lock; the body works on a clone that replaces the stored pond unless the body throws.</summary>
sealed class MemoryPondStore : IPondStore
{
    private readonly object sync = new();
    private readonly Dictionary<string, PondState> ponds = new(StringComparer.Ordinal);
    public HarvestResult Execute(string pondId, Func<PondState, HarvestResult> body)
    {
        lock (sync)
        {
            var pond = ponds.TryGetValue(pondId, out var stored) ? stored.Clone() : new PondState { PondId = pondId };
            var result = body(pond);
            ponds[pondId] = pond;
            return result;
        }
    }
}

/// <summary>Free slots per player (100 unless set), used up by grants; each grant key is granted once.</summary>
sealed class MemoryInventory : IAuthoritativeInventory
{
    public readonly Dictionary<string, int> Slots = new(StringComparer.Ordinal);
    private readonly HashSet<string> granted = new(StringComparer.Ordinal);
    private int Free(string playerId) => Slots.TryGetValue(playerId, out var free) ? free : 100;
    public bool CanAccept(string playerId, string itemId, int count) => count <= Free(playerId);
    public bool GrantExactlyOnce(string playerId, string itemId, int count, string grantKey)
    {
        // A known key reports success without checking or using slots, so a retried grant never
        // counts twice.
        if (granted.Contains(grantKey)) return true;
        if (!CanAccept(playerId, itemId, count)) return false;
        // The key is recorded only after the room check, so a grant refused for lack of slots can
        // succeed later under the same key. For a player never set, one item stores 100 - 1 = 99.
        granted.Add(grantKey);
        Slots[playerId] = Free(playerId) - count;
        return true;
    }
}
