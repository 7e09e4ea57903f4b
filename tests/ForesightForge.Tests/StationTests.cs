/*
 * Exercises idol transmutation and the upgrader stations from the player's side. It covers which
 * rows the crafting screen lists, what a transmutation costs and yields, and how the ratio and
 * enable settings reshape the recipes. It also checks how upgraders skip the range, roof,
 * extension and repair rules that a plain station keeps. NormalStation builds such a plain
 * station, out of the player's reach, for contrast. Each test starts from Play.Fresh, and objects
 * it adds to shared stations are removed or destroyed at the end so the shared world stays usable.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ForesightForge.Tests
{
    [Collection("Game")]
    public class StationTests
    {
        /// <summary>
        /// Recipe that turns Upgrader0Weapon into Upgrader1Weapon; several tests select its row by
        /// this name.
        /// </summary>
        private const string FirstTransmutation = "Recipe_Transmute_Upgrader0Weapon_to_Upgrader1Weapon";

        private static CraftingStation NormalStation(string name)
        {
            // Needing fire, a 2-unit use distance and a spot 50 units away make a station that
            // fails the usual usability checks.
            CraftingStation station = new GameObject("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = name;
            station.m_craftRequireFire = true;
            station.m_useDistance = 2f;
            station.transform.position = new Vector3(50f, 0f, 0f);
            return station;
        }

        [Fact]
        public void Transmutation_turns_source_idols_into_the_next_tier()
        {
            Play.Fresh();
            Play.Run("spawnidols 2");
            World.m_placedAltar.Interact(Player.m_localPlayer, false, false);
            // Rows without item data are crafts, not upgrades; with only two source idols, none of
            // the 14 transmutations reaches ratio 3.
            List<InventoryGui.RecipeDataPair> crafts = Play.Rows().Where(r => r.ItemData == null).ToList();
            Assert.Equal(14, crafts.Count);
            Assert.All(crafts, r => Assert.False(r.CanCraft));

            Play.Run("spawnidols 3");
            Play.Select(r => r.Recipe.name == FirstTransmutation);
            string shown = Play.Messages(InventoryGui.instance.OnCraftPressed);
            // After spawning 2 and then 3, the 5 source idols pay 3 and leave 2, and the 5
            // next-tier idols gain 1 to make 6; 2 is below the ratio, so the row then turns
            // uncraftable.
            Assert.Equal("Transmuted Battle Idol 1", shown);
            Assert.Equal((2, 6), (Play.Count("Upgrader0Weapon"), Play.Count("Upgrader1Weapon")));
            Assert.False(Play.Rows().First(r => r.Recipe.name == FirstTransmutation).CanCraft);

            // With no room for the output, the cost stays and nothing is claimed.
            Play.Run("spawnidols 3");
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // All 9 next-tier idols are removed, so a count of 0 afterwards proves no output was
            // added.
            inventory.RemoveItem(Play.Shared("Upgrader1Weapon").m_name, 9);
            // AddItem returns null once no slot is left, so this fills every free slot with iron.
            while (inventory.AddItem("Iron", 100, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false) != null) { }
            Play.Select(r => r.Recipe.name == FirstTransmutation);
            Assert.Equal("Inventory full", Play.Messages(InventoryGui.instance.OnCraftPressed));
            Assert.Equal((5, 0), (Play.Count("Upgrader0Weapon"), Play.Count("Upgrader1Weapon")));
        }

        [Fact]
        public void Upgraders_are_usable_in_range_without_repair_or_extensions_unlike_other_stations()
        {
            Player player = Play.Fresh();
            CraftingStation altar = World.m_placedAltar;
            // An extension is attached and a frame run, so the zero extension count below is shown
            // to hold for the altar.
            altar.m_attachedExtensions.Add(new GameObject("extension"));
            FrameLoop.RunFrame();
            try
            {
                // The player stands beyond the altar's use distance and the altar needs a roof,
                // yet it opens and counts as in range.
                Assert.True(Vector3.Distance(player.transform.position, altar.transform.position) > altar.m_useDistance);
                Assert.True(altar.m_craftRequireRoof);
                Assert.True(altar.Interact(player, false, false));
                Assert.True(InventoryGui.IsVisible());
                Assert.True(altar.m_hasCraftTab);
                Assert.Equal(0, altar.GetExtentionCount());
                Assert.True(altar.InUseDistance(player));
                // A further frame leaves the screen open, so nothing in a frame's update closes it
                // over distance.
                FrameLoop.RunFrame();
                Assert.True(InventoryGui.IsVisible());
                Assert.False(InventoryGui.instance.CanRepair(Play.Sword()));
            }
            finally
            {
                // Cleared in finally because later tests use the same altar.
                altar.m_attachedExtensions.Clear();
            }

            CraftingStation bench = NormalStation("$piece_workbench");
            bench.m_attachedExtensions.Add(new GameObject("extension"));
            Assert.False(bench.CheckUsable(player, true));
            Assert.Equal(1, bench.GetExtentionCount());
            Assert.False(bench.InUseDistance(player));
            player.SetCraftingStation(bench);
            // The sword is worn, so the bench allows repair; at full durability it refuses,
            // showing the earlier refusal came from the upgrader.
            Assert.True(InventoryGui.instance.CanRepair(Play.Sword()));
            Play.Sword().m_durability = Play.Sword().GetMaxDurability();
            Assert.False(InventoryGui.instance.CanRepair(Play.Sword()));

            // Level checks pass for the upgrade station under its $ name and its prefab name, and
            // for the virtual forge.
            foreach (string name in new[] { "$piece_upgradestation", "piece_upgradestation", "_ForesightVirtualForge" })
            {
                Assert.True(player.KnowStationLevel(name, 5), name);
            }
            Object.Destroy(bench.gameObject);
        }

        [Fact]
        public void Rows_show_known_idol_transmutations_at_upgraders_only()
        {
            // A player who knows no idol sees no transmutation row.
            Play.Fresh();
            Play.Run("openforge");
            Assert.DoesNotContain(Play.Rows(), r => r.Recipe.name.StartsWith("Recipe_Transmute_"));

            // Knowing one idol shows the one row that spends it.
            Player player = Play.Fresh();
            player.AddKnownItem(ObjectDB.instance.GetItemPrefab("Upgrader0Weapon").GetComponent<ItemDrop>().m_itemData);
            Play.Run("openforge");
            Assert.Equal(new[] { FirstTransmutation }, Play.Rows().Select(r => r.Recipe.name));

            // The sword's recipe shows its upgrade row, not the game's craft row.
            Play.Run("spawnidols 1");
            Play.Run("openforge");
            // Spawning one of each idol makes all 14 transmutations known, and with the sword's
            // upgrade row that gives 15 rows.
            Assert.Single(Play.Rows(), r => r.Recipe.name == "Recipe_SwordIron" && r.ItemData != null);
            Assert.Equal(15, Play.Rows().Count);

            // A station that is no upgrader hides the transmutations and lists the game's craft row.
            CraftingStation bench = NormalStation("$piece_upgradestation");
            player.SetCraftingStation(bench);
            InventoryGui.instance.Show(null, 3);
            Assert.Equal(new[] { "Recipe_SwordIron" }, Play.Rows().Select(r => r.Recipe.name));
            Object.Destroy(bench.gameObject);
        }

        [Fact]
        public void The_ratio_is_held_to_one_to_ten_and_settings_change_the_recipes_at_once()
        {
            Play.Fresh();
            // Setting the value rewrites the recipe amounts at once; UpdateRecipeRatios holds its
            // input to 1..10, so 0 gives 1 and 25 gives 10.
            ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 5;
            Assert.All(Play.Transmutations(), r => Assert.Equal(5, r.m_resources[0].m_amount));
            IdolRecipes.UpdateRecipeRatios(0);
            Assert.All(Play.Transmutations(), r => Assert.Equal(1, r.m_resources[0].m_amount));
            IdolRecipes.UpdateRecipeRatios(25);
            Assert.All(Play.Transmutations(), r => Assert.Equal(10, r.m_resources[0].m_amount));
            // Opening the forge applies the configured 5 again, so the direct values last only
            // until then.
            Play.Run("openforge");
            Assert.All(Play.Transmutations(), r => Assert.Equal(5, r.m_resources[0].m_amount));

            // With transmutation off, the recipes are disabled, the altar shows no craft tab and
            // every row is an upgrade row with item data, even with idols held.
            ForesightForgePlugin.ConfigEnableIdolTransmutation.Value = false;
            Assert.All(Play.Transmutations(), r => Assert.False(r.m_enabled));
            Play.Run("spawnidols 5");
            World.m_placedAltar.Interact(Player.m_localPlayer, false, false);
            Assert.False(World.m_placedAltar.m_hasCraftTab);
            Assert.All(Play.Rows(), r => Assert.NotNull(r.ItemData));
            ForesightForgePlugin.ConfigEnableIdolTransmutation.Value = true;
            Assert.All(Play.Transmutations(), r => Assert.True(r.m_enabled));
        }

        [Fact]
        public void Transmutation_requirements_count_ratio_times_amount_by_shared_then_prefab_name()
        {
            Player player = Play.Fresh();
            Recipe first = Play.Recipe(FirstTransmutation);
            // Ratio 3 and five source idols: one craft needs 3 and passes, two need 6 and fail.
            Assert.False(player.HaveRequirements(first, true, 1, 1));
            Play.Run("spawnidols 5");
            Assert.True(player.HaveRequirements(first, true, 1, 1));
            Assert.True(player.HaveRequirements(first, false, 1, 1));
            Assert.False(player.HaveRequirements(first, false, 1, 2));

            // Stacks known under the prefab's name count when the shared name falls short.
            player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_stack = 6, m_shared = new ItemDrop.SharedData { m_name = "Upgrader0Weapon" } });
            Assert.True(player.HaveRequirements(first, false, 1, 2));
            Assert.False(player.HaveRequirements(first, false, 1, 3));

            // Either no-cost cheat: a transmutation needs and takes nothing.
            player.GetInventory().RemoveItem("$item_upgrader0weapon", 5);
            player.GetInventory().RemoveItem("Upgrader0Weapon", 6);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
            Assert.True(player.HaveRequirements(first, false, 1, 1));
            Play.Run("openforge");
            Play.Select(r => r.Recipe == first);
            InventoryGui.instance.OnCraftPressed();
            // The 5 next-tier idols from the spawn plus one made at no cost give 6.
            Assert.Equal(6, Play.Count("Upgrader1Weapon"));
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
            // The no-placement-cost flag is the other cheat and passes with nothing held.
            player.m_noPlacementCost = true;
            Assert.True(player.HaveRequirements(first, false, 1, 1));
        }

        [Fact]
        public void Known_transmutations_are_dropped_while_their_source_idol_is_unknown()
        {
            Player player = Play.Fresh();
            // The known-recipe set is private, so reflection seeds it directly with both tier-1
            // entries.
            var known = (HashSet<string>)typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
            known.Add("$item_upgrader1weapon");
            known.Add("$item_upgrader1armor");
            // Only the armor source idol is known, so on spawn the weapon entry is dropped and the
            // armor entry kept.
            player.AddKnownItem(ObjectDB.instance.GetItemPrefab("Upgrader0Armor").GetComponent<ItemDrop>().m_itemData);

            player.OnSpawned();
            Assert.False(player.IsRecipeKnown("$item_upgrader1weapon"));
            Assert.True(player.IsRecipeKnown("$item_upgrader1armor"));
        }

        [Fact]
        public void Database_wakes_and_copies_hold_each_transmutation_once_with_the_altar()
        {
            ObjectDB main = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            var dbObject = new GameObject("ObjectDB_copy");
            // Kept inactive so the items list is in place before Awake runs on activation.
            dbObject.SetActive(false);
            ObjectDB woken = dbObject.AddComponent<ObjectDB>();
            woken.m_items = main.m_items;
            try
            {
                dbObject.SetActive(true);
                ObjectDB copy = new GameObject("ObjectDB_other").AddComponent<ObjectDB>();
                copy.CopyOtherDB(main);
                // The static instances are set back right after each new component, in case it
                // took them.
                ObjectDB.instance = main;
                new GameObject("ZNetScene_copy").AddComponent<ZNetScene>();
                ZNetScene.instance = scene;

                CraftingStation altar = scene.GetPrefab("piece_upgradestation").GetComponent<CraftingStation>();
                // In the original, the woken and the copied database alike, 14 transmutations
                // appear once each, bound to the scene's altar; Distinct and Count together catch
                // duplicates.
                foreach (ObjectDB db in new[] { main, woken, copy })
                {
                    List<Recipe> transmutations = db.m_recipes.Where(r => r.name.StartsWith("Recipe_Transmute_")).ToList();
                    Assert.Equal(14, transmutations.Distinct().Count());
                    Assert.Equal(14, transmutations.Count);
                    Assert.All(transmutations, r => Assert.Same(altar, r.m_craftingStation));
                }
            }
            finally
            {
                ObjectDB.instance = main;
                ZNetScene.instance = scene;
            }
        }
    }
}
