// Stand-in for the Jotunn mod library: the vanilla-prefabs event, custom items and pieces cloned from vanilla prefabs,
// item conversions, input blocking and the network-compatibility attribute. Custom prefabs live under an inactive
// container (not in the scene); a reset world (container destroyed) starts the managers afresh.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        /// <summary>
        /// This fixed value differs from Jotunn's own GUID, which is com.jotunn.jotunn.
        /// </summary>
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Extensions
{
    internal static class NamespaceHolder { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public int StackSize { get; set; } = 1;
        public float Weight { get; set; }
        public bool Enabled { get; set; } = true;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string CraftingStation { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class SmelterConversionConfig
    {
        public string Station { get; set; }
        public string FromItem { get; set; }
        public string ToItem { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.ItemManager.Instance.ClonePrefab(basePrefabName, name);
            if (ItemPrefab == null || (ItemDrop = ItemPrefab.GetComponent<ItemDrop>()) == null) return;
            // A new kind of item: its own shared data, named by the config.
            ItemDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = itemConfig.Name, m_icons = ItemDrop.m_itemData.m_shared.m_icons };
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab;

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            // The PieceConfig is ignored in this stub, whereas Jotunn applies its name,
            // description, icon and requirements and adds the piece to its piece table.
            PiecePrefab = Managers.ItemManager.Instance.ClonePrefab(basePrefabName, name);
        }
    }

    public class CustomItemConversion
    {
        public SmelterConversionConfig Config;
        public CustomItemConversion(SmelterConversionConfig config) => Config = config;
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host hook: the game's vanilla prefabs are in ZNetScene now.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class GUIManager
    {
        public static GUIManager Instance;
        public Font AveriaSerif, AveriaSerifBold;
        public static bool InputBlocked { get; private set; }
        /// <summary>
        /// This only sets the flag, whereas Jotunn's BlockInput also stops the player's and
        /// camera's input and frees the cursor.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;
    }

    public class ItemManager
    {
        static ItemManager s_instance;
        public static ItemManager Instance => s_instance != null && s_instance.m_container != null ? s_instance : s_instance = new ItemManager();

        readonly GameObject m_container = NewContainer();
        readonly List<CustomItem> m_items = new List<CustomItem>();
        readonly List<CustomItemConversion> m_conversions = new List<CustomItemConversion>();

        static GameObject NewContainer()
        {
            GameObject container = new GameObject("Jotunn prefabs");
            container.SetActive(false);
            return container;
        }

        // A copy of the vanilla prefab under the new name, kept out of the scene; null when the vanilla one is missing.
        internal GameObject ClonePrefab(string basePrefabName, string name)
        {
            GameObject basePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(basePrefabName);
            if (basePrefab == null) return null;
            bool wasDisabled = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject prefab = UnityEngine.Object.Instantiate(basePrefab);
                prefab.transform.SetParent(m_container.transform, false);
                prefab.name = name;
                return prefab;
            }
            finally { ZNetView.m_forceDisableInit = wasDisabled; }
        }

        public CustomItem GetItem(string name) => m_items.Find(item => item.ItemPrefab.name == name);

        /// <summary>Registers the item (and so its recipe, the ItemConfig) and its prefab with ZNetScene.</summary>
        public bool AddItem(CustomItem customItem)
        {
            // No recipe or ObjectDB entry is made from the ItemConfig here, whereas Jotunn also
            // adds the item and its recipe to ObjectDB.
            if (customItem.ItemPrefab == null || GetItem(customItem.ItemPrefab.name) != null || ZNetScene.instance == null) return false;
            m_items.Add(customItem);
            ZNetScene.instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            // The conversion is only stored here, whereas Jotunn adds it to the named station's
            // conversion list once the game's prefabs load.
            m_conversions.Add(conversion);
            return true;
        }
    }

    public class PieceManager
    {
        static PieceManager s_instance;
        public static PieceManager Instance => s_instance != null && s_instance.m_owner == ItemManager.Instance ? s_instance : s_instance = new PieceManager();

        readonly ItemManager m_owner = ItemManager.Instance;
        readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>Records the piece and registers its prefab with ZNetScene.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece.PiecePrefab == null || m_pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name) || ZNetScene.instance == null) return false;
            m_pieces.Add(customPiece);
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }
}
