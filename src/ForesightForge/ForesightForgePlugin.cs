/*
 * Holds ForesightForge's settings and decides which values are in force. Awake binds the config
 * entries, hooks their change events and applies the assembly's Harmony patches. The Effective*
 * properties choose between local config and the host values cached by SetServerConfig: offline or
 * on the host the local config wins, while on a client the cached host values apply only once the
 * host has announced the mod, and vanilla defaults apply otherwise. Whenever transmutation
 * settings change, locally or by handshake, idol recipes are re-enabled or re-ratioed through
 * IdolRecipes. SafeUpdateKnownRecipes prunes idol recipes from a player's known list before
 * refreshing it through reflection.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForesightForge
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class ForesightForgePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.fenrimex.foresightforge";
        public const string PluginName = "ForesightForge";
        public const string PluginVersion = "1.0.0";

        // ── Network handshake server config cache ──
        private static bool s_serverHasMod = false;
        private static UpgradeSimulator.OutcomeMode s_serverOutcomeMode = UpgradeSimulator.OutcomeMode.Vanilla;
        private static bool s_serverEnableTransmutation = false;
        private static int s_serverRatio = 3;

        /// <summary>
        /// Looked up once when the class is first used. It is null if the game has no such
        /// non-public method, and SafeUpdateKnownRecipes then skips the refresh.
        /// </summary>
        private static MethodInfo s_updateKnownRecipesMethod = typeof(Player).GetMethod("UpdateKnownRecipesList", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Handle to the player's private known-recipes set, which CleanInvalidIdolRecipes edits in
        /// place; when it is null, that method does nothing.
        /// </summary>
        private static FieldInfo s_knownRecipesField = AccessTools.Field(typeof(Player), "m_knownRecipes");

        public static ConfigEntry<bool> ConfigModEnabled;
        public static ConfigEntry<UpgradeSimulator.OutcomeMode> ConfigOutcomeMode;
        public static ConfigEntry<bool> ConfigEnableAltarEffects;
        public static ConfigEntry<bool> ConfigEnableIdolTransmutation;
        public static ConfigEntry<int> ConfigIdolUpgradeRatio;

        public static UpgradeSimulator.OutcomeMode EffectiveOutcomeMode
        {
            get
            {
                // Resolution order: master toggle off gives Vanilla. With no ZNet (no session) or
                // on the host, the local setting applies, or TierScaled if the entry is not bound
                // yet. On a client, the host's mode applies only if the host sent it, and Vanilla
                // otherwise. Example: a client with ModEnabled true whose host sent TierScaled
                // gets TierScaled; the same client on an unmodded host gets Vanilla.
                if (ConfigModEnabled != null && !ConfigModEnabled.Value) return UpgradeSimulator.OutcomeMode.Vanilla;
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    return ConfigOutcomeMode != null ? ConfigOutcomeMode.Value : UpgradeSimulator.OutcomeMode.TierScaled;
                }
                return s_serverHasMod ? s_serverOutcomeMode : UpgradeSimulator.OutcomeMode.Vanilla;
            }
        }

        public static bool EffectiveEnableIdolTransmutation
        {
            get
            {
                // Same order as EffectiveOutcomeMode, but every fallback is false, so a client on
                // an unmodded host or with the master toggle off never enables transmutation.
                if (ConfigModEnabled != null && !ConfigModEnabled.Value) return false;
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    return ConfigEnableIdolTransmutation != null && ConfigEnableIdolTransmutation.Value;
                }
                return s_serverHasMod ? s_serverEnableTransmutation : false;
            }
        }

        /// <summary>
        /// Same resolution order as EffectiveOutcomeMode, without the master toggle; a client uses
        /// the host's ratio, and 3 until the host's settings arrive.
        /// </summary>
        public static int EffectiveIdolUpgradeRatio
        {
            get
            {
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    return ConfigIdolUpgradeRatio != null ? ConfigIdolUpgradeRatio.Value : 3;
                }
                // Example: if the host sent ratio 5, a client gets 5 even when its own config says
                // 2 or its master toggle is off.
                return s_serverHasMod ? s_serverRatio : 3;
            }
        }

        
        /// <summary>
        /// Scans every ObjectDB recipe whose name begins with the transmutation prefix. It removes
        /// the output item's name from the player's known-recipes set whenever the player has not
        /// discovered the recipe's first resource, the lower-tier idol it consumes. Example: if
        /// that first resource is an idol the player never picked up, the higher idol's entry is
        /// dropped. Recipes with missing item or resource data are skipped, and an exception ends
        /// the scan silently while keeping the removals already made.
        /// </summary>
        public static void CleanInvalidIdolRecipes(Player player)
        {
            if (player == null || ObjectDB.instance == null || s_knownRecipesField == null) return;

            try
            {
                // GetValue returns the player's own set object, so the Remove below changes the
                // player's state directly.
                System.Collections.Generic.HashSet<string> knownRecipes = s_knownRecipesField.GetValue(player) as System.Collections.Generic.HashSet<string>;
                if (knownRecipes == null || ObjectDB.instance.m_recipes == null) return;

                for (int i = 0; i < ObjectDB.instance.m_recipes.Count; i++)
                {
                    Recipe recipe = ObjectDB.instance.m_recipes[i];
                    if (recipe == null || recipe.name == null) continue;

                    if (recipe.name.StartsWith("Recipe_Transmute_Upgrader"))
                    {
                        if (recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null)
                        {
                            string idolName = recipe.m_item.m_itemData.m_shared.m_name;

                            if (recipe.m_resources != null && recipe.m_resources.Length > 0 && recipe.m_resources[0].m_resItem != null && recipe.m_resources[0].m_resItem.m_itemData != null && recipe.m_resources[0].m_resItem.m_itemData.m_shared != null)
                            {
                                string lowerIdolName = recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name;

                                if (!player.IsKnownMaterial(lowerIdolName))
                                {
                                    knownRecipes.Remove(idolName);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prunes idol recipes first, then calls the game's own known-recipes refresh through
        /// reflection. Both steps swallow failures, and a null player returns at once, so callers
        /// need no guards of their own.
        /// </summary>
        public static void SafeUpdateKnownRecipes(Player player)
        {
            if (player == null) return;
            CleanInvalidIdolRecipes(player);
            
            if (s_updateKnownRecipesMethod != null)
            {
                try { s_updateKnownRecipesMethod.Invoke(player, null); }
                catch { }
            }
        }
        /// <summary>
        /// Kept so that OnDestroy can remove the patches applied under this plugin's ID.
        /// </summary>
        private Harmony m_harmony;

        private void Awake()
        {
            ConfigModEnabled = Config.Bind(
                "General",
                "ModEnabled",
                true,
                "Master toggle for ForesightForge. When disabled, all features and prediction banners are turned off."
            );

            ConfigOutcomeMode = Config.Bind(
                "Mechanics",
                "OutcomeMode",
                UpgradeSimulator.OutcomeMode.TierScaled,
                "Refinement failure outcome behavior. Vanilla = 100% item break on failure. TierScaled = 4-way dynamic risk vs. reward (Break/Downgrade/No Change) based on biome tier."
            );

            ConfigEnableAltarEffects = Config.Bind(
                "Visuals",
                "EnableAltarEffects",
                true,
                "Replicates the authentic thunder, lightning, and sound effects from the world altar on /openforge."
            );

            ConfigEnableIdolTransmutation = Config.Bind(
                "Transmutation",
                "EnableIdolTransmutation",
                true,
                "Enables the Craft tab on the Altar of Potential and registers recipes allowing lower-tier Idols to be transmuted into higher-tier Idols."
            );

            // AcceptableValueRange keeps the configured ratio within 1 to 10, so local reads of
            // ConfigIdolUpgradeRatio stay in that range.
            ConfigIdolUpgradeRatio = Config.Bind(
                "Transmutation",
                "IdolUpgradeRatio",
                3,
                new ConfigDescription(
                    "Number of lower-tier Idols required to transmute into 1 higher-tier Idol at the Altar of Potential.",
                    new AcceptableValueRange<int>(1, 10)
                )
            );

            // Both use the effective value, so on a client connected to a modded host the host's
            // setting still wins.
            ConfigEnableIdolTransmutation.SettingChanged += (_, __) =>
            {
                IdolRecipes.SetRecipesEnabled(EffectiveEnableIdolTransmutation);
            };

            ConfigIdolUpgradeRatio.SettingChanged += (_, __) =>
            {
                IdolRecipes.UpdateRecipeRatios(EffectiveIdolUpgradeRatio);
            };

            // Patches are applied only after every entry is bound, so patched methods that read
            // these static entries find them set; the networking code still null-checks them.
            m_harmony = new Harmony(PluginGUID);
            m_harmony.PatchAll();
            TerminalPatches.RegisterCommands();

            ZLog.Log($"[{PluginName}] Loaded v{PluginVersion} — Völva's Eye initialized. " +
                     $"Mode: {ConfigOutcomeMode.Value}, Transmutation: {ConfigEnableIdolTransmutation.Value}, Ratio: {ConfigIdolUpgradeRatio.Value}:1");
        }

        private void OnDestroy()
        {
            if (m_harmony != null)
            {
                // Removes only the patches registered under this plugin's Harmony ID.
                m_harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Caches the handshake values and at once pushes the resulting effective transmutation
        /// state and ratio into IdolRecipes. It is called when the host's settings arrive, and with
        /// defaults on shutdown, which returns clients to vanilla behaviour.
        /// </summary>
        public static void SetServerConfig(bool serverHasMod, UpgradeSimulator.OutcomeMode mode, bool enableTransmute, int ratio)
        {
            s_serverHasMod = serverHasMod;
            s_serverOutcomeMode = mode;
            s_serverEnableTransmutation = enableTransmute;
            s_serverRatio = ratio;

            ZLog.Log($"[ForesightForge] Server handshake updated: ServerHasMod={s_serverHasMod}, Mode={s_serverOutcomeMode}, Transmute={s_serverEnableTransmutation}, Ratio={s_serverRatio}:1");
            
            // On the host these read local config, not the values just stored.
            IdolRecipes.SetRecipesEnabled(EffectiveEnableIdolTransmutation);
            IdolRecipes.UpdateRecipeRatios(EffectiveIdolUpgradeRatio);
        }
    }
}
