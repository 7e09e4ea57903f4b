/*
 * Drives the upgrade forge through the game's crafting screen. It covers the virtual station that
 * openforge selects, the forecast banner and craft-type text, and crafts that must match
 * UpgradeSimulator.Predict. It also covers the three outcomes of a failed refinement with its
 * refund, the cases left to the game's own crafting, the station cheat check and the failure bands
 * of EvaluateFailure. Play.StoreRoll fixes the rolls of the next attempt, Play.Select picks a row,
 * OnCraftPressed crafts it, and Play.Messages returns the message shown during a call.
 */
using System;
using System.Linq;
using ValheimShared.UI;
using Xunit;

namespace ForesightForge.Tests
{
    [Collection("Game")]
    public class ForgeTests
    {
        /// <summary>
        /// Each test that calls this starts from a fresh player with one level-1 sword, 100 iron
        /// and five of each idol, with the forge already open.
        /// </summary>
        private static Player OpenForge()
        {
            Player player = Play.Fresh();
            Play.Run("spawnidols 5");
            Play.Run("openforge");
            return player;
        }

        private static ValheimUiBanner Banner()
        {
            // The search includes inactive children, so a hidden banner is still found and can be
            // checked as not visible.
            return InventoryGui.instance.m_inventoryRoot.GetComponentInChildren<ValheimUiBanner>(true);
        }

        [Fact]
        public void Openforge_opens_the_upgrade_screen_on_the_virtual_station()
        {
            Player player = OpenForge();

            CraftingStation forge = player.GetCurrentCraftingStation();
            CraftingStation altar = ZNetScene.instance.GetPrefab("piece_upgradestation").GetComponent<CraftingStation>();
            Assert.Equal("_ForesightVirtualForge", forge.name);
            Assert.True(forge.m_upgrader);
            // The virtual forge reuses the altar prefab's done and fail effect objects themselves,
            // not copies.
            Assert.Same(altar.m_craftItemDoneEffects, forge.m_craftItemDoneEffects);
            Assert.Same(altar.m_craftItemDoneFailEffects, forge.m_craftItemDoneFailEffects);
            // The sword is the only upgradable item here, so it is the single item row and comes
            // first; every other row is a transmute recipe.
            Assert.Single(Play.Rows(), r => r.ItemData != null);
            Assert.Same(Play.Sword(), Play.Rows()[0].ItemData);
            Assert.All(Play.Rows().Where(r => r.ItemData == null), r => Assert.StartsWith("Recipe_Transmute_", r.Recipe.name));
        }

        [Fact]
        public void Forecast_shows_the_prediction_for_the_selected_upgrade()
        {
            OpenForge();
            // Rolls of 0 and 0.5 make the next attempt succeed (the cheat test gets level 2 with
            // the same pair), so the forecast has successes to show.
            Play.StoreRoll(0f, 0.5f);
            // The text is cleared and one frame is run to check that the frame update writes the
            // forecast back into it.
            InventoryGui.instance.m_itemCraftType.text = "";
            UnityEngine.FrameLoop.RunFrame();

            UpgradeSimulator.Prediction prediction = UpgradeSimulator.Predict(Player.m_localPlayer, Play.Recipe("Recipe_SwordIron"), Play.Sword(), 25);
            Assert.True(prediction.SuccessCount > 0);
            Assert.True(Banner().IsVisible);
            Assert.Equal("<color=#FFBA40>-- VOLVA'S PROPHECY --</color>", Banner().TitleLabel.text);
            Assert.Contains($"<b>{prediction.SuccessCount}</b>", Banner().StatusLabel.text);
            Assert.StartsWith($"<color=#55FF55><b>Völva's Eye:</b> Sees <b>{prediction.SuccessCount}</b> upgrade", InventoryGui.instance.m_itemCraftType.text);

            InventoryGui.instance.Hide();
            Assert.False(Banner().IsVisible);
        }

        [Fact]
        public void Each_craft_gives_the_outcome_foreseen()
        {
            OpenForge();
            // The loop makes up to six attempts and stops once the sword breaks or reaches quality
            // 4, the maximum World.Start sets.
            for (int attempt = 0; attempt < 6 && Play.Sword() != null && Play.Sword().m_quality < 4; attempt++)
            {
                // Each attempt tops up idols and iron, so missing materials never block a craft
                // and the outcome depends only on the roll.
                Play.Run("spawnidols 10");
                Player.m_localPlayer.GetInventory().AddItem("Iron", 30, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                ItemDrop.ItemData before = Play.Sword();
                int level = before.m_quality;
                UpgradeSimulator.Prediction prediction = UpgradeSimulator.Predict(Player.m_localPlayer, Play.Recipe("Recipe_SwordIron"), before, 25);
                Play.Select(r => r.ItemData == before);
                InventoryGui.instance.OnCraftPressed();

                // Any success means one level up; otherwise NextFailure decides between the same
                // level, one level down but never below 1, or the sword gone.
                if (prediction.SuccessCount > 0) Assert.Equal(level + 1, Play.Sword().m_quality);
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.NoChange) Assert.Equal(level, Play.Sword().m_quality);
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Downgrade) Assert.Equal(Math.Max(1, level - 1), Play.Sword().m_quality);
                else Assert.Null(Play.Sword());
            }
        }

