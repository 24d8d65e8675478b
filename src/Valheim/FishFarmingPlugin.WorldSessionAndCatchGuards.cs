/*
 * Manages a fish pond's per-world server session and gates every hand, inventory and rod removal
 * of a Fish. TryRegister runs once per world session. It decides the server role, builds a storage
 * folder from the world's uid, loads that world's boundary and ledgers, and registers the routed
 * RPC handlers. ResetWorldSession saves and then clears all of that, so the next world starts
 * empty. Harmony prefixes send each pickup or catch through CheckCatchPermission: the server
 * checks live counts and leases directly, while a client must first win a short permit from
 * OnCatchPermitRequest.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Tallavia.FishFarming.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim {
public sealed partial class FishFarmingPlugin : BaseUnityPlugin {
  /// <summary>
  /// Server side of the manager access handshake: the reply goes back only to the requesting peer,
  /// as the literal string ALLOW or DENY, which OnManagerAccessReply compares exactly.
  /// </summary>
  private void OnManagerAccessRequest(long sender, string ignored) {
    if (!isServer || ZRoutedRpc.instance == null) return;
    bool ok = IsAuthorizedPondPeer(sender);
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ManagerAccessReply,
      ok ? "ALLOW" : "DENY");
  }
  private void OnManagerAccessReply(long sender, string response) {
    // Replies are ignored unless they come from the server peer, so another client cannot open the
    // panel by sending ALLOW.
    if (isServer || sender != GetServerPeerId()) return;
    managerPermissionPending = false;
    managerPermissionGranted = response == "ALLOW";
    if (managerPermissionGranted) SetPanelVisible(true);
    else if (Time.unscaledTime - lastAccessDeniedNotice >= 3f) {
      lastAccessDeniedNotice = Time.unscaledTime;
      NotifyPlayer("Pond manager: your account is not authorized on the server", true);
    }
  }
  private void SetPanelVisible(bool open) {
    // Opening is refused when CanManagePond fails, while closing is always allowed; the visible
    // check then makes repeated calls with the same value no-ops.
    if (open && !CanManagePond()) return;
    if (visible == open) return;
    visible=open;
    if (open) {
      // The cursor state is captured before it is changed so that ReleaseCursor can restore
      // exactly what the game had; cursorStateCaptured marks that a restore is owed.
      previousCursorLockMode=Cursor.lockState; previousCursorVisible=Cursor.visible; cursorStateCaptured=true;
      // jotunnInputBlocked is set only after BlockInput succeeds, so ReleaseCursor never unblocks
      // input that this code did not block.
      try { GUIManager.BlockInput(true); jotunnInputBlocked = true; }
      catch (Exception ex) { Logger.LogWarning("Could not block camera input for F7: " + ex.Message); }
      Cursor.lockState=CursorLockMode.None; Cursor.visible=true;
      nextClientSnapshot=0f;
    } else ReleaseCursor();
  }
  /// <summary>
  /// Writes to Cursor only when the current value differs from unlocked and visible, and does
  /// nothing while the panel is closed.
  /// </summary>
  private void EnforceCursorVisible() {
    if (!visible) return;
    if (Cursor.lockState!=CursorLockMode.None) Cursor.lockState=CursorLockMode.None;
    if (!Cursor.visible) Cursor.visible=true;
  }
  private void ReleaseCursor() {
    // The flag is cleared before BlockInput(false) is called, so a failing release is logged once
    // and not retried.
    if (jotunnInputBlocked) {
      jotunnInputBlocked=false;
      try { GUIManager.BlockInput(false); }
      catch (Exception ex) { Logger.LogWarning("Could not release F7 input block: " + ex.Message); }
    }
    // With nothing captured, for example when the panel never opened, the cursor is left as it is.
    if (!cursorStateCaptured) return;
    cursorStateCaptured=false; Cursor.lockState=previousCursorLockMode; Cursor.visible=previousCursorVisible;
  }

  /// <summary>
  /// Runs only until registration succeeds and waits until both ZRoutedRpc and ZNet exist. The
  /// server role depends on world storage: if the world cannot be identified, isServer is forced
  /// false and registration is abandoned, which keeps one world from loading another world's saves.
  /// </summary>
  private void TryRegister() {
    if (registered || ZRoutedRpc.instance == null || ZNet.instance == null) return;
    isServer = ZNet.instance.IsServer();
    if (isServer && !PrepareWorldStorage()) {
      Logger.LogError("Cannot identify world. Pond state loading disabled rather than sharing saves across worlds.");
      isServer=false; return;
    }
    registeredZNet = ZNet.instance;
    // All eight handlers are registered before registered is set, so a later call does not
    // register them twice within the same session.
    ZRoutedRpc.instance.Register<string>(SnapshotRequest, OnSnapshotRequest);
    ZRoutedRpc.instance.Register<string>(SnapshotResponse, OnSnapshotResponse);
    ZRoutedRpc.instance.Register<string>(CatchPermitRequest, OnCatchPermitRequest);
    ZRoutedRpc.instance.Register<string>(CatchPermitReply, OnCatchPermitReply);
    ZRoutedRpc.instance.Register<string>(ZoneEditRequest, OnZoneEditRequest);
    ZRoutedRpc.instance.Register<string>(ZoneEditReply, OnZoneEditReply);
    ZRoutedRpc.instance.Register<string>(ManagerAccessRequest, OnManagerAccessRequest);
    ZRoutedRpc.instance.Register<string>(ManagerAccessReply, OnManagerAccessReply);
    registered = true;
    if (isServer) {
      // The saved pond and every ledger are loaded before the physical scan, so the scan, the
      // capacity recalculation and the breeding catch-up all work on this world's records. The
      // result is saved straight away.
      serverPond = LoadState(); LoadRegistry(); LoadBreederRecords(); LoadFeedLedger(); LoadFishStackLedger();
      if (serverPond != null) {
        ScanPhysicalFish();
        RecalculateEcologyCapacity();
        AdvanceWorldBreeding();
        SaveState();
        Logger.LogInfo("Fish pond state initialized at " + savePath);
      }
    }
  }

  /// <summary>
  /// Saves pond state and a dirty registry while the server paths still point at the old world,
  /// then clears every per-world cache, lease, pending request and HUD value. It resets registered
  /// to false so that TryRegister rebuilds the session for the next world.
  /// </summary>
  private void ResetWorldSession() {
    if (isServer && serverPond != null) SaveState();
    if (isServer && registryDirty) SaveRegistry();
    registered=false; managerPermissionGranted=false; managerPermissionPending=false; registeredZNet=null; isServer=false; serverPond=null; registryLoaded=false; registryDirty=false; breederRecordsLoaded=false; feedLedgerReady=false; fishStackLedgerReady=false; fishStackOriginal.Clear(); fishStackAttempts.Clear(); fishStackFirstSeen.Clear(); currentWorldKey=null; zonePath=null; worldZoneLoaded=false; zonePersistenceStatus="World zone not loaded."; lastSafeFishPositions.Clear(); lastContainmentZoneSignature=""; nextZoneSignatureRefresh=0f; cachedFishList=new Fish[0]; nextFishListRefresh=0f; nextContainmentCheck=0f; lastStablePresentFish.Clear(); missingFishScans.Clear(); pendingResetConfirmations.Clear(); catchLeases.Clear(); clientCatchPermits.Clear(); pendingCatchRequests.Clear(); pendingCatchFromRod.Clear(); resetExecutionPending=false; resetDeletionVerificationPending=false; resetRescanRequested=false; resetDeleteTargets.Clear(); resetFinalRequesterPeer=0L; resetRequesterPeer=0L; resetAwaitingConfirmation=false; registeredFish.Clear(); nextWorldGrowthTick=0f; activatedBreeders.Clear(); creditedDropIds.Clear(); ownedSeenPreviously.Clear(); removedOwnedFishSinceLoad = 0; simulationOffsetTicks=0L; lastPopulationSignature=""; recentPhysicalReleases.Clear(); lastNotifiedCounts.Clear(); hudCounts.Clear(); lastNotifiedFood=-1; hudPondCapacity=-1; nextSnapshotBroadcast=0f; nextVisualFeedRefresh=0f; cachedVisualFeed=new ItemDrop[0]; feedDropFirstSeen.Clear(); pondVertices.Clear(); hudVertices.Clear(); hudBreedingSpecies.Clear(); hudActiveBreederSpecies.Clear(); hudGrowthStages.Clear(); hudRegisteredBreederCounts.Clear(); hudSecondsToCycle=-1; DestroyPondBoundaryOutline(); changePendingSince.Clear(); changePendingCounts.Clear(); hudZoneKnown=false; populationBaselineReady=false; nextClientSnapshot=0f; InvalidatePondSectorCache(); snapshotRequestSentAt=-1f; lastSnapshotReceivedAt=-1f; remoteFeedOwnershipAttempts.Clear(); nextAdminEdit.Clear(); nextSnapshotReply.Clear(); remoteZoneStatus="Mark polygon corners by walking along the shore."; snapshot="World changed. Waiting for pond state...";
  }
  /// <summary>
  /// Reads the world uid by reflection. It first tries a parameterless GetWorldUID and falls back
  /// to the m_uid field of m_world. A missing uid, a uid of "0" or any exception gives null, which
  /// PrepareWorldStorage treats as an unknown world.
  /// </summary>
  private static string WorldIdentity(ZNet net) {
    if (net == null) return null;
    try {
      object uid = null;
      MethodInfo getter = AccessTools.Method(net.GetType(), "GetWorldUID", null, null);
      if (getter != null && getter.GetParameters().Length == 0) uid = getter.Invoke(net, null);
      if (uid == null || uid.ToString() == "0") {
        FieldInfo worldField = AccessTools.Field(net.GetType(), "m_world");
        object world = worldField == null ? null : worldField.GetValue(net);
        if (world != null) {
          FieldInfo uidField = AccessTools.Field(world.GetType(), "m_uid");
          if (uidField != null) uid = uidField.GetValue(world);
        }
      }
      return uid == null || uid.ToString()=="0" ? null : uid.ToString();
    } catch { return null; }
  }
  /// <summary>
  /// Hex-encodes the UTF-8 bytes of the id so it can be used as a folder name. For example, "12"
  /// becomes the bytes 0x31 0x32 and then "3132". A null or empty id gives null.
  /// </summary>
  private static string SafeWorldKey(string value) {
    if (string.IsNullOrEmpty(value)) return null;
    return BitConverter.ToString(Encoding.UTF8.GetBytes(value)).Replace("-", "");
  }
  private bool PrepareWorldStorage() {
    string id = WorldIdentity(ZNet.instance);
    // A null key makes storage preparation fail, and TryRegister then drops the server role.
    string key = SafeWorldKey(id); if (key == null) return false;
    currentWorldKey = key;
    string root = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_Worlds", key);
    try {
      Directory.CreateDirectory(root);
      // The previous paths are kept before they are reassigned, so the one-time migration can copy
      // the older files into the new world folder.
      string oldSave = savePath, oldRegistry = registryPath, oldBreeders = breederPath, oldFeed = feedLedgerPath;
      savePath = Path.Combine(root, "PondState.txt");
      registryPath = Path.Combine(root, "RegisteredFish.txt");
      breederPath = Path.Combine(root, "ActivatedBreeders.txt");
      feedLedgerPath = Path.Combine(root, "ConsumedDrops.txt");
      fishStackLedgerPath = Path.Combine(root, "FishStackSplits.txt");
      zonePath = Path.Combine(root, "PondZone.txt");
      // LoadWorldZone runs before the migration flag is cleared, so a world without PondZone.txt
      // can still keep the config's boundary when migration was requested. Its exceptions reach
      // the catch below and make this method return false.
      LoadWorldZone();
      if (allowLegacyMigration.Value) {
        // CopyLegacyIfNew never overwrites a file that already exists in the world folder, and the
        // flag is switched off and saved, so the copy happens at most once.
        CopyLegacyIfNew(oldSave, savePath); CopyLegacyIfNew(oldRegistry, registryPath); CopyLegacyIfNew(oldBreeders, breederPath); CopyLegacyIfNew(oldFeed, feedLedgerPath);
        allowLegacyMigration.Value=false; Config.Save();
        Logger.LogWarning("One-time legacy migration was requested for world " + id);
      }
      Logger.LogInfo("World-isolated pond storage: " + root); return true;
    } catch (Exception ex) { Logger.LogError("World storage initialization failed: " + ex); return false; }
  }
  private void LoadWorldZone() {
    // An empty zonePath throws, which PrepareWorldStorage turns into a storage failure and not a
    // zone taken from another world.
    worldZoneLoaded=false; pondVertices.Clear(); if (string.IsNullOrEmpty(zonePath)) throw new InvalidOperationException("Missing world-specific zone path");
    if (!File.Exists(zonePath)) {
      // A brand-new world must not inherit its geometry from the server
      // config: coordinates are world-specific.  Leave containment disabled
      // until this world gets its own F7 boundary mark.
      if (!allowLegacyMigration.Value) {
        zoneEnabled.Value=false;
        zonePersistenceStatus="New world: boundary disabled. Mark pond center in F7.";
      } else zonePersistenceStatus="Imported existing pond boundary from server config.";
      // The fresh file is written at once, so the next load of this world reads its own
      // PondZone.txt.
      worldZoneLoaded=true; SaveWorldZone(); return;
    }
    string[] lines=File.ReadAllLines(zonePath);
    if (lines.Length<7 || lines[0]!="POND|"+pondId.Value || !lines[1].StartsWith("ENABLED|", StringComparison.Ordinal))
      throw new InvalidDataException("World pond-zone metadata invalid; refusing to use another pond's coordinates");
    zoneEnabled.Value=lines[1]=="ENABLED|1";
    zoneX.Value=ParseZoneNumber(lines[2], "X"); zoneY.Value=ParseZoneNumber(lines[3], "Y"); zoneZ.Value=ParseZoneNumber(lines[4], "Z");
    // Radius is clamped to 2–100 and height to 1–100. A stored radius of 0.5, for example, loads
    // as 2.
    zoneRadius.Value=Mathf.Clamp(ParseZoneNumber(lines[5], "RADIUS"), 2f, 100f);
    zoneHeight.Value=Mathf.Clamp(ParseZoneNumber(lines[6], "HEIGHT"), 1f, 100f);
    pondVertices.Clear();
    for (int i=7;i<lines.Length;i++) {
      if (!lines[i].StartsWith("VERTEX|", StringComparison.Ordinal)) throw new InvalidDataException("Invalid polygon vertex entry");
      string[] p=lines[i].Split('|');
      if (p.Length!=3 || pondVertices.Count>=48) throw new InvalidDataException("Invalid polygon vertex count");
      // The X| and Z| prefixes are added back so ParseZoneNumber can apply the same label check it
      // uses for the header lines.
      pondVertices.Add(new Vector2(ParseZoneNumber("X|"+p[1], "X"), ParseZoneNumber("Z|"+p[2], "Z")));
    }
    // The polygon must have either no vertices or at least three; one or two points are rejected.
    // More than 48 are refused above.
    if (pondVertices.Count>0 && pondVertices.Count<3) throw new InvalidDataException("Polygon needs at least three points");
    worldZoneLoaded=true;
    // A center within 0.01 of the origin on both X and Z is treated as unset. It is rebuilt from
    // the vertices and saved, so the HUD proximity check has a real center.
    if (pondVertices.Count>=3 && Mathf.Abs(zoneX.Value)<0.01f && Mathf.Abs(zoneZ.Value)<0.01f) {
      UpdatePolygonCenter(true);
      SaveWorldZone();
      Logger.LogInfo("Migrated polygon center from shoreline vertices for HUD proximity.");
    }
    zonePersistenceStatus="Boundary loaded from this world's PondZone.txt.";
  }
  /// <summary>
  /// Sets the center to the plain average of the vertices. For example, (0,0), (4,0), (4,4) and
  /// (0,4) give (2,2). Without force it only updates while the zone is enabled.
  /// </summary>
  private void UpdatePolygonCenter(bool force=false) {
    if (pondVertices.Count<3) return;
    if (!force && !zoneEnabled.Value) return;
    float sumX=0f, sumZ=0f;
    foreach (Vector2 point in pondVertices) { sumX+=point.x; sumZ+=point.y; }
    zoneX.Value=sumX/pondVertices.Count;
    zoneZ.Value=sumZ/pondVertices.Count;
  }
  private static float ParseZoneNumber(string line, string label) {
    if (!line.StartsWith(label+"|", StringComparison.Ordinal)) throw new InvalidDataException("Missing "+label);
    // Parsing uses InvariantCulture, matching the round-trip "R" format that SaveWorldZone writes.
    // NaN and infinity are rejected after parsing.
    float value=float.Parse(line.Substring(label.Length+1), CultureInfo.InvariantCulture);
    if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Invalid "+label);
    return value;
  }
  private void SaveWorldZone() {
    // Only the server writes, and only after a load, so a failed or unfinished load cannot
    // overwrite the file.
    if (!isServer || !worldZoneLoaded || string.IsNullOrEmpty(zonePath)) return;
    List<string> lines=new List<string> {
      "POND|"+pondId.Value,
      "ENABLED|"+(zoneEnabled.Value?"1":"0"),
      "X|"+zoneX.Value.ToString("R",CultureInfo.InvariantCulture),
      "Y|"+zoneY.Value.ToString("R",CultureInfo.InvariantCulture),
      "Z|"+zoneZ.Value.ToString("R",CultureInfo.InvariantCulture),
      "RADIUS|"+zoneRadius.Value.ToString("R",CultureInfo.InvariantCulture),
      "HEIGHT|"+zoneHeight.Value.ToString("R",CultureInfo.InvariantCulture)
    };
    // Vertices are written only when there are at least three, which keeps the file valid under
    // the loader's rule of zero or at least three.
    if (pondVertices.Count>=3) foreach (Vector2 point in pondVertices) lines.Add("VERTEX|"+point.x.ToString("R",CultureInfo.InvariantCulture)+"|"+point.y.ToString("R",CultureInfo.InvariantCulture));
    string tmp=zonePath+".tmp";
    // The file is written to a .tmp first and then swapped in, keeping the previous version as
    // .bak. A failed write is logged and leaves the existing file in place.
    try { File.WriteAllLines(tmp, lines.ToArray()); if (File.Exists(zonePath)) File.Replace(tmp, zonePath, zonePath+".bak"); else File.Move(tmp, zonePath); }
    catch (Exception ex) { Logger.LogError("World zone write failed: "+ex); }
  }


  private static void CopyLegacyIfNew(string oldFile, string newFile) { if (File.Exists(oldFile) && !File.Exists(newFile)) File.Copy(oldFile, newFile); }
  /// <summary>
  /// A Harmony prefix that returns false skips Fish.Pickup; BeforeFishPickup returns
  /// CheckCatchPermission's answer.
  /// </summary>
  private void InstallPickupGuard() {
    try {
      MethodInfo target=AccessTools.Method(typeof(Fish), "Pickup");
      MethodInfo guard=AccessTools.Method(typeof(FishFarmingPlugin), nameof(BeforeFishPickup));
      if (target==null || guard==null) { Logger.LogWarning("Fish.Pickup not found; hand/rod pickup cannot be blocked by this pilot."); return; }
      harmony.Patch(target, prefix:new HarmonyMethod(guard));
      pickupGuardInstalled=true; Logger.LogInfo("Fish.Pickup reserve guard installed (host and snapshot-aware client pilot).");
    } catch (Exception ex) { Logger.LogWarning("Fish.Pickup guard unavailable: "+ex); }
  }
  private void InstallInventoryFishPickupGuard() {
    try {
      int patched=0;
      // Patches every Humanoid.Pickup overload whose first parameter is a GameObject. The count of
      // patched overloads is logged.
      foreach (MethodInfo method in typeof(Humanoid).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) {
        ParameterInfo[] parameters=method.GetParameters();
        if (method.Name!="Pickup" || parameters.Length==0 || parameters[0].ParameterType!=typeof(GameObject)) continue;
        harmony.Patch(method, prefix:new HarmonyMethod(AccessTools.Method(typeof(FishFarmingPlugin), nameof(BeforeInventoryFishPickup))));
        patched++;
      }
      Logger.LogInfo("Server-authorized inventory-fish pickup gates: "+patched);
    } catch (Exception ex) { Logger.LogWarning("Could not install inventory-fish pickup gate: "+ex); }
  }
  /// <summary>
  /// __0 binds to the patched method's first argument by position. Objects without a Fish component
  /// always pass, so ordinary pickups are not affected.
  /// </summary>
  private static bool BeforeInventoryFishPickup(GameObject __0) {
    FishFarmingPlugin plugin=activeInstance;
    if (plugin==null || __0==null) return true;
    Fish fish=__0.GetComponent<Fish>();
    return fish==null || plugin.CheckCatchPermission(fish, false);
  }
  private void InstallRodCatchGuard() {
    try {
      MethodInfo target=null;
      // Takes the first Catch method with at least two parameters whose first is a Fish. If none
      // is found, only the pickup guards stay in force.
      foreach (MethodInfo method in typeof(FishingFloat).GetMethods(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static)) {
        ParameterInfo[] parameters=method.GetParameters();
        if (method.Name=="Catch" && parameters.Length>=2 && parameters[0].ParameterType==typeof(Fish)) { target=method; break; }
      }
      if (target==null) { Logger.LogWarning("FishingFloat.Catch signature not found: fail-safe pond pickup still active, rod catch needs validation."); return; }
      harmony.Patch(target, prefix:new HarmonyMethod(AccessTools.Method(typeof(FishFarmingPlugin), nameof(BeforeRodCatch))));
      Logger.LogInfo("Server-permitted vanilla rod-catch gate installed.");
    } catch (Exception ex) { Logger.LogWarning("Could not install rod catch gate: "+ex); }
  }
  /// <summary>
  /// When no plugin instance is active, both prefixes let the original method run.
  /// </summary>
  private static bool BeforeRodCatch(Fish __0) { FishFarmingPlugin p=activeInstance; return p==null || p.CheckCatchPermission(__0, true); }
  private static bool BeforeFishPickup(Fish __instance) { FishFarmingPlugin p=activeInstance; return p==null || p.CheckCatchPermission(__instance, false); }
  /// <summary>
  /// Returns true to let the removal proceed. If protection is switched off, every fish is allowed.
  /// A client that registered but has received no snapshot yet is refused, and outside a known or
  /// enabled zone fish are allowed.
  /// </summary>
  private bool CheckCatchPermission(Fish fish, bool rod) {
    if (fish==null) return true;
    if (protectLastBreedingPair != null && !protectLastBreedingPair.Value) return true;
    if (!isServer && registered && lastSnapshotReceivedAt < 0f) return false;
    if (isServer ? !zoneEnabled.Value : !hudZoneKnown) return true;
    if (isServer) {
      string prefab = NormalizePrefabName(fish.gameObject.name);
      // The server blocks a removal if ShouldBlockFishRemoval says so, or if the fish is inside
      // the pond and ProtectBreederReserve flags the physical count together with the number of
      // unexpired leases for that species.
      bool removal = ShouldBlockFishRemoval(fish, prefab);
      int count = 0;
      physicalCounts.TryGetValue(prefab, out count);
      int leasedCount = 0;
      foreach (KeyValuePair<string, CatchLease> pair in catchLeases)
        if (pair.Value.Species == prefab && pair.Value.ExpiresAt > Time.unscaledTime) leasedCount++;
      if (IsInsidePond(fish.transform.position) && FishInheritance.ProtectBreederReserve(count, leasedCount))
        removal = true;
      if (removal) NotifyReserveDenied(prefab);
      return !removal;
    }
    // Clients allow fish outside the HUD zone. Inside it, a fish without a persistent id is
    // refused because no permit can be requested for it.
    if (!hudZoneKnown || !IsInsideHudZone(fish.transform.position)) return true;
    string id = GetPersistentFishId(fish);
    if (string.IsNullOrEmpty(id) || ZRoutedRpc.instance == null) return false;
    float expiry; float requestedAt;
    if (clientCatchPermits.TryGetValue(id, out expiry) && expiry > Time.unscaledTime) {
      // Re-read the live snapshot: a permit reply can outlive the remaining
      // fish in the same pond.  Never let the client spend beyond the owner's
      // current pre-allocated surplus.
      string species = NormalizePrefabName(fish.gameObject.name);
      int liveCount, allowed;
      // A cached permit is used only while the snapshot count still reaches the allowed figure and
      // stays above 2. Otherwise the permit and its allowed count are discarded and a new request
      // follows.
      if (hudCounts.TryGetValue(species, out liveCount) && permittedCounts.TryGetValue(id, out allowed) && liveCount >= allowed && liveCount > 2) return true;
      clientCatchPermits.Remove(id); permittedCounts.Remove(id);
    }
    // Requests for the same fish are throttled to one every 0.8 seconds. The pickup is still
    // refused for now; it can succeed on a later attempt once the reply has stored a permit.
    if (!pendingCatchRequests.TryGetValue(id, out requestedAt) || Time.unscaledTime-requestedAt>0.8f) {
      long peer=GetServerPeerId(); if (peer!=0L) { pendingCatchRequests[id]=Time.unscaledTime; pendingCatchFromRod[id]=rod; ZRoutedRpc.instance.InvokeRoutedRPC(peer, CatchPermitRequest, id); }
    }
    return false;
  }
  private void PruneCatchLeases() {
    // Iterates over a copy so entries can be removed safely. Leases are dropped when they expire
    // or when their fish is no longer in presentRegisteredFish.
    foreach (KeyValuePair<string,CatchLease> pair in new Dictionary<string,CatchLease>(catchLeases)) if (pair.Value.ExpiresAt <= Time.unscaledTime || !presentRegisteredFish.ContainsKey(pair.Key)) catchLeases.Remove(pair.Key);
  }
  private void OnCatchPermitRequest(long sender, string fishId) {
    // When the server is not ready, the zone is disabled or a reset is in progress, no reply is
    // sent at all, and the client keeps refusing the catch.
    if (!isServer || serverPond==null || !zoneEnabled.Value || ZRoutedRpc.instance == null || resetExecutionPending || resetDeletionVerificationPending) return;
    if (protectLastBreedingPair != null && !protectLastBreedingPair.Value) {
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, CatchPermitReply, "ALLOW|"+fishId);
      return;
    }
    string result="DENY";
    ZNetPeer peer = ZNet.instance==null ? null : ZNet.instance.GetPeer(sender);
    string species;
    // The id must be under 100 characters and belong to a present registered fish, and the
    // requesting peer must be ready. Its ZDO is looked up in the species' sector list by stable
    // hash and confirmed again through ZDOMan.
    if (peer!=null && peer.IsReady() && !string.IsNullOrEmpty(fishId) && fishId.Length<100 && presentRegisteredFish.TryGetValue(fishId, out species)) {
      ZDO target=null; List<ZDO> sourceSector;
      if (pondSectorPrefabs.TryGetValue(StringExtensionMethods.GetStableHashCode(species), out sourceSector)) foreach (ZDO candidate in sourceSector) if (candidate != null && candidate.IsValid() && candidate.m_uid.ToString()==fishId) { ZDO verified=ZDOMan.instance==null ? null : ZDOMan.instance.GetZDO(candidate.m_uid); if (verified==null || !verified.IsValid()) break; target=verified; break; }
      if (target!=null && IsInsidePond(target.GetPosition())) {
        Vector3 p=target.GetPosition(), r=peer.m_refPos; float dx=p.x-r.x, dz=p.z-r.z;
        // 900 is 30 squared, so the player's reference position must lie within 30 m of the fish
        // on the horizontal plane.
        if (dx*dx+dz*dz<=900f) {
          PruneCatchLeases();
          CatchLease current;
          if (catchLeases.TryGetValue(fishId, out current)) {
            int physical = 0, othersLeased = 0;
            physicalCounts.TryGetValue(species, out physical);
            foreach (CatchLease lease in catchLeases.Values)
              if (lease.Species == species && lease.Peer != sender) othersLeased++;
            // Renewal is allowed only for the lease holder, and only while the reserve still holds
            // when this lease and the other players' leases are counted together. A renewed lease
            // lasts another 8 seconds.
            bool remainsSafe = current.Peer == sender
              && !FishInheritance.ProtectBreederReserve(physical, othersLeased + 1);
            if (remainsSafe) {
              current.ExpiresAt = Time.unscaledTime + 8f;
              result = "ALLOW";
            } else catchLeases.Remove(fishId);
          }
          else {
            int count; physicalCounts.TryGetValue(species, out count);
            // At a live count of two or fewer, no parent is allocable.
            int reserve = Math.Max(0, count - 2);
            int leasedForSpecies = 0;
            foreach (CatchLease lease in catchLeases.Values) if (lease.Species==species) leasedForSpecies++;
            // Each player may hold only one outstanding catch ticket.
            bool samePlayerAlreadyHasTicket = false;
            foreach (CatchLease lease in catchLeases.Values) if (lease.Peer == sender) { samePlayerAlreadyHasTicket = true; break; }
            if (!samePlayerAlreadyHasTicket) {
              if (leasedForSpecies < reserve) { catchLeases[fishId]=new CatchLease{Peer=sender,Species=species,ExpiresAt=Time.unscaledTime+8f}; result="ALLOW"; }
              else result="RESERVE";
            } else result="RESERVE";
          }
        }
      }
    }
    // The reply is the result, a pipe and then the fish id, for example "ALLOW|<id>", sent only to
    // the requester.
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, CatchPermitReply, result+"|"+fishId);
  }

}
}
