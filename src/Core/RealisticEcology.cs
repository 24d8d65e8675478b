/*
 * Provides the fishing and pond-ecology data model and pure helper calculations. SpeciesCatalog
 * maps each bait to the species it can catch. PondPopulation holds a pond's stock, cohorts and
 * reservations. PondEcology turns a pond outline into an area and a fish capacity, counts
 * occupancy per species, and splits a capacity into per-species quotas.
 */
namespace Tallavia.FishFarming.Core;
using System;
using System.Collections.Generic;
using System.Linq;

public static class SpeciesCatalog
{
    /// <summary>
    /// Bait names match case-insensitively here, but IsEligible compares species names
    /// case-sensitively.
    /// </summary>
    public static readonly Dictionary<string, string[]> BaitSpecies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FishingBait"] = ["Fish1", "Fish2"], ["MossyFishingBait"] = ["Fish3"], ["StickyFishingBait"] = ["Fish4"], ["StingyFishingBait"] = ["Fish5"],
        ["HeavyFishingBait"] = ["Fish6", "Fish7"], ["MistyFishingBait"] = ["Fish8", "Fish9"], ["HotFishingBait"] = ["Fish10"], ["FrostyFishingBait"] = ["Fish11"]
    };
    /// <summary>
    /// A null bait is replaced before the lookup because Dictionary.TryGetValue throws on a null
    /// key.
    /// </summary>
    public static bool IsEligible(string baitPrefab, string speciesPrefab) => BaitSpecies.TryGetValue(baitPrefab ?? "", out var species) && species.Contains(speciesPrefab, StringComparer.Ordinal);
}

public sealed class FishingReservation
{
    public string CastId = "";
    public string PeerId = "";
    public string SpeciesId = "";
    public string BaitId = "";
    public long ExpiresUtcTicks;
    public FishingReservation Clone() => (FishingReservation)MemberwiseClone();
}

public sealed class FishCohort
{
    public int Count;
    public double AgeDays;
    public int Quality;
    /// <summary>
    /// Quality is passed through FishInheritance.ClampQuality, while count and age are stored as
    /// given.
    /// </summary>
    public FishCohort(int count, double ageDays, int quality = 1) { Count = count; AgeDays = ageDays; Quality = FishInheritance.ClampQuality(quality); }
}

public sealed class PondPopulation
{
    public string PondId = "";
    public int Capacity = 20;
    public long Revision;
    public long LastSimulatedUtcTicks;
    /// <summary>
    /// Starts at -1 rather than 0.
    /// </summary>
    public double LastWorldSeconds = -1;
    public int Feed;
    public readonly Dictionary<string, double> SpeciesProgressSeconds = new(StringComparer.Ordinal);
    public readonly Dictionary<string, double> SpawnProgressDays = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<FishCohort>> OffspringCohorts = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<int>> MatureOffspringQualities = new(StringComparer.Ordinal);
    public readonly Dictionary<string, SpeciesStock> Species = new(StringComparer.Ordinal);
    public readonly Dictionary<string, FishingReservation> FishingReservations = new(StringComparer.Ordinal);
    public readonly Dictionary<string, HarvestTicket> BasketReservations = new(StringComparer.Ordinal);
    public bool BalancedModelInitialized;
}

public static class PondEcology
{
    /// <summary>
    /// Splits the polygon into a fan of triangles from the first vertex and applies the shoelace
    /// formula, using index 0 as x and index 1 as z. For example, the square
    /// (0,0),(2,0),(2,2),(0,2) gives a sum of 4 + 4 = 8 and an area of 4. Taking the absolute value
    /// makes the winding order irrelevant.
    /// </summary>
    public static double PolygonArea(IList<double[]> vertices)
    {
        if (vertices == null || vertices.Count < 3) return 0;
        double sum = 0;
        double px = vertices[0][0], pz = vertices[0][1];
        for (int i = 1; i + 1 < vertices.Count; i++)
            sum += (vertices[i][0] - px) * (vertices[i + 1][1] - pz) - (vertices[i + 1][0] - px) * (vertices[i][1] - pz);
        return Math.Abs(sum) / 2.0;
    }

    public static int CapacityFromArea(double areaSquareMeters, double areaPerFish, int hardMaximum)
    {
        if (double.IsNaN(areaSquareMeters) || double.IsInfinity(areaSquareMeters) || areaSquareMeters <= 0 ||
            double.IsNaN(areaPerFish) || double.IsInfinity(areaPerFish) || areaPerFish <= 0) return 0;
        // Invalid input gives 0, and anything else gives at least 2, capped at max(2,
        // hardMaximum). For example, 45 m² at 10 m² per fish gives 4, and 5 m² gives 2.
        return Math.Max(2, Math.Min(Math.Max(2, hardMaximum), (int)Math.Min(int.MaxValue, Math.Floor(areaSquareMeters / areaPerFish))));
    }

    public static Dictionary<string, int> Occupancy(PondPopulation pond, IDictionary<string, int> physicalFish)
    {
        var occupied = new Dictionary<string, int>(StringComparer.Ordinal);
        // Physical fish of species the pond does not track keep their own count. Zero and negative
        // counts are dropped.
        if (physicalFish != null) foreach (var kv in physicalFish) if (kv.Value > 0) occupied[kv.Key] = kv.Value;
        foreach (var kv in pond.Species)
        {
            int physical = occupied.TryGetValue(kv.Key, out var p) ? p : 0;
            // Adults above the protected breeders count as virtual fish only when at least two
            // physical fish of that species exist.
            int virtualFish = physical >= 2 ? Math.Max(0, kv.Value.Adults - PondEngine.ProtectedBreeders) : 0;
            // Negative life-stage counts add nothing.
            int aggregates = Math.Max(0, kv.Value.Eggs) + Math.Max(0, kv.Value.Fry) + Math.Max(0, kv.Value.Juveniles);
            int total = physical + virtualFish + aggregates;
            if (total > 0) occupied[kv.Key] = total;
        }
        return occupied;
    }

    /// <summary>
    /// Drops null, empty and duplicate ids, sorts them ordinally and splits capacity evenly. The
    /// remainder goes to the first ids in that order. For example, a capacity of 20 for C, A, B
    /// gives A 7, B 7 and C 6. A negative capacity counts as 0.
    /// </summary>
    public static Dictionary<string, int> SpeciesQuotas(int capacity, IEnumerable<string> species)
    {
        var ordered = new List<string>();
        foreach (var id in species) if (!string.IsNullOrEmpty(id) && !ordered.Contains(id)) ordered.Add(id);
        ordered.Sort(StringComparer.Ordinal);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        if (ordered.Count == 0) return result;
        int baseCount = Math.Max(0, capacity) / ordered.Count, remainder = Math.Max(0, capacity) % ordered.Count;
        for (int i = 0; i < ordered.Count; i++) result[ordered[i]] = baseCount + (i < remainder ? 1 : 0);
        return result;
    }
}
