/*
 * Adds console and chat commands that open the upgrade interface from anywhere, spawn every idol
 * tier, and list or clear the upgrade seeds handled by UpgradeSimulator. Opening builds, once, a
 * hidden persistent GameObject with a CraftingStation flagged as an upgrader, so the
 * CraftingStation patches treat it as usable, and moves it to the player on each later call.
 * Console commands are added after Terminal.InitTerminal: the code reads the static command
 * dictionary through reflection and skips any name already present. A Chat prefix catches the
 * slash forms before they are sent. Every command except listseeds checks debugmode, and the chat
 * forms also require devcommands.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ForesightForge
{
    /// <summary>
    /// Custom terminal and chat commands for Forge of Potential
    /// </summary>
    [HarmonyPatch(typeof(Terminal))]
    public static class TerminalPatches
    {
        /// <summary>
        /// Set only when a registration pass finishes without an exception; a failed pass leaves it
        /// false, so the next InitTerminal tries again.
        /// </summary>
        private static bool s_commandsInitialized = false;
        /// <summary>
        /// Looked up once by name as a static field of any visibility; if no such field exists it
        /// stays null and no command is added.
        /// </summary>
        private static FieldInfo s_commandsField = typeof(Terminal).GetField("commands", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// One virtual station for the whole session, created on the first open and reused
        /// afterwards.
        /// </summary>
        private static CraftingStation s_dummyUpgraderStation = null;

        /// <summary>
        /// Opens the Forge interface directly
        /// </summary>
        public static void OpenForgeInterface()
        {
            var player = Player.m_localPlayer;
            // Without a local player there is no inventory or crafting station to use, so the call
            // only shows a message, and only if the HUD exists.
            if (player == null)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Must be in-game to open Forge of Potential.");
                }
                return;
            }

            // Create a hidden virtual Anvil instance if not created yet
            if (s_dummyUpgraderStation == null)
            {
                // This object name is one of the names the KnowStationLevel prefix accepts, and
                // DontDestroyOnLoad keeps the object across scene loads so the static reference
                // stays valid.
                var virtualObj = new GameObject("_ForesightVirtualForge");
                UnityEngine.Object.DontDestroyOnLoad(virtualObj);
                virtualObj.transform.position = player.transform.position;
                s_dummyUpgraderStation = virtualObj.AddComponent<CraftingStation>();

                // Setup virtual crafting station attributes
                // Using the upgrade station's localized name key
                s_dummyUpgraderStation.m_name = "$piece_upgradestation";
                // m_upgrader is what makes the CraftingStation prefixes report this station as
                // usable, in range and without extensions.
                s_dummyUpgraderStation.m_upgrader = true;
                s_dummyUpgraderStation.m_hasCraftTab = ForesightForgePlugin.EffectiveEnableIdolTransmutation;
                s_dummyUpgraderStation.m_showBasicRecipies = false;
                s_dummyUpgraderStation.m_canRepair = false;
                s_dummyUpgraderStation.m_useDistance = 999f;
                s_dummyUpgraderStation.m_rangeBuild = 0f;
                s_dummyUpgraderStation.m_discoverRange = 0f;
                s_dummyUpgraderStation.m_craftRequireRoof = false;
                s_dummyUpgraderStation.m_craftRequireFire = false;

                // Copy crafting effects from the real upgrade station prefab
                bool effectsInitialized = false;
                // Effects come from the real upgrade station only when the config entry exists and
                // is on, ZNetScene is loaded and the prefab carries a CraftingStation. In every
                // other case the empty lists below are used.
                if (ForesightForgePlugin.ConfigEnableAltarEffects != null && ForesightForgePlugin.ConfigEnableAltarEffects.Value && ZNetScene.instance != null)
                {
                    var altarPrefab = ZNetScene.instance.GetPrefab("piece_upgradestation");
                    if (altarPrefab != null)
                    {
                        var altarStation = altarPrefab.GetComponent<CraftingStation>();
                        if (altarStation != null)
                        {
                            s_dummyUpgraderStation.m_craftItemEffects = altarStation.m_craftItemEffects;
                            s_dummyUpgraderStation.m_craftItemDoneEffects = altarStation.m_craftItemDoneEffects;
                            s_dummyUpgraderStation.m_craftItemDoneFailEffects = altarStation.m_craftItemDoneFailEffects;
                            effectsInitialized = true;
                        }
                    }
                }

                // Fallback to empty effect lists
                if (!effectsInitialized)
                {
                    // On this path all three effect fields still get non-null lists.
                    s_dummyUpgraderStation.m_craftItemEffects = new EffectList();
                    s_dummyUpgraderStation.m_craftItemDoneEffects = new EffectList();
                    s_dummyUpgraderStation.m_craftItemDoneFailEffects = new EffectList();
                }
            }
            else
            {
                // Keep the virtual anvil near the current player
                s_dummyUpgraderStation.transform.position = player.transform.position;
            }

            // Ensure recipes are injected into the game's ObjectDB
            if (ObjectDB.instance != null)
            {
                // Registering before the station is assigned puts the transmutation recipes in the
                // database before the menu is shown.
                IdolRecipes.RegisterAllRecipes(ObjectDB.instance);
            }

            // Assign the virtual Anvil as the character's crafting station
            player.SetCraftingStation(s_dummyUpgraderStation);

            // Ensure recipes are evaluated as discovered/known so they display in the menu
            ForesightForgePlugin.SafeUpdateKnownRecipes(player);

            // Open the standard upgrade inventory interface
            if (InventoryGui.instance != null)
            {
                // Opened last, after the station and known recipes are set, with no container.
                InventoryGui.instance.Show(null, 3);
            }
        }

        /// <summary>
        /// Executes idol spawn command
        /// </summary>
        public static int ExecuteSpawnIdols(Player player, int count)
        {
            // A null player spawns nothing and returns 0.
            if (player == null) return 0;

            // All sixteen idols, tiers 0 to 7 of each kind, including the top tier, which no
            // recipe produces.
            string[] idolNames = new string[]
            {
                "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader2Weapon", "Upgrader3Weapon",
                "Upgrader4Weapon", "Upgrader5Weapon", "Upgrader6Weapon", "Upgrader7Weapon",
                "Upgrader0Armor", "Upgrader1Armor", "Upgrader2Armor", "Upgrader3Armor",
                "Upgrader4Armor", "Upgrader5Armor", "Upgrader6Armor", "Upgrader7Armor"
            };

            int spawnedCount = 0;
            for (int i = 0; i < idolNames.Length; i++)
            {
                // A missing prefab is skipped without a message and adds nothing to the count.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(idolNames[i]) : null;
                if (prefab != null)
                {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null)
                    {
                        // Each found idol is marked known whether or not the inventory then
                        // accepts the stack.
                        player.AddKnownItem(itemDrop.m_itemData);
                    }
                    // Add to inventory. Only a stack the inventory takes is counted. With all 16
                    // prefabs present, room for each and count 10, the result is 160.
                    if (player.GetInventory().AddItem(idolNames[i], count, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false) != null)
                    {
                        spawnedCount += count;
                    }
                }
            }

            // Update recipes to match new discoveries
            if (ObjectDB.instance != null)
            {
                // Registration and the known-recipe refresh run once after the loop, even when
                // nothing was spawned.
                IdolRecipes.RegisterAllRecipes(ObjectDB.instance);
            }
            ForesightForgePlugin.SafeUpdateKnownRecipes(player);

            return spawnedCount;
        }

        /// <summary>
        /// Registers custom console commands directly into the game Terminal engine
        /// </summary>
        public static void RegisterCommands()
        {
            // Returns at once after a completed pass, so repeated InitTerminal calls don't rebuild
            // the commands.
            if (s_commandsInitialized) return;

            try
            {
                Dictionary<string, Terminal.ConsoleCommand> commands = null;
                if (s_commandsField != null)
                {
                    // The as-cast yields null if the field holds some other type, and then every
                    // command is skipped.
                    commands = s_commandsField.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
                }

                // Register openforge
                if (commands != null && !commands.ContainsKey("openforge"))
                {
                    // The constructed command is not stored here. The dictionary checked above is
                    // where existing names are found, so a name already taken keeps its current
                    // handler.
                    new Terminal.ConsoleCommand("openforge", "Opens the Forge of Potential upgrade interface directly (requires debugmode).", (args) =>
                    {
                        // Debugmode is checked each time the command runs, not at registration, so
                        // turning it on later takes effect without registering again.
                        if (!Player.m_debugMode)
                        {
                            args.Context.AddString("<color=red>The openforge command requires debugmode to be active.</color>");
                            return;
                        }
                        OpenForgeInterface();
                        args.Context.AddString("Opened Forge of Potential interface.");
                    }, true);
                }

                // Register openupgrader
                if (commands != null && !commands.ContainsKey("openupgrader"))
                {
                    // Same behaviour as openforge under a second name, with its own error text.
                    new Terminal.ConsoleCommand("openupgrader", "Opens the Forge of Potential upgrade interface directly (requires debugmode).", (args) =>
                    {
                        if (!Player.m_debugMode)
                        {
                            args.Context.AddString("<color=red>The openupgrader command requires debugmode to be active.</color>");
                            return;
                        }
                        OpenForgeInterface();
                        args.Context.AddString("Opened Forge of Potential interface.");
                    }, true);
                }

                // Register resetseeds
                if (commands != null && !commands.ContainsKey("resetseeds"))
                {
                    new Terminal.ConsoleCommand("resetseeds", "Clears all stored Forge of Potential upgrade seeds on the character (Dev Cheat, requires debugmode).", (args) =>
                    {
                        if (!Player.m_debugMode)
                        {
                            args.Context.AddString("<color=red>The resetseeds command requires debugmode to be active.</color>");
                            return;
                        }
                        // The player is looked up each time the command runs, since the local
                        // player can change between registration and use.
                        var player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context.AddString("No local player active.");
                            return;
                        }

                        int cleared = UpgradeSimulator.ResetPlayerSeeds(player);
                        args.Context.AddString($"ForesightForge: Cleared {cleared} stored upgrade seed(s).");
                    }, true);
                }

                // Also register an alias in case the user types it differently
                if (commands != null && !commands.ContainsKey("resetupgradeseeds"))
                {
                    // A second name for resetseeds, with identical behaviour apart from the error
                    // text.
                    new Terminal.ConsoleCommand("resetupgradeseeds", "Clears all stored Forge of Potential upgrade seeds on the character (Dev Cheat, requires debugmode).", (args) =>
                    {
                        if (!Player.m_debugMode)
                        {
                            args.Context.AddString("<color=red>The resetupgradeseeds command requires debugmode to be active.</color>");
                            return;
                        }
                        var player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context.AddString("No local player active.");
                            return;
                        }

                        int cleared = UpgradeSimulator.ResetPlayerSeeds(player);
                        args.Context.AddString($"ForesightForge: Cleared {cleared} stored upgrade seed(s).");
                    }, true);
                }

                // Register listseeds command
                if (commands != null && !commands.ContainsKey("listseeds"))
                {
                    // Reads the seeds without changing them and has no debugmode check; the
                    // closing argument is false here, where the other commands pass true.
                    new Terminal.ConsoleCommand("listseeds", "Lists stored Forge of Potential upgrade seeds on the character.", (args) =>
                    {
                        var player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context.AddString("No local player active.");
                            return;
                        }

                        var seeds = UpgradeSimulator.GetPlayerUpgradeSeeds(player);
                        if (seeds == null || seeds.Count == 0)
                        {
                            args.Context.AddString("No stored upgrade seeds found on character.");
                            return;
                        }

                        // Every seed is analysed with the effective outcome mode at the moment of
                        // listing, so the output follows the mode now in force.
                        args.Context.AddString($"Stored seeds count: {seeds.Count} (Mode: {ForesightForgePlugin.EffectiveOutcomeMode})");
                        foreach (var kvp in seeds)
                        {
                            var info = UpgradeSimulator.AnalyzeSeed(kvp.Key, kvp.Value, ForesightForgePlugin.EffectiveOutcomeMode);
                            args.Context.AddString("  " + UpgradeSimulator.FormatSeedInfo(info));
                        }
                    }, false);
                }

                // Register spawnidols command
                if (commands != null && !commands.ContainsKey("spawnidols"))
                {
                    new Terminal.ConsoleCommand("spawnidols", "Spawns 10 of each Battle and Protection Idol into player inventory (Dev Cheat, requires debugmode).", (args) =>
                    {
                        if (!Player.m_debugMode)
                        {
                            args.Context.AddString("<color=red>The spawnidols command requires debugmode to be active.</color>");
                            return;
                        }
                        var player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context.AddString("No local player active.");
                            return;
                        }

                        // The count defaults to 10. TryParse leaves 0 on bad input, which the next
                        // line turns back into 10: "spawnidols abc" gives 10, "spawnidols 5" gives
                        // 5 and "spawnidols -3" gives 10.
                        int count = 10;
                        if (args.Length > 1)
                        {
                            int.TryParse(args[1], out count);
                            if (count <= 0) count = 10;
                        }

                        int spawnedCount = ExecuteSpawnIdols(player, count);
                        // The reported total counts only stacks that landed, so it falls below
                        // sixteen times count if prefabs are missing or the inventory refused a
                        // stack.
                        args.Context.AddString($"<color=yellow>ForesightForge: Spawned {spawnedCount} idols ({count} of each tier) into inventory.</color>");
                    }, true);
                }

                // Reached even when the dictionary could not be read, so a missing field also
                // makes later calls return early.
                s_commandsInitialized = true;
            }
            catch (Exception ex)
            {
                // Logged as a warning rather than rethrown, so terminal setup carries on.
                ZLog.LogWarning($"[ForesightForge] Failed to register console commands: {ex}");
            }
        }

        [HarmonyPatch("InitTerminal")]
        [HarmonyPostfix]
        public static void InitTerminal_Postfix()
        {
            // Runs as a postfix, so the vanilla commands are in place before these names are
            // checked against them.
            RegisterCommands();
        }
    }

    /// <summary>
    /// Chat command triggers for Forge of Potential
    /// </summary>
    [HarmonyPatch(typeof(Chat))]
    public static class ChatCommandPatches
    {
        [HarmonyPatch("SendInput")]
        [HarmonyPrefix]
        public static bool SendInput_Prefix(Chat __instance)
        {
            // Returning true hands the input to the vanilla SendInput unchanged.
            if (__instance == null || __instance.m_input == null) return true;
            
            string text = __instance.m_input.text;
            if (string.IsNullOrEmpty(text)) return true;

            // Matching uses the trimmed text and ignores case, so " /FORGE " opens the forge,
            // while any extra word after /openforge stops the match.
            string cmd = text.Trim();
            if (cmd.Equals("/openforge", StringComparison.OrdinalIgnoreCase) ||
                cmd.Equals("/openupgrader", StringComparison.OrdinalIgnoreCase) ||
                cmd.Equals("/forge", StringComparison.OrdinalIgnoreCase))
            {
                // Clear the input field
                __instance.m_input.text = "";

                // Strictly enforce debugmode cheat restrictions
                if (!Terminal.m_cheat || !Player.m_debugMode)
                {
                    // Both devcommands and debugmode are required here, which is stricter than the
                    // console command's debugmode check. The input was already cleared, so a
                    // refused command is dropped rather than sent as chat.
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString("<color=red>The /openforge command requires devcommands and debugmode to be enabled.</color>");
                    }
                    return false;
                }

                // Open the Forge interface
                TerminalPatches.OpenForgeInterface();
                return false; // Prevent the default Chat SendInput from running further
            }
            else if (cmd.Equals("/resetseeds", StringComparison.OrdinalIgnoreCase) ||
                     cmd.Equals("/resetupgradeseeds", StringComparison.OrdinalIgnoreCase))
            {
                // Clear the input field
                __instance.m_input.text = "";

                // Strictly enforce debugmode cheat restrictions
                if (!Terminal.m_cheat || !Player.m_debugMode)
                {
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString("<color=red>The /resetseeds command requires devcommands and debugmode to be enabled.</color>");
                    }
                    return false;
                }

                // With no local player the command ends without any message.
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    int cleared = UpgradeSimulator.ResetPlayerSeeds(player);
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString($"<color=yellow>ForesightForge: Cleared {cleared} stored upgrade seed(s).</color>");
                    }
                }
                return false;
            }
            else if (cmd.StartsWith("/spawnidols", StringComparison.OrdinalIgnoreCase))
            {
                // Clear the input field
                __instance.m_input.text = "";

                // Strictly enforce debugmode cheat restrictions
                if (!Terminal.m_cheat || !Player.m_debugMode)
                {
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString("<color=red>The /spawnidols command requires devcommands and debugmode to be enabled.</color>");
                    }
                    return false;
                }

                // Splitting on spaces with empty entries removed turns "/spawnidols   7" into
                // "/spawnidols" and "7". StartsWith also accepts text joined to the name, such as
                // /spawnidols7, which yields one part and so uses 10.
                var parts = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 10;
                // Parsing follows the console command: an unparsable or non-positive count becomes
                // 10.
                if (parts.Length > 1)
                {
                    int.TryParse(parts[1], out count);
                    if (count <= 0) count = 10;
                }

                var player = Player.m_localPlayer;
                if (player != null)
                {
                    int spawnedCount = TerminalPatches.ExecuteSpawnIdols(player, count);
                    if (Chat.instance != null)
                    {
                        Chat.instance.AddString($"<color=yellow>ForesightForge: Spawned {spawnedCount} idols ({count} of each tier) into inventory.</color>");
                    }
                }
                return false;
            }

            // Anything not recognised here, including /listseeds, goes through as normal chat.
            return true;
        }
    }
}
