// Stand-in for the game's world start and game data: creates the game's singletons and data in the game's order, a placed altar and the local player.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    public static CraftingStation m_placedAltar;
    private static GameObject s_prefabs;
    private static TMP_FontAsset s_font;
    private static Material s_fontMaterial;

    /// <summary>Starts the world as the game does, after the plug-in has loaded.</summary>
    public static void Start()
    {
        // Prefabs live under an inactive holder kept across scenes: their copies are the live objects.
        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        Object.DontDestroyOnLoad(s_prefabs);
        var items = new List<GameObject>();
        for (int tier = 0; tier < 8; tier++)
        {
            items.Add(Idol($"Upgrader{tier}Weapon", $"$item_upgrader{tier}weapon"));
            items.Add(Idol($"Upgrader{tier}Armor", $"$item_upgrader{tier}armor"));
        }
        GameObject iron = Item("Iron", "$item_iron");
        iron.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 100;
        GameObject sword = Item("SwordIron", "$item_sword_iron");
        ItemDrop.SharedData swordData = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        swordData.m_maxQuality = 4;
        swordData.m_maxDurability = 200f;
        items.Add(iron);
        items.Add(sword);

        GameObject altar = Prefab("piece_upgradestation", typeof(ZNetView), typeof(CraftingStation));
        CraftingStation station = altar.GetComponent<CraftingStation>();
        station.m_name = "$piece_upgradestation";
        station.m_upgrader = true;
        station.m_useDistance = 3f;
        station.m_craftRequireRoof = true;
        station.m_craftItemEffects.m_effectPrefabs = new[] { Prefab("vfx_upgrade_start") };
        station.m_craftItemDoneEffects.m_effectPrefabs = new[] { Prefab("vfx_upgrade_done"), Prefab("sfx_thunder") };
        station.m_craftItemDoneFailEffects.m_effectPrefabs = new[] { Prefab("vfx_upgrade_fail") };

        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_SwordIron";
        recipe.m_item = sword.GetComponent<ItemDrop>();
        recipe.m_craftingStation = station;
        recipe.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = iron.GetComponent<ItemDrop>(), m_amount = 20, m_amountPerLevel = 10, m_recover = true },
            new Piece.Requirement { m_resItem = items.Find(i => i.name == "Upgrader3Weapon").GetComponent<ItemDrop>(), m_amount = 1, m_amountPerLevel = 1, m_recover = false, m_upgraderResource = true }
        };

        // Single player: this game is the server. The game's ZNet makes the routed calls of this peer.
        new GameObject("_NetworkManager", typeof(ZNet));
        ZRoutedRpc.instance = new ZRoutedRpc(1L);

        var db = new GameObject("_ObjectDB");
        db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items = items;
        db.GetComponent<ObjectDB>().m_recipes.Add(recipe);
        db.SetActive(true);

        var scene = new GameObject("_ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(altar);
        scene.SetActive(true);

        new GameObject("_GameMain", typeof(Game));
        FrameLoop.RunFrame();

        new GameObject("_ZoneSystem", typeof(ZoneSystem));
        Localization.instance = new Localization();
        for (int tier = 0; tier < 8; tier++)
        {
            Localization.instance.m_translations[$"item_upgrader{tier}weapon"] = $"Battle Idol {tier}";
            Localization.instance.m_translations[$"item_upgrader{tier}armor"] = $"Protection Idol {tier}";
        }
        Localization.instance.m_translations["item_iron"] = "Iron";
        Localization.instance.m_translations["item_sword_iron"] = "Iron sword";
        Localization.instance.m_translations["piece_upgradestation"] = "Altar of Potential";
        Localization.instance.m_translations["msg_upgrader_success"] = "{0} was refined to level {1}";
        Localization.instance.m_translations["msg_upgrader_failed"] = "Refining {0} failed: it fell to level {1}";
        Localization.instance.m_translations["msg_upgrader_broke"] = "{0} broke at level {1}";
        Localization.instance.m_translations["msg_missingrequirement"] = "Missing requirements";
        Localization.instance.m_translations["inventory_full"] = "Inventory full";

        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        Child(gui, "MessageHud", typeof(MessageHud));
        Hud hud = Child(gui, "Hud", typeof(Hud)).GetComponent<Hud>();
        hud.m_rootObject = Child(hud.gameObject, "HudRoot");
        BuildBarber(gui);
        Child(gui, "Console", typeof(Console));
        Child(gui, "Chat", typeof(Chat));
        Child(gui, "InventoryGui", typeof(InventoryGui));

        SpawnPlayer();
        m_placedAltar = Object.Instantiate(altar, new Vector3(20f, 0f, 0f), Quaternion.identity).GetComponent<CraftingStation>();
    }

    /// <summary>The local player with the weapon (worn) and some material; replaces any earlier one.</summary>
    public static Player SpawnPlayer()
    {
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        Player player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.m_playerName = "Eira";
        player.m_playerID = 4242L;
        player.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "", new Vector2i(0, 0), false, false, false).m_durability = 150f;
        player.GetInventory().AddItem("Iron", 100, 1, 0, 0L, "", new Vector2i(1, 0), false, false, false);
        player.AddKnownItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData);
        player.AddKnownItem(ObjectDB.instance.GetItemPrefab("Iron").GetComponent<ItemDrop>().m_itemData);
        player.OnSpawned();
        return player;
    }

    /// <summary>A label of the game: its font, a renderer and a Localize component.</summary>
    public static TMP_Text CreateGameLabel(Transform parent, string name, string text)
    {
        if (s_font == null)
        {
            s_font = new TMP_FontAsset { name = "Norse SDF" };
            s_fontMaterial = new Material { name = "Norse SDF Material" };
        }
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(Localize), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TMP_Text label = go.GetComponent<TMP_Text>();
        label.font = s_font;
        label.fontSharedMaterial = s_fontMaterial;
        label.text = text;
        return label;
    }

    // The barber's customization panel, hidden until used: background, labels and the Apply
    // button that plays the game's click sound.
    private static void BuildBarber(GameObject gui)
    {
        PlayerCustomizaton barber = Child(gui, "Barber", typeof(PlayerCustomizaton)).GetComponent<PlayerCustomizaton>();
        barber.m_rootPanel = Child(barber.gameObject, "BarberPanel", typeof(Image), typeof(VerticalLayoutGroup), typeof(CanvasGroup));
        barber.m_rootPanel.GetComponent<Image>().sprite = new Sprite { name = "woodpanel_settings" };
        barber.m_rootPanel.SetActive(false);
        CreateGameLabel(barber.m_rootPanel.transform, "Title", "$barber_title");
        barber.m_selectedHair = CreateGameLabel(barber.m_rootPanel.transform, "SelectedHair", "$hair_none");
        GameObject apply = Child(barber.m_rootPanel, "Apply", typeof(Image), typeof(Button), typeof(ButtonSfx));
        apply.GetComponent<Image>().sprite = new Sprite { name = "button_normal" };
        apply.GetComponent<ButtonSfx>().m_sfxPrefab = Prefab("sfx_gui_button");
        CreateGameLabel(apply.transform, "Text", "$barber_apply");
        barber.m_apply = apply.GetComponent<Button>();
        new Sprite { name = "box_sunken" };
        PlayerCustomizaton.m_barberInstance = barber;
    }

    private static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var types = new List<System.Type> { typeof(RectTransform) };
        types.AddRange(components);
        var go = new GameObject(name, types.ToArray());
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Prefab(string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(s_prefabs.transform, false);
        return go;
    }

    private static GameObject Item(string name, string sharedName)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
        return go;
    }

    // An idol: max quality 1, upgrade chance 0.65, break chance 1.0 and a quarter of the
    // materials back when an item breaks.
    private static GameObject Idol(string name, string sharedName)
    {
        GameObject go = Item(name, sharedName);
        ItemDrop.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_maxStackSize = 50;
        shared.m_upgradeChance = 0.65f;
        shared.m_breakChance = 1f;
        shared.m_breakReturnIngreientsAmount = 0.25f;
        return go;
    }
}
