/*
 * Starts the example host once and checks the whole start-up: a log with no warnings that reports
 * the patches applied, a config file holding all six sections, mod options registered for the
 * plug-in, the Arena difficulty and its language strings, the plug-in's entry in the BepInEx
 * plug-in table, and the four singleton components.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using Xunit;

namespace ArenaPvP.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingWritesConfigRegistersEverythingAndStartsEveryPart()
        {
            string log = ExampleHost.Start();
            Assert.DoesNotContain("Warning", log);
            Assert.Contains("patch classes applied, components running", log);
            string config = File.ReadAllText("com.alvalor.arenapvp.cfg");
            foreach (string section in new[] { "[00 Internal]", "[01 General]", "[02 FFA]", "[03 Teams]", "[04 KOTH]", "[05 Controls]" })
                Assert.Contains(section, config);
            Assert.NotEmpty(ModSettingsManager.OptionsOf("com.alvalor.arenapvp"));
            Assert.NotEqual(DifficultyIndex.Invalid, Plugin.ArenaDifficulty);
            Assert.Equal("Arena", Language.GetString(DifficultyCatalog.GetDifficultyDef(Plugin.ArenaDifficulty).nameToken));
            Assert.Equal("{1} defeated {0}.", Language.GetString("ARENA_PVP_DEFEATED"));
            Assert.True(Chainloader.PluginInfos.ContainsKey("com.alvalor.arenapvp"));
            // Harmony.GetAllPatchedMethods counts patched methods across every Harmony instance in
            // the process, so 35 is a lower bound rather than an exact count.
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count();
            Assert.True(patched >= 35, "patched methods: " + patched);
            Assert.True(ArenaMatch.Instance && ArenaLobby.Instance && ArenaBots.Instance && ArenaReplay.Instance);
        }
    }
}
