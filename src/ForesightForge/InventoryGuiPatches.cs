/*
 * Changes the inventory crafting screen so that upgrader stations filter their recipe rows, refuse
 * repair, show a forecast, and run custom transmutation and tier-scaled upgrade logic. Every patch
 * reads the current selection through GetSelectedRecipeAndItem, which reaches the selected-recipe
 * field by reflection. DoCrafting has a prefix, a transpiler and a postfix. The prefix either
 * returns true so the vanilla body, with its transpiled cheat check, runs, or it crafts through
 * ExecuteIdolTransmutation or ExecuteTierScaledRefinement and returns false; under Harmony the
 * postfix runs in both cases. Forecasts come from UpgradeSimulator.Predict with
 * ForesightForgePlugin.EffectiveOutcomeMode. When the mod-enabled setting is off, the banner is
 * hidden and crafting goes back to the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ForesightForge;

/// <summary>
/// The class-level attribute targets InventoryGui, so each method's HarmonyPatch attribute only
/// needs to name the patched method.
/// </summary>
[HarmonyPatch(typeof(InventoryGui))]
public static class InventoryGuiPatches
{
    /// <summary>
    /// This lookup runs once, at class initialisation. If the game has no field by this name it
    /// stays null, and GetSelectedRecipeAndItem then returns null for both outputs.
    /// </summary>
    private static readonly FieldInfo s_selectedRecipeField = typeof(InventoryGui).GetField("m_selectedRecipe", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// After custom crafting, this method is invoked with false to rebuild the panel, because the
    /// vanilla crafting path is skipped; when it is null, no refresh happens.
    /// </summary>
    private static readonly MethodInfo s_updateCraftingPanelMethod = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// SafeStationIsCheated fills this lazily. It stays null while that lookup fails, so the lookup
    /// is retried on every call until it succeeds.
    /// </summary>
    private static MethodInfo s_cheatUtilsMethod = null;

    /// <summary>
    /// Reads the selection as an untyped object and takes its Recipe and ItemData properties from
    /// the runtime type, so no declared type is needed. Both outputs start as null. Each stays null
    /// when its property is missing, its value is null, or the value is not the expected type.
    /// Callers treat a null upgradeItem as no item being chosen.
    /// </summary>
    public static void GetSelectedRecipeAndItem(InventoryGui gui, out Recipe recipe, out ItemDrop.ItemData upgradeItem)
    {
        recipe = null;
        upgradeItem = null;
        if (gui == null || s_selectedRecipeField == null) return;

        object sel = s_selectedRecipeField.GetValue(gui);
        if (sel == null) return;

        // The properties are resolved on every call rather than cached.
        Type selType = sel.GetType();
        PropertyInfo recipeProp = selType.GetProperty("Recipe", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        PropertyInfo itemProp = selType.GetProperty("ItemData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        if (recipeProp != null)
        {
            recipe = recipeProp.GetValue(sel, null) as Recipe;
        }
        if (itemProp != null)
        {
            upgradeItem = itemProp.GetValue(sel, null) as ItemDrop.ItemData;
        }
    }

    /// <summary>
    /// Runs after the GUI's own Awake, so the banner is built against an initialised instance. Any
    /// failure is logged and swallowed, so the GUI setup carries on.
    /// </summary>
    [HarmonyPatch("Awake")]
    [HarmonyPostfix]
    public static void Awake_Postfix(InventoryGui __instance)
    {
        try
        {
            if (__instance == null) return;
            VolvaEyeBanner.Initialize(__instance);
        }
        catch (Exception ex)
        {
            ZLog.LogWarning($"[ForesightForge] Failed to initialize VolvaEyeBanner: {ex}");
        }
    }

    /// <summary>
    /// At any station with m_upgrader set, this returns false with __result false, so the original
    /// CanRepair is skipped and repair reads as unavailable. Everywhere else, and when there is no
    /// local player, the original runs.
    /// </summary>
    [HarmonyPatch("CanRepair")]
    [HarmonyPrefix]
    public static bool CanRepair_Prefix(ref bool __result)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null && station.m_upgrader == true)
            {
                __result = false; // No repairing at upgrader tables
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returning false skips the original method, so the row is never added. At upgrader stations,
    /// rows with item data (items to upgrade) are shown, plus custom idol rows whose first resource
    /// the player already knows. At other stations, everything is shown except custom idol rows.
    /// With a null player the original runs unchanged.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("AddRecipeToList")]
    public static bool AddRecipeToList_Prefix(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        if (player != null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            
            // Check if current recipe is a custom idol recipe
            bool isCustomRecipe = (recipe != null && recipe.m_item != null && (recipe.m_item.name.StartsWith("Upgrader") || (recipe.m_item.gameObject != null && recipe.m_item.gameObject.name.StartsWith("Upgrader")))) || 
                                  (recipe != null && recipe.name != null && recipe.name.StartsWith("Recipe_Transmute_Upgrader"));

            if (station != null && station.m_upgrader == true)
            {
                if (item == null)
                {
                    // Native item has no item data to upgrade (raw material row or art piece row)
                    if (!isCustomRecipe)
                    {
                        return false; // Hide native raw material rows and core idol rows
                    }

                    // Only show the row if the Idol type is known/unlocked by the player
                    if (recipe != null && recipe.m_resources != null && recipe.m_resources.Length > 0 && recipe.m_resources[0].m_resItem != null && recipe.m_resources[0].m_resItem.m_itemData != null && recipe.m_resources[0].m_resItem.m_itemData.m_shared != null)
                    {
                        string resName = recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
                        if (!player.IsKnownMaterial(resName))
                        {
                            return false; // Hide unknown idol types
                        }
                    }
                }
                return true; // Let it draw normally
            }
            else
            {
                if (isCustomRecipe) return false; // Hide custom idol rows from normal forge tables
            }
        }
        return true;
    }

    /// <summary>
    /// Runs after every recipe update and drives two displays: the banner through UpdateDisplay,
    /// and the m_itemCraftType label text. Exceptions are logged and not rethrown, so a failed
    /// forecast does not break the GUI update.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("UpdateRecipe")]
    public static void UpdateRecipe_Postfix(InventoryGui __instance, Player player, float dt)
    {
        try
        {
            if (__instance == null || player == null) return;

            // Config: Mod globally enabled check
            if (ForesightForgePlugin.ConfigModEnabled != null && !ForesightForgePlugin.ConfigModEnabled.Value)
            {
                if (VolvaEyeBanner.Instance != null)
                {
                    VolvaEyeBanner.Instance.SetVisible(false);
                }
                return;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            // The station check is repeated here, in DoCrafting_Prefix and in DoCrafting_Postfix,
            // because each reads the station afresh.
            bool atUpgradeStation = station != null && station.m_upgrader == true;

            Recipe selectedRecipe;
            ItemDrop.ItemData upgradeItem;
            GetSelectedRecipeAndItem(__instance, out selectedRecipe, out upgradeItem);

            // Only show forecast banner when actively upgrading an item at the Upgrader table
            if (!atUpgradeStation || upgradeItem == null || selectedRecipe == null)
            {
                if (VolvaEyeBanner.Instance != null)
                {
                    VolvaEyeBanner.Instance.SetVisible(false);
                }
                return;
            }

            // Run the forecast simulation for the current outcome mode
            var currentMode = ForesightForgePlugin.EffectiveOutcomeMode;
            // The fixed argument 25 and the current mode go straight to Predict.
            // DoCrafting_Postfix makes the same call with the same arguments.
            UpgradeSimulator.Prediction prediction = UpgradeSimulator.Predict(player, selectedRecipe, upgradeItem, 25, currentMode);
            if (VolvaEyeBanner.Instance != null)
            {
                VolvaEyeBanner.Instance.UpdateDisplay(prediction, upgradeItem.m_shared.m_name);
            }

            // Draw dynamic forecast in native station description container at bottom left (lower left panel under station status)
            if (__instance.m_itemCraftType != null)
            {
                // The label is activated on every update, and the branches below then overwrite
                // whatever text it held.
                __instance.m_itemCraftType.gameObject.SetActive(true);

                // When successes lie ahead, the count leads the message, and TierScaled mode also
                // says what the first failure after them will do. Plural example: a count of 1
                // gives "upgrade", and a count of 3 gives "upgrades".
                if (prediction.SuccessCount > 0)
                {
                    string pluralSuccess = prediction.SuccessCount > 1 ? "s" : "";
                    if (currentMode == UpgradeSimulator.OutcomeMode.TierScaled)
                    {
                        if (prediction.NextFailure == UpgradeSimulator.NextFailureType.NoChange)
                        {
                            __instance.m_itemCraftType.text = $"<color=#55FF55><b>Völva's Eye:</b> Sees <b>{prediction.SuccessCount}</b> upgrade{pluralSuccess}! <color=#70C0FF>(Next failure will RESIST safely)</color></color>";
                        }
                        else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Downgrade)
                        {
                            __instance.m_itemCraftType.text = $"<color=#55FF55><b>Völva's Eye:</b> Sees <b>{prediction.SuccessCount}</b> upgrade{pluralSuccess}! <color=#FFAA00>(Caution: Will DOWNGRADE on failure)</color></color>";
                        }
                        else
                        {
                            __instance.m_itemCraftType.text = $"<color=#55FF55><b>Völva's Eye:</b> Sees <b>{prediction.SuccessCount}</b> upgrade{pluralSuccess}! <color=#FF4444>(Warning: Will SHATTER on failure)</color></color>";
                        }
                    }
                    else
                    {
                        __instance.m_itemCraftType.text = $"<color=#55FF55><b>Völva's Eye:</b> Sees <b>{prediction.SuccessCount}</b> upgrade{pluralSuccess} in this item's future!</color>";
                    }
                }
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.NoChange)
                {
                    __instance.m_itemCraftType.text = $"<color=#70C0FF><b>Völva's Eye:</b> The thread holds firm! 0 upgrades (Will <b>RESIST / NO CHANGE</b>)</color>";
                }
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Downgrade)
                {
                    __instance.m_itemCraftType.text = $"<color=#FFAA00><b>Völva's Eye:</b> The thread frays! 0 upgrades remaining (Will <b>DOWNGRADE</b>)</color>";
                }
                else if (prediction.NextFailure == UpgradeSimulator.NextFailureType.Break)
                {
                    __instance.m_itemCraftType.text = $"<color=#FF3333><b>Völva's Eye:</b> Doom awaits! Item will <b>SHATTER</b> on next attempt!</color>";
                }
            }
        }
        catch (Exception ex)
        {
            ZLog.LogWarning($"[ForesightForge] Error in UpdateRecipe_Postfix: {ex}");
        }
    }

    /// <summary>
    /// Hides the banner whenever the inventory GUI hides. Any exception here is swallowed without
    /// logging.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("Hide")]
    public static void Hide_Postfix()
    {
        try
        {
            if (VolvaEyeBanner.Instance != null)
            {
                VolvaEyeBanner.Instance.SetVisible(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returning true lets the vanilla DoCrafting run in its transpiled form; returning false means
    /// this class has already done the crafting. At upgrader stations only two cases are taken
    /// over: transmutation recipes with no item selected, and TierScaled upgrades whose
    /// requirements are met and whose recipe carries an upgrader resource.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("DoCrafting")]
    public static bool DoCrafting_Prefix(InventoryGui __instance, Player player)
    {
        // With the mod disabled, this prefix steps aside, but the transpiled vanilla body still
        // runs.
        if (ForesightForgePlugin.ConfigModEnabled != null && !ForesightForgePlugin.ConfigModEnabled.Value)
        {
            return true; // Let vanilla logic execute if mod is disabled
        }

        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null || station.m_upgrader != true)
        {
            return true;
        }

        Recipe selectedRecipe;
        ItemDrop.ItemData upgradeItem;
        GetSelectedRecipeAndItem(__instance, out selectedRecipe, out upgradeItem);

        if (upgradeItem == null)
        {
            // If no item is selected (selecting an idol to craft by transmutation)
            // Intercept ONLY "Recipe_Transmute_Upgrader" recipes to prevent ANY other item duplication exploits!
            if (selectedRecipe != null && selectedRecipe.name != null && selectedRecipe.name.StartsWith("Recipe_Transmute_Upgrader"))
            {
                ExecuteIdolTransmutation(__instance, player, station, selectedRecipe);
                return false; // Skip vanilla logic
            }
            return true;
        }

        var currentMode = ForesightForgePlugin.EffectiveOutcomeMode;

        // Only the tier-scaled mode is handled here; all other modes use native Valheim logic
        if (currentMode != UpgradeSimulator.OutcomeMode.TierScaled)
        {
            return true;
        }

        // Execute tier-scaled refinement.
        if (selectedRecipe == null)
        {
            return true; // Default native safety fallback for missing recipe rows
        }

        // Example: an item at quality 2 targets quality 3, and requirements are checked for level
        // 3.
        int targetQuality = upgradeItem.m_quality + 1;
        // Either no-cost cheat skips this check. Otherwise a shortfall falls through to vanilla,
        // which shows the missing-resource notice.
        if (!player.HaveRequirements(selectedRecipe, false, targetQuality, 1) && !player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            return true; // Let vanilla handle missing resources notice
        }

        // Identify the idol material used as upgrader resource
        ItemDrop idolDrop = null;
        // The first requirement flagged m_upgraderResource is taken as the idol. Its item data
        // supplies the success and break chances used in ExecuteTierScaledRefinement.
        if (selectedRecipe.m_resources != null)
        {
            for (int r = 0; r < selectedRecipe.m_resources.Length; r++)
            {
                Piece.Requirement req = selectedRecipe.m_resources[r];
                if (req != null && req.m_upgraderResource && req.m_resItem != null)
                {
                    idolDrop = req.m_resItem;
                    break;
                }
            }
        }

        // If no idol requirement with shared data is found, the upgrade is left to vanilla.
        if (idolDrop == null || idolDrop.m_itemData == null || idolDrop.m_itemData.m_shared == null)
        {
            return true; // Fallback
        }

        ItemDrop.ItemData idolData = idolDrop.m_itemData;
        // The tier feeds only UpgradeSimulator.EvaluateFailure on the failure path.
        int idolTier = UpgradeSimulator.GetIdolTier(idolDrop);

        ExecuteTierScaledRefinement(__instance, player, station, selectedRecipe, upgradeItem, idolData, idolTier, targetQuality);

        return false; // Skip vanilla DoCrafting rolling logic
    }

    /// <summary>
    /// Crafts by hand. Only the first resource counts as the cost: the inventory is checked and
    /// debited, the output is added, effects and a message follow, and the panel is rebuilt. It
    /// returns silently if the recipe or its first resource is incomplete.
    /// </summary>
    private static void ExecuteIdolTransmutation(InventoryGui gui, Player player, CraftingStation station, Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null || recipe.m_resources == null || recipe.m_resources.Length == 0) return;

        // Extract cost requirements directly from the resource list
        Piece.Requirement costReq = recipe.m_resources[0];
        if (costReq == null || costReq.m_resItem == null) return;

        int costAmount = costReq.m_amount;
        // The cost item is counted and removed by its shared name when item data exists, otherwise
        // by the drop's name. fallbackName prefers the object name.
        string costItemName = (costReq.m_resItem.m_itemData != null && costReq.m_resItem.m_itemData.m_shared != null) ? costReq.m_resItem.m_itemData.m_shared.m_name : costReq.m_resItem.name;
        string fallbackName = (costReq.m_resItem.gameObject != null) ? costReq.m_resItem.gameObject.name : costReq.m_resItem.name;

        // With either cheat on, nothing is counted, taken or given back.
        bool isFreeCheat = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);

        if (!isFreeCheat)
        {
            // Example: 3 are needed, 2 are found by shared name and 3 by object name; Math.Max
            // gives 3, so the craft goes ahead. Removal still uses costItemName.
            int have = player.GetInventory().CountItems(costItemName, -1, false);
            if (have < costAmount)
            {
                // Fallback count check using prefab name
                have = Math.Max(have, player.GetInventory().CountItems(fallbackName, -1, false));
            }

            if (have < costAmount)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement", 0, null);
                return;
            }

            // Consume the cost items
            player.GetInventory().RemoveItem(costItemName, costAmount, -1, false);
        }

        // Execute crafting output creation with exact vanilla recipe amount quantity
        string outputPrefabName = (recipe.m_item.gameObject != null) ? recipe.m_item.gameObject.name : recipe.m_item.name;
        // The output is stamped with the player as crafter and added at recipe.m_amount, quality
        // 1, variant 0. When the inventory has no room for it, the cost goes back and the craft is
        // refused.
        if (player.GetInventory().AddItem(outputPrefabName, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false) == null)
        {
            // The cost is handed back under fallbackName, the same name used in the second count,
            // and only if it was actually taken.
            if (!isFreeCheat) player.GetInventory().AddItem(fallbackName, costAmount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false);
            player.Message(MessageHud.MessageType.Center, "$inventory_full", 0, null);
            return;
        }

        // The done effect is preferred. The plain craft effect plays only when the done effect is
        // missing.
        if (station != null && station.m_craftItemDoneEffects != null)
        {
            station.m_craftItemDoneEffects.Create(station.transform.position, Quaternion.identity, null, 1f);
        }
        else if (station != null && station.m_craftItemEffects != null)
        {
            station.m_craftItemEffects.Create(station.transform.position, Quaternion.identity, null, 1f);
        }

        // Message success
        string displayName = (recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null) ? recipe.m_item.m_itemData.m_shared.m_name : recipe.m_item.name;
        // The output's shared name is localised when a Localization instance exists, otherwise it
        // is shown raw.
        string localizedName = (Localization.instance != null) ? Localization.instance.Localize(displayName) : displayName;
        player.Message(MessageHud.MessageType.Center, $"Transmuted {localizedName}", 0, null, true);

        // The panel is rebuilt through the reflected method so that the new item and the reduced
        // cost show at once.
        if (s_updateCraftingPanelMethod != null)
        {
            s_updateCraftingPanelMethod.Invoke(gui, new object[] { false });
        }
    }

    /// <summary>
    /// Performs one upgrade attempt. It snapshots the item, charges the resources, removes the
    /// item, then rolls. Success re-adds the item at targetQuality. A failure is sorted by
    /// UpgradeSimulator.EvaluateFailure into resist (re-added unchanged), downgrade (re-added
    /// lower) or break (not re-added, partial refund). Re-added items keep their prefab, variant,
    /// crafter, grid slot, equipped flag and custom data.
    /// </summary>
    private static void ExecuteTierScaledRefinement(InventoryGui gui, Player player, CraftingStation station, Recipe recipe, ItemDrop.ItemData upgradeItem, ItemDrop.ItemData idolData, int idolTier, int targetQuality)
    {
        // itemHash combines the recipe output's prefab name with the target level, so each level
        // gets its own value from GetItemUpgradeChance. Example: a target of 3 adds 3 to the
        // name's stable hash.
        string upgradeItemPrefab = (recipe.m_item != null) ? recipe.m_item.gameObject.name : "";
        int itemHash = upgradeItemPrefab.GetStableHashCode() + targetQuality;

        // Save original item properties before removing it (to restore them on success or resist)
        string itemPrefab = (upgradeItem.m_dropPrefab != null) ? upgradeItem.m_dropPrefab.name : recipe.m_item.name;
        int originalQuality = upgradeItem.m_quality;
        int originalVariant = upgradeItem.m_variant;
        float originalDurability = upgradeItem.m_durability;
        Vector2i originalGridPos = upgradeItem.m_gridPos;
        bool originalEquipped = upgradeItem.m_equipped;
        // The custom data is copied into a new dictionary, so the snapshot does not share the
        // removed item's dictionary.
        Dictionary<string, string> originalCustomData = upgradeItem.m_customData != null ? new Dictionary<string, string>(upgradeItem.m_customData) : null;
        long originalCrafterID = upgradeItem.m_crafterID;
        string originalCrafterName = upgradeItem.m_crafterName;

        // Consume normal costs; either no-cost cheat makes the attempt free, as in transmutation
        if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            // Resources are charged at targetQuality before the roll, so they are spent on every
            // outcome.
            player.ConsumeResources(recipe.m_resources, targetQuality, 1, 1);
        }

        // Remove original item from inventory (keeping original enchant parameters saved)
        player.GetInventory().RemoveItem(upgradeItem);

        // The value is compared with the idol's m_upgradeChance. Example: 0.30 against 0.40
        // succeeds, while 0.55 fails and passes the same 0.55 to EvaluateFailure.
        float actualPlayerChance = player.GetItemUpgradeChance(itemHash);
        float idolSuccessChance = idolData.m_shared.m_upgradeChance;
        float idolBreakChance = idolData.m_shared.m_breakChance;

        if (actualPlayerChance <= idolSuccessChance)
        {
            // SUCCESS: Upgrade to the target level
            var successItem = player.GetInventory().AddItem(itemPrefab, 1, targetQuality, originalVariant, originalCrafterID, originalCrafterName, originalGridPos, originalEquipped, false, false);
            if (successItem != null)
            {
                // Success resets durability to the new level's maximum, whereas resist restores
                // the saved value.
                successItem.m_durability = successItem.GetMaxDurability();
                if (originalCustomData != null) successItem.m_customData = originalCustomData;
            }

            // Success VFX Effects
            if (station.m_craftItemDoneEffects != null)
            {
                station.m_craftItemDoneEffects.Create(station.transform.position, Quaternion.identity, null, 1f);
            }

            // Message names come from the recipe's output item and are localised only when a
            // Localization instance exists.
            string localizedName = (Localization.instance != null) ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : recipe.m_item.m_itemData.m_shared.m_name;
            player.Message(MessageHud.MessageType.Center, (Localization.instance == null) ? (string.Format("{0} refined successfully to level {1}", localizedName, targetQuality)) : (Localization.instance.Localize("$msg_upgrader_success", new string[]
            {
                localizedName,
                targetQuality.ToString()
            })), 0, null, true);

            ZLog.Log($"Upgrader <color=yellow>succeeded</color> on {localizedName} level {targetQuality}!");
        }
        else
        {
            // FAILURE: Failed upgrade
            UpgradeSimulator.NextFailureType failureRoll = UpgradeSimulator.EvaluateFailure(actualPlayerChance, idolSuccessChance, idolBreakChance, idolTier, UpgradeSimulator.OutcomeMode.TierScaled);

            // Failed VFX Effects
            if (station.m_craftItemDoneFailEffects != null)
            {
                station.m_craftItemDoneFailEffects.Create(station.transform.position, Quaternion.identity, null, 1f);
            }

            string localizedName = (Localization.instance != null) ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : recipe.m_item.m_itemData.m_shared.m_name;

            // Resist puts back the original level and the saved durability.
            if (failureRoll == UpgradeSimulator.NextFailureType.NoChange)
            {
                // RESIST: Return original item intact!
                var resistedItem = player.GetInventory().AddItem(itemPrefab, 1, originalQuality, originalVariant, originalCrafterID, originalCrafterName, originalGridPos, originalEquipped, false, false);
                if (resistedItem != null)
                {
                    resistedItem.m_durability = originalDurability;
                    if (originalCustomData != null) resistedItem.m_customData = originalCustomData;
                }

                player.Message(MessageHud.MessageType.Center, $"Refining of {localizedName} was unstable, but the item held firm (level unchanged)", 0, null, true);
                string logMsg = $"<color=#70C0FF>Upgrader UNSTABLE on {localizedName} level {originalQuality}, no change in quality!</color>";
                ZLog.Log(logMsg);
                // Only the resist outcome is also written to chat.
                if (Chat.instance != null)
                {
                    Chat.instance.AddString(logMsg);
                }
            }
            else if (failureRoll == UpgradeSimulator.NextFailureType.Downgrade)
            {
                // DOWNGRADE: The item drops one level below its original level (minimum 1)
                int downgradedLevel = Mathf.Max(1, targetQuality - 2);
                var downgradedItem = player.GetInventory().AddItem(itemPrefab, 1, downgradedLevel, originalVariant, originalCrafterID, originalCrafterName, originalGridPos, originalEquipped, false, false);
                if (downgradedItem != null)
                {
                    downgradedItem.m_durability = downgradedItem.GetMaxDurability();
                    if (originalCustomData != null) downgradedItem.m_customData = originalCustomData;
                }

                player.Message(MessageHud.MessageType.Center, (Localization.instance == null) ? (string.Format("Refining of {0} failed, downgraded to level {1}", localizedName, downgradedLevel)) : (Localization.instance.Localize("$msg_upgrader_failed", new string[]
                {
                    localizedName,
                    downgradedLevel.ToString()
                })), 0, null, true);

                ZLog.Log($"Upgrader <color=orange>FAILED</color> {localizedName} level {originalQuality}, level was reduced!");
            }
            else
            {
                // BROKE: Item is destroyed. A percentage of the recoverable materials is returned.
                player.Message(MessageHud.MessageType.Center, (Localization.instance == null) ? (string.Format("{0} refinement failed and broke on level {1}", localizedName, originalQuality)) : (Localization.instance.Localize("$msg_upgrader_broke", new string[]
                {
                    localizedName,
                    originalQuality.ToString()
                })), 0, null, true);

                ZLog.Log($"Upgrader <color=red>BROKE</color> {localizedName} level {originalQuality} and was destroyed!");

                // Compensation: return percentage of the level 1 and original level material costs.
                float returnPct = idolData.m_shared.m_breakReturnIngreientsAmount;
                if (returnPct > 0 && recipe.m_resources != null)
                {
                    for (int j = 0; j < recipe.m_resources.Length; j++)
                    {
                        Piece.Requirement r = recipe.m_resources[j];
                        if (r != null && r.m_recover && r.m_resItem != null)
                        {
                            int baseReq = r.GetAmount(1);
                            int origReq = r.GetAmount(originalQuality);
                            int refund = Mathf.CeilToInt((baseReq + origReq) * returnPct);
                            if (refund > 0)
                            {
                                player.GetInventory().AddItem(r.m_resItem.name, refund, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false);
                            }
                        }
                    }
                }
            }
        }

        // Ensure UI refreshes the list of items
        if (s_updateCraftingPanelMethod != null)
        {
            s_updateCraftingPanelMethod.Invoke(gui, new object[] { false });
        }
    }

    /// <summary>
    /// Rewrites the vanilla DoCrafting body. It finds the first Callvirt whose operand text
    /// contains GetComponent and is directly followed by a Callvirt mentioning GetZDO. That first
    /// call becomes a static call to SafeStationIsCheated, which takes the station reference
    /// already on the stack, and the next two instructions become Nop. Only the first match is
    /// replaced; with no match the body is returned unchanged.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch("DoCrafting")]
    public static IEnumerable<CodeInstruction> DoCrafting_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        
        MethodInfo safeMethod = AccessTools.Method(typeof(InventoryGuiPatches), nameof(SafeStationIsCheated));
        
        // Stopping three short keeps codes[i + 2] in range for the replacement.
        for (int i = 0; i < codes.Count - 3; i++)
        {
            if (codes[i].opcode == OpCodes.Callvirt && codes[i].operand != null && codes[i].operand.ToString().Contains("GetComponent"))
            {
                if (codes[i + 1].opcode == OpCodes.Callvirt && codes[i + 1].operand != null && codes[i + 1].operand.ToString().Contains("GetZDO"))
                {
                    // Replaces the calls with our safe SafeStationIsCheated method (Static call)
                    codes[i] = new CodeInstruction(OpCodes.Call, safeMethod);
                    codes[i + 1] = new CodeInstruction(OpCodes.Nop); // Remove GetZDO
                    codes[i + 2] = new CodeInstruction(OpCodes.Nop); // Remove the check
                    break;
                }
            }
        }

        return codes;
    }

    /// <summary>
    /// Stands in for the removed sequence. It checks each step from station to ZNetView to ZDO for
    /// null and returns false at the first missing link. IsCheated is found by name on a CheatUtils
    /// type in the game assembly, cached once found, and its result returned. Any exception from
    /// the call also gives false.
    /// </summary>
    public static bool SafeStationIsCheated(CraftingStation station)
    {
        if (station == null) return false;
        var nv = station.GetComponent<ZNetView>();
        if (nv == null) return false;
        var zdo = nv.GetZDO();
        if (zdo == null) return false;

        if (s_cheatUtilsMethod == null)
        {
            Type cheatClass = typeof(CraftingStation).Assembly.GetType("CheatUtils");
            if (cheatClass != null)
            {
                s_cheatUtilsMethod = AccessTools.Method(cheatClass, "IsCheated", new Type[] { typeof(ZDO) });
            }
        }

        if (s_cheatUtilsMethod != null)
        {
            try
            {
                return (bool)s_cheatUtilsMethod.Invoke(null, new object[] { zdo });
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Runs after DoCrafting whether vanilla or the prefix did the crafting. It re-reads the
    /// selection so the banner reflects the item after the attempt. Only the banner is refreshed
    /// here; the label text waits for the next UpdateRecipe. Errors are logged.
    /// </summary>
    [HarmonyPatch("DoCrafting")]
    [HarmonyPostfix]
    public static void DoCrafting_Postfix(InventoryGui __instance, Player player)
    {
        try
        {
            if (__instance == null || player == null) return;
            CraftingStation station = player.GetCurrentCraftingStation();
            Recipe selectedRecipe;
            ItemDrop.ItemData upgradeItem;
            GetSelectedRecipeAndItem(__instance, out selectedRecipe, out upgradeItem);
            if (station != null && station.m_upgrader == true && upgradeItem != null && selectedRecipe != null)
            {
                // Refresh banner directly under the native description after every crafting attempt/consumption!
                var currentMode = ForesightForgePlugin.EffectiveOutcomeMode;
                UpgradeSimulator.Prediction prediction = UpgradeSimulator.Predict(player, selectedRecipe, upgradeItem, 25, currentMode);
                if (VolvaEyeBanner.Instance != null)
                {
                    VolvaEyeBanner.Instance.UpdateDisplay(prediction, upgradeItem.m_shared.m_name);
                }
            }
        }
        catch (Exception ex)
        {
            ZLog.LogWarning($"[ForesightForge] Error in DoCrafting_Postfix: {ex}");
        }
    }
}
