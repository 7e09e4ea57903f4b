/*
 * Checks that the plug-in's effective settings follow the host once a client is connected, by
 * playing both sides in one process. The host's ZNet and routed-RPC instances are kept in static
 * fields, and tests swap ZNet.instance and ZRoutedRpc.instance to act as either side. StartClient
 * builds the client's RPC and game object once per run and a fresh client ZNet per test. Restore
 * puts the host's instances back, shuts the host down and resets the player, inside finally so
 * later tests get the host back even after a failed assertion.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ForesightForge.Tests
{
    /// <summary>Plays the host and a client in this process: peer 1 is the host's, peer 2 the client's.</summary>
    [Collection("Game")]
    public class NetworkTests
    {
        /// <summary>
        /// Captured when the class is first used, while the fixture's host instances are current;
        /// tests reset the statics to these.
        /// </summary>
        private static readonly ZNet Host = ZNet.instance;
        private static readonly ZRoutedRpc HostRpc = ZRoutedRpc.instance;
        /// <summary>
        /// Made on the first StartClient and reused, so the client's game object is created once.
        /// </summary>
        private static ZRoutedRpc s_clientRpc;

        /// <summary>The client's game starts on its own peer, with the host's ZNet active again after.</summary>
        private static ZNet StartClient()
        {
            Play.Fresh();
            if (s_clientRpc == null)
            {
                // The client's RPC is current while its Game object is made and runs a frame, so
                // that frame's set-up goes to peer 2; the host's RPC is made current again
                // afterwards.
                ZRoutedRpc.instance = s_clientRpc = new ZRoutedRpc(2L);
                new GameObject("_ClientGameMain", typeof(Game));
                FrameLoop.RunFrame();
                ZRoutedRpc.instance = HostRpc;
            }
            ZNet client = new GameObject("_ClientNetworkManager", typeof(ZNet)).GetComponent<ZNet>();
            client.m_isServer = false;
            // Keeps the host current until a test switches to the client.
            ZNet.instance = Host;
            return client;
        }

        private static void Restore(ZNet client)
        {
            ZNet.instance = Host;
            ZRoutedRpc.instance = HostRpc;
            Host.Shutdown();
            Object.Destroy(client.gameObject);
            Play.Fresh();
        }

        private static void AssertEffective(UpgradeSimulator.OutcomeMode mode, bool transmute, int ratio)
        {
            Assert.Equal(mode, ForesightForgePlugin.EffectiveOutcomeMode);
            Assert.Equal(transmute, ForesightForgePlugin.EffectiveEnableIdolTransmutation);
            Assert.Equal(ratio, ForesightForgePlugin.EffectiveIdolUpgradeRatio);
            // Each transmutation recipe's enabled flag and first resource amount must match as
            // well, so the effective values are shown to reach the recipes and not only the
            // getters.
            Assert.All(Play.Transmutations(), r => Assert.Equal((transmute, ratio), (r.m_enabled, r.m_resources[0].m_amount)));
        }

        [Fact]
        public void The_hosts_settings_reach_the_client_that_connects()
        {
            ZNet client = StartClient();
            var others = new List<object>();
            // A third peer registers the sync call and records any call it gets, so the test can
            // show that a client sends no settings to peers connecting to it.
            new ZRoutedRpc(3L).Register<int, bool, int>("ForesightForge_SyncConfig", (sender, a, b, c) => others.Add(a));
            try
            {
                ForesightForgePlugin.ConfigOutcomeMode.Value = UpgradeSimulator.OutcomeMode.Vanilla;
                ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 5;
                // The host's values are set before the client connects, so the handshake carries
                // Vanilla and ratio 5.
                Host.OnNewConnection(new ZNetPeer(2L));

                // The client's own settings differ; the host's win, also after opening the forge or an altar.
                ZNet.instance = client;
                ZRoutedRpc.instance = s_clientRpc;
                ForesightForgePlugin.ConfigOutcomeMode.Value = UpgradeSimulator.OutcomeMode.TierScaled;
                ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 2;
                AssertEffective(UpgradeSimulator.OutcomeMode.Vanilla, true, 5);
                Play.Run("openforge");
                World.m_placedAltar.Interact(Player.m_localPlayer, false, false);
                AssertEffective(UpgradeSimulator.OutcomeMode.Vanilla, true, 5);

                client.OnNewConnection(new ZNetPeer(3L));
                Assert.Empty(others);
            }
            finally
            {
                Restore(client);
            }
        }

        [Fact]
        public void Effective_settings_follow_the_host_the_handshake_the_toggle_and_shutdown()
        {
            ZNet client = StartClient();
            try
            {
                // On the host the local setting is the effective one: ratio 7 reads as 7 at once.
                ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 7;
                AssertEffective(UpgradeSimulator.OutcomeMode.TierScaled, true, 7);

                // As a client with no sync in this test, its local 8 is ignored and the values
                // fall back to Vanilla, no transmutation and ratio 3.
                ZNet.instance = client;
                ForesightForgePlugin.ConfigIdolUpgradeRatio.Value = 8;
                Play.Run("openforge");
                AssertEffective(UpgradeSimulator.OutcomeMode.Vanilla, false, 3);

                // The call carries the mode as an int, the transmutation flag and the ratio; the
                // next assert shows 1 arriving as TierScaled.
                HostRpc.InvokeRoutedRPC(2L, "ForesightForge_SyncConfig", 1, true, 4);
                AssertEffective(UpgradeSimulator.OutcomeMode.TierScaled, true, 4);

                // Turning the mod off locally overrides synced values: the mode reads Vanilla and
                // transmutation off.
                ForesightForgePlugin.ConfigModEnabled.Value = false;
                Assert.Equal(UpgradeSimulator.OutcomeMode.Vanilla, ForesightForgePlugin.EffectiveOutcomeMode);
                Assert.False(ForesightForgePlugin.EffectiveEnableIdolTransmutation);
                ForesightForgePlugin.ConfigModEnabled.Value = true;

                // Shutting the client down drops the synced values, and the client fallback
                // returns.
                client.Shutdown();
                AssertEffective(UpgradeSimulator.OutcomeMode.Vanilla, false, 3);
            }
            finally
            {
                Restore(client);
            }
        }
    }
}
