/*
 * Draws the plugin's IMGUI tabs for the pond overview, zone editing, population and feed. It also
 * holds the server-side code that turns the pond's shape into a fish capacity and advances world
 * breeding. The draw methods read shared fields such as snapshot, zoneInfo, status and the hud*
 * values, and branch on isServer. On the host, a button edits state directly and then calls
 * RecalculateZone, ChangeRadius or QueuePondReset. On a client, it sends a SendZoneEdit command
 * for the server to apply. AdvanceWorldBreeding calls RecalculateEcologyCapacity before and after
 * engine.AdvanceWorld, and when the pond revision changes it saves, refreshes the local snapshot,
 * broadcasts it and can pull the next offspring release forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Tallavia.FishFarming.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only shows strings that other code has already prepared, so drawing this tab changes no
        /// pond state. Each BeginVertical must stay paired with its EndVertical, or Unity reports a
        /// mismatched layout group for the frame.
        /// </summary>
        private void DrawOverview()
        {
            GUILayout.Label("Pond overview", headingStyle);
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label("POND  " + pondId.Value, titleStyle);
            GUILayout.Label("SERVER  " + status, detailStyle);
            GUILayout.EndVertical();
            DrawSection("BREEDING STOCK");
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label(snapshot, detailStyle);
            GUILayout.EndVertical();
            DrawSection("BREEDING PAIRS / PROTECTED RESERVE");
            DrawBreedingBreakdown();
            GUILayout.Space(12f);
            DrawSection("PHYSICAL FISH OBSERVATION");
            GUILayout.Label(zoneInfo, detailStyle);
            GUILayout.Label(observed, detailStyle);
            GUILayout.Space(10f);
            DrawSection("PERSISTENT OBSERVED FISH REGISTRY");
            GUILayout.Label(registeredSummary, detailStyle);
            GUILayout.Label("Registered fish are shared by every player. Counts reflect the dedicated server; historical network IDs prevent duplicates.", subtleStyle);
        }

        /// <summary>
        /// Draws the boundary tab for both roles. The host edits pondVertices and the zone config
        /// entries itself, while a client only sends named edit commands and shows what the server
        /// last reported.
        /// </summary>
        private void DrawZoneTab()
        {
            GUILayout.Label("Define pond boundary", headingStyle);
            GUILayout.Label("Pond containment uses a shoreline polygon extending vertically. With fewer than three corners, the circular fallback is used.", detailStyle);
            GUILayout.Space(9f);
            GUILayout.Label(zoneInfo, detailStyle);
            // There are three cases. The host sees its persistence status. A client that has a
            // server zone sees the received corner count. A client still waiting sees the current
            // connection status.
            GUILayout.Label(isServer ? zonePersistenceStatus : hudZoneKnown ? $"Dedicated server zone received ({hudVertices.Count} polygon corners)." : $"Awaiting dedicated server zone snapshot: {status}", detailStyle);
            // The host counts its own editable list. A client counts the corners from the last
            // server snapshot, so the 48-corner limit and the "more corners" hint below use the
            // server's figures.
            var activeVertices = isServer ? pondVertices : hudVertices;
            // With fewer than three corners the circle applies. For example, two corners and a
            // radius of 12 show "Circular boundary: 12.0 m radius", formatted with invariant
            // culture so the decimal point never becomes a comma.
            GUILayout.Label(activeVertices.Count >= 3 ? $"Custom polygon: {activeVertices.Count} corner points" : $"Circular boundary: {zoneRadius.Value.ToString("F1", CultureInfo.InvariantCulture)} m radius", detailStyle);
            GUILayout.Label(isServer ? $"Height tolerance: {zoneHeight.Value.ToString("F1", CultureInfo.InvariantCulture)} m" : "Polygon containment extends vertically; server-synced boundary", detailStyle);
            // Edit controls appear only when a local player exists to take a position from, and
            // only for the host or a client the server has registered.
            if (Player.m_localPlayer != null && (isServer || registered))
            {
                GUILayout.Space(8f);
                GUILayout.Label(isServer ? "Local host controls" : "Dedicated server controls (authorized player IDs / admins)", headingStyle);
                GUILayout.Label("Walk around your pond and add shoreline corners in sequence. Minimum three, maximum 48. Changes are validated and saved by the server.", detailStyle);
                var vertexCount = activeVertices.Count;
                // The button is drawn even at 48 corners. The && check runs after the click test,
                // so at 48/48 a click is ignored and nothing is added or sent.
                if (GUILayout.Button($"Add boundary corner at my position ({vertexCount}/48)", GUILayout.Height(42f)) && vertexCount < 48)
                {
                    var position = Player.m_localPlayer.transform.position;
                    if (isServer)
                    {
                        // Only world x and z are kept as the Vector2, because containment extends
                        // vertically. Adding a corner also turns the boundary on.
                        pondVertices.Add(new Vector2(position.x, position.z));
                        zoneEnabled.Value = true;
                        RecalculateZone();
                    }
                    else SendZoneEdit("ADD", position);
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Undo last corner", GUILayout.Height(39f)))
                {
                    if (isServer)
                    {
                        // An empty list is left untouched, so undoing with no corners neither
                        // throws nor triggers a recalculation.
                        if (pondVertices.Count > 0) { pondVertices.RemoveAt(pondVertices.Count - 1); RecalculateZone(); }
                    }
                    else SendZoneEdit("UNDO", Vector3.zero);
                }
                if (GUILayout.Button("Clear corners / circle mode", GUILayout.Height(39f)))
                {
                    if (isServer)
                    {
                        pondVertices.Clear();
                        RecalculateZone();
                    }
                    else SendZoneEdit("CLEAR", Vector3.zero);
                }
                GUILayout.EndHorizontal();
                // The hint shows only for an incomplete polygon. For example, one corner prints
                // "Add 2 more corner(s)", while zero corners shows nothing because circle mode is
                // then intended.
                if (vertexCount > 0 && vertexCount < 3) GUILayout.Label($"Add {3 - vertexCount} more corner(s) to complete the polygon.", detailStyle);
                if (GUILayout.Button("Set pond center to my position", GUILayout.Height(48f)))
                {
                    var position = Player.m_localPlayer.transform.position;
                    // The host stores the full 3D position as the center, including height, and
                    // saves the config before recalculating the zone.
                    if (isServer) { zoneX.Value = position.x; zoneY.Value = position.y; zoneZ.Value = position.z; zoneEnabled.Value = true; Config.Save(); RecalculateZone(); }
                    else SendZoneEdit("CENTER", position);
                }
                GUILayout.BeginHorizontal();
                // On the host, ChangeRadius applies the 5 m step directly. A client sends SMALLER
                // or LARGER and lets the server choose the step.
                if (GUILayout.Button("Radius - 5 m", GUILayout.Height(42f))) { if (isServer) ChangeRadius(-5f); else SendZoneEdit("SMALLER", Vector3.zero); }
                if (GUILayout.Button("Radius + 5 m", GUILayout.Height(42f))) { if (isServer) ChangeRadius(5f); else SendZoneEdit("LARGER", Vector3.zero); }
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Enable / disable pond boundary", GUILayout.Height(42f)))
                {
                    // Toggling flips and saves the config entry, then recalculates so the boundary
                    // change applies to observed fish at once.
                    if (isServer) { zoneEnabled.Value = !zoneEnabled.Value; Config.Save(); RecalculateZone(); }
                    else SendZoneEdit("TOGGLE", Vector3.zero);
                }
                if (!isServer) GUILayout.Label(remoteZoneStatus, detailStyle);
            }
            GUILayout.Space(12f);
            GUILayout.Label("Boundary changes immediately recalculate both observed and currently-present registered fish. Historical IDs remain in the ledger.", detailStyle);
        }

        /// <summary>
        /// Draws the population tab. On the host it recalculates ecology capacity on every draw, so
        /// the space and quota figures match the current pond. As a side effect this can raise
        /// serverPond.Revision when the capacity changes.
        /// </summary>
        private void DrawPopulation()
        {
            GUILayout.Label("Fish population", headingStyle);
            DrawSection("VIRTUAL BREEDING STOCK (SERVER)");
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label(snapshot, detailStyle);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            DrawSection("POND ECOLOGY / SPACE ALLOCATION");
            if (isServer && serverPond != null)
            {
                RecalculateEcologyCapacity();
                GUILayout.Label($"Space: {pondOccupiedSpaces} / {calculatedPondCapacity} occupied (live + developing + mature awaiting release). Existing excess fish are preserved; new eggs pause at capacity.", detailStyle);
                // Occupancy is read again here for the per-species counts. TryGetValue leaves a
                // species with a quota but no occupancy at 0, for example "Perch 0/4".
                var occupancy = PondEcology.Occupancy(serverPond, physicalCounts);
                var quotaParts = new List<string>();
                foreach (var quota in speciesSpaceQuotas)
                {
                    occupancy.TryGetValue(quota.Key, out var occupied);
                    quotaParts.Add($"{SpeciesName(quota.Key)} {occupied}/{quota.Value}");
                }
                // Ordinal sorting of the finished labels gives a stable order from frame to frame,
                // whatever order the quota dictionary uses.
                quotaParts.Sort(StringComparer.Ordinal);
                GUILayout.Label("Species quotas: " + (quotaParts.Count == 0 ? "No species stocked" : string.Join(" | ", quotaParts.ToArray())), detailStyle);
            }
            else GUILayout.Label("Species space shares and total capacity are calculated by the dedicated server.", detailStyle);
            DrawSection("BREEDING PAIRS / PROTECTED RESERVE");
            DrawBreedingBreakdown();
            GUILayout.Space(8f);
            DrawSection("ACTUAL LOADED FISH INSIDE POND");
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label(observed, detailStyle);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            DrawSection("REGISTERED PHYSICAL FISH (TRACKING ONLY)");
            GUILayout.Label(registeredSummary, detailStyle);
            // Registration and activation buttons appear only for a host standing in the world
            // with the boundary enabled.
            if (isServer && Player.m_localPlayer != null && zoneEnabled.Value)
            {
                if (GUILayout.Button("Register observed fish now", GUILayout.Height(42f))) RegisterObservedFish();
                if (GUILayout.Button("Activate breeding pairs from registered live fish", GUILayout.Height(42f))) ActivateBreederPairs();
                // Legacy recovery is offered only while no species has been activated, so it
                // cannot be run over an existing activation.
                if (activatedBreeders.Count == 0 && GUILayout.Button("Recover previous breeder activation (legacy save)", GUILayout.Height(42f))) RecoverLegacyBreeders();
                GUILayout.Label(breedingStatus, detailStyle);
                GUILayout.Label(registrationStatus, detailStyle);
            }
            GUILayout.Label("New species activate after two registered living fish. Breeding uses currently observed parent pairs, not old virtual adult totals. Server-issued fish pickup permissions reserve surplus slots across players; verify vanilla fishing and other-mod compatibility.", detailStyle);
            GUILayout.Space(24f);
            DrawSection("DANGER ZONE — RESET POND");
            GUILayout.Label("Requests removal of networked fish and feed inside this pond. Clears breeding, registrations and food ONLY after the server verifies object deletion. Does not target buildings or fish outside the pond. Back up the world first.", detailStyle);
            // Reset takes two steps. The armed state expires 15 seconds of unscaled time after it
            // was prepared, and once it has expired the flag is cleared here so the prepare button
            // returns.
            if (!resetAwaitingConfirmation || Time.unscaledTime > localResetExpiresAt)
            {
                resetAwaitingConfirmation = false;
                var old = GUI.backgroundColor;
                // The warning tint applies only to the prepare button. The previous background
                // color is restored right after it so later controls draw normally.
                GUI.backgroundColor = new Color(0.95f, 0.54f, 0.47f);
                if (GUILayout.Button("Prepare RESET FISH POPULATION", GUILayout.Height(44f)))
                {
                    resetAwaitingConfirmation = true;
                    localResetExpiresAt = Time.unscaledTime + 15f;
                    // A client arms its own local button and also sends RESET_PREPARE, so the
                    // server runs its own confirmation step. The host only sets a status message.
                    if (isServer) resetStatus = "Confirm again within 15 seconds to delete fish."; else SendZoneEdit("RESET_PREPARE", Vector3.zero);
                }
                GUI.backgroundColor = old;
            }
            else if (GUILayout.Button("CONFIRM RESET — DELETE FISH + FOOD", GUILayout.Height(44f)))
            {
                resetAwaitingConfirmation = false;
                // The host queues the reset itself and shows the status string that QueuePondReset
                // returns.
                if (isServer) resetStatus = QueuePondReset(0L);
                else SendZoneEdit("RESET_CONFIRM", Vector3.zero);
            }
            GUILayout.Label(resetStatus, detailStyle);
        }

        /// <summary>
        /// Works out pond capacity from the boundary area, then stores the total occupied spaces
        /// and the per-species quotas in fields that the population tab reads. It does nothing on
        /// clients or before the server pond exists.
        /// </summary>
        private void RecalculateEcologyCapacity()
        {
            if (!isServer || serverPond == null) return;
            double area;
            if (pondVertices.Count >= 3)
            {
                var loop = new List<double[]>(pondVertices.Count);
                // Each Vector2's y holds world z, so the loop describes the shoreline on the
                // horizontal plane.
                foreach (var vertex in pondVertices) loop.Add(new[] { (double)vertex.x, vertex.y });
                area = PondEcology.PolygonArea(loop);
            }
            else area = Math.PI * zoneRadius.Value * zoneRadius.Value;
            // Area per fish is floored at 0.25 and the maximum is clamped to 2..256, so a zero or
            // negative setting in the config cannot reach CapacityFromArea.
            var capacity = PondEcology.CapacityFromArea(area, Math.Max(0.25, areaPerFish.Value), Mathf.Clamp(maximumPondCapacity.Value, 2, 256));
            calculatedPondCapacity = capacity;
            // Revision goes up only on a real change. AdvanceWorldBreeding compares revisions, so
            // a capacity change alone is enough to trigger a save and a broadcast.
            if (serverPond.Capacity != capacity)
            {
                serverPond.Capacity = capacity;
                serverPond.Revision++;
            }
            var occupancy = PondEcology.Occupancy(serverPond, physicalCounts);
            var total = 0;
            foreach (var count in occupancy.Values) total += count;
            pondOccupiedSpaces = total;
            // Quotas are cleared before refilling, so a species no longer found in occupancy also
            // loses its quota entry.
            speciesSpaceQuotas.Clear();
            foreach (var quota in PondEcology.SpeciesQuotas(capacity, occupancy.Keys)) speciesSpaceQuotas[quota.Key] = quota.Value;
        }

        /// <summary>
        /// Runs one server breeding step on the world clock. It records the revision and the mature
        /// surplus first, so it can tell afterwards whether anything changed.
        /// </summary>
        private void AdvanceWorldBreeding()
        {
            if (!isServer || serverPond == null || ZNet.instance == null) return;
            var revision = serverPond.Revision;
            var virtualMatureSurplus = CountVirtualMatureSurplus();
            // Capacity is refreshed before the engine runs, so the step uses current occupancy,
            // and refreshed again afterwards because breeding may have changed the stocks.
            RecalculateEcologyCapacity();
            // Day length is floored at 1 second to keep a zero setting out of the day math. It
            // falls back to 1800 seconds when the environment manager is missing.
            engine.AdvanceWorld(serverPond, ZNet.instance.GetTimeSeconds(), LiveBreederAdults(), EnvMan.instance != null ? Math.Max(1d, EnvMan.instance.m_dayLengthSec) : 1800d, physicalCounts, eggIntervalMultiplier.Value, feedUnitsPerEgg.Value, maturityMultiplier.Value, LiveBreederQualityPairs());
            RecalculateEcologyCapacity();
            if (serverPond.Revision != revision)
            {
                SaveState();
                UpdateLocalSnapshot();
                BroadcastPondSnapshot();
                // A new mature surplus brings the next release forward to at most 0.25 s from now.
                // For example, a release planned 30 s out moves to 0.25 s, while one already due
                // in 0.1 s stays where it is.
                if (CountVirtualMatureSurplus() > virtualMatureSurplus) nextOffspringRelease = Mathf.Min(nextOffspringRelease, Time.unscaledTime + 0.25f);
            }
        }

        /// <summary>
        /// Counts, over activated species only, the virtual adults above the protected breeder
        /// reserve. Each species is clamped at zero, so a species below the reserve never lowers
        /// the total.
        /// </summary>
        private int CountVirtualMatureSurplus()
        {
            if (serverPond == null) return 0;
            var total = 0;
            foreach (var species in activatedBreeders)
                if (serverPond.Species.TryGetValue(species, out var stock)) total += Math.Max(0, stock.Adults - PondEngine.ProtectedBreeders);
            return total;
        }

        /// <summary>
        /// Finds the activated species whose next egg chance comes soonest. For example, a 2-day
        /// interval with a 1.5 multiplier and 1.2 days of progress leaves 1.8 days. A negative
        /// result is clamped to 0.
        /// </summary>
        private string NextCycleStatus()
        {
            if (serverPond == null || ZNet.instance == null) return "Server world-day countdown unavailable.";
            var best = double.MaxValue;
            string bestSpecies = "";
            foreach (var species in activatedBreeders)
            {
                serverPond.SpawnProgressDays.TryGetValue(species, out var progress);
                var remainingDays = Math.Max(0d, PondEngine.EggIntervalDays(species) * eggIntervalMultiplier.Value - progress);
                if (remainingDays < best) { best = remainingDays; bestSpecies = SpeciesName(species); }
            }
            // Best stays at MaxValue only when no activated species was looped over.
            if (best == double.MaxValue) return "No activated breeding species. The pond uses Valheim's day clock.";
            return $"Next {bestSpecies} egg opportunity in {best.ToString("0.00", CultureInfo.InvariantCulture)} Valheim days | Feed {serverPond.Feed}";
        }

        /// <summary>
        /// Shows per-species breeding state. A client reads only snapshot fields, and its interval
        /// and maturity values come straight from PondEngine without the host's config multipliers.
        /// The host applies those multipliers and counts live breeders itself.
        /// </summary>
        private void DrawAuthoritativeBreederStatus()
        {
            if (!isServer)
            {
                if (!hudZoneKnown) { GUILayout.Label("Waiting for dedicated server pond snapshot.", detailStyle); return; }
                if (hudActiveBreederSpecies.Count == 0) { GUILayout.Label("No activated breeder species reported by the server.", detailStyle); return; }
                var ids = new List<string>(hudActiveBreederSpecies);
                ids.Sort(StringComparer.Ordinal);
                foreach (var species in ids)
                {
                    hudRegisteredBreederCounts.TryGetValue(species, out var adults);
                    int activePairs = PondEngine.BreedingPairs(adults);
                    // Too few fish is checked before food, so a species with one fish and no feed
                    // shows as paused, not as out of food.
                    var state = adults < 2 ? "PAUSED: fewer than 2 live fish" : hudFeed <= 0 ? "NO NEW EGGS: no food (existing offspring still grow)" : $"BREEDING: {activePairs} active pair{(activePairs == 1 ? "" : "s")}";
                    var interval = PondEngine.EggIntervalDays(species);
                    var maturity = PondEngine.MaturityDays(species);
                    GUILayout.Label($"{SpeciesName(species)} | {adults} live | {state} | egg: {interval.ToString("0.##", CultureInfo.InvariantCulture)} days | maturity: {maturity.ToString("0.##", CultureInfo.InvariantCulture)} days", detailStyle);
                    if (hudGrowthStages.TryGetValue(species, out var stages)) GUILayout.Label("  " + stages, detailStyle);
                }
                // A negative seconds value means the server sent no countdown, so the line is left
                // out.
                if (hudSecondsToCycle >= 0) GUILayout.Label("Next egg opportunity in " + TimeSpan.FromSeconds(hudSecondsToCycle).ToString("hh\\:mm\\:ss") + " (world clock; sleeping and skiptime advance growth).", detailStyle);
                GUILayout.Label("Each egg matures independently after its species-specific number of Valheim days. Physical release has a world-hour cooldown and a live population limit.", detailStyle);
                return;
            }
            if (activatedBreeders.Count == 0) { GUILayout.Label("No activated breeder species. Two registered live fish are needed.", detailStyle); return; }
            var adultsBySpecies = LiveBreederAdults();
            var list = new List<string>(activatedBreeders);
            list.Sort(StringComparer.Ordinal);
            foreach (var species in list)
            {
                // A species with no live adults gets 0 from TryGetValue and shows as paused.
                adultsBySpecies.TryGetValue(species, out int adults);
                // The host treats a missing server pond the same as an empty feed supply.
                var state = adults < 2 ? "PAUSED: fewer than 2 live fish" : serverPond == null || serverPond.Feed <= 0 ? "NO NEW EGGS: no food (existing offspring still grow)" : $"BREEDING: {PondEngine.BreedingPairs(adults)} active pair(s)";
                var interval = PondEngine.EggIntervalDays(species) * eggIntervalMultiplier.Value;
                var maturity = PondEngine.MaturityDays(species) * maturityMultiplier.Value;
                GUILayout.Label($"{SpeciesName(species)} | {adults} live | {state} | egg: {interval.ToString("0.##", CultureInfo.InvariantCulture)} days | maturity: {maturity.ToString("0.##", CultureInfo.InvariantCulture)} days", detailStyle);
            }
        }

        private void DrawFeedTab()
        {
            GUILayout.Label("Floating food / breeding", headingStyle);
            GUILayout.Label("Throw Balanced Fish Feed anywhere inside the pond. All species share the food supply.", detailStyle);
            GUILayout.Label("Testing: spawn tallavia_ff_balanced_fish_feed 5", subtleStyle);
            GUILayout.Space(8f);
            DrawSection("POND FOOD");
            // There are three cases. The host shows its own feed. A client shows the snapshot only
            // once it holds real values (feed at least 0 and capacity above 0). Otherwise it shows
            // a waiting message.
            GUILayout.Label(serverPond != null ? $"{serverPond.Feed} / {EffectiveFeedCapacity} feed units" : hudFeed >= 0 && hudFeedCapacity > 0 ? $"{hudFeed} / {hudFeedCapacity} feed units (server snapshot)" : "Waiting for server feed snapshot; check Diagnostics / UI", detailStyle);
            // Settings that exist only on the server are shown as "server-configured" to clients,
            // unless a snapshot has supplied the feed capacity.
            GUILayout.Label($"1 feed sack = 4 units. New eggs cost {(isServer ? feedUnitsPerEgg.Value.ToString() : "server-configured")} feed unit(s) each; growth is prepaid. Pond maximum: {(isServer ? EffectiveFeedCapacity.ToString() : hudFeedCapacity > 0 ? hudFeedCapacity.ToString() : "server-configured")}.", detailStyle);
            GUILayout.Label("No food: egg spawning pauses. Already-funded offspring still grow.", detailStyle);
            GUILayout.Label($"Currently floating food drops: {floatingFeedDrops} | Last event: {feedStatus}", detailStyle);
            GUILayout.Space(12f);
            DrawSection("BREEDING SIMULATION / TEST CONTROLS");
            GUILayout.Label(NextCycleStatus(), detailStyle);
            GUILayout.Label(simulationMessage, detailStyle);
            GUILayout.Label("Growth follows Valheim's authoritative world clock. Sleeping and world time advances count; no local clock multiplier is used.", detailStyle);
            GUILayout.Space(12f);
            DrawSection("RECIPES");
            GUILayout.Label("1. WORKBENCH  |  Discover Pondkeeper's Recipe using Wood + Carrot Seeds.", detailStyle);
            GUILayout.Label("2. WINDMILL    |  Grind Carrot, Turnip and Onion Seeds into three seed meals.", detailStyle);
            GUILayout.Label("3. WORKBENCH  |  Combine one of each meal to craft 3 Balanced Fish Feed.", detailStyle);
            GUILayout.Label("4. POND             |  Throw feed into the water; the Feed Bin is storage only.", detailStyle);
            GUILayout.Label("Dropped feed settles on the pond surface before the server credits it.", subtleStyle);
            GUILayout.Space(12f);
            DrawSection("ACTIVE BREEDER SPECIES");
            DrawAuthoritativeBreederStatus();
            GUILayout.Space(12f);
            DrawSection("PHYSICAL OFFSPRING");
            GUILayout.Label("Mature virtual surplus can now become real swimming fish. Existing original breeder pairs stay reserved in the simulation.", detailStyle);
            GUILayout.Label($"Automatic release: {(autoReleaseOffspring.Value ? "ON" : "OFF")} | Live-fish cap: {maxLiveFish.Value} | {offspringStatus}", detailStyle);
            GUILayout.Label("Fishing and pickup requests use server-issued harvest permissions; vanilla Fishing XP is preserved.", subtleStyle);
            // Release controls run on the host only, since they change server state directly.
            if (isServer && Player.m_localPlayer != null)
            {
                if (GUILayout.Button("Release one grown surplus fish now", GUILayout.Height(42f))) ReleaseOneGrownFish();
                if (GUILayout.Button(autoReleaseOffspring.Value ? "Disable automatic offspring release" : "Enable automatic offspring release", GUILayout.Height(42f)))
                {
                    // The toggle is saved right away so the auto-release setting persists without
                    // any other save.
                    autoReleaseOffspring.Value = !autoReleaseOffspring.Value;
                    Config.Save();
                }
            }
        }
    }
}