        [Fact]
        public void A_failed_refinement_resists_downgrades_or_breaks_with_a_refund()
        {
            // Tier 3 idol: of the failing part of the roll, 60% resists, 20% downgrades, 20% breaks.
            OpenForge();
            Play.Sword().m_quality = 3;
            Play.Sword().m_durability = 123f;
            // With the idol's upgrade chance of 0.65, the failing part runs from 0.65 to 1: it
            // resists up to 0.86, downgrades up to 0.93 and breaks above that, and each of the
            // three stored pairs falls in one band.
            Play.StoreRoll(0.70f, 0.85f);
            Play.Select(r => r.ItemData != null);
            string shown = Play.Messages(InventoryGui.instance.OnCraftPressed);
            Assert.Equal((3, 123f), (Play.Sword().m_quality, Play.Sword().m_durability));
            Assert.Equal("Refining of Iron sword was unstable, but the item held firm (level unchanged)", shown);
            // An attempt costs 10 iron per sword level (here 30) and one tier-3 weapon idol per
            // level (here 3), even when the attempt fails.
            Assert.Equal(100 - 30, Play.Count("Iron"));
            Assert.Equal(5 - 3, Play.Count("Upgrader3Weapon"));

            // The new idols bring the count to seven, enough for the next attempts at level 3 and
            // level 2.
            Play.Run("spawnidols 5");
            Play.StoreRoll(0.87f, 0.92f);
            Play.Select(r => r.ItemData != null);
            Assert.Equal("Refining Iron sword failed: it fell to level 2", Play.Messages(InventoryGui.instance.OnCraftPressed));
            // A downgrade resets durability to the new level's maximum: 200 + (2 − 1) × 50 = 250.
            Assert.Equal((2, 250f), (Play.Sword().m_quality, Play.Sword().m_durability));

            Play.StoreRoll(0.95f, 1f);
            Play.Select(r => r.ItemData != null);
            Assert.Equal("Iron sword broke at level 2", Play.Messages(InventoryGui.instance.OnCraftPressed));
            // A break removes the sword from the inventory altogether.
            Assert.Null(Play.Sword());
            // The attempt at level 3 took 20; a quarter of 20 + 10 comes back, rounded up.
            Assert.Equal(100 - 30 - 30 - 20 + 8, Play.Count("Iron"));
        }

        [Fact]
        public void Vanilla_mode_a_disabled_mod_and_unmet_requirements_leave_crafting_to_the_game()
        {
            // Vanilla: the game's own crafting runs on the virtual forge, which has no ZNetView.
            OpenForge();
            // Vanilla mode hands the craft to the game, so rolls that held firm under the tiered
            // bands now break the sword, and only 10 iron is spent at level 1.
            ForesightForgePlugin.ConfigOutcomeMode.Value = UpgradeSimulator.OutcomeMode.Vanilla;
            Play.StoreRoll(0.70f, 0.85f);
            Play.Select(r => r.ItemData != null);
            Assert.Equal("Iron sword broke at level 1", Play.Messages(InventoryGui.instance.OnCraftPressed));
            Assert.Equal(100 - 10, Play.Count("Iron"));

            // Disabled: no banner, and the game's crafting.
            OpenForge();
            // Disabling the mod takes effect on the next frame, which hides the banner; the craft
            // then goes the game's way.
            ForesightForgePlugin.ConfigModEnabled.Value = false;
            UnityEngine.FrameLoop.RunFrame();
            Assert.False(Banner().IsVisible);
            Play.StoreRoll(0.70f, 0.85f);
            Play.Select(r => r.ItemData != null);
            Assert.Equal("Iron sword broke at level 1", Play.Messages(InventoryGui.instance.OnCraftPressed));

            // No idol: the game says a requirement is missing and the item stays.
            OpenForge().GetInventory().RemoveItem("$item_upgrader3weapon", 5);
            // OpenForge spawned five tier-3 weapon idols, so removing five leaves none; the odd
            // durability lets the assert show that the sword was left untouched.
            Play.Sword().m_durability = 99f;
            Play.Select(r => r.ItemData != null);
            Assert.Equal("Missing requirements", Play.Messages(InventoryGui.instance.OnCraftPressed));
            // Nothing is consumed when requirements are missing.
            Assert.Equal((1, 99f, 100), (Play.Sword().m_quality, Play.Sword().m_durability, Play.Count("Iron")));
        }

