// The host's part for the plug-in: loads it as BepInEx does, starts the stand-in world, then runs
// each typed line and a frame, and prints what the game shows.
using System.Linq;
using ForesightForge;
using UnityEngine;
using ValheimShared.UI;

// Attaches the plug-in to a GameObject kept across scene loads, before World.Start runs. Each
// input line is routed by its shape. A line starting with a slash goes through the chat input. The
// single words use, craft and close, and the pair select N, drive the placed altar and the
// crafting screen. Anything else goes to the console. After one frame, Show prints only the lines
// each buffer gained since its last call, then the crafting screen if it is open.
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<ForesightForgePlugin>();
World.Start();

// Each counter holds how many lines of its buffer are already printed, and Print moves it forward,
// so no line is printed twice.
int consoleSeen = 0, chatSeen = 0, messagesSeen = 0, logSeen = 0;
Show();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    // Empty entries are dropped, so "select   2" with extra spaces still splits into exactly two
    // words.
    string[] words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    if (line.TrimStart().StartsWith("/"))
    {
        Chat.instance.m_input.text = line;
        Chat.instance.SendInput();
    }
    else if (words.Length == 1 && words[0] == "use")
    {
        World.m_placedAltar.Interact(Player.m_localPlayer, false, false);
    }
    else if (words.Length == 2 && words[0] == "select" && int.TryParse(words[1], out int row))
    {
        InventoryGui.instance.SetRecipe(row, true);
    }
    else if (words.Length == 1 && words[0] == "craft")
    {
        InventoryGui.instance.OnCraftPressed();
    }
    else if (words.Length == 1 && words[0] == "close")
    {
        InventoryGui.instance.Hide();
    }
    else
    {
        Console.instance.TryRunCommand(line);
    }
    FrameLoop.RunFrame();
    Show();
}

void Show()
{
    Print("console", Console.instance.m_chatBuffer, ref consoleSeen);
    Print("chat", Chat.instance.m_chatBuffer, ref chatSeen);
    Print("centre", MessageHud.instance.m_messages, ref messagesSeen);
    Print("log", ZLog.m_lines, ref logSeen);
    if (!InventoryGui.IsVisible()) return;
    InventoryGui gui = InventoryGui.instance;
    CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
    System.Console.WriteLine($"  screen at {station?.name} ({Localize(station?.m_name ?? "")})");
    for (int i = 0; i < gui.m_availableRecipes.Count; i++)
    {
        InventoryGui.RecipeDataPair pair = gui.m_availableRecipes[i];
        // A row paired with an item upgrades that item, so an item at quality 2 prints as level 2
        // -> 3.
        string what = pair.ItemData != null ? $"upgrade level {pair.ItemData.m_quality} -> {pair.ItemData.m_quality + 1}" : "craft";
        string selected = pair == gui.m_selectedRecipe ? "*" : " ";
        System.Console.WriteLine($"  {selected}row {i}: {Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name)}, {what}{(pair.CanCraft ? "" : " (missing requirements)")}");
    }
    if (gui.m_itemCraftType.gameObject.activeSelf) System.Console.WriteLine("  craft type: " + gui.m_itemCraftType.text);
    ValheimUiBanner banner = gui.m_inventoryRoot.GetComponentInChildren<ValheimUiBanner>(true);
    if (banner != null && banner.IsVisible) System.Console.WriteLine($"  banner: {banner.TitleLabel.text} | {banner.StatusLabel.text}");
    // Items whose max quality is above 1 show level and durability, and all others show their
    // stack count.
    System.Console.WriteLine("  inventory: " + string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems().Select(item => item.m_shared.m_maxQuality > 1
        ? $"{Localize(item.m_shared.m_name)} (level {item.m_quality}, durability {item.m_durability}/{item.GetMaxDurability()})"
        : $"{Localize(item.m_shared.m_name)} x{item.m_stack}")));
}

static void Print(string source, System.Collections.Generic.List<string> lines, ref int seen)
{
    for (; seen < lines.Count; seen++) System.Console.WriteLine($"  {source}: {lines[seen]}");
}

static string Localize(string text)
{
    return Localization.instance.Localize(text);
}
