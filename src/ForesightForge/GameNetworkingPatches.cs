/*
 * Carries the host's ForesightForge settings to clients over a routed RPC. When Game starts, each
 * instance, host included, registers the config receiver. When the host accepts a new connection,
 * it sends its outcome mode, transmutation toggle and ratio to that peer, and the receiver stores
 * them through SetServerConfig. ZNet shutdown resets the cache to vanilla defaults, so a later
 * session on an unmodded host does not inherit the old values.
 */
using HarmonyLib;
using UnityEngine;

namespace ForesightForge
{
    [HarmonyPatch(typeof(Game))]
    public static class GameNetworkingPatches
    {
        // Register RPC handler once Game is loaded
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void Game_Start()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    // Register custom config receiver on client
                    ZRoutedRpc.instance.Register<int, bool, int>("ForesightForge_SyncConfig", RPC_SyncConfig);
                }
            }
            catch (System.Exception ex)
            {
                ZLog.LogWarning($"[ForesightForge] Failed to register ZRoutedRpc: {ex}");
            }
        }

        // Called on the CLIENT when it receives the config from the SERVER
        public static void RPC_SyncConfig(long sender, int mode, bool enableTransmute, int ratio)
        {
            // The sender id is not used; the int is cast back to OutcomeMode, and serverHasMod
            // true switches the client from vanilla fallbacks to these values.
            ForesightForgePlugin.SetServerConfig(
                serverHasMod: true,
                mode: (UpgradeSimulator.OutcomeMode)mode,
                enableTransmute: enableTransmute,
                ratio: ratio
            );
        }
    }
    
    [HarmonyPatch(typeof(ZNet))]
    public static class ZNetNetworkingPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("OnNewConnection")]
        public static void OnNewConnection_Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // Runs only on the host and targets only the new peer's uid, so each client
                // receives the settings once per connection. Values come straight from the host's
                // config entries, with the same fallbacks the plugin's effective properties use on
                // a host: TierScaled, false and 3.
                if (__instance != null && __instance.IsServer() && peer != null && ZRoutedRpc.instance != null)
                {
                    int modeInt = ForesightForgePlugin.ConfigOutcomeMode != null ? (int)ForesightForgePlugin.ConfigOutcomeMode.Value : (int)UpgradeSimulator.OutcomeMode.TierScaled;
                    bool enableTransmute = ForesightForgePlugin.ConfigEnableIdolTransmutation != null && ForesightForgePlugin.ConfigEnableIdolTransmutation.Value;
                    int ratio = ForesightForgePlugin.ConfigIdolUpgradeRatio != null ? ForesightForgePlugin.ConfigIdolUpgradeRatio.Value : 3;

                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ForesightForge_SyncConfig", modeInt, enableTransmute, ratio);
                }
            }
            catch (System.Exception ex)
            {
                ZLog.LogWarning($"[ForesightForge] Failed to send server config: {ex}");
            }
        }

        [HarmonyPatch("Shutdown")]
        [HarmonyPostfix]
        public static void Shutdown_Postfix()
        {
            // Reset server discovery state on disconnect to default vanilla
            ForesightForgePlugin.SetServerConfig(
                serverHasMod: false,
                mode: UpgradeSimulator.OutcomeMode.Vanilla,
                enableTransmute: false,
                ratio: 3
            );
        }
    }
}
