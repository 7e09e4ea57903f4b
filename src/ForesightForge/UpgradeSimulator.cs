using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ForesightForge
{
    /// <summary>
    /// Predicts upgrade outcomes by simulating the deterministic per-item upgrade seed sequences.
    /// </summary>
    public static class UpgradeSimulator
    {
        // Reflection field for private per-item upgrade seeds dictionary
        private static FieldInfo s_itemUpgradeSeedsField = typeof(Player).GetField("m_itemUpgradeSeeds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The category of failure outcomes when a new upgrade attempt fails.
        /// </summary>
        public enum NextFailureType
        {
            None = 0,      // Not yet determined or no failure found in look-ahead limit
            NoChange = 1,   // Item resists and stays identical
            Downgrade = 2,  // Item is downgraded one tier / quality level
            Break = 3       // Item breaks completely (destroyed)
        }

        /// <summary>
        /// The outcome model to simulate: vanilla decides between break and downgrade using the
        /// idol's break chance, while tier-scaled splits failures into no change, downgrade and
        /// break by idol tier.
        /// </summary>
        public enum OutcomeMode
        {
            Vanilla = 0,
            TierScaled = 1
        }

        /// <summary>
        /// Evaluates which failure outcome an offering produces from its fixed roll.
        /// </summary>
        public static NextFailureType EvaluateFailure(float roll, float upgradeChance, float vanillaBreakChance, int tier, OutcomeMode mode)
        {
            if (mode == OutcomeMode.Vanilla)
            {
                // Vanilla breaks when 1 - roll falls below the idol's break chance, otherwise it
                // downgrades. With the default break chance of 1.0, every failing roll above 0
                // breaks. Example: roll 0.9 with break chance 0.3 gives 0.1 < 0.3, so Break.
                if (1f - roll < vanillaBreakChance)
                {
                    return NextFailureType.Break;
                }
                return NextFailureType.Downgrade;
            }

            // Clamping keeps the no-change share at 0.2 or more. The three shares always sum to 1:
            // at tier 0 they are 0.9 / 0.05 / 0.05, and at tier 7 they are 0.2 / 0.4 / 0.4.
            tier = Mathf.Clamp(tier, 0, 7);
            float breakChance = 0.05f + 0.05f * tier;
            float downgradeChance = 0.05f + 0.05f * tier;
            float noChangeChance = 0.9f - 0.1f * tier;
            // Keeps the divisor positive when upgradeChance is 1 or more.
            float denom = Mathf.Max(0.0001f, 1f - upgradeChance);
            // Maps the failing part of the roll onto 0..1. Example: chance 0.65 and roll 0.8 give
            // 0.15 / 0.35 ≈ 0.43, which is no change at tier 3 (0.6). A roll at or below the
            // chance clamps to 0.
            float failRoll = Mathf.Clamp01((roll - upgradeChance) / denom);

            if (failRoll < noChangeChance)
            {
                return NextFailureType.NoChange;
            }
            if (failRoll < noChangeChance + downgradeChance)
            {
                return NextFailureType.Downgrade;
            }
            // Break takes whatever remains after the no-change and downgrade shares.
            return NextFailureType.Break;
        }

        /// <summary>
        /// Represents the prediction of an item's upgrade future in the current game state.
        /// </summary>
        public struct Prediction
        {
            /// <summary>Number of guaranteed successful upgrades remaining before a failure roll.</summary>
            public int SuccessCount;

            /// <summary>Type of failure that occurs on the next roll (if not successful).</summary>
            public NextFailureType NextFailure;

            /// <summary>The deterministic RNG roll value (0.0 to 1.0) at the next quality level.</summary>
            public float NextRoll;

            /// <summary>The upgrade success chance of the required upgrade idol item (defaults to 65%).</summary>
            public float UpgradeChance;

            /// <summary>The break chance of the required upgrade idol item (defaults to 100%).</summary>
            public float BreakChance;

            /// <summary>Whether a resource item required by this recipe is classified as an upgrade idol.</summary>
            public bool HasIdol;

            /// <summary>The upgrade idol tier (0 to 7) required by the recipe resource.</summary>
            public int IdolTier;

            /// <summary>The outcome model simulated when predicting (vanilla or tier-scaled).</summary>
            public OutcomeMode Mode;
        }

        /// <summary>
        /// Reads the local player's cached deterministic upgrade seed dictionary.
        /// </summary>
        /// <param name="player">The player instance to read seeds from.</param>
        /// <returns>The player's private per-item seed dictionary, or null if unavailable.</returns>
        public static Dictionary<int, int> GetPlayerUpgradeSeeds(Player player)
        {
            // The field is null when Player has no member with that name, so every seed read
            // degrades to the computed fallback.
            if (player == null || s_itemUpgradeSeedsField == null)
                return null;

            // The cast yields null when the field holds another dictionary type.
            return s_itemUpgradeSeedsField.GetValue(player) as Dictionary<int, int>;
        }

        /// <summary>
        /// Clears all cached per-item upgrade seeds for the local player.
        /// </summary>
        /// <param name="player">The player instance to clear.</param>
        /// <returns>The number of cleared upgrade seed entries.</returns>
        public static int ResetPlayerSeeds(Player player)
        {
            if (player == null)
                return 0;

            Dictionary<int, int> seeds = GetPlayerUpgradeSeeds(player);
            if (seeds == null)
                return 0;

            // Taken before Clear, because the count is 0 afterwards.
            int count = seeds.Count;
            // This empties the player's own dictionary object, not a copy. Later predictions use
            // charHash + itemHash until new seeds are stored.
            seeds.Clear();

            string msg = string.Format("ForesightForge: Cleared {0} stored upgrade seed(s) for character '{1}'.", count, player.GetPlayerName());
            ZLog.Log(string.Format("[ForesightForge] {0}", msg));

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, string.Format("ForesightForge: Reset {0} upgrade seed(s)!", count));
            }

            // Immediately refresh inventory UI visuals
            if (InventoryGui.IsVisible() && InventoryGui.instance != null)
            {
                try
                {
                    // The arguments below must match the method's parameters. Any mismatch or
                    // failure is swallowed so the reset and its count still stand.
                    MethodInfo updateRecipeMethod = typeof(InventoryGui).GetMethod("UpdateRecipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (updateRecipeMethod != null)
                    {
                        updateRecipeMethod.Invoke(InventoryGui.instance, new object[] { player, 0f });
                    }
                }
                catch { }
            }

            return count;
        }

        /// <summary>
        /// Identifies the numeric tier (0 to 7) of an upgrade idol item from its prefab name,
        /// falling back to material words in its shared name.
        /// </summary>
        public static int GetIdolTier(ItemDrop idol)
        {
            if (idol == null)
                return 0;

            // Matching by substring below tolerates suffixes that Unity adds to instance names.
            string name = idol.gameObject != null ? idol.gameObject.name : "";
            if (string.IsNullOrEmpty(name) && idol.m_itemData != null && idol.m_itemData.m_dropPrefab != null)
            {
                name = idol.m_itemData.m_dropPrefab.name;
            }

            // The first digit found wins. A name with no match falls through to the material
            // words.
            if (name.IndexOf("Upgrader0", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (name.IndexOf("Upgrader1", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (name.IndexOf("Upgrader2", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (name.IndexOf("Upgrader3", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (name.IndexOf("Upgrader4", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            if (name.IndexOf("Upgrader5", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
            if (name.IndexOf("Upgrader6", StringComparison.OrdinalIgnoreCase) >= 0) return 6;
            if (name.IndexOf("Upgrader7", StringComparison.OrdinalIgnoreCase) >= 0) return 7;

            // Fallback on material words in the shared item name.
            if (idol.m_itemData != null && idol.m_itemData.m_shared != null)
            {
                // Checked in order, so a name holding two material words takes the earlier tier.
                string sharedName = idol.m_itemData.m_shared.m_name ?? "";
                if (sharedName.IndexOf("bronze", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                if (sharedName.IndexOf("iron", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
                if (sharedName.IndexOf("silver", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
                if (sharedName.IndexOf("blackmetal", StringComparison.OrdinalIgnoreCase) >= 0 || sharedName.IndexOf("black metal", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
                if (sharedName.IndexOf("marble", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
                if (sharedName.IndexOf("flametal", StringComparison.OrdinalIgnoreCase) >= 0) return 6;
                if (sharedName.IndexOf("bloodgold", StringComparison.OrdinalIgnoreCase) >= 0) return 7;
            }

            // An unrecognised idol is reported as tier 0, the same as a real tier-0 idol.
            return 0;
        }

        /// <summary>
        /// Predicts the exact sequence of upgrades for the item in the upgrade station's input slot.
        /// </summary>
        /// <param name="player">Local player instance.</param>
        /// <param name="recipe">The upgrade recipe currently selected in the UI.</param>
        /// <param name="upgradeItem">The item sitting in the upgrade station input slot.</param>
        /// <param name="maxLookahead">The maximum number of future qualities to search through (performance safety limit).</param>
        /// <returns>A populated Prediction struct detailing exactly what will happen on the next clicks.</returns>
        public static Prediction Predict(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem, int maxLookahead)
        {
            return Predict(player, recipe, upgradeItem, maxLookahead, ForesightForgePlugin.EffectiveOutcomeMode);
        }

        /// <summary>
        /// Predicts the sequence with an explicit outcome model.
        /// </summary>
        public static Prediction Predict(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem, int maxLookahead, OutcomeMode mode)
        {
            // These defaults are returned when inputs are null or no idol is found.
            Prediction p = new Prediction();
            p.SuccessCount = 0;
            p.NextFailure = NextFailureType.None;
            p.NextRoll = 0f;
            p.UpgradeChance = 0.65f;
            p.BreakChance = 1.0f;
            p.HasIdol = false;
            p.IdolTier = 0;
            p.Mode = mode;

            if (player == null || recipe == null || upgradeItem == null)
            {
                return p;
            }

            // 1. Find upgrade idol resource in the recipe's requirements list
            ItemDrop upgraderItem = null;
            if (recipe.m_resources != null)
            {
                for (int i = 0; i < recipe.m_resources.Length; i++)
                {
                    Piece.Requirement req = recipe.m_resources[i];
                    // Only the first resource flagged as an upgrader is used.
                    if (req != null && req.m_upgraderResource && req.m_resItem != null)
                    {
                        upgraderItem = req.m_resItem;
                        break;
                    }
                }
            }

            if (upgraderItem != null && upgraderItem.m_itemData != null && upgraderItem.m_itemData.m_shared != null)
            {
                p.HasIdol = true;
                p.UpgradeChance = upgraderItem.m_itemData.m_shared.m_upgradeChance;
                p.BreakChance = upgraderItem.m_itemData.m_shared.m_breakChance;
                p.IdolTier = GetIdolTier(upgraderItem);
            }

            // 2. Compute deterministic base state
            int currentQuality = upgradeItem.m_quality;
            // Seeds are keyed by the quality being upgraded to, so the look-ahead starts one above
            // the current level.
            int startQuality = currentQuality + 1; // Look-ahead starts at the next quality level

            string recipeName = recipe.m_item != null ? recipe.m_item.gameObject.name : "";
            // The key must be built exactly as AnalyzeSeed builds it (prefab-name hash + quality),
            // or stored seeds will not be found.
            int recipeHash = recipeName.GetStableHashCode();

            Dictionary<int, int> seeds = GetPlayerUpgradeSeeds(player);
            string characterName = player.GetPlayerName();
            int charHash = characterName.GetStableHashCode();

            // The global Unity random state is saved here and restored in finally. Without this,
            // simulating would shift the sequence the game itself draws from.
            Random.State oldState = Random.state;

            try
            {
                int successes = 0;
                bool nextRollRecorded = false;

                // A look-ahead of 0 or less rolls nothing and returns SuccessCount 0 and
                // NextFailure None. If every roll within the limit succeeds, NextFailure also
                // stays None.
                for (int q = 0; q < maxLookahead; q++)
                {
                    int nextQuality = startQuality + q;
                    // Example: recipe hash 1000 and quality 3 give key 1003. Consecutive qualities
                    // give consecutive keys. The int addition wraps on overflow.
                    int itemHash = recipeHash + nextQuality;

                    int seed;
                    // A stored seed overrides the character-derived one.
                    if (seeds == null || !seeds.TryGetValue(itemHash, out seed))
                    {
                        seed = charHash + itemHash;
                    }

                    // Reseeding and taking the first value means one seed always yields the same
                    // roll.
                    Random.InitState(seed);
                    float roll = Random.value;

                    // This is set on the first pass whatever its outcome, so NextRoll is the roll
                    // for startQuality.
                    if (!nextRollRecorded)
                    {
                        p.NextRoll = roll;
                        nextRollRecorded = true;
                    }

                    // A roll equal to the chance counts as a success.
                    if (roll <= p.UpgradeChance)
                    {
                        successes++;
                    }
                    else
                    {
                        // Fails! Resolve the failure outcome under the simulated mode
                        p.NextFailure = EvaluateFailure(roll, p.UpgradeChance, p.BreakChance, p.IdolTier, mode);
                        // Stops at the first failure, so successes counts only the unbroken run
                        // before it.
                        break;
                    }
                }

                p.SuccessCount = successes;
                return p;
            }
            catch (Exception ex)
            {
                // SuccessCount is assigned only after the loop, so an exception leaves it at 0.
                ZLog.LogWarning(string.Format("[ForesightForge] Error during upgrade simulation: {0}", ex));
                return p;
            }
            finally
            {
                Random.state = oldState;
            }
        }

        /// <summary>
        /// Represents metadata about an unlocked upgrade seed, mapping the deterministic seed back to the item name and target upgrade level.
        /// </summary>
        public struct SeedInfo
        {
            public int Hash;
            public int Seed;
            public string ItemName;
            public string PrefabName;
            public int TargetQuality;
            public int GuaranteedUpgrades;
            public NextFailureType NextFailure;
        }

        /// <summary>
        /// Analyzes an unknown upgrade seed hash by searching all item prefabs.
        /// Calculates guaranteed upgrades sequence length under the vanilla 65% base upgrade chance.
        /// </summary>
        /// <param name="itemHash">The item seed hash to decode.</param>
        /// <param name="seed">The raw unlocked seed value.</param>
        /// <returns>Populated SeedInfo structure containing the decoded item data.</returns>
        public static SeedInfo AnalyzeSeed(int itemHash, int seed)
        {
            return AnalyzeSeed(itemHash, seed, ForesightForgePlugin.EffectiveOutcomeMode);
        }

        /// <summary>
        /// Analyzes an unknown upgrade seed hash with an explicit outcome model.
        /// </summary>
        public static SeedInfo AnalyzeSeed(int itemHash, int seed, OutcomeMode mode)
        {
            SeedInfo info = new SeedInfo();
            info.Hash = itemHash;
            info.Seed = seed;
            info.ItemName = "Unknown Item";
            info.PrefabName = "";
            info.TargetQuality = 0;
            info.GuaranteedUpgrades = 0;
            info.NextFailure = NextFailureType.None;

            // The tier is never raised here, so tier-scaled decoding uses the tier-0 split.
            int tier = 0;

            // 1. Find matching item prefab in ObjectDB using stable hash
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                {
                    GameObject prefab = ObjectDB.instance.m_items[i];
                    if (prefab == null) continue;

                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                        continue;

                    // The search runs over every prefab, and the first prefab whose name hash plus
                    // some quality equals itemHash wins. Different items can share a key.
                    int recipeHash = prefab.name.GetStableHashCode();
                    int maxQuality = drop.m_itemData.m_shared.m_maxQuality;
                    if (maxQuality < 2) maxQuality = 4; // Default Valheim max quality

                    // Check qualities from level 2 (first upgrade target) up to max + 5
                    for (int q = 2; q <= maxQuality + 5; q++)
                    {
                        // Example: a max quality of 4 searches qualities 2 through 9.
                        int targetHash = recipeHash + q;
                        if (targetHash == itemHash)
                        {
                            info.PrefabName = prefab.name;
                            info.TargetQuality = q;

                            string nameKey = drop.m_itemData.m_shared.m_name;
                            // The raw name key is shown when localization is not ready.
                            info.ItemName = Localization.instance != null ? Localization.instance.Localize(nameKey) : nameKey;
                            break;
                        }
                    }

                    // Stops the outer search once a prefab has matched.
                    if (!string.IsNullOrEmpty(info.PrefabName)) break;
                }
            }

            // 2. Simulate guaranteed upgrades sequence using the vanilla 65% base chance
            Random.State oldState = Random.state;
            try
            {
                int guaranteed = 0;
                Player player = Player.m_localPlayer;
                string charName = player != null ? player.GetPlayerName() : "";
                int charHash = charName.GetStableHashCode();
                Dictionary<int, int> playerSeeds = player != null ? GetPlayerUpgradeSeeds(player) : null;

                int prefabHash = !string.IsNullOrEmpty(info.PrefabName) ? info.PrefabName.GetStableHashCode() : 0;

                for (int q = 0; q < 25; q++)
                {
                    int seedForSim;
                    // The first step rolls the seed being decoded, which belongs to TargetQuality
                    // itself.
                    if (q == 0)
                    {
                        seedForSim = seed;
                    }
                    else
                    {
                        // Without a matched prefab, later qualities cannot be keyed, so only the
                        // given seed is rolled.
                        if (string.IsNullOrEmpty(info.PrefabName)) break;
                        int nextQualityLevel = info.TargetQuality + q;
                        int nextItemHash = prefabHash + nextQualityLevel;
                        // Same keying as Predict. Without a local player there are no stored
                        // seeds, so only the fallback applies.
                        if (playerSeeds == null || !playerSeeds.TryGetValue(nextItemHash, out seedForSim))
                        {
                            seedForSim = charHash + nextItemHash;
                        }
                    }

                    Random.InitState(seedForSim);
                    float roll = Random.value;

                    // The chance is fixed at 0.65 and the break chance at 1. In vanilla mode, any
                    // failure here therefore reports Break.
                    if (roll <= 0.65f)
                    {
                        guaranteed++;
                    }
                    else
                    {
                        info.NextFailure = EvaluateFailure(roll, 0.65f, 1f, tier, mode);
                        break;
                    }
                }

                info.GuaranteedUpgrades = guaranteed;
            }
            finally
            {
                // There is no catch, so an exception propagates after the random state is
                // restored.
                Random.state = oldState;
            }

            return info;
        }

        /// <summary>
        /// Formats an unlocked seed info record as a single readable line.
        /// </summary>
        /// <param name="info">Populated seed info struct.</param>
        /// <returns>Formatted line.</returns>
        public static string FormatSeedInfo(SeedInfo info)
        {
            string itemDesc;
            // Example: a target of 3 reads "Lvl 2 -> 3". An unmatched seed has target 0 and shows
            // only the name.
            if (info.TargetQuality > 1)
            {
                int baseQuality = info.TargetQuality - 1;
                itemDesc = string.Format("{0} (Lvl {1} -> {2})", info.ItemName, baseQuality, info.TargetQuality);
            }
            else if (info.TargetQuality == 1)
            {
                itemDesc = string.Format("{0} (Lvl 1)", info.ItemName);
            }
            else
            {
                itemDesc = info.ItemName;
            }

            string upgradesDesc;
            if (info.GuaranteedUpgrades > 0)
            {
                string plural = info.GuaranteedUpgrades > 1 ? "s" : "";
                upgradesDesc = string.Format("{0} Upgrade{1}", info.GuaranteedUpgrades, plural);
            }
            else
            {
                // Zero upgrades means the first roll already failed, so NextFailure is always set
                // here. The final branch covers Break.
                if (info.NextFailure == NextFailureType.NoChange)
                {
                    upgradesDesc = "0 Upgrades (Will Resist/No Change)";
                }
                else if (info.NextFailure == NextFailureType.Downgrade)
                {
                    upgradesDesc = "0 Upgrades (Will Downgrade)";
                }
                else
                {
                    upgradesDesc = "0 Upgrades (Will Break)";
                }
            }

            // Produces the form "seed [item desc, upgrades desc]".
            return string.Format("{0} [{1}, {2}]", info.Seed, itemDesc, upgradesDesc);
        }
    }
}
