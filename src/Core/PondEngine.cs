/*
 * Tracks one pond's fish and the fishing casts reserved against it, all under a single lock.
 * ReserveCast picks a bait-eligible species with surplus above the protected breeders. Each cast
 * then ends in one of three ways: it is released, dropped by Expire, or committed by
 * CommitVerifiedCatch once a delivery callback succeeds. AdvanceWorld grows stock as aging cohorts
 * counted in game days, while Advance shifts stage counts once per real 30-minute cycle. Changes
 * to the pond bump its Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tallavia.FishFarming.Core;

public sealed class PondEngine
{
    /// <summary>
    /// Adults held back from fishing. Available subtracts them, and CommitVerifiedCatch refuses a
    /// catch unless the species has more adults than this.
    /// </summary>
    public const int ProtectedBreeders = 2;
    /// <summary>
    /// Cycle is the real-time step used by Advance; CastTtl is how long a reserved cast stays
    /// valid.
    /// </summary>
    public readonly TimeSpan Cycle = TimeSpan.FromMinutes(30), CastTtl = TimeSpan.FromMinutes(3);
    /// <summary>
    /// At 30 minutes per cycle, this caps one Advance call at 90 days of catch-up; any remaining
    /// backlog waits for later calls.
    /// </summary>
    public const int MaxSimulatedCyclesPerCall = 4320;
    /// <summary>
    /// Every public instance method takes this lock. ReserveCast calls Available and Expire while
    /// already holding it, which works because C# locks are re-entrant.
    /// </summary>
    private readonly object sync = new();
    private readonly Random random;
    /// <summary>
    /// A fixed seed makes species picks and inherited qualities repeat for the same sequence of
    /// calls.
    /// </summary>
    public PondEngine(int seed = 512)=>random=new Random(seed);
    /// <summary>
    /// Surplus is adults minus the 2 protected, minus the species' unexpired casts and its Reserved
    /// basket counts, floored at 0. Example: 7 adults, one live cast and a basket of 2 leave
    /// 7−2−1−2 = 2.
    /// </summary>
    public int Available(PondPopulation pond,string speciesId,long nowTicks){lock(sync){if(!pond.Species.TryGetValue(speciesId,out var s)) return 0;int reserved=pond.FishingReservations.Values.Count(r=>r.SpeciesId==speciesId&&r.ExpiresUtcTicks>nowTicks)+pond.BasketReservations.Values.Where(b=>b.SpeciesId==speciesId&&b.Status==HarvestStatus.Reserved).Sum(b=>b.Count);return Math.Max(0,s.Adults-ProtectedBreeders-reserved);}}
    /// <summary>
    /// Returns the chosen species id, or an upper-case code on failure. Stale casts are purged
    /// first. A repeated castId from the same peer returns its earlier species, and a peer may hold
    /// only one live cast. The species is drawn uniformly from those the bait allows that still
    /// have surplus.
    /// </summary>
    public string? ReserveCast(PondPopulation pond,string peerId,string baitPrefab,string castId,long nowTicks){lock(sync){if(string.IsNullOrWhiteSpace(peerId)||string.IsNullOrWhiteSpace(castId)||castId.Length>96)return"BAD_REQUEST";Expire(pond,nowTicks);if(pond.FishingReservations.TryGetValue(castId,out var existing))return existing.PeerId==peerId?existing.SpeciesId:"CAST_ID_CONFLICT";if(pond.FishingReservations.Values.Any(r=>r.PeerId==peerId&&r.ExpiresUtcTicks>nowTicks))return"ALREADY_FISHING";var species=pond.Species.Values.Select(s=>s.SpeciesId).Where(s=>SpeciesCatalog.IsEligible(baitPrefab,s)&&Available(pond,s,nowTicks)>0).ToList();if(species.Count==0)return"NO_ELIGIBLE_SURPLUS";string chosen=species[random.Next(species.Count)];pond.FishingReservations.Add(castId,new FishingReservation{CastId=castId,PeerId=peerId,BaitId=baitPrefab,SpeciesId=chosen,ExpiresUtcTicks=nowTicks+CastTtl.Ticks});pond.Revision++;return chosen;}}
    /// <summary>
    /// Only the owning peer can release a cast; expiry is not checked here.
    /// </summary>
    public bool ReleaseCast(PondPopulation pond,string peerId,string castId){lock(sync){if(!pond.FishingReservations.TryGetValue(castId,out var r)||r.PeerId!=peerId)return false;pond.FishingReservations.Remove(castId);pond.Revision++;return true;}}
    /// <summary>
    /// The delivery callback runs only after the reservation and breeder checks and before any
    /// change. If it returns false, the adult and the reservation both stay in place, so the catch
    /// can be retried until the cast expires.
    /// </summary>
    public bool CommitVerifiedCatch(PondPopulation pond,string peerId,string castId,long nowTicks,Func<string,string,string,bool> durableExactlyOnceFishDelivery){lock(sync){if(!pond.FishingReservations.TryGetValue(castId,out var r)||r.PeerId!=peerId||r.ExpiresUtcTicks<=nowTicks)return false;if(!pond.Species.TryGetValue(r.SpeciesId,out var s)||s.Adults<=ProtectedBreeders)return false;if(durableExactlyOnceFishDelivery==null||!durableExactlyOnceFishDelivery(peerId,r.SpeciesId,castId))return false;s.Adults--;pond.FishingReservations.Remove(castId);pond.Revision++;return true;}}
    /// <summary>
    /// Keys are collected first because removing from a dictionary while enumerating it throws.
    /// Revision rises once per call that removes anything.
    /// </summary>
    public void Expire(PondPopulation pond,long nowTicks){lock(sync){var expired=pond.FishingReservations.Where(r=>r.Value.ExpiresUtcTicks<=nowTicks).Select(r=>r.Key).ToList();foreach(var k in expired)pond.FishingReservations.Remove(k);if(expired.Count>0)pond.Revision++;}}
    /// <summary>
    /// For each species, index 0 is the egg interval and index 1 the maturity age, both in game
    /// days.
    /// </summary>
    private static readonly Dictionary<string,double[]> BalancedDays=new(StringComparer.Ordinal){["Fish1"]=[.5,1.5],["Fish2"]=[.5,1.5],["Fish3"]=[1,2.25],["Fish4"]=[1.25,2.5],["Fish5"]=[.75,1.75],["Fish6"]=[.75,2],["Fish7"]=[1,2.5],["Fish8"]=[1,2.25],["Fish9"]=[1.25,3],["Fish10"]=[1.75,4],["Fish11"]=[1.5,3.5],["Fish12"]=[1.25,3]};
    /// <summary>
    /// Unknown or null ids fall back to a 1.0-day interval here and 3.0 maturity days below.
    /// </summary>
    public static double EggIntervalDays(string speciesId)=>BalancedDays.TryGetValue(speciesId??"",out var d)?d[0]:1.0;
    public static double MaturityDays(string speciesId)=>BalancedDays.TryGetValue(speciesId??"",out var d)?d[1]:3.0;
    /// <summary>
    /// Egg interval × 1800 seconds, rounded; Fish4 gives 1.25 × 1800 = 2250.
    /// </summary>
    public static int CycleSecondsFor(string speciesId)=>(int)Math.Round(EggIntervalDays(speciesId)*1800d);
    /// <summary>
    /// Creates and stores an empty list on first use, so callers can add to the returned list
    /// directly.
    /// </summary>
    private static List<FishCohort> GetCohorts(PondPopulation pond,string speciesId){if(!pond.OffspringCohorts.TryGetValue(speciesId,out var list))pond.OffspringCohorts[speciesId]=list=new List<FishCohort>();return list;}
    /// <summary>
    /// Overwrites the stage counts from cohort ages: below a third of maturity counts as eggs,
    /// below two thirds as fry, and the rest as juveniles. For Fish1 (maturity 1.5), ages below 0.5
    /// are eggs and ages below 1.0 are fry.
    /// </summary>
    private static void RefreshStages(SpeciesStock stock,IEnumerable<FishCohort> cohorts,double maturityMultiplier=1.0){int eggs=0,fry=0,juv=0;double mature=MaturityDays(stock.SpeciesId)*maturityMultiplier;foreach(var c in cohorts){if(c.AgeDays<mature/3.0)eggs+=c.Count;else if(c.AgeDays<mature*2.0/3.0)fry+=c.Count;else juv+=c.Count;}stock.Eggs=eggs;stock.Fry=fry;stock.Juveniles=juv;}
    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries; the 1e-9 slack absorbs rounding
    /// from summed steps. Matured cohorts join Adults, and one clamped quality per fish is appended
    /// to MatureOffspringQualities.
    /// </summary>
    private static void AgeCohorts(PondPopulation pond,SpeciesStock stock,double days,double maturityMultiplier=1.0){var cohorts=GetCohorts(pond,stock.SpeciesId);double mature=MaturityDays(stock.SpeciesId)*maturityMultiplier;for(int i=cohorts.Count-1;i>=0;i--){var c=cohorts[i];c.AgeDays+=days;if(c.AgeDays+0.000000001>=mature){stock.Adults+=c.Count;if(!pond.MatureOffspringQualities.TryGetValue(stock.SpeciesId,out var matured))pond.MatureOffspringQualities[stock.SpeciesId]=matured=new List<int>();for(int q=0;q<c.Count;q++)matured.Add(FishInheritance.ClampQuality(c.Quality));cohorts.RemoveAt(i);pond.Revision++;}}int oldEggs=stock.Eggs,oldFry=stock.Fry,oldJuv=stock.Juveniles;RefreshStages(stock,cohorts,maturityMultiplier);if(oldEggs!=stock.Eggs||oldFry!=stock.Fry||oldJuv!=stock.Juveniles)pond.Revision++;}
    /// <summary>
    /// One-time conversion of plain stage counts into quality-1 cohorts placed at the start age of
    /// each stage. It applies only to species with no cohorts yet, and it clears
    /// SpeciesProgressSeconds before setting the flag.
    /// </summary>
    private static void EnsureBalancedModel(PondPopulation pond){if(pond.BalancedModelInitialized)return;foreach(var stock in pond.Species.Values){var c=GetCohorts(pond,stock.SpeciesId);if(c.Count==0){double mature=MaturityDays(stock.SpeciesId);if(stock.Eggs>0)c.Add(new FishCohort(stock.Eggs,0,1));if(stock.Fry>0)c.Add(new FishCohort(stock.Fry,mature/3.0,1));if(stock.Juveniles>0)c.Add(new FishCohort(stock.Juveniles,mature*2.0/3.0,1));}RefreshStages(stock,c);}pond.SpeciesProgressSeconds.Clear();pond.BalancedModelInitialized=true;}
    /// <summary>
    /// Integer pairs: 5 adults make 2, and negative counts give 0.
    /// </summary>
    public static int BreedingPairs(int adultCount)=>Math.Max(0,adultCount/2);
    /// <summary>
    /// Bad time input is ignored; a negative baseline or a backward clock only resets the baseline.
    /// Up to 8 days of elapsed time is walked in steps that end at the next spawn boundary, aging
    /// cohorts along the way. At each boundary, eggs are placed one at a time, round-robin from a
    /// Revision-based offset, while feed and capacity last. Each species is limited by its pairs
    /// from liveBreeders and its PondEcology quota, and qualities cycle through
    /// breederQualityPairs. After 256 species spawns, leftover time is handed back to
    /// LastWorldSeconds.
    /// </summary>
    public void AdvanceWorld(PondPopulation pond,double nowSeconds,IDictionary<string,int> liveBreeders,double dayLengthSeconds=1800d,IDictionary<string,int>? observedPhysicalFish=null,double eggIntervalMultiplier=1.0,int feedUnitsPerEgg=1,double maturityMultiplier=1.0,IDictionary<string,List<int[]>>? breederQualityPairs=null){lock(sync){if(double.IsNaN(nowSeconds)||double.IsInfinity(nowSeconds)||nowSeconds<0||double.IsNaN(dayLengthSeconds)||dayLengthSeconds<=0||double.IsInfinity(dayLengthSeconds))return;eggIntervalMultiplier=Math.Max(0.25,Math.Min(10.0,eggIntervalMultiplier));maturityMultiplier=Math.Max(0.25,Math.Min(10.0,maturityMultiplier));feedUnitsPerEgg=Math.Max(1,Math.Min(20,feedUnitsPerEgg));EnsureBalancedModel(pond);if(pond.LastWorldSeconds<0||nowSeconds<pond.LastWorldSeconds){pond.LastWorldSeconds=nowSeconds;return;}double elapsed=Math.Min(nowSeconds-pond.LastWorldSeconds,8d*dayLengthSeconds);if(elapsed<0.0000001)return;pond.LastWorldSeconds+=elapsed;double remainingDays=elapsed/dayLengthSeconds;var ids=pond.Species.Keys.OrderBy(v=>v,StringComparer.Ordinal).ToList();int iterations=256;while(remainingDays>0.000000001&&iterations>0){double step=remainingDays;foreach(string id in ids){pond.SpawnProgressDays.TryGetValue(id,out double progressed);step=Math.Min(step,Math.Max(0,EggIntervalDays(id)*eggIntervalMultiplier-progressed));}if(step>0){foreach(string id in ids){AgeCohorts(pond,pond.Species[id],step,maturityMultiplier);pond.SpawnProgressDays.TryGetValue(id,out var old);pond.SpawnProgressDays[id]=old+step;}remainingDays=Math.Max(0,remainingDays-step);}var spawners=new List<string>();foreach(string id in ids){pond.SpawnProgressDays.TryGetValue(id,out double progressed);if(progressed+0.000000001>=EggIntervalDays(id)*eggIntervalMultiplier)spawners.Add(id);}if(spawners.Count==0)break;foreach(string id in spawners)pond.SpawnProgressDays[id]=Math.Max(0,pond.SpawnProgressDays[id]-EggIntervalDays(id)*eggIntervalMultiplier);iterations-=spawners.Count;var countedSource=observedPhysicalFish??liveBreeders;var occupancy=PondEcology.Occupancy(pond,countedSource);int total=0;foreach(int v in occupancy.Values)total+=v;var speciesQuota=PondEcology.SpeciesQuotas(pond.Capacity,occupancy.Keys);var eligiblePairs=new Dictionary<string,int>(StringComparer.Ordinal);var qualityPairCursor=new Dictionary<string,int>(StringComparer.Ordinal);foreach(string id in spawners)eligiblePairs[id]=BreedingPairs(liveBreeders!=null&&liveBreeders.TryGetValue(id,out var authorized)?authorized:0);if(spawners.Count>1){int offset=(int)(Math.Abs(pond.Revision%spawners.Count));if(offset>0){var rotated=new List<string>(spawners.Count);for(int i=0;i<spawners.Count;i++)rotated.Add(spawners[(i+offset)%spawners.Count]);spawners=rotated;}}bool placedPass=true;while(placedPass&&pond.Feed>=feedUnitsPerEgg&&total<pond.Capacity){placedPass=false;foreach(string id in spawners){int eligiblePairCount=eligiblePairs[id];int occupied=0;int maxForSpecies=0;occupancy.TryGetValue(id,out occupied);speciesQuota.TryGetValue(id,out maxForSpecies);if(eligiblePairCount>0&&occupied<maxForSpecies&&total<pond.Capacity&&pond.Feed>=feedUnitsPerEgg){var stock=pond.Species[id];int quality=1;if(breederQualityPairs!=null&&breederQualityPairs.TryGetValue(id,out var qualityPairs)&&qualityPairs!=null&&qualityPairs.Count>0){qualityPairCursor.TryGetValue(id,out int qualityCursor);var parents=qualityPairs[qualityCursor%qualityPairs.Count];qualityPairCursor[id]=qualityCursor+1;if(parents!=null&&parents.Length>=2)quality=FishInheritance.RandomParentQuality(parents[0],parents[1],random);}GetCohorts(pond,id).Add(new FishCohort(1,0,quality));eligiblePairs[id]--;occupancy[id]=occupied+1;total++;pond.Feed-=feedUnitsPerEgg;pond.Revision++;RefreshStages(stock,GetCohorts(pond,id),maturityMultiplier);placedPass=true;}}}}if(remainingDays>0.000000001&&iterations<=0)pond.LastWorldSeconds-=remainingDays*dayLengthSeconds;}}
    /// <summary>
    /// A zero timestamp only sets the baseline. Each whole cycle moves juveniles to adults, fry to
    /// juveniles and eggs to fry. It then lays, per species, the smallest of its pairs, free
    /// capacity and feed. Pairs come from authorizedLiveBreeders when given (absent species get
    /// none), otherwise from Adults. Example: 5 adults, capacity 20, 12 fish and 1 feed lay
    /// min(2,8,1) = 1 egg. Only whole cycles advance the timestamp, so partial time carries over.
    /// </summary>
    public void Advance(PondPopulation pond,long nowTicks,IDictionary<string,int>? authorizedLiveBreeders=null){lock(sync){if(pond.LastSimulatedUtcTicks==0){pond.LastSimulatedUtcTicks=nowTicks;return;}if(nowTicks<=pond.LastSimulatedUtcTicks)return;long cappedElapsed=Math.Min(MaxSimulatedCyclesPerCall,(nowTicks-pond.LastSimulatedUtcTicks)/Cycle.Ticks);if(cappedElapsed==0)return;for(long tick=0;tick<cappedElapsed;tick++){int total=pond.Species.Values.Sum(s=>s.Adults+s.Juveniles+s.Fry+s.Eggs);foreach(var stock in pond.Species.Values){int juveniles=stock.Juveniles,fry=stock.Fry,eggs=stock.Eggs;stock.Adults+=juveniles;stock.Juveniles=fry;stock.Fry=eggs;stock.Eggs=0;}foreach(var stock in pond.Species.Values){int liveBreeders=authorizedLiveBreeders==null?BreedingPairs(stock.Adults):(authorizedLiveBreeders.TryGetValue(stock.SpeciesId,out var q)?BreedingPairs(q):0);int spawn=Math.Min(Math.Min(liveBreeders,Math.Max(0,pond.Capacity-total)),Math.Max(0,pond.Feed));stock.Eggs=spawn;pond.Feed-=spawn;total+=spawn;}}pond.LastSimulatedUtcTicks+=cappedElapsed*Cycle.Ticks;pond.Revision++;}}
}
