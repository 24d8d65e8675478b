/*
 * Runs the server side of a fish pond and the client messages that steer it. It turns grown
 * virtual surplus fish into physical fish one at a time, and applies authorized zone edits sent by
 * clients as pipe-delimited routed RPCs. It also runs a pond reset in stages: QueuePondReset arms
 * it and invalidates the sector cache, PerformPondReset needs a freshly completed scan, backs up
 * the save files and deletes the network objects, and the counters are cleared only after
 * verification. All methods share serverPond, the physical fish counts, the status strings and the
 * reset flags, and they rebuild the local snapshot after each change.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Jotunn.Utils;
using Tallavia.FishFarming.Core;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Tries the species in sorted round-robin order, starting after the last species released,
        /// and releases at most one fish per call. A species is skipped when it hits its hourly
        /// limit, has too few virtual adults or live parents, or lacks a Fish prefab. The first
        /// species that reaches placement ends the call, whether the release succeeds, fails or
        /// cannot find a spawn point.
        /// </summary>
        private void ReleaseOneGrownFish()
        {
            if (!isServer || serverPond == null || !zoneEnabled.Value || !registryLoaded || ZNetScene.instance == null) return;
            ScanPhysicalFish();
            // Sums the per-species counts from the scan just run, so the capacity test sees
            // current physical fish.
            int physicalTotal = 0; foreach(var kv in physicalCounts) physicalTotal += kv.Value;
            RecalculateEcologyCapacity();
            // Each limit is raised to at least 2 before the smaller one is taken. For example,
            // maxLiveFish 10 and a calculated capacity of 0 give a cap of min(10, 2) = 2.
            if (physicalTotal >= Mathf.Min(Mathf.Max(2,maxLiveFish.Value), Math.Max(2,calculatedPondCapacity)))
            { offspringStatus = "Loaded-fish capacity reached"; return; }
            // Ordinal sorting gives the same order on every call, which the round-robin index
            // depends on.
            List<string> species = new List<string>(activatedBreeders); species.Sort(StringComparer.Ordinal);
            // IndexOf returns -1 when the last species is absent, so the start becomes 0. With
            // three species and the last one at index 2, the start wraps to (2+1)%3 = 0.
            int first = species.IndexOf(lastReleasedSpecies); first = species.Count == 0 ? 0 : (first + 1) % species.Count;
            // Set before the species are tried, so a species paused below keeps its reason as the status.
            offspringStatus = "No grown virtual surplus yet; keep feeding to produce offspring";
            for (int attempt = 0; attempt < species.Count; attempt++)
            {
                string candidate = species[(first + attempt) % species.Count];
                // A timestamp list is created for each species the first time it is tried and kept
                // between calls.
                List<double> recent; if (!recentPhysicalReleases.TryGetValue(candidate,out recent)) { recent=new List<double>(); recentPhysicalReleases[candidate]=recent; }
                double worldNow=ZNet.instance!=null?ZNet.instance.GetTimeSeconds():0.0;
                // A world hour is one twenty-fourth of the day length. Without EnvMan the fallback
                // of 1800 seconds gives 75 seconds per hour.
                double worldHourSeconds=(EnvMan.instance!=null?Math.Max(1.0,EnvMan.instance.m_dayLengthSec):1800.0)/24.0;
                // Drops timestamps at least one world hour old, and any timestamp later than now
                // so a clock that went backwards cannot freeze the limit.
                recent.RemoveAll(t=>worldNow-t>=worldHourSeconds||worldNow<t);
                // The configured limit is clamped to 0..60, and a value of 0 pauses the species on
                // every call.
                if (recent.Count >= Mathf.Clamp(maxPhysicalReleasesPerSpeciesPerHour.Value,0,60))
                { offspringStatus = "Release paused: species hourly limit reached for "+SpeciesName(candidate); continue; }
                SpeciesStock stock;
                // A species at or below the protected breeder count is skipped without changing
                // the status, so the reason set for an earlier species stays shown.
                if (!serverPond.Species.TryGetValue(candidate, out stock) || stock.Adults <= PondEngine.ProtectedBreeders) continue;

                // Present registered breeders count as live candidates. Remove one virtual surplus
                // fish only after at least one prefabricated offspring is physically created.
                if (requireLiveBreedersForRelease.Value)
                {
                    // Counts present registered fish whose recorded species equals the candidate.
                    // At least two are needed when the option is on.
                    int liveParents = 0;
                    foreach (var fish in presentRegisteredFish) if (fish.Value == candidate) liveParents++;
                    if (liveParents < 2) { offspringStatus = "Release paused: fewer than two registered live " + candidate + " parents"; continue; }
                }

                // The species key doubles as the prefab name, and the prefab must carry a Fish
                // component.
                GameObject prefab = ZNetScene.instance.GetPrefab(candidate);
                if (prefab == null || prefab.GetComponent<Fish>() == null) { offspringStatus = "Missing Fish prefab: " + candidate; continue; }
                // Offspring are placed near the zone centre, falling back to random interior points.
                Vector3 spawn = new Vector3(zoneX.Value, zoneY.Value - 0.6f, zoneZ.Value);
                // Picks a random angle and distance within min(3, 0.3 × radius) of the centre. A
                // radius of 5 allows up to 1.5 units.
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radiusDistance = UnityEngine.Random.Range(0f, Mathf.Min(3f, zoneRadius.Value * 0.3f));
                spawn.x += Mathf.Cos(angle) * radiusDistance; spawn.z += Mathf.Sin(angle) * radiusDistance;
                // The check with 0.7f is tried first. The same point checked with 0f is kept as
                // the preferred fallback if no random point passes the stricter check.
                if (!SafePondSpawnPoint(spawn, 0.7f))
                {
                    bool found=false;
                    bool fallbackFound=SafePondSpawnPoint(spawn,0f);
                    Vector3 preferredFallback=spawn;
                    // Samples up to 48 points in the square around the zone centre. The first
                    // point passing at 0.7f wins, and the first passing only at 0f is remembered
                    // when no fallback exists yet.
                    for(int i=0;i<48;i++)
                    {
                        Vector3 random=new Vector3(zoneX.Value+UnityEngine.Random.Range(-zoneRadius.Value,zoneRadius.Value),zoneY.Value-0.6f,zoneZ.Value+UnityEngine.Random.Range(-zoneRadius.Value,zoneRadius.Value));
                        if(SafePondSpawnPoint(random,0.7f)) { spawn=random; found=true; break; }
                        if(!fallbackFound&&SafePondSpawnPoint(random,0f)){ preferredFallback=random; fallbackFound=true; }
                    }
                    if(!found&&fallbackFound){spawn=preferredFallback;found=true;}
                    // Returning here ends the whole call rather than moving on to the next
                    // species.
                    if(!found)
                    { offspringStatus="Cannot find an interior offspring spawn point"; return; }
                }

                try {
                    // Quality defaults to 1. When mature inherited qualities are queued, the head
                    // of the queue is used after clamping.
                    int qualityToRelease = 1;
                    List<int> matureInheritedQualities;
                    if (serverPond.MatureOffspringQualities.TryGetValue(candidate,out matureInheritedQualities)&&matureInheritedQualities.Count>0)
                        qualityToRelease=FishInheritance.ClampQuality(matureInheritedQualities[0]);
                    // Everything created from here on is destroyed again if a later step fails, so
                    // no unverified fish stays in the world.
                    GameObject released = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.identity);
                    if (released == null || released.GetComponent<Fish>() == null)
                    {
                        if (released != null) UnityEngine.Object.Destroy(released);
                        offspringStatus = "Fish prefab failed to instantiate"; return;
                    }

                    ItemDrop releasedItemDrop=released.GetComponent<ItemDrop>();
                    if(releasedItemDrop==null)
                    {
                        UnityEngine.Object.Destroy(released);
                        offspringStatus="Release aborted: fish ItemDrop missing"; return;
                    }
                    // If the quality cannot be verified in the network save, fail closed.
                    releasedItemDrop.SetQuality(qualityToRelease);
                    // Only the owner of a valid view writes the quality, and the write must read
                    // back as the value expected.
                    ZNetView releasedView=released.GetComponent<ZNetView>();
                    if(releasedView==null||!releasedView.IsValid()||!releasedView.IsOwner()||!WriteAndVerifySpawnQuality(releasedItemDrop,releasedView.GetZDO(),qualityToRelease))
                    {
                        // A networked instance is removed through ZNetScene so its network object
                        // goes too. An instance that is not networked is destroyed locally.
                        if(releasedView!=null&&releasedView.IsValid()&&ZNetScene.instance!=null) ZNetScene.instance.Destroy(released); else UnityEngine.Object.Destroy(released);
                        offspringStatus="Release aborted: inherited fish quality could not be verified in network save";
                        base.Logger.LogWarning(offspringStatus);
                        return;
                    }

                    // A fish whose origin cannot be recorded is removed before any virtual stock
                    // has been consumed.
                    if(!MarkFishOrigin(released.GetComponent<Fish>()))
                    {
                        if(releasedView!=null&&releasedView.IsValid()&&ZNetScene.instance!=null)ZNetScene.instance.Destroy(released);else UnityEngine.Object.Destroy(released);
                        offspringStatus="Release aborted: fish origin could not be persisted";
                        base.Logger.LogError(offspringStatus); return;
                    }
                    // Only after a successful release: consume one virtual offspring.
                    stock.Adults--;
                    // Removes the queue head, which is the same entry whose quality was read for
                    // this fish.
                    if(serverPond.MatureOffspringQualities.TryGetValue(candidate,out matureInheritedQualities)
                        &&matureInheritedQualities.Count>0)matureInheritedQualities.RemoveAt(0);
                    // Recording the release time here counts it against the species' hourly limit.
                    recent.Add(worldNow);
                    lastReleasedSpecies = candidate;
                    // The revision and save follow the stock change so that clients and disk see
                    // the consumed surplus.
                    serverPond.Revision++;
                    SaveState();
                    // The pond contains one more physical fish. Clear the sector cache and
                    // refresh the authoritative snapshot for every client.
                    InvalidatePondSectorCache();
                    nextScan = 0f;
                    UpdateLocalSnapshot();
                    BroadcastPondSnapshot();
                    if (registryDirty) SaveRegistry();
                    offspringStatus = "Released one live " + candidate + " (virtual surplus -1)";
                    base.Logger.LogInfo("Pond offspring release: " + offspringStatus);
                } catch (Exception e) { offspringStatus = "Release failed: " + e.Message; base.Logger.LogError(e); }
                // Also reached after a caught exception, so a failed attempt does not fall through
                // to the next species.
                return;
            }
        }

        /// <summary>
        /// Clamps the radius to 2..100, so 98 plus 5 gives 100. It saves the config before
        /// recalculating the zone.
        /// </summary>
        private void ChangeRadius(float delta)
        {
            zoneRadius.Value = Mathf.Clamp(zoneRadius.Value + delta, 2f, 100f);
            Config.Save();
            RecalculateZone();
        }

        /// <summary>
        /// Saves the world zone only on a server that has loaded it. Clearing lastZoneSignature
        /// makes the next zone comparison see a change, and then the fish are rescanned and the
        /// snapshot rebuilt.
        /// </summary>
        private void RecalculateZone()
        {
            if (isServer && worldZoneLoaded) SaveWorldZone();
            InvalidatePondSectorCache();
            lastZoneSignature = "";
            ScanPhysicalFish(); UpdateLocalSnapshot(); if (isServer && registryDirty) SaveRegistry();
        }

        /// <summary>
        /// A server advances breeding, rescans, saves and formats its own snapshot directly. A
        /// client sends a snapshot request to the server instead.
        /// </summary>
        private void Refresh()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (serverPond == null) { status = "Local pond not initialized"; return; }
                // A configured pond ID that differs from the loaded pond stops the refresh before
                // any state is advanced or saved.
                if (!string.Equals(pondId.Value, serverPond.PondId, StringComparison.Ordinal))
                { status = "Pond ID mismatch"; return; }
                AdvanceWorldBreeding();
                ScanPhysicalFish(); SaveState(); UpdateLocalSnapshot(); return;
            }
            if (ZRoutedRpc.instance == null)
            { status = "Not connected to Valheim networking"; return; }
            long server = GetServerPeerId();
            if (server == 0L) { status = "Server connection not ready"; return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(server, SnapshotRequest, pondId.Value);
            // The request time is reset only when no request is outstanding or a reply has arrived
            // since. Repeated refreshes therefore do not push back the timeout measured from the
            // first request.
            if (snapshotRequestSentAt < 0f || lastSnapshotReceivedAt >= snapshotRequestSentAt)
                snapshotRequestSentAt = Time.unscaledTime;
            // A timeout message is left visible rather than being overwritten by the requesting
            // text.
            if (!status.StartsWith("Snapshot timeout", StringComparison.Ordinal))
                status = "Requesting server snapshot...";
        }

        /// <summary>
        /// Builds the display strings from the server pond. Species quota lines show current
        /// occupancy against each quota, read as 0 when the species occupies nothing, and are
        /// sorted by their display text.
        /// </summary>
        private void UpdateLocalSnapshot()
        {
            if (serverPond == null) return;
            snapshot = FormatSnapshot(serverPond);
            List<string> quotaLines = new List<string>();
            Dictionary<string,int> occupancy = PondEcology.Occupancy(serverPond,physicalCounts);
            foreach(KeyValuePair<string,int> quota in speciesSpaceQuotas)
            {
                int current=0; occupancy.TryGetValue(quota.Key,out current);
                quotaLines.Add(SpeciesName(quota.Key)+": "+current+"/"+quota.Value+" spaces");
            }
            quotaLines.Sort(StringComparer.Ordinal);
            snapshot += "\nEcology: "+pondOccupiedSpaces+"/"+calculatedPondCapacity+" slots in use (physical fish + prepaid offspring + mature surplus)."+
                (quotaLines.Count>0?"\nSpecies quotas: "+string.Join(" | ",quotaLines.ToArray()):"");
            observed = FormatObserved();
            zoneInfo = FormatZone();
            registeredSummary = FormatRegistered();
            status = "Authoritative local host";
        }
        /// <summary>
        /// Strips a Steam_ or PlayFab_ prefix up to the last underscore, so "Steam_123" becomes
        /// "123" and "PlayFab_a_b" becomes "b". "Steam_" alone and other values come back trimmed
        /// but otherwise unchanged.
        /// </summary>
        private static string CanonicalAccountID(string value)
        {
            if(string.IsNullOrWhiteSpace(value))return "";
            value=value.Trim();
            int separator=value.LastIndexOf('_');
            if(separator>=0&&separator+1<value.Length&&
                (value.StartsWith("Steam_",StringComparison.OrdinalIgnoreCase)||
                 value.StartsWith("PlayFab_",StringComparison.OrdinalIgnoreCase)))
                return value.Substring(separator+1);
            return value;
        }

        /// <summary>
        /// Authorizes a peer by the host name of its socket. Server admins pass when that option is
        /// enabled, and otherwise the peer must match an entry of the allow-list.
        /// </summary>
        private bool IsAuthorizedPondPeer(long sender)
        {
            if(!isServer||ZNet.instance==null)return false;
            ZNetPeer peer=ZNet.instance.GetPeer(sender);
            if(peer==null||!peer.IsReady()||peer.m_socket==null)return false;
            string peerId=peer.m_socket.GetHostName();
            if(string.IsNullOrWhiteSpace(peerId))return false;
            if(allowValheimAdmins.Value&&ZNet.instance.IsAdmin(peerId))return true;
            string requestedCanonical=CanonicalAccountID(peerId);
            string requestedType=peerId.StartsWith("Steam_",StringComparison.OrdinalIgnoreCase)?"Steam":
                peerId.StartsWith("PlayFab_",StringComparison.OrdinalIgnoreCase)?"PlayFab":"";
            // Entries may be separated by commas, semicolons or line breaks. Entries that are
            // empty, or blank after trimming, never match.
            string[] configured=(allowedPlayerIds.Value??"").Split(new[]{',',';','\r','\n'},StringSplitOptions.RemoveEmptyEntries);
            for(int i=0;i<configured.Length;i++)
            {
                string entry=configured[i].Trim();
                string configuredType=entry.StartsWith("Steam_",StringComparison.OrdinalIgnoreCase)?"Steam":
                    entry.StartsWith("PlayFab_",StringComparison.OrdinalIgnoreCase)?"PlayFab":"";
                // An entry with a provider prefix only matches a peer of the same provider. An
                // entry without a prefix is open to every provider here.
                bool providerCompatible=configuredType.Length==0||
                    string.Equals(requestedType,configuredType,StringComparison.OrdinalIgnoreCase);
                // A match is either an exact case-insensitive equality, or a bare entry equal to a
                // Steam peer's number, or a prefixed entry whose canonical ID equals the peer's. A
                // bare "123" matches "Steam_123" but not "PlayFab_123".
                if(entry.Length>0&&providerCompatible&&
                    (string.Equals(peerId,entry,StringComparison.OrdinalIgnoreCase)||
                     (configuredType.Length==0&&requestedType=="Steam"&&
                      string.Equals(requestedCanonical,entry,StringComparison.OrdinalIgnoreCase))||
                     (configuredType.Length>0&&
                      string.Equals(requestedCanonical,CanonicalAccountID(entry),StringComparison.OrdinalIgnoreCase))))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only a registered client that may manage the pond sends requests. The coordinates use
        /// invariant round-trip formatting, and "F7" is a fixed fifth field the server requires.
        /// </summary>
        private void SendZoneEdit(string action, Vector3 pos)
        {
            if (isServer || !registered || !CanManagePond() || ZRoutedRpc.instance == null) return;
            long server = GetServerPeerId(); if (server == 0L) return;
            string request = action + "|" + pos.x.ToString("R",System.Globalization.CultureInfo.InvariantCulture) + "|" +
                             pos.y.ToString("R",System.Globalization.CultureInfo.InvariantCulture) + "|" +
                             pos.z.ToString("R",System.Globalization.CultureInfo.InvariantCulture) + "|F7";
            remoteZoneStatus = "Sending " + action + " to server...";
            ZRoutedRpc.instance.InvokeRoutedRPC(server, ZoneEditRequest, request);
        }

        private void OnZoneEditReply(long sender, string reply)
        {
            // Replies from any peer other than the current server are ignored.
            if (isServer || sender != GetServerPeerId()) return;
            remoteZoneStatus = reply ?? "No response";
            // Pending, warning and reset-complete replies also update the reset status. Any reply
            // starting with OK triggers Refresh, which asks the server for a new snapshot.
            if (reply != null && (reply.StartsWith("PENDING:",StringComparison.Ordinal) || reply.StartsWith("WARNING:",StringComparison.Ordinal) || reply.StartsWith("OK: Reset",StringComparison.Ordinal))) resetStatus=reply;
            if (reply != null && reply.StartsWith("OK", StringComparison.Ordinal)) Refresh();
        }

        /// <summary>
        /// Validates the sender, the rate, the format and the range before applying an edit. Each
        /// request gets a text reply, except those dropped by the rate limit or when the server is
        /// not ready.
        /// </summary>
        private void OnZoneEditRequest(long sender, string request)
        {
            if (!isServer || serverPond == null || !worldZoneLoaded || ZRoutedRpc.instance == null) return;
            // Admin polygon and reset editing is a server-control action. Configured
            // allow-list entries and Valheim server admins are authorized.
            if(!IsAuthorizedPondPeer(sender))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ZoneEditReply, "DENIED: your account is not authorized in [Access] AllowedPlayerIDs or adminlist.txt");
                base.Logger.LogWarning("Rejected unauthorized pond-zone edit from peer "+sender);
                return;
            }
            float now = Time.unscaledTime; float allowedAt;
            // A request within 0.30 seconds of the previous one from the same sender is dropped
            // without a reply. The window is renewed even when the request then turns out to be
            // invalid.
            if (nextAdminEdit.TryGetValue(sender, out allowedAt) && now < allowedAt) return;
            nextAdminEdit[sender] = now + 0.30f;
            string[] parts = (request ?? "").Split('|');
            // Requires exactly five fields, an action name of at most 16 characters and the
            // trailing F7 token.
            if (parts.Length != 5 || parts[0].Length > 16 || parts[4] != "F7") { ZRoutedRpc.instance.InvokeRoutedRPC(sender, ZoneEditReply, "DENIED: invalid zone edit request"); return; }
            float x, y, z;
            // Ordinal split + invariant parsing cannot be hijacked by a regional decimal/group
            // separator. This accepts the exact round-trip encoding sent by this build.
            if (!float.TryParse(parts[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out x)||
                !float.TryParse(parts[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out y)||
                !float.TryParse(parts[3],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out z)||
                float.IsNaN(x)||float.IsNaN(y)||float.IsNaN(z)||float.IsInfinity(x)||float.IsInfinity(y)||float.IsInfinity(z)||
                Math.Abs(x)>100000f||Math.Abs(y)>100000f||Math.Abs(z)>100000f)
            { ZRoutedRpc.instance.InvokeRoutedRPC(sender, ZoneEditReply, "DENIED: invalid coordinates"); return; }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            Vector3 submitted = new Vector3(x,y,z);
            // Only ADD and CENTER are range-checked. Menu actions deliberately remain usable
            // after walking elsewhere.
            if ((parts[0]=="ADD" || parts[0]=="CENTER") && peer!=null && Vector3.Distance(peer.m_refPos,submitted)>25f)
            { ZRoutedRpc.instance.InvokeRoutedRPC(sender,ZoneEditReply,"DENIED: move closer to the corner before marking it"); return; }
            // Arms a reset for this sender for 15 seconds. The reply does not start with OK, so
            // the client shows it without refreshing.
            if(parts[0]=="RESET_PREPARE")
            { pendingResetConfirmations[sender]=Time.unscaledTime+15f; ZRoutedRpc.instance.InvokeRoutedRPC(sender,ZoneEditReply,"RESET ARMED: click confirm within 15 seconds"); return; }
            if(parts[0]=="RESET_CONFIRM")
            {
                float confirmedUntil;
                if(!pendingResetConfirmations.TryGetValue(sender,out confirmedUntil)||Time.unscaledTime>confirmedUntil)
                { ZRoutedRpc.instance.InvokeRoutedRPC(sender,ZoneEditReply,"DENIED: reset confirmation expired"); return; }
                // The arming is removed before the reset is queued, so one prepare allows a single
                // confirm.
                pendingResetConfirmations.Remove(sender);
                string resetReply=QueuePondReset(sender); ZRoutedRpc.instance.InvokeRoutedRPC(sender,ZoneEditReply,resetReply); return;
            }
            string reply = "OK: " + parts[0];
            switch (parts[0]) {
                // Corners are stored as (x, z) pairs with 48 at most. Adding a corner also enables
                // the zone and updates the polygon centre.
                case "ADD": if(pondVertices.Count>=48){reply="DENIED: maximum 48 corners";break;}pondVertices.Add(new Vector2(x,z));zoneEnabled.Value=true;UpdatePolygonCenter(false);break;
                case "UNDO": if(pondVertices.Count>0)pondVertices.RemoveAt(pondVertices.Count-1);UpdatePolygonCenter(false);break;
                case "CLEAR": pondVertices.Clear(); break;
                case "CENTER": zoneX.Value=x; zoneY.Value=y; zoneZ.Value=z; zoneEnabled.Value=true; break;
                // Each step is 5 units and kept within the same 2..100 range as ChangeRadius.
                case "LARGER": zoneRadius.Value=Mathf.Clamp(zoneRadius.Value+5f,2f,100f); break;
                case "SMALLER": zoneRadius.Value=Mathf.Clamp(zoneRadius.Value-5f,2f,100f); break;
                case "TOGGLE": zoneEnabled.Value=!zoneEnabled.Value; break;
                default: reply="DENIED: unknown action"; break;
            }
            // Successful edits are saved to the config and the zone is rebuilt before the reply
            // and the snapshot are sent.
            if (reply.StartsWith("OK", StringComparison.Ordinal)) {
                Config.Save(); InvalidatePondSectorCache(); RecalculateZone();
                base.Logger.LogInfo("Admin pond boundary edit: peer " + sender + " action " + parts[0] + " corners=" + pondVertices.Count);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ZoneEditReply, reply);
            if (reply.StartsWith("OK", StringComparison.Ordinal) && serverPond != null)
                SendSnapshotToPeer(sender);
        }
        /// <summary>
        /// Sends the result once to the stored requester and then clears the stored requester, so
        /// later calls only update the local status.
        /// </summary>
        private void NotifyResetRequester(string result){resetStatus=result;if(resetRequesterPeer!=0L&&ZRoutedRpc.instance!=null)ZRoutedRpc.instance.InvokeRoutedRPC(resetRequesterPeer,ZoneEditReply,result);resetRequesterPeer=0;}
        private string QueuePondReset(long requester)
        {
            // Only one reset can be underway at a time, including the verification phase after
            // deletion.
            if(resetExecutionPending||resetDeletionVerificationPending) return "DENIED: a pond reset or deletion verification is already underway";
            if(!isServer||ZDOMan.instance==null||!zoneEnabled.Value) return "DENIED: server pond is not ready";
            // The 15-second deadline is set together with the pending flag and the requester, who
            // receives the final result later.
            resetExecutionPending=true;resetRequesterPeer=requester;resetPendingDeadline=Time.unscaledTime+15f;
            // A prepared reset must not execute against a stale cache refreshed many seconds earlier.
            // Invalidate immediately and perform the destructive plan only after a brand-new completed scan.
            InvalidatePondSectorCache();
            return "PENDING: reset queued; waiting for fresh pond-sector scan";
        }
        /// <summary>
        /// Builds the deletion list from a fresh scan, backs up the save files, then starts
        /// deleting. The counters are cleared only after the network removal has been verified.
        /// </summary>
        private string PerformPondReset()
        {
            // Fail closed if no current scan has completed yet.
            if (!isServer || serverPond == null || !zoneEnabled.Value || !worldZoneLoaded || ZDOMan.instance == null || !registryLoaded || !breederRecordsLoaded)
                return "DENIED: pond state, polygon, or registry not ready";
            // Refuses when the cache refresh fails, the cache is not valid, or a sector build is
            // still running.
            if(!RefreshPondSectorCache() || !pondSectorCacheValid || sectorBuildInProgress) return "DENIED: pond scan incomplete; retry after the next completed scan";
            List<ZDO> targets=new List<ZDO>();
            HashSet<string> added=new HashSet<string>(StringComparer.Ordinal);
            // networkZdos is a shared buffer cleared for each prefab. Objects are deduplicated by
            // their uid string, so an object returned under two prefab names is targeted once.
            foreach(string prefabName in NetworkFishPrefabs)
            {
                networkZdos.Clear();
                if(!CollectNetworkObjects(prefabName,networkZdos)) return "DENIED: network scan failed";
                for(int i=0;i<networkZdos.Count;i++){ZDO z=networkZdos[i];if(z!=null&&z.IsValid()&&IsInsidePond(z.GetPosition())){string key=z.m_uid.ToString();if(added.Add(key))targets.Add(z);}}
            }
            // An empty scan while the counts still show live fish means the scan and the counts
            // disagree, so nothing is reset.
            if(targets.Count==0 && PhysicalTotal()>0)
                return "DENIED: live fish are displayed but not present in the fresh sector scan. No counters were reset.";
            if(targets.Count>256) return "DENIED: refusing to delete more than 256 fish; inspect the pond first";
            // The fish count is taken before the feed objects are added, so the reported figure
            // counts fish only.
            int fishTargetCount=targets.Count;

            // Mixed-feed pieces are network objects outside the fish counters. Remove only
            // those currently inside the polygon.
            networkZdos.Clear();
            if(!CollectNetworkObjects(MixedFeedPrefab,networkZdos)) return "DENIED: feed-object scan failed";
            for(int i=0;i<networkZdos.Count;i++){ZDO z=networkZdos[i];if(z!=null&&z.IsValid()&&IsInsidePond(z.GetPosition())&&added.Add(z.m_uid.ToString()))targets.Add(z);}
            // The fish limit is 256, and the total with feed pieces added may not exceed 512.
            if(targets.Count>512) return "DENIED: refusing to reset more than 512 network objects";
            // Keep a copy of the save files from before the deletion.
            string dataDirectory=Path.GetDirectoryName(savePath);
            // The timestamp includes milliseconds, so two resets within the same second get
            // separate folders.
            string backupDirectory=Path.Combine(dataDirectory,"ResetBackups",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff",System.Globalization.CultureInfo.InvariantCulture));
            try
            {
                Directory.CreateDirectory(backupDirectory);
                // Copies each tracked file that exists, overwriting a copy of the same name. Any
                // failure aborts the reset before anything is deleted.
                foreach(string tracked in new[]{savePath,registryPath,breederPath,feedLedgerPath,zonePath})
                    if(!string.IsNullOrEmpty(tracked)&&File.Exists(tracked))
                        File.Copy(tracked,Path.Combine(backupDirectory,Path.GetFileName(tracked)),true);
            }
            catch(Exception exception)
            {
                base.Logger.LogError("Pond reset refused: backup failed: "+exception);
                return "DENIED: backup failed; no fish were deleted";
            }
            resetDeleteTargets.Clear();
            // The target IDs are kept so the later verification can check each one again.
            for(int i=0;i<targets.Count;i++)resetDeleteTargets.Add(targets[i].m_uid);
            resetFishTargetCount=fishTargetCount;resetBackupDirectory=backupDirectory;resetFinalRequesterPeer=resetRequesterPeer;
            resetDeletionVerificationPending=true;
            // Grace window for the network removal before the deletion is verified.
            resetDeletionDeadline=Time.unscaledTime+15f;resetRescanRequested=false;
            // The first verification is due half a second after deletion starts, within the
            // 15-second grace window.
            nextResetDeletionVerification=Time.unscaledTime+0.5f;
            int deleted=0;
            // The count includes targets that were already gone, since TryDestroyResetTarget
            // counts them as removed.
            foreach(ZDOID targetId in resetDeleteTargets){ if(TryDestroyResetTarget(targetId)) deleted++; }
            // Invalidating the cache makes the verification use a new scan instead of the one
            // taken before deletion.
            InvalidatePondSectorCache();
            base.Logger.LogWarning("Pond reset deletion phase: "+deleted+"/"+resetDeleteTargets.Count+" targets attempted. Awaiting ZDO-index verification before clearing counters.");
            return "PENDING: deleting "+resetFishTargetCount+" pond fish and verifying network removal; food/state will clear only after verification";
        }

        /// <summary>
        /// Returns true when the object no longer exists or was destroyed. It returns false when
        /// the object has moved outside the pond, its prefab is not a wanted pond prefab, or
        /// destruction threw.
        /// </summary>
        private bool TryDestroyResetTarget(ZDOID id)
        {
            if(ZDOMan.instance==null)return false;
            ZDO z=ZDOMan.instance.GetZDO(id);
            if(z==null||!z.IsValid())return true;
            if(!IsInsidePond(z.GetPosition())||!pondWantedPrefabs.Contains(z.GetPrefab()))return false;
            try
            {
                // Ownership is taken by this session before the destroy call.
                z.SetOwner(ZDOMan.GetSessionID());
                // Delete through the scene instance when one exists so no stale visual
                // can survive near a player; otherwise delete the ZDO directly.
                GameObject proxy=ZNetScene.instance==null?null:ZNetScene.instance.FindInstance(id);
                // The scene instance is destroyed when it exists, otherwise the ZDO is destroyed
                // directly, so the object is not left visible near a player.
                if(proxy!=null)ZNetScene.instance.Destroy(proxy);else ZDOMan.instance.DestroyZDO(z);
                return true;
            }
            catch(Exception exception)
            {
                base.Logger.LogError("Pond reset could not remove tracked ZDO "+id+": "+exception);
                return false;
            }
        }
    }
}
