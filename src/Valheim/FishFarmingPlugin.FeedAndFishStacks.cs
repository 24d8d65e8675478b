/*
 * Registers the fish-feed items, the windmill seed-meal conversions and an optional feed-bin
 * piece. On the server it turns feed drops thrown into the pond into pond food, and it splits
 * stacked fish drops inside the pond into single fish. Each of these two server jobs keeps its own
 * file ledger keyed to the pond id. Each ledger is written before the network object or the pond
 * state is touched, so a restart cannot credit a drop twice or exceed a stack's split budget. On
 * clients, feed drops in the HUD zone are held at the water surface. ShouldScanNetworkPond decides
 * whether a pond scan is worth running at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Tallavia.FishFarming.Core;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs from PrefabManager.OnVanillaPrefabsAvailable. Every item is skipped if GetItem
        /// already finds it, so a retry after a partial failure does not register anything twice.
        /// Each early return leaves itemsRegistered false and the handler still subscribed, so a
        /// later raise of the event tries again.
        /// </summary>
        private void RegisterFeedItems()
        {
            if (itemsRegistered)
            {
                return;
            }

            try
            {
                Logger.LogInfo("Registering fish-farming items and discoverable Workbench recipes.");
                // The || chain short-circuits: if the carrot meal fails, the turnip and onion
                // meals are not attempted in this call.
                if (!AddSeedPowder(CarrotPowderPrefab, "Carrot Seed Meal", "CarrotSeeds", "carrot_powder") ||
                    !AddSeedPowder(TurnipPowderPrefab, "Turnip Seed Meal", "TurnipSeeds", "turnip_powder") ||
                    !AddSeedPowder(OnionPowderPrefab, "Onion Seed Meal", "OnionSeeds", "onion_powder"))
                {
                    return;
                }
                // The guide is crafted at the Workbench from one Wood and one CarrotSeeds. Its
                // item is cloned from the vanilla BarleyFlour prefab, like the other items here.
                if (ItemManager.Instance.GetItem(FeedGuidePrefab) == null)
                {
                    ItemConfig guideConfig = new ItemConfig
                    {
                        Name = "Pondkeeper's Recipe",
                        Description = "A pondkeeper's handwritten notes.\n1. Grow carrot, turnip and onion seeds.\n2. Use a WINDMILL to grind each kind into seed meal.\n3. Collect all three meals to discover Balanced Fish Feed at a WORKBENCH.\n4. Craft three feed sacks from one of each meal.\n5. THROW the sacks into a managed pond (do not store them in the Feed Bin to feed fish).\nEach feed sack gives four units; one unit funds one egg until adulthood.",
                        CraftingStation = "piece_workbench",
                        Amount = 1,
                        StackSize = 1,
                        Weight = 0.1f
                    };
                    guideConfig.AddRequirement(new RequirementConfig("Wood", 1, 0, true));
                    guideConfig.AddRequirement(new RequirementConfig("CarrotSeeds", 1, 0, true));
                    CustomItem guide = new CustomItem(FeedGuidePrefab, "BarleyFlour", guideConfig);
                    FeedPresentation.Apply(guide, Info.Location, "pondkeepers_guide", new Color(0.84f, 0.68f, 0.42f));
                    if (!ItemManager.Instance.AddItem(guide))
                    {
                        Logger.LogError("Could not register Pondkeeper's Recipe.");
                        return;
                    }
                }
                // Amount = 3 means one craft, using one of each of the three meals, yields three
                // sacks.
                if (ItemManager.Instance.GetItem(MixedFeedPrefab) == null)
                {
                    ItemConfig feedConfig = new ItemConfig
                    {
                        Name = "Balanced Fish Feed",
                        Description = "A sack of ground carrot, turnip and onion seed meals. THROW into a managed pond to add 4 food units. One food unit funds one fish from egg to adulthood. The Feed Bin is storage only.",
                        CraftingStation = "piece_workbench",
                        Amount = 3,
                        StackSize = 50,
                        Weight = 0.3f
                    };
                    feedConfig.AddRequirement(new RequirementConfig(CarrotPowderPrefab, 1, 0, true));
                    feedConfig.AddRequirement(new RequirementConfig(TurnipPowderPrefab, 1, 0, true));
                    feedConfig.AddRequirement(new RequirementConfig(OnionPowderPrefab, 1, 0, true));
                    CustomItem feed = new CustomItem(MixedFeedPrefab, "BarleyFlour", feedConfig);
                    FeedPresentation.Apply(feed, Info.Location, "balanced_fish_feed", new Color(0.52f, 0.35f, 0.2f));
                    if (!ItemManager.Instance.AddItem(feed))
                    {
                        Logger.LogError("Balanced feed registration failed.");
                        return;
                    }
                }

                // The bin comes after both items succeed. RegisterFeedBin catches its own errors,
                // so a missing bin never blocks itemsRegistered.
                RegisterFeedBin();
                itemsRegistered = true;
                // Unsubscribing after success keeps later raises of the event from running the
                // registration again.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterFeedItems;
                Logger.LogInfo("Feed registration OK. Console prefab: tallavia_ff_balanced_fish_feed. Discovery guide: tallavia_ff_pondkeepers_guide");
            }
            catch (Exception ex)
            {
                // An exception leaves the flag false and the subscription in place, so the next
                // event retries the whole method.
                Logger.LogError("Feed item registration failed: " + ex);
            }
        }

        /// <summary>
        /// Clones the vanilla wooden chest as a Hammer piece. Both failure paths throw into the
        /// local catch, which logs a warning and leaves feedBinRegistered false. Nothing in this
        /// method feeds the pond.
        /// </summary>
        private void RegisterFeedBin()
        {
            if (feedBinRegistered)
            {
                return;
            }
            try
            {
                PieceConfig config = new PieceConfig
                {
                    Name = "Pondkeeper's Feed Bin",
                    Description = "Store seed meals and fish feed near your pond. To feed fish, THROW Balanced Fish Feed into the water. Storing feed here does not feed the pond.",
                    PieceTable = "Hammer",
                    CraftingStation = "piece_workbench",
                    Category = "Misc",
                    Icon = FeedPresentation.LoadIconOrNull(Info.Location, "pondkeeper_feed_bin")
                };
                config.AddRequirement(new RequirementConfig("Wood", 8, 0, true));
                config.AddRequirement(new RequirementConfig("FineWood", 2, 0, true));
                config.AddRequirement(new RequirementConfig("Resin", 2, 0, true));
                CustomPiece piece = new CustomPiece(FeedBinPrefab, "piece_chest_wood", config);
                // A null PiecePrefab means the source chest could not be cloned. Decorating or
                // adding it would then fail, so it is stopped here.
                if (piece.PiecePrefab == null)
                {
                    throw new InvalidOperationException("Vanilla chest piece_chest_wood is unavailable");
                }
                // Decoration is applied to the prefab before it is handed to PieceManager.
                FeedPresentation.DecorateFeedBin(piece.PiecePrefab);
                if (!PieceManager.Instance.AddPiece(piece))
                {
                    throw new InvalidOperationException("Jotunn rejected the Pondkeeper's Feed Bin");
                }
                feedBinRegistered = true;
                Logger.LogInfo("Pondkeeper's Feed Bin registered (decorative vanilla storage; no automatic food credit).");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Optional Feed Bin unavailable; pond farming unaffected: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true at once when the meal already exists. In that case the windmill conversion
        /// is not added again, because it was added when the item was first registered. Enabled is
        /// false here, unlike the feed items, so the meal's own recipe is off and it comes from the
        /// windmill conversion below.
        /// </summary>
        private bool AddSeedPowder(string id, string name, string ingredient, string iconName)
        {
            if (ItemManager.Instance.GetItem(id) != null)
            {
                return true;
            }

            ItemConfig config = new ItemConfig
            {
                Name = name,
                Description = "Fine seed meal ground in a Windmill. Collect carrot, turnip and onion meals to unlock Balanced Fish Feed at the Workbench.",
                Enabled = false,
                StackSize = 50,
                Weight = 0.1f
            };
            CustomItem powder = new CustomItem(id, "BarleyFlour", config);
            // Tint is picked by icon name. "carrot_powder" and "turnip_powder" get their own
            // colours, and any other name, such as "onion_powder", falls through to (0.75, 0.61,
            // 0.34).
            Color seedColor = iconName == "carrot_powder" ? new Color(0.72f, 0.39f, 0.19f) : iconName == "turnip_powder" ? new Color(0.62f, 0.43f, 0.54f) : new Color(0.75f, 0.61f, 0.34f);
            FeedPresentation.Apply(powder, Info.Location, iconName, seedColor);
            // A false return makes RegisterFeedItems stop before the feed recipe, which needs all
            // three meals.
            if (!ItemManager.Instance.AddItem(powder))
            {
                Logger.LogError("Cannot register seed meal: " + id);
                return false;
            }

            // The conversion is registered only after the item itself is accepted, so the windmill
            // never converts into an unregistered prefab.
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new SmelterConversionConfig
            {
                Station = "windmill",
                FromItem = ingredient,
                ToItem = id
            }));
            Logger.LogInfo("Registered Windmill conversion: " + ingredient + " -> " + id);
            return true;
        }

        /// <summary>
        /// The ledger format is a first line "POND|&lt;pond id&gt;" followed by "DROP|&lt;zdo
        /// uid&gt;" lines. Any other line is ignored. A missing file means an empty ledger, and
        /// feeding is still enabled. A pond mismatch or a read error sets feedLedgerReady false,
        /// which makes ProcessThrownFeed return immediately.
        /// </summary>
        private void LoadFeedLedger()
        {
            // The set is cleared first, so after a failed load it holds no stale ids from an
            // earlier pond.
            creditedDropIds.Clear();
            try
            {
                if (File.Exists(feedLedgerPath))
                {
                    string[] lines = File.ReadAllLines(feedLedgerPath);
                    if (lines.Length == 0 || lines[0] != "POND|" + pondId.Value)
                    {
                        throw new InvalidDataException("Consumed drop ledger pond mismatch");
                    }
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("DROP|", StringComparison.Ordinal))
                        {
                            // Substring(5) strips the five-character "DROP|" prefix, leaving the
                            // uid text.
                            creditedDropIds.Add(lines[i].Substring(5));
                        }
                    }
                }
                feedLedgerReady = true;
            }
            catch (Exception ex)
            {
                feedLedgerReady = false;
                Logger.LogError("Feed ledger load failed; feeding disabled: " + ex);
            }
        }

        /// <summary>
        /// The whole set is written to a .tmp file. That file then replaces the ledger, keeping the
        /// old one as .bak, or is moved into place on the first save. This way the ledger is
        /// swapped whole rather than rewritten in place. The in-memory set is not touched here; on
        /// a false return the caller undoes its own change.
        /// </summary>
        private bool SaveFeedLedger()
        {
            try
            {
                List<string> lines = new List<string> { "POND|" + pondId.Value };
                foreach (string dropId in creditedDropIds)
                {
                    lines.Add("DROP|" + dropId);
                }
                string temp = feedLedgerPath + ".tmp";
                File.WriteAllLines(temp, lines.ToArray());
                if (File.Exists(feedLedgerPath))
                {
                    File.Replace(temp, feedLedgerPath, feedLedgerPath + ".bak");
                }
                else
                {
                    File.Move(temp, feedLedgerPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Feed ledger write failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Server-side pass over every feed ZDO in the world. A drop inside the pond is credited
        /// only after it has been seen on two passes at least the settle time apart. Its stack must
        /// read back and pass PondStackRules. Its whole credit must fit the remaining capacity. Its
        /// id must be saved to the ledger, and its ZDO must be destroyed. Only then is food added.
        /// </summary>
        private void ProcessThrownFeed()
        {
            if (!isServer || serverPond == null || !zoneEnabled.Value || !feedLedgerReady || ZDOMan.instance == null)
            {
                return;
            }
            // floatingFeedDrops counts uncredited drops inside the pond on this pass, including
            // ones still settling or waiting for room.
            floatingFeedDrops = 0;
            networkZdos.Clear();
            if (!CollectNetworkObjects(MixedFeedPrefab, networkZdos))
            {
                return;
            }
            // This counts every feed ZDO found, before the pond filter.
            lastNetworkFeedCandidates = networkZdos.Count;

            foreach (ZDO zdo in networkZdos)
            {
                if (zdo == null || !zdo.IsValid() || !IsInsidePond(zdo.GetPosition()))
                {
                    continue;
                }

                string dropId = zdo.m_uid.ToString();
                if (string.IsNullOrEmpty(dropId))
                {
                    continue;
                }
                // An id already in the ledger was credited, or was saved and then failed to be
                // removed. Either way it is only destroyed again, never credited a second time.
                if (creditedDropIds.Contains(dropId))
                {
                    RemoveNetworkDrop(zdo);
                    continue;
                }

                floatingFeedDrops++;
                float seen;
                // First sighting just stamps the time, so crediting always waits for a later pass.
                if (!feedDropFirstSeen.TryGetValue(dropId, out seen))
                {
                    feedDropFirstSeen[dropId] = Time.unscaledTime;
                    continue;
                }
                // The settle time is clamped to 0.5–5 seconds. A setting of 10 waits 5 seconds,
                // and 0.2 waits 0.5.
                if (Time.unscaledTime - seen < Mathf.Clamp(feedSettleSeconds.Value, 0.5f, 5f))
                {
                    continue;
                }

                ItemDrop.ItemData storedItem;
                if (!TryReadStoredDrop(zdo, MixedFeedPrefab, out storedItem))
                {
                    feedStatus = "Feed item data not ready: drop retained (no food credited).";
                    continue;
                }
                int stack = storedItem.m_stack;
                // Stacks that PondStackRules rejects for a cap of 100 stay in the world
                // uncredited. The warning is throttled to one per 30 seconds.
                if (!PondStackRules.ValidStack(stack, 100))
                {
                    if (Time.unscaledTime > nextDedicatedFeedWarning)
                    {
                        Logger.LogWarning("Rejected feed ZDO " + dropId + " with invalid stack " + stack);
                        nextDedicatedFeedWarning = Time.unscaledTime + 30f;
                    }
                    continue;
                }
                // PondStackRules.FeedUnits computes the credit from the stack size, with 4 units
                // per item.
                int credit = PondStackRules.FeedUnits(stack, 4);
                // There is no partial credit. With capacity 20 and Feed 15 there is room for 5, so
                // a drop worth 8 stays in the water until room frees up. Mathf.Max keeps room at 0
                // rather than negative if Feed already exceeds capacity.
                if (credit > Mathf.Max(0, EffectiveFeedCapacity - serverPond.Feed))
                {
                    feedStatus = "Feed storage full: world drop retained.";
                    continue;
                }
                // The ledger is saved before the drop is removed. If the save fails, the id is
                // taken back out and the untouched drop is retried on a later pass.
                creditedDropIds.Add(dropId);
                if (!SaveFeedLedger())
                {
                    creditedDropIds.Remove(dropId);
                    continue;
                }
                // If removal fails, the ledger still lists the id. Later passes take the
                // already-credited branch and retry the removal without granting food, so food may
                // be lost but is never doubled.
                if (!RemoveNetworkDrop(zdo))
                {
                    feedStatus = "Could not consume feed ZDO; credit withheld, restart-safe ledger retained.";
                    Logger.LogWarning("Feed ZDO removal failed: " + dropId);
                    continue;
                }
                // Revision is bumped before the state is saved and the snapshot is broadcast, so
                // peers can tell this pond state is newer.
                serverPond.Feed += credit;
                serverPond.Revision++;
                SaveState();
                UpdateLocalSnapshot();
                BroadcastPondSnapshot();
                feedStatus = "Dedicated server credited " + stack + " dropped feed items: +" + credit + " units.";
                Logger.LogInfo(feedStatus + " ZDO=" + dropId);
                feedDropFirstSeen.Remove(dropId);
            }
        }

        /// <summary>
        /// Rebuilds a drop's item data from its ZDO. It clones the prefab's default ItemData, then
        /// uses reflection to call the first static ItemDrop.LoadFromZDO whose parameters are
        /// either (ItemData, ZDO) or (ItemData, ZDO, int). It returns false on a missing prefab, no
        /// matching method, any exception, or a stack below 1.
        /// </summary>
        private static bool TryReadStoredDrop(ZDO zdo, string prefabName, out ItemDrop.ItemData item)
        {
            item = null;
            if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null)
            {
                return false;
            }
            try
            {
                // Cloning keeps LoadFromZDO from overwriting the prefab's shared item data.
                ItemDrop.ItemData value = drop.m_itemData.Clone();
                const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (MethodInfo method in typeof(ItemDrop).GetMethods(flags))
                {
                    if (method.Name != "LoadFromZDO")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 2 || parameters.Length > 3 ||
                        parameters[0].ParameterType != typeof(ItemDrop.ItemData) ||
                        parameters[1].ParameterType != typeof(ZDO))
                    {
                        continue;
                    }
                    if (parameters.Length == 2)
                    {
                        method.Invoke(null, new object[] { value, zdo });
                    }
                    else if (parameters[2].ParameterType == typeof(int))
                    {
                        // The three-parameter form receives -1 as its int argument.
                        method.Invoke(null, new object[] { value, zdo, -1 });
                    }
                    else
                    {
                        // A three-parameter overload whose third type is not int is skipped, and
                        // the search goes on.
                        continue;
                    }
                    if (value.m_stack < 1)
                    {
                        return false;
                    }
                    item = value;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // No overload matched, so no data could be read.
            return false;
        }

        /// <summary>
        /// Sets a drop's stack to the expected count by reading its current data, changing only
        /// m_stack, and writing it back through the first matching static ItemDrop.SaveToZDO, found
        /// the same way as LoadFromZDO. It then reads the ZDO again. It returns true only when the
        /// stored stack equals expected.
        /// </summary>
        private static bool SaveAndVerifyFishStack(ZDO zdo, string species, int expected)
        {
            ItemDrop.ItemData value;
            if (!TryReadStoredDrop(zdo, species, out value))
            {
                return false;
            }
            value.m_stack = expected;
            try
            {
                bool wrote = false;
                const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (MethodInfo method in typeof(ItemDrop).GetMethods(flags))
                {
                    if (method.Name != "SaveToZDO")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 2 || parameters.Length > 3 ||
                        parameters[0].ParameterType != typeof(ItemDrop.ItemData) ||
                        parameters[1].ParameterType != typeof(ZDO))
                    {
                        continue;
                    }
                    if (parameters.Length == 2)
                    {
                        method.Invoke(null, new object[] { value, zdo });
                    }
                    else if (parameters[2].ParameterType == typeof(int))
                    {
                        method.Invoke(null, new object[] { value, zdo, -1 });
                    }
                    else
                    {
                        continue;
                    }
                    wrote = true;
                    break;
                }
                if (!wrote)
                {
                    return false;
                }
                ItemDrop.ItemData verified;
                // This read-back is what makes a true result mean the stack is actually stored in
                // the ZDO, not just that the write call returned.
                return TryReadStoredDrop(zdo, species, out verified) && verified.m_stack == expected;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// The ledger format is "POND|&lt;pond id&gt;", then "STACK|&lt;uid&gt;|&lt;original
        /// count&gt;|&lt;attempts used&gt;" lines. It needs both a ledger path and a world key. One
        /// bad line rejects the whole file, and fishStackLedgerReady stays false, which stops all
        /// splitting. A valid entry has a uid of at most 120 characters, a count that passes
        /// ValidStack for 100, and attempts from 0 to count − 1. For example, a count of 5 allows
        /// attempts 0 through 4.
        /// </summary>
        private void LoadFishStackLedger()
        {
            fishStackOriginal.Clear();
            fishStackAttempts.Clear();
            fishStackLedgerReady = false;
            try
            {
                if (string.IsNullOrEmpty(fishStackLedgerPath) || string.IsNullOrEmpty(currentWorldKey))
                {
                    throw new InvalidDataException("World-specific fish split ledger unavailable");
                }
                if (File.Exists(fishStackLedgerPath))
                {
                    string[] lines = File.ReadAllLines(fishStackLedgerPath);
                    if (lines.Length == 0 || lines[0] != "POND|" + pondId.Value)
                    {
                        throw new InvalidDataException("Fish stack ledger pond mismatch");
                    }
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] p = lines[i].Split('|');
                        int count;
                        int attempts;
                        if (p.Length != 4 || p[0] != "STACK" || p[1].Length > 120 ||
                            !int.TryParse(p[2], out count) || !int.TryParse(p[3], out attempts) ||
                            !PondStackRules.ValidStack(count, 100) || attempts < 0 || attempts > count - 1)
                        {
                            throw new InvalidDataException("Fish stack ledger has invalid entry at line " + i);
                        }
                        // A uid that appears twice keeps its last entry.
                        fishStackOriginal[p[1]] = count;
                        fishStackAttempts[p[1]] = attempts;
                    }
                }
                fishStackLedgerReady = true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Fish stack splitting disabled: " + ex);
            }
        }
        /// <summary>
        /// Uses the same tmp-then-swap scheme as the feed ledger. A write failure sets
        /// fishStackLedgerReady false, so splitting stays off until the ledger is loaded again. A
        /// uid with no attempts entry is written with 0.
        /// </summary>
        private bool SaveFishStackLedger()
        {
            if (!fishStackLedgerReady || string.IsNullOrEmpty(fishStackLedgerPath))
            {
                return false;
            }
            try
            {
                List<string> lines = new List<string> { "POND|" + pondId.Value };
                foreach (KeyValuePair<string, int> entry in fishStackOriginal)
                {
                    int attempts = 0;
                    fishStackAttempts.TryGetValue(entry.Key, out attempts);
                    lines.Add("STACK|" + entry.Key + "|" + entry.Value.ToString(CultureInfo.InvariantCulture) +
                        "|" + attempts.ToString(CultureInfo.InvariantCulture));
                }
                string temp = fishStackLedgerPath + ".tmp";
                File.WriteAllLines(temp, lines.ToArray());
                if (File.Exists(fishStackLedgerPath))
                {
                    File.Replace(temp, fishStackLedgerPath, fishStackLedgerPath + ".bak");
                }
                else
                {
                    File.Move(temp, fishStackLedgerPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Fish stack journal could not be saved; splitting disabled: " + ex);
                fishStackLedgerReady = false;
                return false;
            }
        }
        /// <summary>
        /// Server-side splitting of stacked fish drops inside the pond, done one fish at a time.
        /// The first time a stack larger than 1 is seen, its original count is recorded. Each later
        /// split spends one attempt from a budget checked by PondStackRules.MaySpawnAnother. The
        /// new single fish is created, checked and marked, and then the source stack is reduced. At
        /// most one split happens per call across all species.
        /// </summary>
        private void ProcessThrownFishStacks()
        {
            if (!isServer || !zoneEnabled.Value || !registryLoaded || !fishStackLedgerReady || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            foreach (string species in NetworkFishPrefabs)
            {
                networkZdos.Clear();
                if (!CollectNetworkObjects(species, networkZdos))
                {
                    continue;
                }
                foreach (ZDO zdo in networkZdos)
                {
                    if (zdo == null || !zdo.IsValid() || !IsInsidePond(zdo.GetPosition()))
                    {
                        continue;
                    }
                    string uid = zdo.m_uid.ToString();
                    // Fish created by a split carry the source uid under FishStackChildKey and are
                    // never treated as sources.
                    if (zdo.GetString(FishStackChildKey, "") != "")
                    {
                        continue;
                    }
                    ItemDrop.ItemData storedItem;
                    if (!TryReadStoredDrop(zdo, species, out storedItem))
                    {
                        continue;
                    }
                    int original;
                    int attemptsUsed = 0;
                    if (!fishStackOriginal.TryGetValue(uid, out original))
                    {
                        // A single fish needs no split, so any stale first-seen stamp is dropped.
                        if (storedItem.m_stack <= 1)
                        {
                            fishStackFirstSeen.Remove(uid);
                            continue;
                        }
                        if (!PondStackRules.ValidStack(storedItem.m_stack, 100))
                        {
                            continue;
                        }
                        // The original count is recorded only once. Later reads of the shrinking
                        // stack do not change it, so the budget stays fixed. A failed save ends
                        // the whole pass, because the ledger is now disabled.
                        original = storedItem.m_stack;
                        fishStackOriginal[uid] = original;
                        fishStackAttempts[uid] = 0;
                        if (!SaveFishStackLedger())
                        {
                            return;
                        }
                    }
                    fishStackAttempts.TryGetValue(uid, out attemptsUsed);
                    if (!PondStackRules.MaySpawnAnother(original, attemptsUsed))
                    {
                        fishStackFirstSeen.Remove(uid);
                        continue;
                    }
                    float firstSeen;
                    // A stack must be seen on two passes at least one second apart before it is
                    // split.
                    if (!fishStackFirstSeen.TryGetValue(uid, out firstSeen))
                    {
                        fishStackFirstSeen[uid] = Time.unscaledTime;
                        continue;
                    }
                    if (Time.unscaledTime - firstSeen < 1f)
                    {
                        continue;
                    }

                    GameObject prefab = ZNetScene.instance.GetPrefab(species);
                    if (prefab == null || prefab.GetComponent<Fish>() == null)
                    {
                        continue;
                    }
                    Vector3 position = zdo.GetPosition();
                    // A small horizontal offset, kept only while it stays inside the pond.
                    Vector3 splitPosition = position + new Vector3(
                        UnityEngine.Random.Range(-0.35f, 0.35f),
                        0f,
                        UnityEngine.Random.Range(-0.35f, 0.35f));
                    if (!IsInsidePond(splitPosition))
                    {
                        splitPosition = position;
                    }
                    // The attempt is saved before spawning, and the catch below does not undo it.
                    // A failed spawn therefore still uses one attempt, and a crash cannot produce
                    // more fish than the budget.
                    fishStackAttempts[uid] = attemptsUsed + 1;
                    if (!SaveFishStackLedger())
                    {
                        return;
                    }
                    // Ownership is claimed so the count and attempt values set on the source ZDO
                    // belong to this server's session.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(FishStackSourceCountKey, original);
                    zdo.Set(FishStackAttemptKey, attemptsUsed + 1);
                    GameObject split = null;
                    try
                    {
                        split = UnityEngine.Object.Instantiate(prefab, splitPosition, Quaternion.identity);
                        Fish splitFish = split == null ? null : split.GetComponent<Fish>();
                        ItemDrop splitDrop = split == null ? null : split.GetComponent<ItemDrop>();
                        ZNetView splitView = split == null ? null : split.GetComponent<ZNetView>();
                        if (splitFish == null || splitDrop == null || splitView == null || !splitView.IsValid() || !splitView.IsOwner())
                        {
                            throw new InvalidOperationException("New fish prefab has no valid network owner");
                        }
                        // The new fish inherits the source stack's quality, clamped by
                        // FishInheritance.
                        int firstQuality = FishInheritance.ClampQuality(storedItem.m_quality);
                        splitDrop.SetQuality(firstQuality);
                        splitDrop.m_itemData.m_stack = 1;
                        // The || chain stops at the first check that fails. Any failure throws, so
                        // the half-made fish is destroyed in the catch.
                        if (!WriteAndVerifySpawnQuality(splitDrop, splitView.GetZDO(), firstQuality) ||
                            !MarkFishOrigin(splitFish) ||
                            !SaveAndVerifyFishStack(splitView.GetZDO(), species, 1))
                        {
                            throw new InvalidOperationException("New fish quality, stack=1, or origin could not be persisted");
                        }
                        // The marker is written and then read back, because an unmarked child
                        // would later be picked up as a new source.
                        splitView.GetZDO().Set(FishStackChildKey, uid);
                        if (splitView.GetZDO().GetString(FishStackChildKey, "") != uid)
                        {
                            throw new InvalidOperationException("New fish identity marker not persisted");
                        }
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        // The remaining count is original minus the attempts used, never below 1.
                        // With an original of 4, three splits leave 3, 2 and then 1, which is the
                        // last fish in the source drop.
                        int remaining = Math.Max(1, original - (attemptsUsed + 1));
                        if (!SaveAndVerifyFishStack(zdo, species, remaining))
                        {
                            throw new InvalidOperationException("Source stack reduction could not be verified");
                        }
                        // The sector cache is cleared and nextScan is set to 0, so the next scan
                        // rebuilds and sees the new fish right away.
                        InvalidatePondSectorCache();
                        nextScan = 0f;
                        Logger.LogInfo("Split stacked " + species + " fish: source " + uid +
                            " now " + remaining +
                            ", split budget " + (attemptsUsed + 1) + "/" + (original - 1) +
                            ", created 1 individual quality " + firstQuality);
                        // Returning here limits each call to one split.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Destroy the incomplete spare fish.
                        if (split != null)
                        {
                            // A valid network view is destroyed through ZNetScene so the removal
                            // reaches the network. Otherwise the object is destroyed only locally.
                            ZNetView splitView = split.GetComponent<ZNetView>();
                            if (splitView != null && splitView.IsValid() && ZNetScene.instance != null)
                            {
                                ZNetScene.instance.Destroy(split);
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(split);
                            }
                        }
                        Logger.LogWarning("Fish stack split postponed for " + species + " at " + uid + ": " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Client-side only, since it is skipped in batch mode. It runs at most every 0.12 seconds,
        /// and the ItemDrop list is refreshed only every 1.5 seconds. For each feed drop inside the
        /// HUD zone that this peer may move, it turns gravity off, zeroes velocity, and sets the
        /// height to the water level plus an offset.
        /// </summary>
        private void UpdateFloatingFeedVisuals()
        {
            if (Application.isBatchMode || !floatFeedItems.Value || !registered || !hudZoneKnown || !IsPlayerNearPond() || Time.unscaledTime < nextVisualFeedTick)
            {
                return;
            }

            nextVisualFeedTick = Time.unscaledTime + 0.12f;
            if (Time.unscaledTime >= nextVisualFeedRefresh)
            {
                nextVisualFeedRefresh = Time.unscaledTime + 1.5f;
                cachedVisualFeed = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            }

            float waterY;
            if (!TryGetWaterHeight(out waterY))
            {
                return;
            }

            foreach (ItemDrop drop in cachedVisualFeed)
            {
                if (drop == null || !drop.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The normalized object name is compared with the feed prefab name, so other items
                // are ignored.
                if (NormalizePrefabName(drop.gameObject.name) != MixedFeedPrefab)
                {
                    continue;
                }
                if (!IsInsideHudZone(drop.transform.position))
                {
                    continue;
                }

                ZNetView view = drop.GetComponent<ZNetView>();
                // A drop with no view, or an invalid view, is still moved. Only a valid view owned
                // by another peer is skipped.
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    // Only the owning peer moves the drop.
                    continue;
                }

                Rigidbody body = drop.GetComponent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }

                Vector3 pos = body.position;
                // The offset is clamped to 0.05–0.65. With water at 30 and a setting of 1, the
                // target is 30.65.
                float targetY = waterY + Mathf.Clamp(surfaceOffset.Value, 0.05f, 0.65f);
                body.useGravity = false;
                body.linearVelocity = Vector3.zero;
                // The 0.03 threshold avoids writing the position again on every tick once the drop
                // already sits near the target.
                if (Mathf.Abs(pos.y - targetY) >= 0.03f)
                {
                    pos.y = targetY;
                    body.position = pos;
                }
            }
        }

        /// <summary>
        /// Reads ZoneSystem's m_waterLevel field, public or not, through reflection. It returns
        /// false when the system or a float field of that name is missing, and the caller then
        /// skips floating for that tick.
        /// </summary>
        private bool TryGetWaterHeight(out float waterY)
        {
            waterY = 0f;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            FieldInfo field = ZoneSystem.instance.GetType().GetField("m_waterLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null || field.FieldType != typeof(float))
            {
                return false;
            }
            waterY = (float)field.GetValue(ZoneSystem.instance);
            return true;
        }

        /// <summary>
        /// Uses the polygon test when there are at least three HUD vertices, and otherwise a circle
        /// on x and z only, ignoring height. With center (0, 0) and radius 5, a point at (3, 4)
        /// gives 9 + 16 = 25, which is within 25, so it counts as inside.
        /// </summary>
        private bool IsInsideHudZone(Vector3 pos)
        {
            if (hudVertices.Count >= 3)
            {
                return InsidePolygon(pos.x, pos.z, hudVertices);
            }
            float dx = pos.x - hudZoneCenter.x;
            float dz = pos.z - hudZoneCenter.z;
            return dx * dx + dz * dz <= hudZoneRadius * hudZoneRadius;
        }

        /// <summary>
        /// Removes a consumed feed ZDO over the network.  Claims server
        /// ownership first so the destroy propagates.
        /// </summary>
        private bool RemoveNetworkDrop(ZDO zdo)
        {
            // Returns false without touching anything when the ZDO or the manager is missing.
            // Callers treat false as "drop not consumed".
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null)
            {
                return false;
            }
            try
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Cannot destroy consumed feed network object: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Resets every piece of sector-cache state, including any build in progress and its
        /// pending list, so the next query starts from scratch. The value -1 for the last query
        /// frame matches no real frame, and 0 for the refresh time is already due.
        /// </summary>
        private void InvalidatePondSectorCache()
        {
            pondSectorCacheValid = false;
            sectorBuildInProgress = false;
            pendingSectorZdos.Clear();
            lastSectorQueryFrame = -1;
            nextPondSectorRefresh = 0f;
            pondSectorZdos.Clear();
            pondSectorPrefabs.Clear();
        }

        /// <summary>
        /// Scans the pond only while the local player or a connected peer is
        /// within the activation distance of the pond's reach.
        /// </summary>
        private bool ShouldScanNetworkPond()
        {
            if (!isServer || !zoneEnabled.Value || ZNet.instance == null)
            {
                return false;
            }
            // With distant-scan skipping turned off, every server pass scans.
            if (!skipDistantPondScans.Value)
            {
                return true;
            }

            // The activation range is clamped to 50–500.
            float range = Mathf.Clamp(pondScanActivationDistance.Value, 50f, 500f);
            Vector3 center = new Vector3(zoneX.Value, zoneY.Value, zoneZ.Value);
            // Reach is the larger of the zone radius, which is at least 2, and the farthest pond
            // vertex from the center on x/z. Vertex y holds the world z. With radius 10 and a
            // vertex 30 and 40 units away on x and z, reach is 50. With a range of 100, players
            // within 150 units count, which is 22500 when squared.
            float zoneReach = Mathf.Max(2f, zoneRadius.Value);
            foreach (Vector2 vertex in pondVertices)
            {
                zoneReach = Mathf.Max(zoneReach,
                    Mathf.Sqrt((vertex.x - center.x) * (vertex.x - center.x) +
                               (vertex.y - center.z) * (vertex.y - center.z)));
            }
            float maxDistanceSq = (zoneReach + range) * (zoneReach + range);

            // The host's own player counts too. Distances are horizontal only.
            if (Player.m_localPlayer != null)
            {
                Vector3 player = Player.m_localPlayer.transform.position;
                float dx = player.x - center.x;
                float dz = player.z - center.z;
                if (dx * dx + dz * dz <= maxDistanceSq)
                {
                    return true;
                }
            }

            // Each connected peer's reference position is tested against the same squared
            // distance.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null)
                {
                    continue;
                }
                Vector3 player = peer.GetRefPos();
                float dx = player.x - center.x;
                float dz = player.z - center.z;
                if (dx * dx + dz * dz <= maxDistanceSq)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