        [Fact]
        public void A_recipe_without_an_idol_upgrades_as_the_game_does()
        {
            OpenForge();
            Piece.Requirement idol = Play.Recipe("Recipe_SwordIron").m_resources[1];
            // With the idol no longer marked as the upgrader resource, the craft takes the game's
            // path, which upgrades even with rolls of 0.95 and 1.
            idol.m_upgraderResource = false;
            try
            {
                Play.StoreRoll(0.95f, 1f);
                Play.Select(r => r.ItemData != null);
                Assert.Equal("Iron sword was refined to level 2", Play.Messages(InventoryGui.instance.OnCraftPressed));
                Assert.Equal(2, Play.Sword().m_quality);
            }
            finally
            {
                // Restoring the flag in finally means later tests find the recipe as World.Start
                // built it, even when an assert throws.
                idol.m_upgraderResource = true;
            }
        }

        [Fact]
        public void The_station_cheat_check_holds_at_placed_altars_and_passes_the_virtual_forge()
        {
            Player player = OpenForge();
            ForesightForgePlugin.ConfigOutcomeMode.Value = UpgradeSimulator.OutcomeMode.Vanilla;
            // The virtual forge passes the cheat check even in vanilla mode, where the game's
            // crafting runs on it.
            Assert.False(InventoryGuiPatches.SafeStationIsCheated(player.GetCurrentCraftingStation()));

            // Interacting makes the altar placed at (20, 0, 0) the current station, and its ZDO
            // carries the cheated flag.
            World.m_placedAltar.Interact(player, false, false);
            ZDO zdo = World.m_placedAltar.GetComponent<ZNetView>().GetZDO();
            zdo.m_cheated = true;
            try
            {
                Play.Select(r => r.ItemData != null);
                InventoryGui.instance.OnCraftPressed();
                // At a cheated altar the craft does nothing: the sword stays at level 1 and no
                // iron is taken.
                Assert.Equal((1, 100), (Play.Sword().m_quality, Play.Count("Iron")));
            }
            finally
            {
                zdo.m_cheated = false;
            }
            Play.StoreRoll(0f, 0.5f);
            // The selection made inside the try block still holds, so this craft, with the flag
            // cleared and a winning roll, reaches level 2.
            InventoryGui.instance.OnCraftPressed();
            Assert.Equal(2, Play.Sword().m_quality);
        }

        [Fact]
        public void EvaluateFailure_splits_failures_by_tier_and_vanilla_by_break_chance()
        {
            // An upgrade chance of 0.5 puts every roll from 0.5 up in the failing part for these
            // tiered cases.
            UpgradeSimulator.NextFailureType Tiered(float roll, int tier) => UpgradeSimulator.EvaluateFailure(roll, 0.5f, 1f, tier, UpgradeSimulator.OutcomeMode.TierScaled);

            // At tier 0 most of the failing part resists: 0.94 holds, 0.96 downgrades and 0.99
            // breaks.
            Assert.Equal(UpgradeSimulator.NextFailureType.NoChange, Tiered(0.94f, 0));
            Assert.Equal(UpgradeSimulator.NextFailureType.Downgrade, Tiered(0.96f, 0));
            Assert.Equal(UpgradeSimulator.NextFailureType.Break, Tiered(0.99f, 0));
            // At tier 7 the bands move down: resisting ends between 0.59 and 0.61, and breaking
            // starts by 0.81.
            Assert.Equal(UpgradeSimulator.NextFailureType.NoChange, Tiered(0.59f, 7));
            Assert.Equal(UpgradeSimulator.NextFailureType.Downgrade, Tiered(0.61f, 7));
            Assert.Equal(UpgradeSimulator.NextFailureType.Break, Tiered(0.81f, 7));
            // For this roll, a tier above 7 gives the same result as tier 7.
            Assert.Equal(Tiered(0.61f, 7), Tiered(0.61f, 12));

            // With break chance 0.3, a roll of 0.9 against a 0.65 chance breaks, while 0.6 against
            // a 0.5 chance only downgrades.
            Assert.Equal(UpgradeSimulator.NextFailureType.Break, UpgradeSimulator.EvaluateFailure(0.9f, 0.65f, 0.3f, 0, UpgradeSimulator.OutcomeMode.Vanilla));
            Assert.Equal(UpgradeSimulator.NextFailureType.Downgrade, UpgradeSimulator.EvaluateFailure(0.6f, 0.5f, 0.3f, 7, UpgradeSimulator.OutcomeMode.Vanilla));
        }
    }
}
