// Stand-in for the game's characters and inventory: Humanoid, Player, Inventory and their item data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;

    public string m_playerName = "";
    public long m_playerID;
    public bool m_noPlacementCost;

    private CraftingStation m_currentStation;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private Dictionary<int, int> m_itemUpgradeSeeds = new Dictionary<int, int>();

    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public bool IsKnownMaterial(string name) { return m_knownMaterial.Contains(name); }
    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KnowStationLevel(string name, int level)
    {
        return m_knownStations.TryGetValue(name, out int known) && known >= level;
    }

    /// <summary>
    /// With discover: every resource is a known material and the station level is known. Otherwise
    /// every resource is in the inventory at this quality level, amount times.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !IsKnownMaterial(name) : m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return !discover || recipe.m_craftingStation == null || KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
        }
    }

    /// <summary>
    /// The roll for an upgrade attempt: the seed stored for the key, else the name's hash plus the
    /// key. A fresh seed from the generator then replaces it, so the next attempt rolls anew.
    /// </summary>
    public float GetItemUpgradeChance(int key)
    {
        Random.InitState(m_itemUpgradeSeeds.TryGetValue(key, out int seed) ? seed : GetPlayerName().GetStableHashCode() + key);
        float roll = Random.value;
        m_itemUpgradeSeeds[key] = Random.Range(int.MinValue, int.MaxValue);
        return roll;
    }

    /// <summary>
    /// Amount and icon are dropped here, while the game's own Player.Message passes them on to
    /// MessageHud.ShowMessage with the text.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        MessageHud.instance?.ShowMessage(type, localize ? Localization.instance.Localize(msg) : msg);
    }

    private void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null && HaveRequirements(recipe, true, 0, 1)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>
    /// Builds the item from ObjectDB's prefab of that name, or returns null when there is none. A
    /// stack joins a stack of the same item and quality while it fits, else takes a free slot of the
    /// player's 8 × 4 grid, or is refused with null when all 32 are taken.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool equipped, bool pickedUp, bool isNew)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        ItemDrop.ItemData same = m_inventory.Find(i => i.m_shared == item.m_shared && i.m_quality == quality && i.m_stack + stack <= i.m_shared.m_maxStackSize);
        if (same != null)
        {
            same.m_stack += stack;
            return same;
        }
        if (m_inventory.Count >= 32) return null;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        item.m_equipped = equipped;
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_maxDurability = 100f;
        public float m_durabilityPerLevel = 50f;
        public float m_upgradeChance;
        public float m_breakChance;
        public float m_breakReturnIngreientsAmount;
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}
