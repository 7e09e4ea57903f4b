/*
 * Patches the game's crafting station and player checks so that any station flagged as an
 * upgrader, including the virtual one built by OpenForgeInterface, is reported usable, in range
 * and with zero extensions. Such a station shows a craft tab only when idol transmutation is
 * enabled. Station-level checks pass for three upgrade-station names. Interact re-registers the
 * IdolRecipes and refreshes known recipes before the vanilla method runs. HaveRequirements is
 * taken over for transmutation recipes, which are judged on their first requirement only, counted
 * by shared name and then by prefab name.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ForesightForge
{
    /// <summary>
    /// Crafting station safety patches (completion bypass for vanilla upgrader checks)
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation))]
    public static class CraftingStationSafetyPatches
    {
        /// <summary>
        /// Runs after the vanilla Start, so these values override whatever the prefab set; stations
        /// without m_upgrader keep their own tab, basic recipes and repair.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void Start_Postfix(CraftingStation __instance)
        {
            if (__instance != null && __instance.m_upgrader)
            {
                __instance.m_hasCraftTab = ForesightForgePlugin.EffectiveEnableIdolTransmutation;
                __instance.m_showBasicRecipies = false;
                __instance.m_canRepair = false;
            }
        }

        /// <summary>
        /// As a prefix, this puts the flags and recipes in place before the vanilla Interact opens
        /// the menu. The flags are set again here because the effective transmutation setting is
        /// read anew on every interaction.
        /// </summary>
        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static void Interact_Prefix(CraftingStation __instance, Humanoid user)
        {
            if (__instance != null && __instance.m_upgrader)
            {
                // Enforce settings
                __instance.m_hasCraftTab = ForesightForgePlugin.EffectiveEnableIdolTransmutation;
                __instance.m_showBasicRecipies = false;
                __instance.m_canRepair = false;

                // Ensure our custom recipes are registered into ObjectDB recipe lists
                if (ObjectDB.instance != null)
                {
                    IdolRecipes.RegisterAllRecipes(ObjectDB.instance);
                }

                // Evaluate known items so they display in the Upgrade station's crafting view
                Player player = user as Player;
                if (player != null)
                {
                    // Interact receives a Humanoid, and only a Player has known recipes, so any
                    // other user skips this step.
                    ForesightForgePlugin.SafeUpdateKnownRecipes(player);
                }
            }
        }

        /// <summary>
        /// Returning false skips the vanilla check and hands callers __result, so upgraders are
        /// usable with no further condition; returning true leaves other stations to vanilla.
        /// </summary>
        [HarmonyPatch("CheckUsable")]
        [HarmonyPrefix]
        public static bool CheckUsable_Prefix(CraftingStation __instance, ref bool __result)
        {
            if (__instance != null && __instance.m_upgrader)
            {
                __result = true;
                return false; // Bypass base usability check
            }
            return true;
        }

        [HarmonyPatch("GetExtentionCount")]
        [HarmonyPrefix]
        public static bool GetExtentionCount_Prefix(CraftingStation __instance, ref int __result)
        {
            if (__instance != null && __instance.m_upgrader)
            {
                __result = 0;
                return false; // Bypass extension checks
            }
            return true;
        }

        /// <summary>
        /// For upgraders the distance check always passes, so the player's position relative to the
        /// station does not matter.
        /// </summary>
        [HarmonyPatch("InUseDistance")]
        [HarmonyPrefix]
        public static bool InUseDistance_Prefix(CraftingStation __instance, ref bool __result)
        {
            if (__instance != null && __instance.m_upgrader)
            {
                __result = true;
                return false; // Bypass validation
            }
            return true;
        }
    }

    /// <summary>
    /// Player level/station patches
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    public static class PlayerStationPatches
    {
        /// <summary>
        /// Any requested level is answered true for these three names: the localized key, the
        /// virtual forge's object name and the prefab name.
        /// </summary>
        [HarmonyPatch("KnowStationLevel")]
        [HarmonyPrefix]
        public static bool KnowStationLevel_Prefix(string name, int level, ref bool __result)
        {
            if (name == "$piece_upgradestation" || name == "_ForesightVirtualForge" || name == "piece_upgradestation")
            {
                __result = true;
                return false; // Bypass station level validation
            }
            return true;
        }

        [HarmonyPatch("OnSpawned")]
        [HarmonyPostfix]
        public static void OnSpawned_Postfix(Player __instance)
        {
            ForesightForgePlugin.SafeUpdateKnownRecipes(__instance);
        }

        // Combined HaveRequirements prefix to bypass stack-count limitations for Idol requirements
        [HarmonyPatch("HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        public static bool HaveRequirements_Prefix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Recipes built by IdolRecipes match this prefix because every source prefab starts
            // with Upgrader; all other recipes go to the vanilla check.
            if (recipe != null && recipe.name != null && recipe.name.StartsWith("Recipe_Transmute_Upgrader"))
            {
                if (recipe.m_resources != null && recipe.m_resources.Length > 0 && 
                    recipe.m_resources[0].m_resItem != null && 
                    recipe.m_resources[0].m_resItem.m_itemData != null &&
                    recipe.m_resources[0].m_resItem.m_itemData.m_shared != null)
                {
                    string sharedName = recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name;

                    // In discover mode the only question is whether the source idol is a known
                    // material, not whether enough are carried.
                    if (discover)
                    {
                        __result = __instance.IsKnownMaterial(sharedName);
                        return false;
                    }

                    // Cheat bypass: NoCostCheat
                    if (__instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                    {
                        __result = true;
                        return false;
                    }

                    // Only the first requirement counts; with a ratio of 3 and an amount of 2, six
                    // source idols are needed.
                    int required = recipe.m_resources[0].m_amount * amount;
                    int have = __instance.GetInventory().CountItems(sharedName, -1, false);
                    
                    // Alternative check: count by prefab name
                    string prefabName = recipe.m_resources[0].m_resItem.gameObject != null ?
                                        recipe.m_resources[0].m_resItem.gameObject.name :
                                        recipe.m_resources[0].m_resItem.name;
                    
                    // The prefab-name count is a second try, used only when the shared-name count
                    // falls short, and the larger count wins: 2 by shared name and 3 by prefab
                    // name gives 3, which is enough for a ratio of 3.
                    if (have < required)
                    {
                        have = Math.Max(have, __instance.GetInventory().CountItems(prefabName, -1, false));
                    }

                    __result = have >= required;
                    return false; // Bypass vanilla evaluation
                }
                else
                {
                    // A transmutation recipe without a usable first requirement is never
                    // craftable.
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }
}
