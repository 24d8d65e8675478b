/*
 * Counts the live fish inside the configured pond zone, keeps a per-pond registry of fish network
 * IDs and a list of breeder species on disk, and builds the status text shown for both.
 * ScanPhysicalFish is the hub. On a server with a ZDOMan it reads network objects per prefab, and
 * otherwise it walks the cached Fish components. It then bridges short gaps for registered fish,
 * auto-registers new IDs on the server, auto-activates breeders, and rebuilds summaries and
 * broadcasts a snapshot only when the population signature changes. Both files use a "POND|"
 * header line checked against the current pond ID, and saves write a .tmp file that replaces the
 * old file and keeps a .bak copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Tallavia.FishFarming.Core;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Refills the shared scan collections (physicalCounts, presentRegisteredFish,
        /// presentUnregisteredFish, observedFishQuality) and the derived summaries, then hands the
        /// counts to OnNewAuthoritativeCounts. Callers such as RegisterObservedFish,
        /// RecoverLegacyBreeders and ActivateBreederPairs rescan first and then read
        /// presentRegisteredFish straight afterwards.
        /// </summary>
        private void ScanPhysicalFish()
        {
            if (isServer && zoneEnabled.Value && ZDOMan.instance != null)
            {
                // When the server decides not to scan now, or the sector cache cannot be
                // refreshed, the method returns before anything is cleared, so the previous scan's
                // counts and summaries stay in effect.
                if (!ShouldScanNetworkPond() || !RefreshPondSectorCache())
                {
                    return;
                }
            }

            // Clearing only after the gate matters: clearing first would leave empty counts behind
            // whenever a network scan is skipped.
            physicalCounts.Clear();
            presentRegisteredFish.Clear();
            presentUnregisteredFish.Clear();
            observedFishQuality.Clear();

            // With no zone defined, the HUD values are reset to -1 and the baseline is marked not
            // ready. The method returns before OnNewAuthoritativeCounts, so no counts are
            // reported.
            if (!zoneEnabled.Value)
            {
                observed = FormatObserved();
                registeredSummary = FormatRegistered();
                lastPopulationSignature = "";
                hudZoneKnown = false;
                populationBaselineReady = false;
                hudCounts.Clear();
                hudFeed = -1;
                hudFeedCapacity = -1;
                hudPondCapacity = -1;
                return;
            }

            Vector3 center = new Vector3(zoneX.Value, zoneY.Value, zoneZ.Value);
            // Radius is forced into [2, 100] and height to at least 1; a configured radius of 150
            // is scanned as 100, and a height of 0 as 1.
            float radius = Mathf.Clamp(zoneRadius.Value, 2f, 100f);
            float height = Mathf.Max(1f, zoneHeight.Value);
            // Any change to centre, radius, height or any polygon vertex at two-decimal precision
            // alters this signature. That drops the population baseline and the pending-change
            // timers, so change detection restarts for the new shape.
            string zoneSignature = center.ToString("F2") + "|" + radius.ToString("F2") + "|" + height.ToString("F2") + "|"
                + string.Join(";", pondVertices.ConvertAll(v => v.ToString("F2")).ToArray());
            bool zoneChanged = zoneSignature != lastZoneSignature;
            lastZoneSignature = zoneSignature;
            if (zoneChanged)
            {
                populationBaselineReady = false;
                changePendingSince.Clear();
                changePendingCounts.Clear();
            }

            ownedFishPresent = 0;
            // Ordinal set of owned fish IDs seen in this scan, compared with the previous scan
            // further down to count departures.
            HashSet<string> ownedNow = new HashSet<string>(StringComparer.Ordinal);

            if (isServer && ZDOMan.instance != null)
            {
                // Counts every network object returned for the fish prefabs, including those
                // outside the polygon; it is only reported in the diagnostic log.
                lastNetworkFishCandidates = 0;
                foreach (string prefab in NetworkFishPrefabs)
                {
                    // networkZdos is a reused buffer, so it must be emptied before each prefab's
                    // collection; a prefab whose collection fails is skipped and adds nothing.
                    networkZdos.Clear();
                    if (!CollectNetworkObjects(prefab, networkZdos))
                    {
                        continue;
                    }
                    lastNetworkFishCandidates += networkZdos.Count;
                    foreach (ZDO zdo in networkZdos)
                    {
                        if (zdo == null || !zdo.IsValid() || !IsInsidePond(zdo.GetPosition()))
                        {
                            continue;
                        }
                        // On this path an object without a usable ID is neither counted nor
                        // tracked, because the count happens after the ID check.
                        string id = zdo.m_uid.ToString();
                        if (string.IsNullOrEmpty(id))
                        {
                            continue;
                        }
                        int count;
                        physicalCounts.TryGetValue(prefab, out count);
                        physicalCounts[prefab] = count + 1;
                        // A fish is owned only when both its origin pond tag and its origin world
                        // tag match this pond and world, so a tagged fish carried over from
                        // another world is not counted as owned.
                        if (zdo.GetString(OriginPondKey, "") == pondId.Value && zdo.GetString(OriginWorldKey, "") == currentWorldKey)
                        {
                            ownedFishPresent++;
                            ownedNow.Add(id);
                        }
                        // Quality is keyed by network ID and read from the ZDO alone, since no
                        // Fish component is available on this path.
                        observedFishQuality[id] = ReadFishQuality(zdo, null, prefab);
                        if (registeredFish.ContainsKey(id))
                        {
                            presentRegisteredFish[id] = prefab;
                        }
                        else
                        {
                            presentUnregisteredFish[id] = prefab;
                        }
                    }
                }
            }
            else
            {
                // Client and non-network path: only active Fish instances whose position lies
                // inside the pond are considered.
                foreach (Fish fish in GetCachedFishList())
                {
                    if (fish == null || !fish.gameObject.activeInHierarchy || !IsInsidePond(fish.transform.position))
                    {
                        continue;
                    }
                    // Instance names such as "Salmon(Clone)" are reduced to "Salmon" so counts
                    // group by prefab.
                    string prefab = NormalizePrefabName(fish.gameObject.name);
                    int count;
                    // Unlike the network path, a fish is counted here before its ID is checked, so
                    // a loaded fish without a valid ID still appears in physicalCounts but in
                    // neither present map.
                    physicalCounts.TryGetValue(prefab, out count);
                    physicalCounts[prefab] = count + 1;
                    string id = GetPersistentFishId(fish);
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }
                    // Ownership on this path comes from IsPondOffspring rather than from comparing
                    // origin tags directly.
                    if (IsPondOffspring(fish))
                    {
                        ownedFishPresent++;
                        ownedNow.Add(id);
                    }
                    observedFishQuality[id] = ReadFishQuality(fish.GetComponent<ZNetView>()?.GetZDO(), fish, prefab);
                    if (registeredFish.ContainsKey(id))
                    {
                        presentRegisteredFish[id] = prefab;
                    }
                    else
                    {
                        presentUnregisteredFish[id] = prefab;
                    }
                }
            }

            // Registered fish that vanish for up to two scans are still counted.
            foreach (KeyValuePair<string, string> stable in new Dictionary<string, string>(lastStablePresentFish))
            {
                // A fish seen again resets its miss counter.
                if (presentRegisteredFish.ContainsKey(stable.Key))
                {
                    missingFishScans.Remove(stable.Key);
                    continue;
                }
                int misses;
                missingFishScans.TryGetValue(stable.Key, out misses);
                // Trace for a fish present in scan N and absent after it: N+1 gives misses 1 and
                // it is kept, N+2 gives 2 and it is kept, N+3 gives 3 and it is dropped with its
                // counter removed. A fish removed from registeredFish is dropped at the first
                // miss.
                misses++;
                if (misses <= 2 && registeredFish.ContainsKey(stable.Key))
                {
                    missingFishScans[stable.Key] = misses;
                    // A bridged fish is written back as present and counted in physicalCounts, so
                    // the counts, the signature and the snapshot do not flicker for one or two
                    // scans.
                    presentRegisteredFish[stable.Key] = stable.Value;
                    int count;
                    physicalCounts.TryGetValue(stable.Value, out count);
                    physicalCounts[stable.Value] = count + 1;
                }
                else
                {
                    missingFishScans.Remove(stable.Key);
                }
            }

            // The stable set is rebuilt from presentRegisteredFish after bridging, so a bridged
            // fish stays in it and its miss counter can keep rising on the next scan.
            lastStablePresentFish.Clear();
            foreach (KeyValuePair<string, string> present in presentRegisteredFish)
            {
                lastStablePresentFish[present.Key] = present.Value;
            }

            // Every owned ID seen last scan but not now adds one departure. A fish that unloads,
            // reloads and unloads again is counted twice, which is why the summary does not treat
            // these as catches.
            foreach (string previous in ownedSeenPreviously)
            {
                if (!ownedNow.Contains(previous))
                {
                    removedOwnedFishSinceLoad++;
                }
            }
            ownedSeenPreviously.Clear();
            foreach (string id in ownedNow)
            {
                ownedSeenPreviously.Add(id);
            }

            // On the server with a loaded registry, every unregistered fish in the zone is
            // registered at once and treated as present. The registry is only marked dirty here
            // and is not written by this method.
            if (isServer && registryLoaded)
            {
                foreach (KeyValuePair<string, string> unregistered in presentUnregisteredFish)
                {
                    if (!registeredFish.ContainsKey(unregistered.Key))
                    {
                        registeredFish.Add(unregistered.Key, unregistered.Value);
                        presentRegisteredFish[unregistered.Key] = unregistered.Value;
                        registryDirty = true;
                    }
                }
                // After auto-registration the unregistered map is always empty on the server.
                presentUnregisteredFish.Clear();
            }

            // Runs after auto-registration so fish registered in this same scan already count
            // toward the two-per-species activation threshold.
            AutoActivatePresentBreeders();
            if (isServer)
            {
                RecalculateEcologyCapacity();
            }

            // Population signature: sorted registered IDs, then sorted "prefab=count" pairs. For
            // example, IDs b and a with three Salmon give "a;b|Salmon=3". Summaries are rebuilt
            // and the snapshot is broadcast only when it or the zone changes.
            List<string> ids = new List<string>(presentRegisteredFish.Keys);
            ids.Sort(StringComparer.Ordinal);
            List<string> counts = new List<string>();
            foreach (KeyValuePair<string, int> entry in physicalCounts)
            {
                counts.Add(entry.Key + "=" + entry.Value.ToString());
            }
            counts.Sort(StringComparer.Ordinal);
            string populationSignature = string.Join(";", ids.ToArray()) + "|" + string.Join(";", counts.ToArray());
            if (zoneChanged || populationSignature != lastPopulationSignature)
            {
                lastPopulationSignature = populationSignature;
                observed = FormatObserved();
                registeredSummary = FormatRegistered();
                if (isServer)
                {
                    UpdateLocalSnapshot();
                    BroadcastPondSnapshot();
                }
            }

            // Diagnostic log throttled to one line per 60 seconds of unscaled time, so it keeps
            // running while the game is paused or time-scaled.
            if (isServer && Time.unscaledTime >= nextZdoDiagnosticLog)
            {
                nextZdoDiagnosticLog = Time.unscaledTime + 60f;
                int feed = serverPond == null ? -1 : serverPond.Feed;
                Logger.LogInfo(
                    "Server ZDO fish scan: candidate=" + lastNetworkFishCandidates.ToString() +
                    ", insidePolygon=" + PhysicalTotal().ToString() +
                    ", registeredPresent=" + presentRegisteredFish.Count.ToString() +
                    ", feedCandidates=" + lastNetworkFeedCandidates.ToString() +
                    ", feed=" + feed.ToString() +
                    ", enumerationOK=" + zdoScanReady.ToString() +
                    ", sectorCandidates=" + pondSectorCandidateCount.ToString() +
                    ", sectorQueryMs=" + lastPondSectorScanMs.ToString("F2", CultureInfo.InvariantCulture) +
                    ", worstQueryMs=" + worstPondSectorScanMs.ToString("F2", CultureInfo.InvariantCulture) +
                    ", queries=" + pondSectorScanCount.ToString());
            }

            // Called on every completed scan with an enabled zone, whether or not the population
            // changed.
            OnNewAuthoritativeCounts(physicalCounts);
        }

        /// <summary>
        /// Returns the fish's ZDO uid as a string, or null when the fish, its ZNetView, a valid
        /// view, the ZDO, the m_uid field or a non-empty value is missing. The field is looked up
        /// by reflection over both public and non-public instance members.
        /// </summary>
        private string GetPersistentFishId(Fish fish)
        {
            if (fish == null)
            {
                return null;
            }
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return null;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return null;
            }
            FieldInfo uidField = typeof(ZDO).GetField("m_uid", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (uidField == null)
            {
                return null;
            }
            object uid = uidField.GetValue(zdo);
            string id = uid == null ? null : uid.ToString();
            return string.IsNullOrEmpty(id) ? null : id;
        }

        /// <summary>
        /// Manual registration: adds every loaded, active fish inside the pond whose ID is not yet
        /// registered. Fish already registered count as neither added nor skipped, and only fish
        /// without a valid ID count as skipped. It walks the cached Fish list even on the server,
        /// not the network objects.
        /// </summary>
        private void RegisterObservedFish()
        {
            if (!isServer || !zoneEnabled.Value || serverPond == null || !registryLoaded)
            {
                return;
            }
            int added = 0;
            int skipped = 0;
            foreach (Fish fish in GetCachedFishList())
            {
                if (fish == null || !fish.gameObject.activeInHierarchy || !IsInsidePond(fish.transform.position))
                {
                    continue;
                }
                string id = GetPersistentFishId(fish);
                if (string.IsNullOrEmpty(id))
                {
                    skipped++;
                }
                else if (!registeredFish.ContainsKey(id))
                {
                    registeredFish.Add(id, NormalizePrefabName(fish.gameObject.name));
                    added++;
                }
            }
            // When anything was added, the registry is saved immediately and the zone rescanned so
            // the present-registered view includes the new IDs. With nothing added, only the
            // summary text is rebuilt from the last scan.
            if (added > 0)
            {
                registryDirty = true;
                SaveRegistry();
                ScanPhysicalFish();
            }
            registeredSummary = FormatRegistered();
            registrationStatus = "Added " + added.ToString() + " new fish IDs; skipped " + skipped.ToString() + " without a valid network ID.";
            Logger.LogInfo("Pond fish tracking: " + registrationStatus);
        }

        /// <summary>
        /// Loads the registry once per successful load, because registryLoaded blocks later calls.
        /// The pond ID in use at load time is stored so SaveRegistry refuses to write while a
        /// different pond ID is configured. A missing file yields an empty, loaded registry.
        /// </summary>
        private void LoadRegistry()
        {
            if (registryLoaded)
            {
                return;
            }
            registryLoaded = true;
            registryPondId = pondId.Value;
            registeredFish.Clear();
            if (!File.Exists(registryPath))
            {
                registeredSummary = FormatRegistered();
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(registryPath))
                {
                    // Any POND line whose ID differs from the configured pond aborts the load. A
                    // file with no POND line at all is accepted.
                    if (line.StartsWith("POND|", StringComparison.Ordinal))
                    {
                        if (line.Substring(5) != pondId.Value)
                        {
                            throw new InvalidDataException("Registry pond ID mismatch");
                        }
                    }
                    else
                    {
                        string[] parts = line.Split('|');
                        // Only lines of exactly three '|' parts starting with FISH are read, so
                        // other lines are ignored. A later line for the same ID overwrites the
                        // earlier prefab.
                        if (parts.Length == 3 && parts[0] == "FISH")
                        {
                            registeredFish[parts[1]] = parts[2];
                        }
                    }
                }
                registeredSummary = FormatRegistered();
            }
            catch (Exception ex)
            {
                Logger.LogError("Fish registry read failed; refusing new registration: " + ex);
                registrationStatus = "Registry load error: registration disabled";
                // Failure leaves registryLoaded false, which makes registration, saving,
                // auto-registration and breeder activation return early, and lets a later call try
                // the load again. Entries read before the failure stay in registeredFish.
                registryLoaded = false;
            }
        }

        /// <summary>
        /// Writes the header and then one FISH line per registered ID. File.Replace swaps the temp
        /// file in and keeps the previous file as .bak; on the first save the temp file is simply
        /// moved into place.
        /// </summary>
        private void SaveRegistry()
        {
            if (!registryLoaded || registryPondId != pondId.Value)
            {
                return;
            }
            List<string> lines = new List<string> { "POND|" + pondId.Value };
            foreach (KeyValuePair<string, string> fish in registeredFish)
            {
                lines.Add("FISH|" + fish.Key + "|" + fish.Value);
            }
            string tempPath = registryPath + ".tmp";
            try
            {
                File.WriteAllLines(tempPath, lines.ToArray());
                if (File.Exists(registryPath))
                {
                    File.Replace(tempPath, registryPath, registryPath + ".bak");
                }
                else
                {
                    File.Move(tempPath, registryPath);
                }
                // The dirty flag is cleared only after a successful write. Errors are logged and
                // not rethrown, so the registry stays dirty and is written again on the next save.
                registryDirty = false;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not save fish tracking registry: " + ex);
            }
        }

        /// <summary>
        /// Builds the registry summary from the latest scan: present and historical totals,
        /// per-species present counts in ordinal order, and per activated breeder the live pairs
        /// computed by PondEngine.BreedingPairs over that species' registered present fish.
        /// </summary>
        private string FormatRegistered()
        {
            if (!registryLoaded)
            {
                return "Fish registry is not loaded on this host.";
            }
            SortedDictionary<string, int> perSpecies = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string species in presentRegisteredFish.Values)
            {
                int count;
                perSpecies.TryGetValue(species, out count);
                perSpecies[species] = count + 1;
            }
            List<string> lines = new List<string>
            {
                "Currently present & registered: " + presentRegisteredFish.Count.ToString(),
                "Historical registered IDs: " + registeredFish.Count.ToString()
            };
            foreach (KeyValuePair<string, int> entry in perSpecies)
            {
                lines.Add(SpeciesName(entry.Key) + ": " + entry.Value.ToString() + " currently present");
            }
            foreach (string breeder in activatedBreeders)
            {
                int present = 0;
                foreach (KeyValuePair<string, string> fish in presentRegisteredFish)
                {
                    if (fish.Value == breeder)
                    {
                        present++;
                    }
                }
                int pairs = PondEngine.BreedingPairs(present);
                // The first pair is labelled protected and the rest additional; if BreedingPairs
                // returns 3 this reads "1 protected + 2 additional = 3", and 0 pairs gives "0
                // protected + 0 additional = 0".
                lines.Add(SpeciesName(breeder) + ": " + (pairs > 0 ? 1 : 0).ToString() + " protected + " + Math.Max(0, pairs - 1).ToString() + " additional = " + pairs.ToString() + " active LIVE pairs (" + present.ToString() + " registered present)");
            }
            lines.Add("Pond-born fish currently loaded: " + ownedFishPresent.ToString());
            lines.Add("Pond-born fish left observation since load: " + removedOwnedFishSinceLoad.ToString() + " (NOT confirmed catches)");
            lines.Add("Fish origin tags survive unloading. Missing entities are not converted to fish items.");
            lines.Add("Reserve pickup guard: " + (pickupGuardInstalled ? "host pilot" : "not available") + ". Dedicated-server permit gate enabled; unmodded or modified clients not protected.");
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Loads breeder species once, following the registry pattern: a missing file means no
        /// breeders but a successful load, and a mismatching POND line aborts the load. On failure
        /// the flag drops back to false so saving and activation stay blocked, and species read
        /// before the bad line remain in activatedBreeders.
        /// </summary>
        private void LoadBreederRecords()
        {
            if (breederRecordsLoaded)
            {
                return;
            }
            breederRecordsLoaded = true;
            activatedBreeders.Clear();
            if (!File.Exists(breederPath))
            {
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(breederPath))
                {
                    if (line.StartsWith("POND|", StringComparison.Ordinal) && line.Substring(5) != pondId.Value)
                    {
                        throw new InvalidDataException("Breeder record pond mismatch");
                    }
                    // The species ID is everything after the 8-character "BREEDER|" prefix,
                    // including any further '|' characters.
                    if (line.StartsWith("BREEDER|", StringComparison.Ordinal))
                    {
                        activatedBreeders.Add(line.Substring(8));
                    }
                }
                breedingStatus = "Restored " + activatedBreeders.Count.ToString() + " active breeder species.";
            }
            catch (Exception ex)
            {
                breederRecordsLoaded = false;
                Logger.LogError("Breeder record read error: " + ex);
            }
        }

        /// <summary>
        /// Same temp-file and .bak scheme as SaveRegistry but without a catch, so I/O errors reach
        /// the caller. AutoActivatePresentBreeders and RecoverLegacyBreeders catch them;
        /// ActivateBreederPairs does not.
        /// </summary>
        private void SaveBreederRecords()
        {
            if (!breederRecordsLoaded)
            {
                return;
            }
            List<string> lines = new List<string> { "POND|" + pondId.Value };
            foreach (string breeder in activatedBreeders)
            {
                lines.Add("BREEDER|" + breeder);
            }
            File.WriteAllLines(breederPath + ".tmp", lines.ToArray());
            if (File.Exists(breederPath))
            {
                File.Replace(breederPath + ".tmp", breederPath, breederPath + ".bak");
                return;
            }
            File.Move(breederPath + ".tmp", breederPath);
        }

        /// <summary>
        /// Restores breeder activations from the older single file in the BepInEx config folder. A
        /// species listed there is reactivated only if the fresh scan finds at least two registered
        /// fish of it present. It only adds to activatedBreeders and does not create SpeciesStock
        /// entries in serverPond.
        /// </summary>
        private void RecoverLegacyBreeders()
        {
            if (!isServer || serverPond == null || !registryLoaded || !breederRecordsLoaded)
            {
                return;
            }
            string legacyPath = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_ActivatedBreeders.txt");
            if (!File.Exists(legacyPath))
            {
                breedingStatus = "Legacy activation file not found. Use Activate breeding pairs above.";
                return;
            }
            try
            {
                // Captured before the rescan because the rescan can auto-activate species, which
                // would otherwise hide them from the recovery count.
                HashSet<string> activeBeforeScan = new HashSet<string>(activatedBreeders, StringComparer.Ordinal);
                ScanPhysicalFish();
                Dictionary<string, int> perSpecies = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (string species in presentRegisteredFish.Values)
                {
                    int count;
                    perSpecies.TryGetValue(species, out count);
                    perSpecies[species] = count + 1;
                }
                string legacyPondId = null;
                HashSet<string> legacyBreeders = new HashSet<string>(StringComparer.Ordinal);
                foreach (string line in File.ReadAllLines(legacyPath))
                {
                    if (line.StartsWith("POND|", StringComparison.Ordinal))
                    {
                        // If the legacy file has several POND lines, the last one is the one
                        // checked.
                        legacyPondId = line.Substring(5);
                    }
                    if (line.StartsWith("BREEDER|", StringComparison.Ordinal))
                    {
                        legacyBreeders.Add(line.Substring(8));
                    }
                }
                if (legacyPondId == null || legacyPondId != pondId.Value)
                {
                    breedingStatus = "Recovery refused: legacy pond ID does not match this pond.";
                    return;
                }
                int recovered = 0;
                foreach (string species in legacyBreeders)
                {
                    int count;
                    // A species counts as recovered when it was not active before the rescan,
                    // also when the rescan itself auto-activated it.
                    if (perSpecies.TryGetValue(species, out count) && count >= 2 && !activeBeforeScan.Contains(species))
                    {
                        activatedBreeders.Add(species);
                        recovered++;
                    }
                }
                // Species activated by the rescan itself were already saved by
                // AutoActivatePresentBreeders, so a save here is needed only for species this
                // method added.
                if (recovered > 0)
                {
                    SaveBreederRecords();
                }
                breedingStatus = "Recovered " + recovered.ToString() + " active breeder species with >=2 registered present fish. Existing population untouched.";
                UpdateLocalSnapshot();
            }
            catch (Exception ex)
            {
                Logger.LogError("Legacy breeder recovery failed: " + ex);
                breedingStatus = "Legacy breeder recovery failed; check LogOutput.log.";
            }
        }

        /// <summary>
        /// Activates every species with two or more registered present fish that is not yet a
        /// breeder, seeding a SpeciesStock with two adults only where the pond has no stock for it;
        /// existing stock is left as is.
        /// </summary>
        private void AutoActivatePresentBreeders()
        {
            if (!isServer || serverPond == null || !registryLoaded || !breederRecordsLoaded)
            {
                return;
            }
            Dictionary<string, int> perSpecies = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string species in presentRegisteredFish.Values)
            {
                int count;
                perSpecies.TryGetValue(species, out count);
                perSpecies[species] = count + 1;
            }
            List<string> newBreeders = new List<string>();
            foreach (KeyValuePair<string, int> entry in perSpecies)
            {
                if (entry.Value >= 2 && !activatedBreeders.Contains(entry.Key))
                {
                    newBreeders.Add(entry.Key);
                }
            }
            if (newBreeders.Count == 0)
            {
                return;
            }
            foreach (string species in newBreeders)
            {
                SpeciesStock stock;
                if (!serverPond.Species.TryGetValue(species, out stock))
                {
                    serverPond.Species.Add(species, new SpeciesStock { SpeciesId = species, Adults = 2 });
                }
                activatedBreeders.Add(species);
            }
            // The revision is bumped once per batch, before persisting, so the in-memory
            // activation and revision stand even if saving fails.
            serverPond.Revision++;
            breedingStatus = "Auto-activated " + string.Join(", ", newBreeders.ToArray()) + " from two or more registered live fish per species.";
            try
            {
                SaveBreederRecords();
                SaveState();
                Logger.LogInfo(breedingStatus);
            }
            catch (Exception ex)
            {
                Logger.LogError("Auto-activated breeders but could not persist records: " + ex);
                breedingStatus += " WARNING: persistence failed; check LogOutput.log.";
            }
        }

        /// <summary>
        /// Manual activation over the same two-fish rule, working on freshly scanned registered
        /// fish and saving records, revision and state only when this loop itself adds species.
        /// </summary>
        private void ActivateBreederPairs()
        {
            if (!isServer || serverPond == null || !registryLoaded || !breederRecordsLoaded)
            {
                return;
            }
            // Scans first so activation uses current registered fish, not the last scan's. The
            // scan may auto-activate pairs itself, so those count toward the status too.
            int activeBeforeScan = activatedBreeders.Count;
            ScanPhysicalFish();
            Dictionary<string, int> perSpecies = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string species in presentRegisteredFish.Values)
            {
                int count;
                perSpecies.TryGetValue(species, out count);
                perSpecies[species] = count + 1;
            }
            int activated = 0;
            foreach (KeyValuePair<string, int> entry in perSpecies)
            {
                if (entry.Value >= 2 && !activatedBreeders.Contains(entry.Key))
                {
                    activatedBreeders.Add(entry.Key);
                    SpeciesStock stock;
                    if (!serverPond.Species.TryGetValue(entry.Key, out stock))
                    {
                        serverPond.Species.Add(entry.Key, new SpeciesStock { SpeciesId = entry.Key, Adults = 2 });
                    }
                    activated++;
                }
            }
            if (activated > 0)
            {
                SaveBreederRecords();
                serverPond.Revision++;
                SaveState();
            }
            // The reported number is the growth of activatedBreeders across both the rescan and
            // this loop. For example, 1 breeder before, 2 auto-activated by the scan and 0 here
            // gives "2 new species activated".
            breedingStatus = (activatedBreeders.Count - activeBeforeScan).ToString() + " new species activated. Live fish remain in the world; offspring stay virtual.";
            UpdateLocalSnapshot();
        }

        /// <summary>
        /// Keeps the text before the first '(' and trims it: "Salmon (Clone)" gives "Salmon". A
        /// name starting with '(' or containing none is only trimmed, and null or empty gives
        /// "UnknownFish".
        /// </summary>
        private static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "UnknownFish";
            }
            int bracket = name.IndexOf('(');
            if (bracket <= 0)
            {
                return name.Trim();
            }
            return name.Substring(0, bracket).Trim();
        }

        /// <summary>
        /// Lists per-species counts from the latest scan, including fish bridged through a short
        /// gap. Lines are sorted by display text and the total header is inserted after sorting so
        /// it stays first.
        /// </summary>
        private string FormatObserved()
        {
            if (!zoneEnabled.Value)
            {
                return "No physical pond zone defined.";
            }
            if (physicalCounts.Count == 0)
            {
                return "0 currently loaded fish inside the pond boundary.";
            }
            List<string> lines = new List<string>();
            int total = 0;
            foreach (KeyValuePair<string, int> entry in physicalCounts)
            {
                lines.Add(SpeciesName(entry.Key) + ": " + entry.Value.ToString());
                total += entry.Value;
            }
            lines.Sort(StringComparer.Ordinal);
            lines.Insert(0, "Observed fish: " + total.ToString() + " (loaded entities, not breeder registrations)");
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Formats a pond population for display. Feed capacity and occupied slots come from this
        /// plugin's current values, not from the pond passed in.
        /// </summary>
        private string FormatSnapshot(PondPopulation pond)
        {
            List<string> lines = new List<string>();
            lines.Add("Pond: " + pond.PondId + " | Revision: " + pond.Revision.ToString());
            lines.Add("Feed: " + pond.Feed.ToString() + "/" + EffectiveFeedCapacity.ToString() + " | Ecological slots: " + pondOccupiedSpaces.ToString() + "/" + pond.Capacity.ToString() + " (live + prepaid offspring + mature waiting)");
            foreach (SpeciesStock stock in pond.Species.Values)
            {
                // Reservations are matched by species ID for each stock, so the work grows with
                // species times reservations.
                int reserved = 0;
                foreach (FishingReservation reservation in pond.FishingReservations.Values)
                {
                    if (reservation.SpeciesId == stock.SpeciesId)
                    {
                        reserved++;
                    }
                }
                // Surplus is adults minus PondEngine.ProtectedBreeders minus this species'
                // reservations, floored at zero. With 7 adults, 1 reservation and
                // ProtectedBreeders of 2 this gives 4, and 2 adults with 1 reservation gives 0.
                lines.Add(SpeciesName(stock.SpeciesId) + ": " + stock.Adults.ToString() + " adults | " + PondEngine.BreedingPairs(stock.Adults).ToString() + " active pairs (including reserve) | 2 protected | " + Math.Max(0, stock.Adults - PondEngine.ProtectedBreeders - reserved).ToString() + " surplus");
                lines.Add("  " + stock.Juveniles.ToString() + " juveniles / " + stock.Fry.ToString() + " fry / " + stock.Eggs.ToString() + " eggs");
            }
            return string.Join("\n", lines.ToArray());
        }
    }
}
