/*
 * Checks the mod's console and chat commands against the world that World.Start builds: spawning
 * all sixteen idol kinds, opening the upgrade forge, listing and clearing stored upgrade seeds,
 * the devcommands and debugmode gates, and the fallback spawn count. Play.Run sends console input
 * and Play.Say sends chat, and each returns the reply the asserts compare. All these tests are in
 * the xUnit "Game" collection, so they run one after another and never alongside each other while
 * they share static state such as Player.m_localPlayer and Terminal.m_cheat.
 */
using System.Linq;
using Xunit;

namespace ForesightForge.Tests
{
    [Collection("Game")]
    public class CommandTests
    {
        /// <summary>
        /// Two names per tier for tiers 0 to 7 give the sixteen prefab names World.Start registers,
        /// so "spawnidols 5" reports 16 × 5 = 80.
        /// </summary>
        private static readonly string[] Idols = Enumerable.Range(0, 8).SelectMany(t => new[] { $"Upgrader{t}Weapon", $"Upgrader{t}Armor" }).ToArray();

        [Fact]
        public void Console_commands_spawn_idols_and_open_the_forge()
        {
            Player player = Play.Fresh();

            Assert.Equal("<color=yellow>ForesightForge: Spawned 80 idols (5 of each tier) into inventory.</color>", Play.Run("spawnidols 5"));
            foreach (string idol in Idols)
            {
                Assert.Equal(5, Play.Count(idol));
                // Spawning also makes each idol a known material, checked by its shared name such
                // as "$item_upgrader0weapon".
                Assert.True(player.IsKnownMaterial(Play.Shared(idol).m_name));
            }

            Assert.Equal("Opened Forge of Potential interface.", Play.Run("openforge"));
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal("_ForesightVirtualForge", player.GetCurrentCraftingStation().name);
        }

        [Fact]
        public void Chat_commands_run_for_cheaters_and_other_text_goes_out()
        {
            Play.Fresh();

            // Through chat the reply is wrapped in yellow and the input is cleared; 48 is 16 kinds
            // × 3.
            Assert.Equal("<color=yellow>ForesightForge: Spawned 48 idols (3 of each tier) into inventory.</color>", Play.Say("/spawnidols 3"));
            Assert.Equal("", Chat.instance.m_input.text);
            Assert.Equal(3, Play.Count("Upgrader7Armor"));

            // Surrounding spaces and upper case still reach the forge command, which gives no
            // reply text.
            Assert.Equal("", Play.Say(" /FORGE "));
            Assert.True(InventoryGui.IsVisible());
            InventoryGui.instance.Hide();
            // The Hide call before this line is what lets this check show that "/openupgrader"
            // opens the screen on its own.
            Assert.Equal("", Play.Say("/openupgrader"));
            Assert.True(InventoryGui.IsVisible());

            // Text that is not a command goes out as ordinary chat under the player's name, "Eira"
            // from World.SpawnPlayer.
            Assert.Equal("Eira: hello", Play.Say("hello"));
        }

        [Fact]
        public void Seed_tools_list_and_clear_the_stored_seeds()
        {
            Player player = Play.Fresh();
            Assert.Equal("No stored upgrade seeds found on character.", Play.Run("listseeds"));

            // The listing reads this key as the iron sword going from level 1 to 2.
            UpgradeSimulator.GetPlayerUpgradeSeeds(player)["SwordIron".GetStableHashCode() + 2] = 12345;
            string[] listed = Play.Run("listseeds").Split('\n');
            Assert.Equal("Stored seeds count: 1 (Mode: TierScaled)", listed[0]);
            Assert.StartsWith("  12345 [Iron sword (Lvl 1 -> 2), ", listed[1]);

            // The console reply and the centre-screen message that Play.Messages captures are
            // worded differently.
            string centre = Play.Messages(() => Assert.Equal("ForesightForge: Cleared 1 stored upgrade seed(s).", Play.Run("resetseeds")));
            Assert.Equal("ForesightForge: Reset 1 upgrade seed(s)!", centre);
            Assert.Equal("No stored upgrade seeds found on character.", Play.Run("listseeds"));

            UpgradeSimulator.GetPlayerUpgradeSeeds(player)[7] = 1;
            Assert.Equal("ForesightForge: Cleared 1 stored upgrade seed(s).", Play.Run("resetupgradeseeds"));
            UpgradeSimulator.GetPlayerUpgradeSeeds(player)[7] = 1;
            Assert.Equal("<color=yellow>ForesightForge: Cleared 1 stored upgrade seed(s).</color>", Play.Say("/resetseeds"));
            Assert.Empty(UpgradeSimulator.GetPlayerUpgradeSeeds(player));
        }

        [Fact]
        public void Cheat_commands_need_devcommands_and_debugmode()
        {
            Player player = Play.Fresh();
            // With cheats off, spawning is refused with a hint naming devcommands, while listseeds
            // still answers.
            Terminal.m_cheat = false;
            Assert.Contains("devcommands", Play.Run("spawnidols 5"));
            Assert.Contains("devcommands and debugmode", Play.Say("/spawnidols 3"));
            Assert.Equal("No stored upgrade seeds found on character.", Play.Run("listseeds"));

            Play.Run("devcommands");
            Assert.True(Terminal.m_cheat);
            // devcommands alone is not enough: with debug mode off, every cheat command gets the
            // red refusal.
            Player.m_debugMode = false;
            foreach (string command in new[] { "openforge", "openupgrader", "resetseeds", "resetupgradeseeds", "spawnidols" })
            {
                Assert.Equal($"<color=red>The {command} command requires debugmode to be active.</color>", Play.Run(command));
            }
            foreach (string line in new[] { "/forge", "/resetupgradeseeds", "/spawnidols 3" })
            {
                Assert.Contains("requires devcommands and debugmode", Play.Say(line));
            }
            Assert.Equal(0, Play.Count("Upgrader0Weapon"));
            Assert.False(InventoryGui.IsVisible());
            // Refused chat commands are not echoed into the chat buffer as a line from the player.
            Assert.DoesNotContain(Chat.instance.m_chatBuffer, l => l.StartsWith("Eira: /"));

            Play.Run("debugmode");
            Assert.True(Player.m_debugMode);
        }

        [Fact]
        public void Spawn_count_falls_back_to_ten()
        {
            Play.Fresh();
            // A count that is not a number and a count of 0 both fall back to 10, so after the two
            // spawns there are 20 of each kind.
            Assert.Contains("Spawned 160 idols (10 of each tier)", Play.Run("spawnidols abc"));
            Assert.Contains("Spawned 160 idols (10 of each tier)", Play.Say("/spawnidols 0"));
            Assert.Equal(20, Play.Count("Upgrader4Weapon"));
        }
    }
}
