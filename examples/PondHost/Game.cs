// The host's part around the plug-in: plays the game (world, vanilla prefabs, player, frames, console) and
// BepInEx's chain loader (config path, plug-in component) and Jotunn's vanilla-prefab event, in the stand-in world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PondHost
{
    /// <summary>
    /// Game drives a whole session in one process. The constructor builds the world, templates,
    /// player and plug-in in a fixed order, Run turns one console line into actions on that world,
    /// and a frame is one Engine.Step of FrameSeconds. Run catches nothing, so a missing or
    /// malformed argument throws to the caller.
    /// </summary>
    public sealed class Game
    {
        /// <summary>
        /// Wait loops in steps of this length, so wait 0.12 runs frames at t = 0, 0.05 and 0.1,
        /// three in all.
        /// </summary>
        public const float FrameSeconds = 0.05f;
        // Which bait each vanilla fish takes: data of the stand-in fish prefabs.
        static readonly Dictionary<string, string> FishBait = new Dictionary<string, string>
        {
            ["Fish1"] = "FishingBait", ["Fish2"] = "FishingBait", ["Fish3"] = "FishingBaitOcean", ["Fish4"] = "FishingBaitCave",
            ["Fish4_cave"] = "FishingBaitCave", ["Fish5"] = "FishingBaitForest", ["Fish6"] = "FishingBaitSwamp", ["Fish7"] = "FishingBaitPlains",
            ["Fish8"] = "FishingBaitOcean", ["Fish9"] = "FishingBaitMistlands", ["Fish10"] = "FishingBaitDeepNorth",
            ["Fish11"] = "FishingBaitAshlands", ["Fish12"] = "FishingBaitMistlands",
        };

        public readonly string ConfigDir;
        public readonly bool Dedicated;
        public Component Plugin;
        // Where console objects appear on a dedicated server (no player there).
        Vector3 consolePosition;
        /// <summary>
        /// This is the float of the last cast, kept so reel can read its catch and a new cast can
        /// remove it; it is null when nothing is in the water.
        /// </summary>
        FishingFloat cast;

        public Game(string configDir, string world = "PondWorld", bool dedicated = false, IEnumerable<string> admins = null)
        {
            ConfigDir = configDir; Dedicated = dedicated;
            Engine.Reset();
            Application.isBatchMode = dedicated;
            // This must be set before the plug-in is created, because BaseUnityPlugin's
            // constructor builds its .cfg path from Paths.ConfigPath.
            Paths.ConfigPath = configDir;
            EnterWorld(world, admins);
            // Prefab registers every template through ZNetScene.instance, so the net scene must
            // exist before the first template is made.
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            GameObject env = new GameObject("_Environment");
            env.AddComponent<ZoneSystem>().m_waterLevel = 30f;
            env.AddComponent<EnvMan>().m_dayLengthSec = 1800;
            env.AddComponent<MessageHud>();
            GameObject prefabs = new GameObject("_Prefabs");
            // The templates sit under an inactive parent, so only the copies made by Instantiate
            // in spawn and drop are active in the world.
            prefabs.SetActive(false);
            foreach (KeyValuePair<string, string> fish in FishBait)
            {
                GameObject go = Prefab(prefabs, fish.Key);
                go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = fish.Key;
                go.AddComponent<Fish>().m_baits.Add(fish.Value);
                go.AddComponent<Rigidbody>();
            }
            GameObject flour = Prefab(prefabs, "BarleyFlour");
            flour.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "BarleyFlour";
            // Items lying in the world have a body (the feed the plug-in clones from it floats through it).
            flour.AddComponent<Rigidbody>();
            Prefab(prefabs, "piece_chest_wood");
            // A dedicated server gets no Player, so Here falls back to the position set by pos,
            // and commands that use Player.m_localPlayer get null.
            if (!dedicated) new GameObject("Player").AddComponent<Player>();
            // BepInEx's part: the plug-in type carrying [BepInPlugin], added to a new GameObject.
            Type type = Assembly.Load("Tallavia.FishFarming.Valheim").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = new GameObject("BepInEx_Manager").AddComponent(type);
            // Jotunn's part: vanilla prefabs exist now.
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        static GameObject Prefab(GameObject container, string name)
        {
            // Each template is registered under its GameObject name, which is the key GetPrefab
            // looks up in spawn and drop.
            GameObject go = new GameObject(name);
            go.transform.SetParent(container.transform, false);
            go.AddComponent<ZNetView>();
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        /// <summary>A session in the named world: ZNet with that world's uid; the old session, if any, ends.</summary>
        public void EnterWorld(string name, IEnumerable<string> admins = null)
        {
            if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
            ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
            // A client process joins its server's world (the server tells it when connected).
            net.m_isServer = ZNet.s_clientId == null;
            net.m_world = new World { m_name = name, m_uid = WorldUid(name) };
            // The world command passes the current admin list back in, so admins survive a change
            // of world.
            if (admins != null) net.m_adminList.AddRange(admins);
        }

        /// <summary>
        /// The hash is masked to its low 31 bits and 1 is added, so the uid runs from 1 to
        /// 2,147,483,648 and is never 0; a hash of -1 gives 2,147,483,647 + 1.
        /// </summary>
        public static long WorldUid(string name) => (name.GetStableHashCode() & 0x7fffffffL) + 1;

        public void Frame() => Engine.Step(FrameSeconds);

        /// <summary>The game closing: the plug-in's OnDestroy runs and saves.</summary>
        public void Quit() => Object.Destroy(Plugin.gameObject);

        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds) Frame();
        }

        Vector3 Here => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : consolePosition;

        /// <summary>Runs one console line and returns what it prints.</summary>
        public string Run(string line)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            // Numbers are parsed with the invariant culture, so "1.5" means one and a half
            // whatever the machine's locale.
            float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
            switch (a[0])
            {
                case "pos":
                    consolePosition = new Vector3(F(1), F(2), F(3));
                    if (Player.m_localPlayer != null) Player.m_localPlayer.transform.position = consolePosition;
                    return "";
                case "spawn":
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
                    if (prefab == null) return "Unknown prefab " + a[1];
                    // "spawn Fish1" makes one fish; "spawn Fish1 2 3" makes two at quality 3, each
                    // saved to its own ZDO so list shows the level.
                    int count = a.Length > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : 1;
                    for (int i = 0; i < count; i++)
                    {
                        ItemDrop item = Object.Instantiate(prefab, Here, Quaternion.identity).GetComponent<ItemDrop>();
                        // "spawn PREFAB N LEVEL": an item spawns at that quality, kept in its ZDO.
                        if (a.Length > 3 && item != null) { item.SetQuality(int.Parse(a[3], CultureInfo.InvariantCulture)); ItemDrop.SaveToZDO(item.m_itemData, item.GetComponent<ZNetView>().GetZDO()); }
                    }
                    return "Spawned " + count + " " + a[1];
                }
                case "drop":
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
                    if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return "Unknown item " + a[1];
                    ItemDrop drop = Object.Instantiate(prefab, Here, Quaternion.identity).GetComponent<ItemDrop>();
                    // The stack argument is required, and it is written into the ZDO so list
                    // reports the dropped count.
                    drop.m_itemData.m_stack = int.Parse(a[2], CultureInfo.InvariantCulture);
                    ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO());
                    return "Dropped " + a[1] + " x" + drop.m_itemData.m_stack;
                }
                case "skiptime":
                    ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + F(1));
                    return "World time " + ZNet.instance.GetTimeSeconds().ToString("F0", CultureInfo.InvariantCulture);
                case "key":
                    Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                    // One frame follows the press, so code polling keys in that frame sees it.
                    Frame();
                    return "";
                case "click":
                    // This takes everything after the command word, trimmed and stripped of outer
                    // quotes, so click "Feed the pond" targets that label with its spaces. A
                    // Button can answer it only in the frame that follows.
                    Engine.Click(line.Substring(line.IndexOf(a[0], StringComparison.Ordinal) + a[0].Length).Trim().Trim('"'));
                    Frame();
                    return "";
                case "wait":
                    Wait(F(1));
                    return "";
                case "screen":
                    // The text recorded this frame is listed first, then each enabled LineRenderer
                    // as one line of its points to two decimals.
                    return string.Join("\n", Engine.ScreenLines.Concat(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
                        .Where(l => l.enabled).Select(l => "Line: " + string.Join(" ", Enumerable.Range(0, l.positionCount).Select(i => l.GetPosition(i).ToString("F2"))))));
                case "list":
                    return string.Join("\n", Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid()).Select(Describe));
                case "cast":
                {
                    // A new cast takes the previous float out of the water.
                    if (cast != null) ZNetScene.instance.Destroy(cast.gameObject);
                    GameObject go = new GameObject("FishingFloat");
                    go.transform.position = Here;
                    go.AddComponent<ZNetView>().GetZDO().Set("bait", a[1]);
                    cast = go.AddComponent<FishingFloat>();
                    return "Cast " + a[1];
                }
                case "reel":
                {
                    if (cast == null) return "Nothing cast";
                    // The catch is read before the float is destroyed, since it cannot be reached
                    // afterwards.
                    Fish fish = cast.m_catch;
                    ZNetScene.instance.Destroy(cast.gameObject);
                    cast = null;
                    if (fish == null) return "Nothing bit";
                    // The name is taken now because a fish destroyed by Catch can no longer be
                    // read.
                    string name = Name(fish.gameObject);
                    FishingFloat.Catch(fish, Player.m_localPlayer);
                    // A destroyed UnityEngine.Object compares equal to null, so fish == null here
                    // means Catch took the fish; pickup reads its result the same way.
                    return fish == null ? "Caught " + name : "The fish got away";
                }
                case "pickup":
                {
                    Fish fish = Nearest(0);
                    if (fish == null) return "No fish";
                    string name = Name(fish.gameObject);
                    // "pickup item": the fish lies as an item and goes through the inventory pickup.
                    if (a.Length > 1 && a[1] == "item") Player.m_localPlayer.Pickup(fish.gameObject);
                    else fish.Pickup(Player.m_localPlayer);
                    return fish == null ? "Picked up " + name : "Could not pick it up";
                }
                case "move":
                {
                    // The index is 1-based, so move 1 x y z moves the nearest fish; a number past
                    // the fish count gives No fish.
                    Fish fish = Nearest(int.Parse(a[1], CultureInfo.InvariantCulture) - 1);
                    if (fish == null) return "No fish";
                    fish.transform.position = new Vector3(F(2), F(3), F(4));
                    return "Moved " + Name(fish.gameObject);
                }
                case "world":
                    // This ends the current session and starts the named world with the same
                    // admins; the plug-in and templates stay as they are.
                    EnterWorld(a[1], ZNet.instance.m_adminList);
                    return "Entered world " + a[1];
                default:
                    return "Unknown command " + a[0];
            }
        }

        /// <summary>
        /// Fish are ordered by distance from Here; Skip(index) then FirstOrDefault gives null when
        /// there are fewer than index + 1 fish.
        /// </summary>
        Fish Nearest(int index) => Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)
            .OrderBy(f => Vector3.Distance(f.transform.position, Here)).Skip(index).FirstOrDefault();

        /// <summary>
        /// Instantiate names copies with a "(Clone)" suffix, and removing it gives back the prefab
        /// name.
        /// </summary>
        static string Name(GameObject go) => go.name.Replace("(Clone)", "");

        static string Describe(ZNetView view)
        {
            ZDO zdo = view.GetZDO();
            ItemDrop drop = view.GetComponent<ItemDrop>();
            // Stack and quality come from the ZDO, falling back to the item data when the ZDO
            // lacks the key; a view without ItemDrop shows neither.
            string item = drop == null ? "" : " stack=" + zdo.GetInt("stack", drop.m_itemData.m_stack) + " quality=" + zdo.GetInt("quality", drop.m_itemData.m_quality);
            return zdo.m_uid + " " + Name(view.gameObject) + " " + zdo.GetPosition().ToString("F2") + item + " owner=" + zdo.GetOwner();
        }
    }
}
