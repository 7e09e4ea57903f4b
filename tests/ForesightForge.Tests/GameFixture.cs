/*
 * Loads the plug-in once into a new temporary working folder, records the settings file it writes,
 * and starts the game world. The test classes join the one "Game" collection and so share that
 * single fixture. Play gives tests a reset to default settings with a new local player, and
 * helpers that run console or chat lines and return only the lines those add. It also has lookups
 * for items, recipes and crafting rows, and a way to fix the sword's next upgrade roll by storing
 * a chosen seed. Settings are static and outlive each test, so tests call Fresh first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

// Harmony's patches are process-wide: the tests share one loaded plug-in and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForesightForge.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx does, in a fresh folder, then starts the world.</summary>
    public class GameFixture
    {
        /// <summary>
        /// Text of the settings file as the plug-in first wrote it, read before any test changes a
        /// setting, so a test can check the defaults it bound.
        /// </summary>
        public static string ConfigAtStart;

        public GameFixture()
        {
            // A new GUID-named folder per run starts the plug-in with no earlier settings file; it
            // becomes the current directory because the settings file is read below by a relative
            // path.
            string folder = Path.Combine(Path.GetTempPath(), "ForesightForge.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<ForesightForgePlugin>();
            // The settings file must already exist here, right after the component is added, or
            // this read throws and the fixture fails.
            ConfigAtStart = File.ReadAllText(Path.Combine("BepInEx", "config", "com.fenrimex.foresightforge.cfg"));
            World.Start();
        }
    }

    /// <summary>
    /// The collection name ties the test classes to this one fixture instance; with parallel runs
    /// off, they run in turn against the same world.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    public static class Play
    {
        /// <summary>Default settings, cheats on, screen closed, and a new local player.</summary>
        public static Player Fresh()
        {
            // These values match the defaults the start-up test expects in the settings file, so
            // tests that change them are undone here.
            ForesightForgePlugin.ConfigModEnabled.Value = true;
            ForesightForgePlugin.ConfigOutcomeMode.Value = UpgradeSimulator.OutcomeMode.TierScaled;
            ForesightForgePlugin.ConfigEnableAltarEffects.Value = true;
            ForesightForgePlugin.ConfigEnableIdolTransmutation.Value = true;
            ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 3;
            // Clears the no-cost key a test sets, so requirements are counted again.
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
            Terminal.m_cheat = true;
            Player.m_debugMode = true;
            InventoryGui.instance.Hide();
            return World.SpawnPlayer();
        }

        /// <summary>Runs a console line and returns the lines it added.</summary>
        public static string Run(string line)
        {
            return NewLines(Console.instance.m_chatBuffer, () => Console.instance.TryRunCommand(line));
        }

        /// <summary>Types a line into the chat, sends it and returns the chat lines it added.</summary>
        public static string Say(string line)
        {
            return NewLines(Chat.instance.m_chatBuffer, () =>
            {
                Chat.instance.m_input.text = line;
                Chat.instance.SendInput();
            });
        }

        public static string Messages(Action action)
        {
            return NewLines(MessageHud.instance.m_messages, action);
        }

        private static string NewLines(List<string> lines, Action action)
        {
            // Counts the list before the action and returns only the entries appended after it,
            // joined by newlines, or an empty string if none were added; this relies on the action
            // only appending.
            int seen = lines.Count;
            action();
            return string.Join("\n", lines.Skip(seen));
        }

        public static int Count(string prefab)
        {
            // Inventory counts go by the shared display name, so the prefab is looked up first to
            // get that name.
            return Player.m_localPlayer.GetInventory().CountItems(Shared(prefab).m_name);
        }

        public static ItemDrop.SharedData Shared(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        public static ItemDrop.ItemData Sword()
        {
            // Null when the player carries no iron sword.
            return Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$item_sword_iron");
        }

        public static Recipe Recipe(string name)
        {
            // First throws when no recipe has that name.
            return ObjectDB.instance.m_recipes.First(r => r.name == name);
        }

        public static List<Recipe> Transmutations()
        {
            return ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_Transmute_")).ToList();
        }

        public static List<InventoryGui.RecipeDataPair> Rows()
        {
            return InventoryGui.instance.m_availableRecipes;
        }

        /// <summary>Selects the first listed row that matches.</summary>
        public static void Select(Func<InventoryGui.RecipeDataPair, bool> match)
        {
            // FindIndex gives -1 when no row matches, and that index is passed to SetRecipe as it
            // is.
            InventoryGui.instance.SetRecipe(Rows().FindIndex(r => match(r)), true);
        }

        /// <summary>Stores, for the sword's next upgrade, a seed whose roll lies in [min, max).</summary>
        public static void StoreRoll(float min, float max)
        {
            // Tries seeds from 0 upward until the first Random.value after seeding lies in [min,
            // max), then restores the saved global state so other random draws are unaffected;
            // with an empty range, such as min >= max, the loop never ends.
            Random.State saved = Random.state;
            int seed = 0;
            for (; ; seed++)
            {
                Random.InitState(seed);
                float roll = Random.value;
                if (roll >= min && roll < max) break;
            }
            Random.state = saved;
            // The key is the sword prefab's stable hash plus its quality plus one, so for a
            // quality-1 sword the seed serves the upgrade to quality 2; Sword() must find a sword
            // here.
            UpgradeSimulator.GetPlayerUpgradeSeeds(Player.m_localPlayer)["SwordIron".GetStableHashCode() + Sword().m_quality + 1] = seed;
        }
    }
}
