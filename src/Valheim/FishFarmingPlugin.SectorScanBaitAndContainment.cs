/*
 * Keeps a cached, time-sliced snapshot of the network objects lying inside the configured pond,
 * and uses it to guard pond fish against fishing and to keep them inside the pond.
 * RefreshPondSectorCache walks the world sectors under the pond's bounding box a few per frame,
 * then swaps the results in and groups wanted prefabs by hash; CollectNetworkObjects reads that
 * snapshot. Harmony prefixes on Fish.TestBate and MessageHud.ShowMessage block bites on protected
 * fish and hide wrong-bait notices near the pond. EnforcePondContainment moves owned fish back to
 * their last safe position when they leave the zone or stay above water too long. Shared
 * polygon-or-circle geometry helpers serve all of these.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Tallavia.FishFarming.Core;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns whether a usable snapshot exists. On the first call after the refresh time, it
        /// sets up a sector cursor over the pond's bounds. Each later frame queries up to the
        /// per-frame budget of sectors. Only when every sector is done does it publish the new
        /// data. While a build runs, callers get the previous snapshot's validity.
        /// </summary>
        private bool RefreshPondSectorCache()
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null || !zoneEnabled.Value) return false;
            // Outside the refresh window with no build running, the existing snapshot is reused as
            // is.
            if (!sectorBuildInProgress && pondSectorCacheValid && Time.unscaledTime < nextPondSectorRefresh) return true;
            if (!sectorBuildInProgress && Time.unscaledTime < nextPondSectorRefresh) return pondSectorCacheValid;

            // Times the whole call, including filtering, for the slow-frame warning in finally.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (!sectorBuildInProgress)
                {
                    float minX, maxX, minZ, maxZ;
                    if (pondVertices.Count >= 3)
                    {
                        // Pond vertices are Vector2 whose y holds world z.
                        minX = maxX = pondVertices[0].x; minZ = maxZ = pondVertices[0].y;
                        foreach (Vector2 v in pondVertices) { minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x); minZ = Mathf.Min(minZ, v.y); maxZ = Mathf.Max(maxZ, v.y); }
                    }
                    else
                    {
                        // The circle fallback clamps the radius to 2–100, the same as
                        // IsInsidePond, so the box and the inside test agree.
                        float radius = Mathf.Clamp(zoneRadius.Value, 2f, 100f);
                        minX = zoneX.Value - radius; maxX = zoneX.Value + radius; minZ = zoneZ.Value - radius; maxZ = zoneZ.Value + radius;
                    }
                    // The 0.2 padding pulls in the neighbouring sector when a pond edge lies
                    // within 0.2 units of a sector border.
                    Vector2s minimum = ZoneSystem.GetZone(new Vector3(minX - 0.2f, 0f, minZ - 0.2f));
                    Vector2s maximum = ZoneSystem.GetZone(new Vector3(maxX + 0.2f, 0f, maxZ + 0.2f));
                    // Example: minimum (3,-2) and maximum (4,-1) give 2×2 = 4 sectors. More than
                    // 36 throws, and the catch keeps the prior snapshot and backs off 10 s.
                    int planned = (maximum.x - minimum.x + 1) * (maximum.y - minimum.y + 1);
                    if (planned < 1 || planned > 36) throw new InvalidOperationException("Pond spans an unsafe number of sectors: " + planned);
                    // The cursor advances y fastest and x outer; sectorMinY is kept so y can wrap.
                    sectorNextX = minimum.x; sectorNextY = minimum.y; sectorMinY = minimum.y;
                    sectorMaxX = maximum.x; sectorMaxY = maximum.y;
                    pendingSectorZdos.Clear(); sectorBuildWorstMs = 0f; sectorBuildInProgress = true;
                }
                // Allows at most one batch per frame, even when several CollectNetworkObjects
                // calls arrive in the same frame.
                if (lastSectorQueryFrame == Time.frameCount) return pondSectorCacheValid;
                lastSectorQueryFrame = Time.frameCount;
                SimulationDistance thisSectorOnly = new SimulationDistance(0, 0, true);
                // Example: a 4-sector pond with a budget of 3 finishes on the second frame.
                int budget = Mathf.Clamp(sectorsPerFrame.Value, 1, 3);
                for (int i = 0; i < budget && sectorBuildInProgress; i++)
                {
                    pondSectorScratch.Clear();
                    Stopwatch sectorWatch = Stopwatch.StartNew();
                    // The scratch list is cleared and reused for each sector; its contents are
                    // copied into pendingSectorZdos.
                    ZDOMan.instance.FindSectorObjects(new Vector2s(sectorNextX, sectorNextY), thisSectorOnly, pondSectorScratch, null);
                    sectorWatch.Stop();
                    // Records the slowest single sector query, not the sum.
                    sectorBuildWorstMs = Mathf.Max(sectorBuildWorstMs, (float)sectorWatch.Elapsed.TotalMilliseconds);
                    pendingSectorZdos.AddRange(pondSectorScratch);
                    // Example with y range -2..-1: after -1 the cursor wraps to -2 and x advances;
                    // passing sectorMaxX ends the build.
                    if (++sectorNextY > sectorMaxY) { sectorNextY = sectorMinY; sectorNextX++; }
                    if (sectorNextX > sectorMaxX) sectorBuildInProgress = false;
                }
                if (sectorBuildInProgress) return pondSectorCacheValid;
                // Published only after all sectors are collected, so readers never see a partly
                // built list.
                pondSectorZdos.Clear(); pondSectorZdos.AddRange(pendingSectorZdos); pendingSectorZdos.Clear();
                pondSectorPrefabs.Clear();
                // Counts the raw candidates before the prefab and pond filters.
                pondSectorCandidateCount = pondSectorZdos.Count;
                foreach (ZDO z in pondSectorZdos)
                {
                    // Keeps only valid ZDOs whose prefab hash is wanted and whose position is
                    // inside the pond.
                    if (z == null || !z.IsValid()) continue; int prefab = z.GetPrefab(); if (!pondWantedPrefabs.Contains(prefab)) continue; Vector3 p = z.GetPosition(); if (!IsInsidePond(p)) continue;
                    // Buckets are keyed by prefab hash, which CollectNetworkObjects looks up via
                    // the name's stable hash.
                    List<ZDO> bucket; if (!pondSectorPrefabs.TryGetValue(prefab, out bucket)) pondSectorPrefabs[prefab] = bucket = new List<ZDO>(); bucket.Add(z);
                }
                float refresh = Mathf.Clamp(pondSectorRefreshSeconds.Value, 1f, 10f);
                // Example: a 2 s setting with a worst query of 3 ms against a 2 ms threshold
                // stretches the interval to 5 s. The threshold never drops below 1 ms.
                if (sectorBuildWorstMs > Mathf.Max(1f, slowSectorQueryThresholdMs.Value)) refresh = Mathf.Max(refresh, 5f);
                nextPondSectorRefresh = Time.unscaledTime + refresh;
                pondSectorCacheValid = true;
                zdoScanReady = true;
                pondSectorScanCount++;
                lastPondSectorScanMs = sectorBuildWorstMs;
                worstPondSectorScanMs = Mathf.Max(worstPondSectorScanMs, sectorBuildWorstMs);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the in-progress build is abandoned, but pondSectorZdos and
                // pondSectorPrefabs from the last success stay untouched.
                sectorBuildInProgress = false;
                pendingSectorZdos.Clear();
                zdoScanReady = false;
                nextPondSectorRefresh = Time.unscaledTime + 10f;
                // The error log is throttled to once per 30 s.
                if (Time.unscaledTime > nextDedicatedFeedWarning)
                {
                    Logger.LogError("Time-sliced pond sector scan failed; prior snapshot preserved: " + ex);
                    nextDedicatedFeedWarning = Time.unscaledTime + 30f;
                }
                return pondSectorCacheValid;
            }
            finally
            {
                sw.Stop();
                double ms = sw.Elapsed.TotalMilliseconds;
                // Warns about a slow call at most once a minute.
                if (ms > Mathf.Max(1f, slowSectorQueryThresholdMs.Value) && Time.unscaledTime >= nextSlowQueryNotice)
                {
                    nextSlowQueryNotice = Time.unscaledTime + 60f;
                    Logger.LogWarning("Pond-sector frame budget used " + ms.ToString("F1", CultureInfo.InvariantCulture) + " ms. Consider slowing MaxSectorsPerFrame if terrain streaming stalls.");
                }
            }
        }
        /// <summary>
        /// The target is cleared first, so it is empty when false is returned. True with an empty
        /// target means a snapshot exists but holds none of that prefab. During a build the data
        /// comes from the previous snapshot.
        /// </summary>
        private bool CollectNetworkObjects(string prefabName, List<ZDO> target)
        {
            target.Clear();
            if (!RefreshPondSectorCache()) return false;
            List<ZDO> same;
            if (pondSectorPrefabs.TryGetValue(prefabName.GetStableHashCode(), out same)) target.AddRange(same);
            return true;
        }

        /// <summary>
        /// Adds a prefix to Fish.TestBate. A missing method only logs a warning, and
        /// vanillaBitePatchInstalled is set only after the patch succeeds.
        /// </summary>
        private void InstallVanillaBiteGuard()
        {
            try
            {
                MethodInfo original = AccessTools.Method(typeof(Fish), "TestBate");
                MethodInfo prefix = AccessTools.Method(typeof(FishFarmingPlugin), "BeforeFishTestsBait");
                if (original == null || prefix == null)
                {
                    Logger.LogWarning("Fish.TestBate not found; breeder hook protection unavailable in this Valheim build.");
                    return;
                }
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                vanillaBitePatchInstalled = true;
                Logger.LogInfo("Bait guard installed on Fish.TestBate (host and snapshot-aware client pilot).");
            }
            catch (Exception ex)
            { Logger.LogWarning("Could not install breeder bite guard: " + ex); }
        }

        private void InstallProtectedBaitMessageFilter()
        {
            int installed = 0;
            try
            {
                MethodInfo prefix = AccessTools.Method(typeof(FishFarmingPlugin), "BeforeVanillaBaitMessage");
                // Patches every instance ShowMessage overload whose first two parameters are
                // (MessageType, string), so the prefix's positional __0/__1 arguments line up. An
                // exception mid-loop leaves the overloads already patched in place.
                foreach (MethodInfo method in typeof(MessageHud).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "ShowMessage") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 2 || parameters[0].ParameterType != typeof(MessageHud.MessageType) || parameters[1].ParameterType != typeof(string)) continue;
                    harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                    installed++;
                }
                Logger.LogInfo("Pond wrong-bait noise filter installed on " + installed + " ShowMessage overload(s).");
            }
            catch (Exception ex)
            { Logger.LogWarning("Pond wrong-bait noise filter unavailable: " + ex); }
        }

        /// <summary>
        /// Null or empty gives false. Otherwise it matches the localization token anywhere,
        /// ignoring case, or the whole trimmed English text in either spelling.
        /// </summary>
        private static bool IsWrongBaitNotice(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            string text = message.Trim();
            return text.IndexOf("$msg_fishing_wrongbait", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(text, "It's not taking the bait", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "Its not taking the bait", StringComparison.OrdinalIgnoreCase);
        }

        private static bool BeforeVanillaBaitMessage(MessageHud.MessageType __0, ref string __1)
        {
            FishFarmingPlugin plugin = activeInstance;
            // A Harmony prefix returning false skips ShowMessage, so the notice is hidden only
            // when a plugin instance exists, the text is a wrong-bait notice and the player is
            // near the pond.
            return plugin == null || !IsWrongBaitNotice(__1) || !plugin.IsPlayerNearPond();
        }

        /// <summary>
        /// Finds the closest active float within 12 units (compared squared, 144) whose network
        /// data carries a bait name. Floats without bait are skipped and do not narrow the search.
        /// The float list is re-scanned at most once per second.
        /// </summary>
        private string BaitOnNearestFloat(Vector3 fishPosition)
        {
            float bestDistance = 12f * 12f;
            string bestBait = null;
            if (Time.unscaledTime >= nextFishingFloatRefresh)
            {
                nextFishingFloatRefresh = Time.unscaledTime + 1f;
                cachedFishingFloats = FindObjectsByType<FishingFloat>(FindObjectsSortMode.None);
            }
            foreach (FishingFloat f in cachedFishingFloats)
            {
                if (f == null || !f.gameObject.activeInHierarchy) continue;
                float dist = (f.transform.position - fishPosition).sqrMagnitude;
                if (dist >= bestDistance) continue;
                ZNetView zv = f.GetComponent<ZNetView>();
                ZDO zdo = zv == null ? null : zv.GetZDO();
                if (zdo == null) continue;
                string bait = zdo.GetString("bait", "");
                // When the "bait" key yields nothing, it reads FishingFloat's static int s_bait by
                // reflection and calls ZDO.GetString(int, string) with it.
                if (string.IsNullOrEmpty(bait))
                {
                    FieldInfo baitIndexField = typeof(FishingFloat).GetField("s_bait", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (baitIndexField != null && baitIndexField.FieldType == typeof(int))
                    {
                        int baitIndex = (int)baitIndexField.GetValue(null);
                        MethodInfo getStringByIndex = typeof(ZDO).GetMethod("GetString", new Type[] { typeof(int), typeof(string) });
                        if (getStringByIndex != null) bait = (string)getStringByIndex.Invoke(zdo, new object[] { baitIndex, "" });
                    }
                }
                if (string.IsNullOrEmpty(bait)) continue;
                bestDistance = dist;
                bestBait = bait;
            }
            return bestBait;
        }
        /// <summary>
        /// Runs at most every 0.5 s. Clients act only if a snapshot arrived within the last 12 s.
        /// Each owned active float inside the HUD zone is inspected once, by instance ID, after its
        /// bait is known.
        /// </summary>
        private void CheckProtectedPairOnCast()
        {
            if (Application.isBatchMode || !registered || !hudZoneKnown || Player.m_localPlayer == null || !showPopulationToasts.Value || Time.unscaledTime < nextCastReserveProbe) return;
            nextCastReserveProbe = Time.unscaledTime + 0.5f;
            if (!isServer && (lastSnapshotReceivedAt < 0f || Time.unscaledTime - lastSnapshotReceivedAt > 12f))
                return;
            FishingFloat[] floats = FindObjectsByType<FishingFloat>(FindObjectsSortMode.None);
            foreach (FishingFloat f in floats)
            {
                if (f == null || !f.gameObject.activeInHierarchy) continue;
                ZNetView z = f.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                int id = f.GetInstanceID();
                if (inspectedLocalCastFloats.Contains(id)) continue;
                Vector3 p = f.transform.position;
                // Uses the HUD polygon when it has at least three vertices, otherwise the HUD
                // circle.
                bool insideZoneNow = hudVertices.Count >= 3 ? InsidePolygon(p.x, p.z, hudVertices) : new Vector2(p.x - hudZoneCenter.x, p.z - hudZoneCenter.z).sqrMagnitude <= hudZoneRadius * hudZoneRadius;
                if (!insideZoneNow) continue;
                string bait = BaitOnNearestFloat(p);
                if (string.IsNullOrEmpty(bait)) continue;
                // A float is marked only once bait is found, so a float without bait is retried on
                // the next probe. Past 512 entries the set is cleared, and floats still present
                // may be inspected again.
                inspectedLocalCastFloats.Add(id);
                if (inspectedLocalCastFloats.Count > 512) inspectedLocalCastFloats.Clear();
                bool reserveOnly = false;
                bool canCollapseToReserve = false;
                // The server counts physical fish; clients use counts from the HUD snapshot.
                Dictionary<string, int> protectedCounts = isServer ? physicalCounts : hudCounts;
                // Example: bait fits Fish1 with count 2 and Fish2 with count 0, so the reserve
                // notice is shown. If Fish2 had 3 instead, no notice. A count of 0 sets neither
                // flag.
                foreach (KeyValuePair<string, int> kvp in protectedCounts)
                {
                    if (!CanSpeciesTakeBait(kvp.Key, bait)) continue;
                    if (kvp.Value == 2) reserveOnly = true;
                    if (kvp.Value == 1 || kvp.Value > 2) canCollapseToReserve = true;
                }
                if (reserveOnly && !canCollapseToReserve)
                {
                    string protectedSpecies = null;
                    // Names the first species in dictionary enumeration order that has exactly 2
                    // and takes this bait.
                    foreach (KeyValuePair<string, int> kvp in protectedCounts)
                    {
                        if (kvp.Value == 2 && CanSpeciesTakeBait(kvp.Key, bait)) { protectedSpecies = kvp.Key; break; }
                    }
                    if (protectedSpecies != null) NotifyReserveDenied(protectedSpecies);
                }
            }
        }
        /// <summary>
        /// The bait name is normalized before comparison, each listed species accepts one bait, and
        /// unlisted species accept none.
        /// </summary>
        private static bool CanSpeciesTakeBait(string species, string rawBait)
        {
            if (string.IsNullOrEmpty(rawBait)) return false;
            string bait = NormalizePrefabName(rawBait);
            switch(species){case "Fish1":case "Fish2":return bait=="FishingBait";case "Fish3":case "Fish8":return bait=="FishingBaitOcean";case "Fish4":case "Fish4_cave":return bait=="FishingBaitCave";case "Fish5":return bait=="FishingBaitForest";case "Fish6":return bait=="FishingBaitSwamp";case "Fish7":return bait=="FishingBaitPlains";case "Fish9":case "Fish12":return bait=="FishingBaitMistlands";case "Fish10":return bait=="FishingBaitDeepNorth";case "Fish11":return bait=="FishingBaitAshlands";default:return false;}
        }
        /// <summary>
        /// Prefix on Fish.TestBate. It lets the original run unless ShouldBlockFishRemoval says
        /// otherwise; when blocked it always skips the original, notifying only if the nearest
        /// float's bait fits the species.
        /// </summary>
        private static bool BeforeFishTestsBait(Fish __instance)
        {
            FishFarmingPlugin plugin = activeInstance;
            if (plugin == null || __instance == null) return true;
            string species = NormalizePrefabName(__instance.gameObject.name);
            if (!plugin.ShouldBlockFishRemoval(__instance, species)) return true;
            string bait = plugin.BaitOnNearestFloat(__instance.transform.position);
            if (CanSpeciesTakeBait(species, bait)) plugin.NotifyReserveDenied(species);
            return false;
        }
        /// <summary>
        /// Even-odd ray test, where points on an edge (cross product under 1e-4 within the edge's
        /// box plus 0.001) count as inside. Example: square (0,0),(10,0),(10,10),(0,10) and point
        /// (5,5); only the edge at x=10 lies right of the point, one toggle, so inside. The
        /// division only runs when a.y and b.y straddle z, so they differ.
        /// </summary>
        private static bool InsidePolygon(float x, float z, List<Vector2> vertices)
        {
            if (vertices == null || vertices.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                Vector2 a = vertices[j], b = vertices[i];
                float dx = b.x - a.x, dz = b.y - a.y;
                if (Mathf.Abs((x - a.x) * dz - (z - a.y) * dx) < 0.0001f && x >= Mathf.Min(a.x, b.x) - 0.001f && x <= Mathf.Max(a.x, b.x) + 0.001f && z >= Mathf.Min(a.y, b.y) - 0.001f && z <= Mathf.Max(a.y, b.y) + 0.001f) return true;
                if ((a.y > z) != (b.y > z) && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Uses the configured zone, not the HUD zone; with the zone disabled nothing is inside.
        /// </summary>
        private bool IsInsidePond(Vector3 pos)
        {
            if (!zoneEnabled.Value) return false;
            if (pondVertices.Count >= 3) return InsidePolygon(pos.x, pos.z, pondVertices);
            float dx = pos.x - zoneX.Value, dz = pos.z - zoneZ.Value;
            float radius = Mathf.Clamp(zoneRadius.Value, 2f, 100f);
            return dx * dx + dz * dz <= radius * radius;
        }
        /// <summary>
        /// Ignores height; the radius is used unclamped, so callers clamp it.
        /// </summary>
        private static bool InsideHorizontalZone(Vector3 pos, Vector3 center, float radius, List<Vector2> vertices)
        {
            if (vertices != null && vertices.Count >= 3) return InsidePolygon(pos.x, pos.z, vertices);
            float dx = pos.x - center.x, dz = pos.z - center.z;
            return dx * dx + dz * dz <= radius * radius;
        }
        /// <summary>
        /// Refreshes every 2–10 s, so entries may be destroyed fish; callers check for null.
        /// </summary>
        private Fish[] GetCachedFishList()
        {
            if (Time.unscaledTime >= nextFishListRefresh || cachedFishList == null)
            {
                nextFishListRefresh = Time.unscaledTime + Mathf.Clamp(fishListRefreshSeconds.Value, 2f, 10f);
                cachedFishList = FindObjectsByType<Fish>(FindObjectsSortMode.None);
            }
            return cachedFishList;
        }
        /// <summary>
        /// Runs only where this instance owns the fish and the player is near the HUD zone. Each
        /// fish's last safe position is kept by persistent ID. A fish outside the zone is returned
        /// at once, while one inside but above water is returned only after the stranding grace.
        /// </summary>
        private void EnforcePondContainment()
        {
            if (containFish == null || !containFish.Value || !registered || ZNet.instance == null || ZNetScene.instance == null) return;
            if (!hudZoneKnown || !IsPlayerNearPond()) return;
            Vector3 center = hudZoneCenter;
            float radius = Mathf.Clamp(hudZoneRadius, 2f, 100f);
            List<Vector2> vertices = hudVertices;
            // Once a second, builds a round-trip string of centre, radius and vertices. When the
            // zone changes, stored safe positions and timers are dropped, since they may lie
            // outside the new zone.
            if (Time.unscaledTime >= nextZoneSignatureRefresh)
            {
                nextZoneSignatureRefresh = Time.unscaledTime + 1f;
                string zoneSignature = center.x.ToString("R", CultureInfo.InvariantCulture) + ":" + center.z.ToString("R", CultureInfo.InvariantCulture) + ":" + radius.ToString("R", CultureInfo.InvariantCulture) + ":" + string.Join(";", vertices.ConvertAll(v => v.x.ToString("R", CultureInfo.InvariantCulture) + "," + v.y.ToString("R", CultureInfo.InvariantCulture)).ToArray());
                if (zoneSignature != lastContainmentZoneSignature)
                {
                    lastContainmentZoneSignature = zoneSignature;
                    lastSafeFishPositions.Clear(); strandedFishSince.Clear();
                }
            }
            // Without a water height, every position counts as valid water and none counts as
            // above water.
            bool hasWater = TryGetWaterHeight(out float waterHeight);
            float aboveWaterTolerance = Mathf.Clamp(containmentAboveWaterTolerance.Value, 0.25f, 3f);
            float strandingGrace = Mathf.Clamp(containmentStrandingGrace.Value, 0.5f, 10f);
            float boundaryInset = Mathf.Clamp(containmentInset.Value, 0.1f, 2f);
            containmentSeen.Clear();
            foreach (Fish fish in GetCachedFishList())
            {
                if (fish == null || !fish.gameObject.activeInHierarchy) continue;
                ZNetView z = fish.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                string key = GetPersistentFishId(fish);
                if (string.IsNullOrEmpty(key)) continue;
                containmentSeen.Add(key);
                Vector3 p = fish.transform.position;
                bool inside = InsideHorizontalZone(p, center, radius, vertices);
                bool unseen = !lastSafeFishPositions.TryGetValue(key, out Vector3 safePosition);
                // Valid water means at least 0.25 below the surface.
                bool inValidWater = !hasWater || p.y <= waterHeight - 0.25f;
                bool safelyInside = inside && HorizontalBoundaryClearance(p, center, radius, vertices) >= boundaryInset;
                // First sighting only records a position and never moves the fish. A fish first
                // seen outside the safe area stays untracked until it is safely inside and
                // submerged.
                if (unseen)
                {
                    if (safelyInside && inValidWater) lastSafeFishPositions[key] = p;
                    continue;
                }
                bool aboveWater = hasWater && PondContainment.IsAboveWater(p.y, waterHeight, aboveWaterTolerance);
                // Inside and submerged clears the stranding timer. The safe position is updated
                // only when the fish also clears the inset and the 0.25 depth.
                if (inside && !aboveWater)
                {
                    strandedFishSince.Remove(key);
                    if (safelyInside && inValidWater) lastSafeFishPositions[key] = p;
                    continue;
                }
                // Example: grace 2 s, first seen above water at t=10, moved at t≥12.
                if (inside)
                {
                    if (!strandedFishSince.TryGetValue(key, out float first)) { strandedFishSince[key] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - first < strandingGrace) continue;
                }
                Vector3 returned = safePosition;
                // If the stored safe point is no longer in the zone, tracking is dropped without
                // moving the fish.
                if (!InsideHorizontalZone(returned, center, radius, vertices))
                {
                    lastSafeFishPositions.Remove(key); strandedFishSince.Remove(key); continue;
                }
                // With a water height, the return y comes from SafeReturnHeight; otherwise the
                // stored y is used.
                if (hasWater) returned.y = PondContainment.SafeReturnHeight(safePosition.y, waterHeight, 0.55f);
                Rigidbody body = fish.GetComponent<Rigidbody>();
                if (body != null)
                {
                    Vector3 velocity = body.linearVelocity;
                    Vector3 towardSafe = new Vector3(safePosition.x - p.x, 0f, safePosition.z - p.z);
                    // Horizontal velocity is turned toward the safe point at a speed clamped to
                    // 0.75–1.5 (horizontal speed 3 becomes 1.5). Vertical velocity is capped at 0
                    // so the fish cannot keep rising.
                    Vector3 corrected = towardSafe.sqrMagnitude > 0.001f
                        ? towardSafe.normalized * Mathf.Max(0.75f, Mathf.Min(1.5f, new Vector2(velocity.x, velocity.z).magnitude))
                        : new Vector3(velocity.x, 0f, velocity.z);
                    body.position = returned;
                    body.linearVelocity = new Vector3(corrected.x, Mathf.Min(0f, velocity.y), corrected.z);
                }
                // Also set on the transform so fish without a Rigidbody are moved.
                fish.transform.position = returned;
                strandedFishSince.Remove(key);
            }
            // Every 30 s, forgets fish that were not seen in this pass.
            if (Time.unscaledTime > nextContainmentPrune)
            {
                nextContainmentPrune = Time.unscaledTime + 30f;
                foreach (string key in new List<string>(lastSafeFishPositions.Keys))
                    if (!containmentSeen.Contains(key)) { lastSafeFishPositions.Remove(key); strandedFishSince.Remove(key); }
            }
        }
        /// <summary>
        /// Circle: radius minus distance from the centre, negative outside (radius 10, point 7 away
        /// gives 3). Polygon: shortest distance to any edge segment, never negative even outside.
        /// The segment parameter t is clamped to 0–1, and a tiny floor on length avoids dividing by
        /// zero for repeated vertices.
        /// </summary>
        private static float HorizontalBoundaryClearance(Vector3 pos, Vector3 center, float radius, List<Vector2> vertices)
        {
            if (vertices == null || vertices.Count < 3) return radius - new Vector2(pos.x - center.x, pos.z - center.z).magnitude;
            float best = float.MaxValue;
            Vector2 point = new Vector2(pos.x, pos.z);
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector2 a = vertices[i];
                Vector2 ab = vertices[(i + 1) % vertices.Count] - a;
                float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.00001f));
                best = Mathf.Min(best, Vector2.Distance(point, a + t * ab));
            }
            return best;
        }
        /// <summary>
        /// True when the point is inside the configured pond and at least margin from its edge; a
        /// margin of 0 or less skips the clearance check. The y of centre is ignored by the
        /// clearance.
        /// </summary>
        private bool SafePondSpawnPoint(Vector3 point, float margin)
        {
            if (!IsInsidePond(point)) return false;
            if (margin <= 0f) return true;
            Vector3 center = new Vector3(zoneX.Value, zoneY.Value, zoneZ.Value);
            return HorizontalBoundaryClearance(point, center, Mathf.Clamp(zoneRadius.Value, 2f, 100f), pondVertices) >= margin;
        }
    }
}
