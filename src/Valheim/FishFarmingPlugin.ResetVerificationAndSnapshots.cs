using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Tallavia.FishFarming.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim
{
public sealed partial class FishFarmingPlugin : BaseUnityPlugin
{
  void VerifyAndFinishPondReset()
  {
    // Each pass pushes the next pass one second ahead, whichever branch below returns.
    nextResetDeletionVerification = Time.unscaledTime + 1f;
    if (ZDOMan.instance == null) { FinishResetWithError("ZDO manager became unavailable; pond state not cleared"); return; }
    // Collects every tracked target whose ZDO still resolves and is valid; any survivor means the
    // deletion has not fully taken effect yet.
    List<ZDOID> remaining = new List<ZDOID>();
    foreach (ZDOID id in resetDeleteTargets) {
      ZDO current = ZDOMan.instance.GetZDO(id);
      if (current != null && current.IsValid()) remaining.Add(id);
    }
    if (remaining.Count > 0) {
      // After the deadline the reset is abandoned with state untouched; before it, each surviving
      // target gets another destroy attempt and the pass ends.
      if (Time.unscaledTime > resetDeletionDeadline) { FinishResetWithError(remaining.Count + " tracked network objects remain; reset NOT committed"); return; }
      foreach (ZDOID id in remaining) TryDestroyResetTarget(id);
      return;
    }
    if (!resetRescanRequested) {
      resetRescanRequested = true;
      // Tracking objects can be released while a streamed sector briefly remains in the cache.
      // Require one fresh whole-pond sector scan before committing empty ecological state.
      InvalidatePondSectorCache();
      return;
    }
    // A refresh that returns false, a build still in progress or an invalid cache all mean the
    // fresh scan is not ready, so the pass waits; it only fails once the deadline has passed.
    if (!RefreshPondSectorCache() || sectorBuildInProgress || !pondSectorCacheValid) {
      if (Time.unscaledTime > resetDeletionDeadline) FinishResetWithError("fresh post-deletion scan did not complete");
      return;
    }
    // Even with every tracked target gone, a valid fish or feed prefab still inside the pond
    // bounds blocks the commit, which catches physical objects the tracked list did not cover.
    int remainingPhysicalInsidePond = 0;
    foreach (ZDO candidate in pondSectorZdos)
      if (candidate != null && candidate.IsValid() && pondWantedPrefabs.Contains(candidate.GetPrefab()) && IsInsidePond(candidate.GetPosition()))
        remainingPhysicalInsidePond++;
    if (remainingPhysicalInsidePond > 0) { FinishResetWithError(remainingPhysicalInsidePond + " fish/feed ZDOs still appear in the pond after deletion"); return; }
    // The commit starts here: the ecological state is emptied, with feed 0 and the revision
    // incremented.
    serverPond.Species.Clear();
    serverPond.SpeciesProgressSeconds.Clear();
    serverPond.SpawnProgressDays.Clear();
    serverPond.OffspringCohorts.Clear();
    serverPond.MatureOffspringQualities.Clear();
    serverPond.BalancedModelInitialized = true;
    // LastWorldSeconds becomes -1 when no ZNet instance exists.
    serverPond.LastWorldSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : -1;
    serverPond.Feed = 0; serverPond.Revision++;
    registeredFish.Clear(); presentRegisteredFish.Clear(); presentUnregisteredFish.Clear(); lastStablePresentFish.Clear(); missingFishScans.Clear(); physicalCounts.Clear(); activatedBreeders.Clear(); ownedSeenPreviously.Clear();
    lastSafeFishPositions.Clear(); removedOwnedFishSinceLoad = 0; ownedFishPresent = 0; lastPopulationSignature = "";
    // Prevent a pre-reset pending baseline from being compared with the newly empty physical pond.
    populationBaselineReady = false;
    // The registry is marked dirty before the three stores are saved, so the saves write the
    // cleared in-memory state.
    registryDirty = true; SaveRegistry(); SaveBreederRecords(); SaveState();
    // Clearing the pending flag and the targets ends the verification cycle, and the cache is
    // invalidated again so the next scan starts from the emptied pond.
    resetDeletionVerificationPending = false; resetRescanRequested = false; resetDeleteTargets.Clear();
    InvalidatePondSectorCache();
    observed = FormatObserved(); registeredSummary = FormatRegistered();
    // nextSnapshotBroadcast is zeroed so the half-second throttle in BroadcastPondSnapshot cannot
    // skip this post-reset broadcast.
    UpdateLocalSnapshot(); nextSnapshotBroadcast = 0f; BroadcastPondSnapshot();
    string done = "OK: Reset verified. Removed " + resetFishTargetCount + " physical fish; food 0. Backup: " + resetBackupDirectory;
    resetStatus = done;
    Logger.LogWarning("Admin pond reset: " + done);
    // The requester is told the result only when a peer id was recorded; the id is then set to 0
    // so no later outcome is sent to it again.
    if (resetFinalRequesterPeer != 0 && ZRoutedRpc.instance != null)
      ZRoutedRpc.instance.InvokeRoutedRPC(resetFinalRequesterPeer, ZoneEditReply, done);
    resetFinalRequesterPeer = 0;
  }

  /// <summary>
  /// Aborts the reset. The verification flags, targets and cache are dropped, but pond, registry
  /// and saved data are not touched, so the pre-reset state stays in force.
  /// </summary>
  void FinishResetWithError(string reason)
  {
    resetDeletionVerificationPending = false; resetRescanRequested = false; resetDeleteTargets.Clear(); InvalidatePondSectorCache();
    string error = "WARNING: partial physical deletion: " + reason + ". State remains unchanged; inspect pond and retry.";
    resetStatus = error;
    Logger.LogError(error);
    if (resetFinalRequesterPeer != 0 && ZRoutedRpc.instance != null)
      ZRoutedRpc.instance.InvokeRoutedRPC(resetFinalRequesterPeer, ZoneEditReply, error);
    resetFinalRequesterPeer = 0;
  }

  void BroadcastPondSnapshot()
  {
    // Sends at most one broadcast per half second, and only from a server with a loaded pond.
    if (!isServer || serverPond == null || ZRoutedRpc.instance == null || Time.unscaledTime < nextSnapshotBroadcast) return;
    nextSnapshotBroadcast = Time.unscaledTime + 0.5f;
    // Peer id 0 is passed as the routed RPC target for the broadcast.
    SendSnapshotToPeer(0L);
  }

  void SendSnapshotToPeer(long sender)
  {
    if (!isServer || serverPond == null || ZRoutedRpc.instance == null) return;
    // The section order is population, physical scan, zone, registry, HUD. OnSnapshotResponse
    // reads the sections by index, so both ends must keep this order.
    string payload = FormatSnapshot(serverPond) + "\u001F" + FormatObserved() + "\u001F" + FormatZone() + "\u001F" + FormatRegistered() + "\u001F" + FormatHudPayload();
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, SnapshotResponse, payload);
  }

  void OnSnapshotRequest(long sender, string requestedPond)
  {
    if (!isServer || serverPond == null) return;
    // A PondId mismatch gets an ERROR: reply before the rate limit is checked, so these replies
    // are not throttled.
    if (!string.Equals(requestedPond, serverPond.PondId, StringComparison.Ordinal))
    {
      Logger.LogWarning("Snapshot requested for PondId '" + requestedPond + "' but server uses '" + serverPond.PondId + "'");
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, SnapshotResponse, "ERROR: PondId mismatch. Server=" + serverPond.PondId + " Client=" + requestedPond);
      return;
    }
    float allowed;
    // Each sender gets at most one reply per 0.6 seconds, tracked per peer id in
    // nextSnapshotReply.
    if (nextSnapshotReply.TryGetValue(sender, out allowed) && Time.unscaledTime < allowed) return;
    nextSnapshotReply[sender] = Time.unscaledTime + 0.6f;
    SendSnapshotToPeer(sender);
  }

  void OnSnapshotResponse(long sender, string payload)
  {
    // This handler runs on clients only, and it ignores any sender other than the current server
    // peer.
    if (isServer || ZRoutedRpc.instance == null) return;
    long server = GetServerPeerId();
    if (server == 0 || server != sender) return;
    lastSnapshotReceivedAt = Time.unscaledTime;
    // An ERROR: payload replaces both status and snapshot text and hides the HUD zone, so
    // IsPlayerNearPond returns false afterwards.
    if ((payload ?? "").StartsWith("ERROR:", StringComparison.Ordinal)) { status = payload; snapshot = payload; hudZoneKnown = false; return; }
    string[] parts = (payload ?? "").Split('\u001F');
    // Missing sections fall back to placeholder text. The HUD payload and the persistence note are
    // applied only when all five sections arrived.
    snapshot = parts.Length > 0 ? parts[0] : "No population returned";
    observed = parts.Length > 1 ? parts[1] : "No physical scan returned";
    zoneInfo = parts.Length > 2 ? parts[2] : "No pond boundary returned";
    registeredSummary = parts.Length > 3 ? parts[3] : "No registry information returned";
    if (parts.Length > 4) ReadRemoteHudPayload(parts[4]);
    if (parts.Length > 4) zonePersistenceStatus = "Boundary defined on the dedicated server; edits require server admin.";
    status = "Connected to dedicated server";
  }

  /// <summary>
  /// Returns this process's UID when hosting, the server peer's uid when connected, and 0
  /// otherwise; 0 makes OnSnapshotResponse drop every payload.
  /// </summary>
  static long GetServerPeerId()
  {
    if (ZNet.instance == null) return 0L;
    if (ZNet.instance.IsServer()) return ZNet.GetUID();
    ZNetPeer peer = ZNet.instance.GetServerPeer();
    return peer != null ? peer.m_uid : 0L;
  }

  string FormatZone()
  {
    if (!zoneEnabled.Value) return "No active pond zone; set center on local host or server config.";
    // The shape is reported as POLYGON with three or more vertices and CIRCLE otherwise. Numbers
    // use invariant culture with one decimal. The ecological space figure appears only on a server
    // with a loaded pond.
    return "Pond zone: " + pondId.Value + (pondVertices.Count >= 3 ? " | POLYGON " + pondVertices.Count + " corners" : " | CIRCLE") + " | Center: " + zoneX.Value.ToString("F1", CultureInfo.InvariantCulture) + ", " + zoneY.Value.ToString("F1", CultureInfo.InvariantCulture) + ", " + zoneZ.Value.ToString("F1", CultureInfo.InvariantCulture) + " | Radius: " + zoneRadius.Value.ToString("F1", CultureInfo.InvariantCulture) + " m | Vertical: +/-" + zoneHeight.Value.ToString("F1", CultureInfo.InvariantCulture) + " m" + (isServer && serverPond != null ? " | Ecological space: " + pondOccupiedSpaces + "/" + serverPond.Capacity : "");
  }

  static string SpeciesName(string prefab)
  {
    // Maps fish prefab names to display names. Fish4 and Fish4_cave share one name, and unknown
    // prefabs come back unchanged.
    switch (prefab)
    {
      case "Fish1": return "Perch"; case "Fish2": return "Pike"; case "Fish3": return "Tuna"; case "Fish4": case "Fish4_cave": return "Tetra";
      case "Fish5": return "Trollfish"; case "Fish6": return "Giant Herring"; case "Fish7": return "Grouper"; case "Fish8": return "Coral Cod";
      case "Fish9": return "Anglerfish"; case "Fish10": return "Northern Salmon"; case "Fish11": return "Magmafish"; case "Fish12": return "Pufferfish";
      default: return prefab;
    }
  }


  bool IsPlayerNearPond()
  {
    // Works on the client from the last zone the server sent. A negative pondHudDistance counts as
    // 0.
    if (!registered || !hudZoneKnown || Player.m_localPlayer == null) return false;
    Vector3 player = Player.m_localPlayer.transform.position;
    float allowance = Mathf.Max(0f, pondHudDistance.Value);
    float dx = player.x - hudZoneCenter.x, dz = player.z - hudZoneCenter.z;
    float maximumRadius = hudZoneRadius + allowance;
    // The vertical test only applies to circular zones; polygon zones are judged horizontally.
    if (hudVertices.Count < 3 && Mathf.Abs(player.y - hudZoneCenter.y) > hudZoneHeight + allowance) return false;
    // Inside the polygon counts as near. Otherwise the player must be within the allowance of some
    // edge; Vector2.y holds world z.
    if (hudVertices.Count >= 3)
    {
      if (InsidePolygon(player.x, player.z, hudVertices)) return true;
      float maximumSquared = allowance * allowance;
      for (int i = 0; i < hudVertices.Count; i++)
      {
        Vector2 a = hudVertices[i];
        Vector2 edge = hudVertices[(i + 1) % hudVertices.Count] - a;
        // The player is projected onto the edge and clamped to its endpoints. Example: edge (0,0)
        // to (10,0), player at (4,3), allowance 5 gives amount 0.4 and nearest point (4,0); the
        // squared distance 9 is at most 25, so the player is near. The 0.0001 floor avoids
        // dividing by zero when two vertices coincide.
        float amount = Mathf.Clamp01(((player.x - a.x) * edge.x + (player.z - a.y) * edge.y) / Mathf.Max(0.0001f, edge.sqrMagnitude));
        float x = a.x + amount * edge.x, z = a.y + amount * edge.y;
        if ((player.x - x) * (player.x - x) + (player.z - z) * (player.z - z) <= maximumSquared) return true;
      }
      return false;
    }
    // Circle case, horizontal distance only. Example: radius 10, allowance 5, dx 9, dz 12 gives
    // 225, which is at most 225, so the player is near.
    return dx * dx + dz * dz <= maximumRadius * maximumRadius;
  }

  /// <summary>
  /// Returns true only for two or more live adults with positive food; for example, 2 adults with 0
  /// food gives false.
  /// </summary>
  static bool IsHudBreedingActive(int liveRegisteredAdults, int food, SpeciesStock stages)
  {
    // Live registered adults define the parent quorum; younger stages do not gate breeding.
    return liveRegisteredAdults >= 2 && food > 0;
  }

  /// <summary>
  /// Builds the semicolon list: five raw zone numbers first, in round-trip R format so the client
  /// gets exact values, then KEY=value entries. Returns OFF when the zone is disabled.
  /// </summary>
  string FormatHudPayload()
  {
    if (!zoneEnabled.Value) return "OFF";
    List<string> parts = new List<string> {
      zoneX.Value.ToString("R", CultureInfo.InvariantCulture), zoneY.Value.ToString("R", CultureInfo.InvariantCulture), zoneZ.Value.ToString("R", CultureInfo.InvariantCulture),
      zoneRadius.Value.ToString("R", CultureInfo.InvariantCulture), zoneHeight.Value.ToString("R", CultureInfo.InvariantCulture)
    };
    // Vertices go out as PT=x,z.
    if (pondVertices.Count > 0) foreach (Vector2 v in pondVertices) parts.Add("PT=" + v.x.ToString("R", CultureInfo.InvariantCulture) + "," + v.y.ToString("R", CultureInfo.InvariantCulture));
    // Physical counts use the prefab name as an untagged key; the client treats every unrecognised
    // key as a count.
    foreach (KeyValuePair<string, int> entry in physicalCounts) parts.Add(entry.Key + "=" + entry.Value.ToString(CultureInfo.InvariantCulture));
    parts.Add("FEED=" + (serverPond == null ? 0 : serverPond.Feed).ToString(CultureInfo.InvariantCulture));
    parts.Add("FEEDMAX=" + EffectiveFeedCapacity.ToString(CultureInfo.InvariantCulture));
    if (serverPond != null)
    {
      parts.Add("PONDCAP=" + serverPond.Capacity.ToString(CultureInfo.InvariantCulture));
      parts.Add("PONDUSED=" + pondOccupiedSpaces.ToString(CultureInfo.InvariantCulture));
    }
    if (serverPond != null)
    {
      // Gives the seconds until the soonest activated breeder's next egg interval: remaining days
      // times day length, with 1800 s when EnvMan is absent. With no active breeder it sends -1.
      // Example: interval 2 days, progress 1.5, day 1800 s gives 900.
      double nextCycle = double.MaxValue;
      foreach (string breeder in activatedBreeders)
      {
        double progress; serverPond.SpawnProgressDays.TryGetValue(breeder, out progress);
        double dayLength = EnvMan.instance != null ? Math.Max(1.0, EnvMan.instance.m_dayLengthSec) : 1800.0;
        nextCycle = Math.Min(nextCycle, Math.Max(0, PondEngine.EggIntervalDays(breeder) - progress) * dayLength);
      }
      parts.Add("NEXTCYCLE=" + (nextCycle == double.MaxValue ? -1 : (int)Math.Ceiling(nextCycle)).ToString(CultureInfo.InvariantCulture));
      Dictionary<string, int> liveAdults = LiveBreederAdults();
      // Breeder names must be 1 to 31 characters, the same limit ReadRemoteHudPayload applies.
      foreach (string breeder in activatedBreeders) if (breeder.Length > 0 && breeder.Length < 32)
      {
        parts.Add("ACTIVE=" + breeder);
        int registeredCount; liveAdults.TryGetValue(breeder, out registeredCount);
        parts.Add("REGISTERED=" + breeder + "," + registeredCount.ToString(CultureInfo.InvariantCulture));
      }
      foreach (KeyValuePair<string, SpeciesStock> entry in serverPond.Species)
      {
        SpeciesStock stages = entry.Value;
        if (activatedBreeders.Contains(entry.Key))
          parts.Add("STAGE=" + entry.Key + "," + stages.Adults.ToString(CultureInfo.InvariantCulture) + "," + stages.Juveniles.ToString(CultureInfo.InvariantCulture) + "," + stages.Fry.ToString(CultureInfo.InvariantCulture) + "," + stages.Eggs.ToString(CultureInfo.InvariantCulture));
      }
    }
    Dictionary<string, int> occupancy = serverPond == null ? new Dictionary<string, int>(StringComparer.Ordinal) : PondEcology.Occupancy(serverPond, physicalCounts);
    if (serverPond != null)
    {
      Dictionary<string, int> liveAdults = LiveBreederAdults();
      foreach (string breeder in activatedBreeders)
      {
        int liveRegisteredAdults;
        liveAdults.TryGetValue(breeder, out liveRegisteredAdults);
        SpeciesStock stages;
        serverPond.Species.TryGetValue(breeder, out stages);
        int speciesSpaces = 0, quotaSpaces = 0;
        occupancy.TryGetValue(breeder, out speciesSpaces);
        speciesSpaceQuotas.TryGetValue(breeder, out quotaSpaces);
        // BREED is listed only when the breeding rule holds, the pond has free space and the
        // species is below its quota. A species with no quota entry reads 0 and is never listed.
        if (IsHudBreedingActive(liveRegisteredAdults, serverPond.Feed, stages) && pondOccupiedSpaces < serverPond.Capacity && speciesSpaces < quotaSpaces) parts.Add("BREED=" + breeder);
      }
    }
    return string.Join(";", parts.ToArray());
  }

  void ReadRemoteHudPayload(string payload)
  {
    // OFF clears every HUD collection, the feed and the capacities, and hides the boundary line.
    if (payload == "OFF") { hudZoneKnown = false; populationBaselineReady = false; hudCounts.Clear(); hudBreedingSpecies.Clear(); hudActiveBreederSpecies.Clear(); hudGrowthStages.Clear(); hudRegisteredBreederCounts.Clear(); hudSecondsToCycle = -1; if (pondBoundaryLine != null) pondBoundaryLine.enabled = false; hudFeed = -1; hudFeedCapacity = -1; hudPondCapacity = -1; return; }
    string[] parts = (payload ?? "").Split(';');
    // If there are fewer than five fields or any zone number fails to parse, the previous HUD
    // state is kept unchanged.
    if (parts.Length < 5) return;
    float x, y, z, radius, height;
    if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
        !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
        !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
        !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ||
        !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out height)) return;
    hudZoneCenter = new Vector3(x, y, z); hudZoneRadius = radius; hudZoneHeight = height; hudZoneKnown = true;
    Dictionary<string, int> parsed = new Dictionary<string, int>(StringComparer.Ordinal);
    // Per-payload collections are reset before parsing so stale entries disappear. hudFeed and
    // hudFeedCapacity are not reset and keep their last values when absent.
    hudVertices.Clear(); hudBreedingSpecies.Clear(); hudActiveBreederSpecies.Clear(); hudGrowthStages.Clear(); hudRegisteredBreederCounts.Clear(); hudSecondsToCycle = -1; hudPondCapacity = -1;
    for (int i = 5; i < parts.Length; i++)
    {
      int split = parts[i].IndexOf('=');
      // Entries without '=' or with an empty key are skipped.
      if (split <= 0) continue;
      string key = parts[i].Substring(0, split); int value;
      if (key == "ACTIVE")
      {
        string breeder = parts[i].Substring(split + 1);
        if (breeder.Length > 0 && breeder.Length < 32) hudActiveBreederSpecies.Add(breeder);
        continue;
      }
      if (key == "REGISTERED")
      {
        string[] fields = parts[i].Substring(split + 1).Split(',');
        int count;
        if (fields.Length == 2 && fields[0].Length > 0 && fields[0].Length < 32 &&
          int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) && count >= 0)
          hudRegisteredBreederCounts[fields[0]] = count;
        continue;
      }
      if (key == "STAGE")
      {
        string[] fields = parts[i].Substring(split + 1).Split(',');
        int adults, juveniles, fry, eggs;
        if (fields.Length == 5 && fields[0].Length > 0 && fields[0].Length < 32 &&
          int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out adults) && adults >= 0 &&
          int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out juveniles) && juveniles >= 0 &&
          int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out fry) && fry >= 0 &&
          int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out eggs) && eggs >= 0)
          hudGrowthStages[fields[0]] = eggs.ToString() + " eggs / " + fry.ToString() + " fry / " + juveniles.ToString() + " juveniles / " + adults.ToString() + " virtual adults";
        continue;
      }
      if (key == "BREED")
      {
        string breeder = parts[i].Substring(split + 1);
        if (breeder.Length > 0 && breeder.Length < 32) hudBreedingSpecies.Add(breeder);
        continue;
      }
      if (key == "PT")
      {
        string[] fields = parts[i].Substring(split + 1).Split(',');
        float px, pz;
        // Accepts at most 48 vertices; extra or malformed points are dropped.
        if (fields.Length == 2 && hudVertices.Count < 48 && float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out px) && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pz)) hudVertices.Add(new Vector2(px, pz));
        continue;
      }
      // Remaining keys need a non-negative integer. FEEDMAX and PONDCAP are floored at 1,
      // NEXTCYCLE is capped at 86400, PONDUSED is ignored and any other key becomes a physical
      // count.
      if (!int.TryParse(parts[i].Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0) continue;
      if (key == "FEED") hudFeed = value; else if (key == "FEEDMAX") hudFeedCapacity = Mathf.Max(1, value); else if (key == "PONDCAP") hudPondCapacity = Mathf.Max(1, value); else if (key == "PONDUSED") continue; else if (key == "NEXTCYCLE") hudSecondsToCycle = Math.Min(value, 86400); else parsed[key] = value;
    }
    OnNewAuthoritativeCounts(parsed);
    if (hudFeed >= 0)
    {
      // A food toast needs a previously known value, a change, toasts enabled and the player near
      // the pond. Example: a change from 5 to 8 shows +3.
      if (lastNotifiedFood >= 0 && hudFeed != lastNotifiedFood && showPopulationToasts.Value && IsPlayerNearPond())
      {
        int delta = hudFeed - lastNotifiedFood;
        QueuePondMessage("Pond food " + (delta > 0 ? "+" : "") + delta.ToString() + " | " + hudFeed.ToString() + "/" + Mathf.Max(1, hudFeedCapacity).ToString() + " available");
      }
      // Updated even when no toast is shown, so a change that happens while the player is away is
      // not reported later.
      lastNotifiedFood = hudFeed;
    }
  }

  /// <summary>
  /// Pairs live registered fish per species for inheritance. Fish are sorted by ordinal id and
  /// taken two at a time, and an odd last fish is left out. Unknown quality counts as 1. Example:
  /// ids a, b, c with qualities 2, 3, 1 give one pair [2,3].
  /// </summary>
  Dictionary<string, List<int[]>> LiveBreederQualityPairs()
  {
    Dictionary<string, List<KeyValuePair<string, int>>> bySpecies = new Dictionary<string, List<KeyValuePair<string, int>>>(StringComparer.Ordinal);
    foreach (KeyValuePair<string, string> entry in presentRegisteredFish)
    {
      List<KeyValuePair<string, int>> fish;
      if (!bySpecies.TryGetValue(entry.Value, out fish)) bySpecies[entry.Value] = fish = new List<KeyValuePair<string, int>>();
      int quality;
      if (!observedFishQuality.TryGetValue(entry.Key, out quality)) quality = 1;
      fish.Add(new KeyValuePair<string, int>(entry.Key, FishInheritance.ClampQuality(quality)));
    }
    Dictionary<string, List<int[]>> pairs = new Dictionary<string, List<int[]>>(StringComparer.Ordinal);
    foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> entry in bySpecies)
    {
      entry.Value.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));
      List<int[]> speciesPairs = new List<int[]>();
      for (int i = 0; i + 1 < entry.Value.Count; i += 2) speciesPairs.Add(new int[] { entry.Value[i].Value, entry.Value[i + 1].Value });
      if (speciesPairs.Count > 0) pairs[entry.Key] = speciesPairs;
    }
    return pairs;
  }

  /// <summary>
  /// Sets the quality, saves through a two-parameter SaveToZDO or a three-parameter one with int
  /// (passing -1), then loads into a clone to confirm the ZDO holds the value. No match, an
  /// exception or a mismatch returns false.
  /// </summary>
  static bool WriteAndVerifySpawnQuality(ItemDrop drop, ZDO zdo, int quality)
  {
    if (drop == null || drop.m_itemData == null || zdo == null) return false;
    quality = FishInheritance.ClampQuality(quality);
    drop.m_itemData.m_quality = quality;
    try
    {
      bool saved = false;
      foreach (MethodInfo method in typeof(ItemDrop).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
      {
        if (method.Name != "SaveToZDO") continue;
        ParameterInfo[] parameters = method.GetParameters();
        if (parameters.Length < 2 || parameters.Length > 3 || parameters[0].ParameterType != typeof(ItemDrop.ItemData) || parameters[1].ParameterType != typeof(ZDO)) continue;
        if (parameters.Length == 2) method.Invoke(null, new object[] { drop.m_itemData, zdo });
        else if (parameters[2].ParameterType == typeof(int)) method.Invoke(null, new object[] { drop.m_itemData, zdo, -1 });
        else continue;
        saved = true;
        break;
      }
      if (!saved) return false;
      ItemDrop.ItemData probe = drop.m_itemData.Clone();
      // The probe starts at quality 1, so a load that changes nothing only matches when the
      // requested quality is 1.
      probe.m_quality = 1;
      foreach (MethodInfo method in typeof(ItemDrop).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
      {
        if (method.Name != "LoadFromZDO") continue;
        ParameterInfo[] parameters = method.GetParameters();
        if (parameters.Length < 2 || parameters.Length > 3 || parameters[0].ParameterType != typeof(ItemDrop.ItemData) || parameters[1].ParameterType != typeof(ZDO)) continue;
        if (parameters.Length == 2) method.Invoke(null, new object[] { probe, zdo });
        else if (parameters[2].ParameterType == typeof(int)) method.Invoke(null, new object[] { probe, zdo, -1 });
        else continue;
        return probe.m_quality == quality;
      }
    }
    catch (Exception) { return false; }
    return false;
  }

  /// <summary>
  /// Tries three sources in turn: the ZDO decoded into a clone of the species template by
  /// LoadFromZDO, then the loaded fish's ItemDrop, then the ZDO's quality int. The default is 1 and
  /// every result is clamped. Reflection exceptions fall through to the next source.
  /// </summary>
  static int ReadFishQuality(ZDO zdo, Fish loaded = null, string species = null)
  {
    if (zdo != null && !string.IsNullOrEmpty(species) && ZNetScene.instance != null)
    {
      try
      {
        GameObject prefab = ZNetScene.instance.GetPrefab(species);
        ItemDrop fishTemplate = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (fishTemplate != null && fishTemplate.m_itemData != null)
        {
          ItemDrop.ItemData decoded = fishTemplate.m_itemData.Clone();
          foreach (MethodInfo method in typeof(ItemDrop).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
          {
            if (method.Name != "LoadFromZDO") continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length < 2 || parameters.Length > 3 || parameters[0].ParameterType != typeof(ItemDrop.ItemData) || parameters[1].ParameterType != typeof(ZDO)) continue;
            if (parameters.Length == 2) method.Invoke(null, new object[] { decoded, zdo });
            else if (parameters[2].ParameterType == typeof(int)) method.Invoke(null, new object[] { decoded, zdo, -1 });
            else continue;
            return FishInheritance.ClampQuality(decoded.m_quality);
          }
        }
      }
      catch (Exception) { }
    }
    if (loaded != null)
    {
      ItemDrop drop = loaded.GetComponent<ItemDrop>();
      if (drop != null && drop.m_itemData != null) return FishInheritance.ClampQuality(drop.m_itemData.m_quality);
    }
    return zdo == null ? 1 : FishInheritance.ClampQuality(zdo.GetInt("quality", 1));
  }

  /// <summary>
  /// Counts present registered fish for each activated breeder species; on clients the result is
  /// always empty.
  /// </summary>
  Dictionary<string, int> LiveBreederAdults()
  {
    Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
    if (!isServer) return counts;
    foreach (KeyValuePair<string, string> entry in presentRegisteredFish)
    {
      if (!activatedBreeders.Contains(entry.Value)) continue;
      int current; counts.TryGetValue(entry.Value, out current); counts[entry.Value] = current + 1;
    }
    return counts;
  }
}
}
