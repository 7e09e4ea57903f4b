/*
 * Checks the plug-in's start-up as the fixture loaded it: the default values in its settings file,
 * its load line in the game log, the station levels a fresh player knows, and the console commands
 * it adds.
 */
using System.Linq;
using Xunit;

namespace ForesightForge.Tests
{
    [Collection("Game")]
    public class PluginStartTests
    {
        [Fact]
        public void Start_binds_the_settings_patches_the_game_and_registers_the_commands()
        {
            foreach (string setting in new[] { "ModEnabled = true", "OutcomeMode = TierScaled", "EnableAltarEffects = true", "EnableIdolTransmutation = true", "IdolUpgradeRatio = 3" })
            {
                Assert.Contains(setting, GameFixture.ConfigAtStart);
            }
            Assert.Contains(ZLog.m_lines, l => l == "[ForesightForge] Loaded v1.0.0 — Völva's Eye initialized. Mode: TierScaled, Transmutation: True, Ratio: 3:1");

            Player player = Play.Fresh();
            // The virtual forge is known at level 9, yet a workbench at level 1 is not.
            Assert.True(player.KnowStationLevel("_ForesightVirtualForge", 9));
            Assert.False(player.KnowStationLevel("$piece_workbench", 1));

            foreach (string command in new[] { "openforge", "openupgrader", "resetseeds", "resetupgradeseeds", "listseeds", "spawnidols" })
            {
                Assert.True(Terminal.commands.ContainsKey(command), command);
            }
        }
    }
}
