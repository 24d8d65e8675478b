// Stand-in for the game's own types the plug-in calls (global namespace, as in the game): zones and water, the day
// length, the message HUD, the minimap, the player and inventory, fish, the fishing float, item drops, and the stable
// string hash. Fish AI, physics and rendering are left out. The network object layer is in Valheim.Net.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

/// <summary>Zones of 64 m centred on multiples of 64, and the sea level.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)System.MathF.Floor((point.x + 32f) / 64f), (int)System.MathF.Floor((point.z + 32f) / 64f));
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    void Awake() => instance = this;

    /// <summary>Prints "[Message Center] text" (or TopLeft) to standard output.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool priority = false) =>
        System.Console.WriteLine("[Message " + type + "] " + text);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot;

    void Awake() => instance = this;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Humanoid : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts the object's item into the inventory and removes the object from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) => Take(go);

    // The item as its ZDO holds it now (the stack may have changed there since the object loaded).
    internal bool Take(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ItemDrop.LoadFromZDO(item, view.GetZDO());
        m_inventory.AddItem(item);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    void Awake() => m_localPlayer = this;
}

/// <summary>An item lying in the world: its item data, kept in its ZDO under "stack" and "quality".</summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        // Shared by every item of one kind, and by Clone.
        public SharedData m_shared = new SharedData();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    // A copied component shares its prefab's item data: each instance takes its own copy, then what its ZDO holds.
    void Awake()
    {
        m_itemData = m_itemData.Clone();
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) LoadFromZDO(m_itemData, view.GetZDO());
    }

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
    }
}

/// <summary>A fish; which baits it takes is data on the prefab (bait prefab names).</summary>
public class Fish : MonoBehaviour
{
    public List<string> m_baits = new List<string>();

    /// <summary>True when the fish takes the float's bait; a bait it does not take shows the wrong-bait message.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestBate(FishingFloat ff)
    {
        if (m_baits.Contains(ff.GetBait())) return true;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_fishing_wrongbait");
        return false;
    }

    /// <summary>Picking the fish up by hand: into the character's inventory, out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character) => character.Take(gameObject);
}

/// <summary>A cast float: its bait is in its ZDO under "bait". Once a second the caster's float offers itself to the
/// fish within 3 m until one takes it (m_catch).</summary>
public class FishingFloat : MonoBehaviour
{
    static readonly int s_bait = "bait".GetStableHashCode();
    public Fish m_catch;
    float m_nextOffer;

    internal string GetBait()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetString(s_bait, "") : "";
    }

    void Update()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (m_catch != null || view == null || !view.IsOwner() || Time.unscaledTime < m_nextOffer) return;
        m_nextOffer = Time.unscaledTime + 1f;
        foreach (Fish fish in FindObjectsByType<Fish>(FindObjectsSortMode.None))
            if (Vector3.Distance(fish.transform.position, transform.position) <= 3f && fish.TestBate(this)) { m_catch = fish; return; }
    }

    /// <summary>Reeling in a hooked fish: into the character's inventory, out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Catch(Fish fish, Humanoid character) => character.Take(fish.gameObject);
}
