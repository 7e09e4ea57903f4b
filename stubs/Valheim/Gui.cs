// Stand-in for the game's interface: terminals (console and chat), messages, localization, HUD, barber panel and the crafting screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            m_action = action;
            IsCheat = isCheat;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Registers the game's own commands that the cheat rules rest on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (commands.ContainsKey("devcommands")) return;
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("debugmode", "Toggles debug mode", args =>
        {
            Player.m_debugMode = !Player.m_debugMode;
            args.Context.AddString("Debugmode: " + Player.m_debugMode);
        }, true);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
        }
        else if (command.IsCheat && !m_cheat)
        {
            AddString("'" + command.Command + "' is a cheat command: enable devcommands first.");
        }
        else
        {
            command.RunAction(args);
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    public TMP_InputField m_input;

    protected override void Awake()
    {
        instance = this;
        var input = new GameObject("ChatInput", typeof(RectTransform), typeof(TMP_InputField));
        input.transform.SetParent(transform, false);
        m_input = input.GetComponent<TMP_InputField>();
        base.Awake();
    }

    /// <summary>Sends the typed text as the player's chat line and clears the input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInput()
    {
        if (string.IsNullOrWhiteSpace(m_input.text)) return;
        AddString(Player.m_localPlayer.GetPlayerName() + ": " + m_input.text);
        m_input.text = "";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only records the text in m_messages, where the game's HUD puts the message on screen;
        // the type, amount and icon are ignored.
        m_messages.Add(text);
    }
}

public class Localization
{
    public static Localization instance;

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Each $key takes its game string.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$\w+", m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("{" + i + "}", words[i]);
        }
        return result;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton m_barberInstance;

    public GameObject m_rootPanel;
    public TMP_Text m_selectedHair;
    public Button m_apply;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class Localize : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            CanCraft = canCraft;
        }
    }

    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public TMP_Text m_itemCraftType;
    public GameObject m_trophiesPanel;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        var root = new GameObject("InventoryRoot", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        root.SetActive(false);
        m_inventoryRoot = (RectTransform)root.transform;
        m_itemCraftType = World.CreateGameLabel(root.transform, "CraftType", "");
        m_trophiesPanel = new GameObject("TrophiesPanel", typeof(RectTransform), typeof(Image));
        m_trophiesPanel.transform.SetParent(transform, false);
        m_trophiesPanel.SetActive(false);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_inventoryRoot.gameObject.activeSelf;
    }

    /// <summary>
    /// The container and activeGroup arguments are ignored: this stub only activates the inventory
    /// root and rebuilds the recipe list, while the game's Show also opens the given container.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_inventoryRoot.gameObject.SetActive(false);
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null && !station.InUseDistance(player))
        {
            Hide();
            return;
        }
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>
    /// Lists the known, enabled recipes of the current station: an upgrade row for each inventory
    /// item below its max quality at an upgrader, and a craft row where the station crafts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        RecipeDataPair selected = m_selectedRecipe;
        m_availableRecipes.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null) continue;
            bool atStation = station == null ? recipe.m_craftingStation == null
                : recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name && station.GetLevel() >= recipe.m_minStationLevel;
            ItemDrop.SharedData output = recipe.m_item.m_itemData.m_shared;
            if (!atStation || !(player.IsRecipeKnown(output.m_name) || player.NoCostCheat())) continue;
            if (station != null && station.m_upgrader)
            {
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
                {
                    if (item.m_shared.m_name == output.m_name && item.m_quality < output.m_maxQuality) AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1, 1));
                }
            }
            if (station == null || station.m_hasCraftTab || !station.m_upgrader)
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
            }
        }
        int index = m_availableRecipes.FindIndex(r => selected != null && r.Recipe == selected.Recipe && r.ItemData == selected.ItemData);
        SetRecipe(Math.Max(index, 0), focusView);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
    }

    /// <summary>Selects a listed row, as a click on it does.</summary>
    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        m_itemCraftType.gameObject.SetActive(m_selectedRecipe != null);
        if (m_selectedRecipe == null) return;
        m_itemCraftType.text = m_selectedRecipe.ItemData != null ? "Upgrade to level " + (m_selectedRecipe.ItemData.m_quality + 1)
            : "Craft " + Localization.instance.Localize(m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void OnCraftPressed()
    {
        DoCrafting(Player.m_localPlayer);
    }

    /// <summary>
    /// The game's crafting: an upgrade rolls against the idol's chance and, on a failure, breaks or
    /// drops a level by the idol's break chance; a craft adds the output.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        if (CheatUtils.IsCheated(station.GetComponent<ZNetView>().GetZDO()))
        {
            return;
        }
        if (m_selectedRecipe == null) return;
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!free) player.ConsumeResources(recipe.m_resources, quality);
        string itemName = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        Vector3 at = station.transform.position;
        if (item == null)
        {
            player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false);
            station.m_craftItemDoneEffects.Create(at, Quaternion.identity);
        }
        else
        {
            Piece.Requirement idol = Array.Find(recipe.m_resources, r => r.m_upgraderResource && r.m_resItem != null);
            float roll = idol != null ? player.GetItemUpgradeChance(recipe.m_item.gameObject.name.GetStableHashCode() + quality) : 0f;
            if (idol == null || roll <= idol.m_resItem.m_itemData.m_shared.m_upgradeChance)
            {
                item.m_quality = quality;
                item.m_durability = item.GetMaxDurability();
                station.m_craftItemDoneEffects.Create(at, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_success", itemName, quality.ToString()));
            }
            else if (1f - roll < idol.m_resItem.m_itemData.m_shared.m_breakChance)
            {
                player.GetInventory().RemoveItem(item);
                station.m_craftItemDoneFailEffects.Create(at, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_broke", itemName, item.m_quality.ToString()));
            }
            else
            {
                item.m_quality = Math.Max(1, item.m_quality - 1);
                station.m_craftItemDoneFailEffects.Create(at, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_failed", itemName, item.m_quality.ToString()));
            }
        }
        UpdateCraftingPanel(false);
    }

    /// <summary>The current station repairs and the item is worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        return station != null && station.m_canRepair && item.m_durability < item.GetMaxDurability();
    }
}
