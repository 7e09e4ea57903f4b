/*
 * Builds up to fourteen transmutation recipes, seven for weapon idols and seven for armor idols,
 * each turning a number of idols of one tier into one idol of the next tier. The recipes are kept
 * in a static list that is reused across ObjectDB reloads. The first RegisterAllRecipes call that
 * finds items creates the list. Later calls refresh the ratio, the enabled flag and the station,
 * and every call adds any listed recipe that the given ObjectDB lacks. Postfixes on ObjectDB Awake
 * and CopyOtherDB, and on ZNetScene Awake, call it so that a fresh or copied database receives the
 * recipes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForesightForge
{
    /// <summary>
    /// Runtime injection layer for Idol recipes on the Anvil
    /// </summary>
    public static class IdolRecipes
    {
        /// <summary>
        /// Filled once and then reused, so the same Recipe instances go into every ObjectDB. The
        /// list stays empty if no idol prefab pair was found, and then the next registration tries
        /// to create the recipes again.
        /// </summary>
        private static readonly List<Recipe> s_customRecipes = new List<Recipe>();
        /// <summary>
        /// Each row pairs a source prefab with a target prefab; row i turns tier i into tier i+1,
        /// so tier 7 only ever appears as a target.
        /// </summary>
        private static readonly string[][] WeaponProgression = new string[7][]
        {
            new string[] { "Upgrader0Weapon", "Upgrader1Weapon" },
            new string[] { "Upgrader1Weapon", "Upgrader2Weapon" },
            new string[] { "Upgrader2Weapon", "Upgrader3Weapon" },
            new string[] { "Upgrader3Weapon", "Upgrader4Weapon" },
            new string[] { "Upgrader4Weapon", "Upgrader5Weapon" },
            new string[] { "Upgrader5Weapon", "Upgrader6Weapon" },
            new string[] { "Upgrader6Weapon", "Upgrader7Weapon" }
        };

        private static readonly string[][] ArmorProgression = new string[7][]
        {
            new string[] { "Upgrader0Armor", "Upgrader1Armor" },
            new string[] { "Upgrader1Armor", "Upgrader2Armor" },
            new string[] { "Upgrader2Armor", "Upgrader3Armor" },
            new string[] { "Upgrader3Armor", "Upgrader4Armor" },
            new string[] { "Upgrader4Armor", "Upgrader5Armor" },
            new string[] { "Upgrader5Armor", "Upgrader6Armor" },
            new string[] { "Upgrader6Armor", "Upgrader7Armor" }
        };

        /// <summary>
        /// Gets the standard Anvil (Upgrade Station) crafting station
        /// </summary>
        public static CraftingStation GetAltarStation()
        {
            // Returns null before ZNetScene exists, or when the prefab or its CraftingStation is
            // missing. Recipes made at that point get a null station, which later registrations
            // fill in.
            if (ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab("piece_upgradestation");
                if (prefab != null)
                {
                    return prefab.GetComponent<CraftingStation>();
                }
            }
            return null;
        }

        /// <summary>
        /// Registers all 14 custom transmutation recipes into the game's ObjectDB
        /// </summary>
        public static void RegisterAllRecipes(ObjectDB odb)
        {
            // Without items the idol prefabs can't be looked up, so the call does nothing and
            // creation waits for a later call.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;

            // The effective ratio is clamped to 1–10. A config of 0 gives 1, 25 gives 10, and a
            // missing config gives 3.
            int ratio = ForesightForgePlugin.EffectiveIdolUpgradeRatio;
            if (ratio < 1) ratio = 1;
            if (ratio > 10) ratio = 10;

            var altarStation = GetAltarStation();

            // Creation happens only while the list is empty. The cached recipes are the same
            // objects in every database, so updating them also changes any ObjectDB they were
            // already added to.
            if (s_customRecipes.Count == 0)
            {
                CreateAllCustomRecipes(odb, ratio, altarStation);
            }
            else
            {
                // On later calls, the ratio and enabled flag are refreshed from the effective
                // settings.
                UpdateRecipeRatios(ratio);
                if (altarStation != null)
                {
                    for (int j = 0; j < s_customRecipes.Count; j++)
                    {
                        if (s_customRecipes[j] != null && s_customRecipes[j].m_craftingStation == null)
                        {
                            s_customRecipes[j].m_craftingStation = altarStation;
                        }
                    }
                }
            }

            int injectedCount = 0;
            for (int i = 0; i < s_customRecipes.Count; i++)
            {
                Recipe customRecipe = s_customRecipes[i];
                // Contains compares by reference, so a recipe already in this database is not
                // added twice, while a fresh database gets all of them.
                if (customRecipe != null && !odb.m_recipes.Contains(customRecipe))
                {
                    odb.m_recipes.Add(customRecipe);
                    injectedCount++;
                }
            }

            if (injectedCount > 0)
            {
                ZLog.Log($"[ForesightForge] Injected {injectedCount} Idol recipes into ObjectDB (Total in DB: {odb.m_recipes.Count}).");
            }
        }

        /// <summary>
        /// Helper to create all 14 custom recipes
        /// </summary>
        private static void CreateAllCustomRecipes(ObjectDB odb, int ratio, CraftingStation altarStation)
        {
            s_customRecipes.Clear();

            for (int i = 0; i < WeaponProgression.Length; i++)
            {
                string sourcePrefab = WeaponProgression[i][0];
                string targetPrefab = WeaponProgression[i][1];
                // A null result means one of the pair's prefabs is missing, so that step is
                // skipped and the list can hold fewer than fourteen recipes.
                Recipe recipe = CreateIdolRecipe(odb, sourcePrefab, targetPrefab, ratio, altarStation);
                if (recipe != null)
                {
                    s_customRecipes.Add(recipe);
                }
            }

            for (int i = 0; i < ArmorProgression.Length; i++)
            {
                string sourcePrefab = ArmorProgression[i][0];
                string targetPrefab = ArmorProgression[i][1];
                Recipe recipe = CreateIdolRecipe(odb, sourcePrefab, targetPrefab, ratio, altarStation);
                if (recipe != null)
                {
                    s_customRecipes.Add(recipe);
                }
            }

            ZLog.Log($"[ForesightForge] Initialized {s_customRecipes.Count} Idol transmutation recipes (Ratio: {ratio}:1).");
        }

        /// <summary>
        /// Enables or disables all custom recipes
        /// </summary>
        public static void SetRecipesEnabled(bool enabled)
        {
            // Only recipes already created are affected; a call made before the first registration
            // changes nothing.
            for (int i = 0; i < s_customRecipes.Count; i++)
            {
                if (s_customRecipes[i] != null)
                {
                    s_customRecipes[i].m_enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Updates the required quantity ratio for all recipes dynamically in memory
        /// </summary>
        public static void UpdateRecipeRatios(int newRatio)
        {
            // Clamped again because this public method can be called without going through
            // RegisterAllRecipes: 0 becomes 1 and 12 becomes 10.
            newRatio = Mathf.Clamp(newRatio, 1, 10);
            bool enabled = ForesightForgePlugin.EffectiveEnableIdolTransmutation;
            var altarStation = GetAltarStation();
            for (int i = 0; i < s_customRecipes.Count; i++)
            {
                Recipe recipe = s_customRecipes[i];
                if (recipe != null)
                {
                    recipe.m_enabled = enabled;
                    if (altarStation != null && recipe.m_craftingStation == null)
                    {
                        recipe.m_craftingStation = altarStation;
                    }
                    if (recipe.m_resources != null && recipe.m_resources.Length > 0)
                    {
                        // Only the first requirement's amount is rewritten, matching the single
                        // requirement that CreateIdolRecipe builds; with a ratio of 5, one target
                        // idol then costs five source idols.
                        recipe.m_resources[0].m_amount = newRatio;
                        recipe.m_resources[0].m_upgraderResource = true;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an Idol transmutation recipe
        /// </summary>
        private static Recipe CreateIdolRecipe(ObjectDB odb, string sourcePrefabName, string targetPrefabName, int ratio, CraftingStation station)
        {
            GameObject sourcePrefab = odb.GetItemPrefab(sourcePrefabName);
            GameObject targetPrefab = odb.GetItemPrefab(targetPrefabName);

            ItemDrop sourceItemDrop = sourcePrefab != null ? sourcePrefab.GetComponent<ItemDrop>() : null;
            ItemDrop targetItemDrop = targetPrefab != null ? targetPrefab.GetComponent<ItemDrop>() : null;

            // Both ends must exist as item prefabs with an ItemDrop, otherwise no recipe is made.
            if (sourceItemDrop == null || targetItemDrop == null)
            {
                return null;
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            // The name begins with Recipe_Transmute_Upgrader, which is the prefix the
            // HaveRequirements prefix checks before taking over requirement counting.
            recipe.name = $"Recipe_Transmute_{sourcePrefabName}_to_{targetPrefabName}";
            recipe.m_item = targetItemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = ForesightForgePlugin.EffectiveEnableIdolTransmutation;
            recipe.m_minStationLevel = 1;
            // May be null here if ZNetScene was not ready; RegisterAllRecipes and
            // UpdateRecipeRatios fill it in later.
            recipe.m_craftingStation = station;

            Piece.Requirement requirement = new Piece.Requirement();
            requirement.m_resItem = sourceItemDrop;
            requirement.m_amount = ratio;
            requirement.m_recover = false;
            // With no per-level amount, the cost stays at the ratio for every quality level.
            requirement.m_amountPerLevel = 0;
            
            // Mark this requirement as an upgrader resource
            requirement.m_upgraderResource = true; 

            recipe.m_resources = new Piece.Requirement[] { requirement };

            return recipe;
        }

        /// <summary>
        /// Harmony patches for ObjectDB reload synchronization
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB))]
        public static class ObjectDBPatches
        {
            [HarmonyPatch("Awake")]
            [HarmonyPostfix]
            public static void Awake_Postfix(ObjectDB __instance)
            {
                // Registers against the database that just woke or copied, not against
                // ObjectDB.instance.
                RegisterAllRecipes(__instance);
            }

            [HarmonyPatch("CopyOtherDB")]
            [HarmonyPostfix]
            public static void CopyOtherDB_Postfix(ObjectDB __instance)
            {
                RegisterAllRecipes(__instance);
            }
        }

        /// <summary>
        /// Harmony patches for ZNetScene synchronization
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene))]
        public static class ZNetScenePatches
        {
            [HarmonyPatch("Awake")]
            [HarmonyPostfix]
            public static void Awake_Postfix()
            {
                // Once ZNetScene has woken, GetAltarStation can find the station prefab, so this
                // pass can fill a null station on recipes created earlier.
                if (ObjectDB.instance != null)
                {
                    RegisterAllRecipes(ObjectDB.instance);
                }
            }
        }
    }
}
