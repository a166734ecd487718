/*
 * Drives the example host through scripted sessions and checks what they leave behind: the
 * rewritten config file, the per-mode profiles in Plugin.Settings, the text of the printed screens
 * and the lobby views copied to a client. Each test starts the host afresh, except J2, which
 * resets EngineLoop and runs Program.Main against an old-layout config. It then feeds
 * ExampleHost.Run commands such as join, click, type, slide, key and wait, and searches their
 * printed output. Client votes go over the in-process client's own connection, so they reach the
 * host as network messages.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ArenaPvP.Tests
{
    // J2-J9: config upgrade, Mod Options, the pickers, the Arena lobby section, votes and match settings.
    public class LobbyJobsTests
    {
        /// <summary>
        /// The plug-in's config file in the working directory, read back to see what each run
        /// saved.
        /// </summary>
        const string Config = "com.alvalor.arenapvp.cfg";

        /// <summary>
        /// The returned text joins the start-up log and the run's output, so assertions can also
        /// match start-up lines; the extra commands run after the one-second wait in Arena.
        /// </summary>
        static string Lobby(params string[] more) =>
            ExampleHost.Start() + ExampleHost.Run(new[] { "join Alice", "client Carol", "difficulty Arena", "wait 1" }.Concat(more).ToArray());

        // The in-process client player's own connection sends a vote, as the client's plug-in would (message 0x7002).
        static void ClientVote(string voter, uint userId, int index, bool mode)
        {
            // Picks the client whose connection peer is the host's connection to the voter, so the
            // message arrives on the voter's own link even when its UserId names someone else, as
            // J7 does on purpose.
            NetworkClient.allClients.First(c => c.connection.peer == User(voter).connectionToClient)
                .Send(ArenaLobby.VoteId, new VoteMessage { UserId = userId, Map = index, Mode = mode });
        }

        /// <summary>
        /// First throws InvalidOperationException when no user has that name, so a missing join
        /// fails the test here.
        /// </summary>
        static NetworkUser User(string name) => NetworkUser.readOnlyInstancesList.First(u => u.userName == name);

        [Fact]
        public void J2_OldConfigIsCopiedIntoTheProfilesAndOldKeysRemoved()
        {
            // The old file uses schema 1 and the former section names; the script only lists the
            // options.
            string old = Path.GetFullPath("old-layout.cfg"), script = Path.GetFullPath("old-layout.txt");
            File.WriteAllText(old, "[00 Internal]\nSettings schema = 1\n[01 Rewards]\nRewards per event = 20\nItem selection = WeightedEssence\n"
                + "[02 Item pool]\nInclude lunar = false\n[04 Respawn]\nRespawn delay seconds = 8\n[05 Match]\nKills to win = 15\n"
                + "Show player nametags = false\nDefault Arena mode = Teams\n[06 Local controls]\nOpen reward picker = F6\n[07 Maps]\nBlacklisted map names = bazaar,arena\n");
            File.WriteAllText(script, "options\n");
            EngineLoop.Reset();
            var previous = System.Console.Out;
            // Console output of the run is discarded; only the saved file and the settings are
            // checked, and the finally block always restores the writer.
            System.Console.SetOut(new StringWriter());
            try { Program.Main(new[] { "--config", old, script }); }
            finally { System.Console.SetOut(previous); }

            // The upgrade is checked on the standard config file, which must carry schema 2 and
            // none of the old section names.
            string text = File.ReadAllText(Config);
            Assert.Contains("Settings schema = 2", text);
            foreach (string section in new[] { "[01 Rewards]", "[02 Item pool]", "[04 Respawn]", "[05 Match]", "[06 Local controls]", "[07 Maps]" })
                Assert.DoesNotContain(section, text);
            // Each old shared value must land in all three mode profiles alike: WeightedEssence
            // becomes Weighted, lunar stays excluded and the 8-second respawn delay stays 8.
            foreach (ArenaMode mode in new[] { ArenaMode.FFA, ArenaMode.Teams, ArenaMode.KOTH })
            {
                var profile = Plugin.Settings.Profile(mode);
                Assert.Equal(ItemSelection.Weighted, profile.Selection.Value);
                Assert.Equal(12, profile.DeathRewards.Value); // an old 20 is clamped to 12
                Assert.False(profile.IncludeLunar.Value);
                Assert.Equal(8f, profile.RespawnSeconds.Value);
            }
            // Kills to win = 15 is checked on the Teams profile, the mode the old Default Arena
            // mode named; the remaining old keys map to global settings.
            Assert.Equal(15, Plugin.Settings.Profile(ArenaMode.Teams).KillLimit.Value);
            Assert.Equal(ArenaMode.Teams, Plugin.Settings.DefaultMode.Value);
            Assert.Equal("bazaar,arena", Plugin.Settings.MapBlacklist.Value);
            Assert.False(Plugin.Settings.ShowNametags.Value);
            // Open reward picker = F6 becomes a shortcut whose MainKey is F6.
            Assert.Equal(KeyCode.F6, Plugin.Settings.PickerKey.Value.MainKey);
        }

        [Fact]
        public void J3_ModOptionsListHeadingsGreyOutAndOpenThePickers()
        {
            ExampleHost.Start();
            // The first set comes while Reward on kill is still off, the second after turning it
            // on; the two options listings show the state before and after.
            string output = ExampleHost.Run("options", "set 02 FFA/Rewards per kill = 3", "set 02 FFA/Reward on kill = true",
                "set 02 FFA/Rewards per kill = 3", "options", "press 02 FFA/Item blacklist", "screen", "key Escape", "press Default map", "screen");
            Assert.Contains("[01 General] ==== Map voting ====", output);
            Assert.Contains("[02 FFA] ==== Reward events ====", output);
            Assert.Contains("[05 Controls] ==== Keybinds ====", output);
            // From the first listing: while Reward on kill is off, Rewards per kill shows 1 greyed
            // out, and the first set is refused.
            Assert.Contains("[02 FFA] Rewards per kill = 1  (greyed out)", output);
            Assert.Contains("refused", output);
            // Carriage returns are stripped so the trailing newline proves the second listing
            // shows 3 with no greyed-out suffix, whatever the line endings.
            Assert.Contains("[02 FFA] Rewards per kill = 3\n", output.Replace("\r", ""));
            Assert.Equal(3, Plugin.Settings.Profile(ArenaMode.FFA).KillRewards.Value);
            // Escape closes the ban picker, and Default map then opens the stage picker, which is
            // left open for the final check.
            Assert.Contains("Item blacklist - FFA", output);
            Assert.Contains("[X] Titanic Plains", output);
            Assert.True(ArenaStageSettings.IsOpen);
        }

        [Fact]
        public void J4_StagePickerAppliesCancelsAndClosesWhenArenaIsLeft()
        {
            ExampleHost.Start();
            var errors = new StringWriter();
            var previous = System.Console.Error;
            System.Console.SetError(errors); // the stand-in engine reports exceptions in components there
            try
            {
                ExampleHost.Run("join Alice", "press Default map", "click Verdant Falls", "click Apply",
                    "press Blacklisted map names", "click Void Fields", "click Apply", "press Blacklisted map names", "click Titanic Plains", "key Escape");
            }
            finally { System.Console.SetError(previous); }
            // Any exception a component threw during the run would appear in this captured text.
            Assert.Equal("", errors.ToString());
            // Verdant Falls is stored by its scene name lakes, and the blacklist ends as
            // arena,bazaar, so the Titanic Plains click before Escape was not saved.
            Assert.Equal("lakes", Plugin.Settings.DefaultMap.Value);
            Assert.Equal("arena,bazaar", Plugin.Settings.MapBlacklist.Value);
            // Apply also writes the config file, not just the in-memory entry.
            Assert.Contains("Default map = lakes", File.ReadAllText(Config));

            // From the lobby the picker is host-only: leaving Arena closes it unsaved.
            string output = ExampleHost.Run("difficulty Arena", "wait 1", "click Match settings", "click Choose default", "click Wetland Aspect", "screen", "difficulty Rainstorm");
            Assert.Contains("[X] Wetland Aspect", output);
            Assert.False(ArenaStageSettings.IsOpen);
            Assert.Equal("lakes", Plugin.Settings.DefaultMap.Value);
        }

        [Fact]
        public void J5_BanPickerBansLimitsFiltersAndApplies()
        {
            ExampleHost.Start();
            string output = ExampleHost.Run("join Alice", "press 02 FFA/Item blacklist", "screen", "click Next", "click Shiny Pearl",
                "type Search items = syringe", "rclick Crowbar", "click Syringe",
                "type Search items = ", "rclick Crowbar", "rclick Crowbar", "click Level Bonus", "click All rarities", "click Show all", "screen");
            Assert.Contains("Page 1 / 2 - 76 pickups", output);
            Assert.Contains("no such button", output); // Crowbar is filtered out by the search
            Assert.Contains("[button] White", output);
            Assert.Contains("[button] Bans / limits", output);
            Assert.Contains("Page 1 / 1 - 2 pickups", output);
            output = ExampleHost.Run("click Apply");
            Assert.Contains("Saved 02 FFA item bans/limits.", output);
            string banned = Plugin.Settings.Profile(ArenaMode.FFA).BannedItems.Value;
            Assert.Contains("Syringe", banned.Split(','));
            Assert.Contains("Crowbar=2", banned.Split(','));
            Assert.Contains("LevelBonus", banned.Split(',')); // reserved: the click changed nothing
            Assert.Contains("ShinyPearl", banned.Split(',')); // banned on page 2
            Assert.DoesNotContain("Syringe", Plugin.Settings.Profile(ArenaMode.Teams).BannedItems.Value);
        }

        [Fact]
        public void J6_ArenaTakesOverTheArtifactSectionAndLeavingRestoresIt()
        {
            // The screen shown while Arena is the difficulty.
            string output = Lobby("screen");
            Assert.Contains("[button] Map Vote", output);
            Assert.Contains("[button] Match settings", output);
            Assert.Contains("[button] KOTH / 0 votes", output);
            Assert.Contains("Host default map", output);
            Assert.DoesNotContain("Artifacts", output);
            var cover = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().First(i => i.name == "Selected Map Cover");
            Assert.True(cover.enabled && cover.sprite);

            // Every stage blacklisted: the section says so instead of naming a map.
            var steps = new[] { "press Blacklisted map names" }.Concat(ArenaStages.All().Where(s => s.cachedName != "bazaar")
                .Select(s => "click " + s.cachedName)).Concat(new[] { "click Apply", "wait 1", "screen" });
            output = ExampleHost.Run(steps.ToArray());
            Assert.Contains("No allowed maps", output);
            Assert.Contains("Change the host's map blacklist", output);

            // Switching to Rainstorm must bring back the standard artifact section and remove the
            // Arena buttons.
            output = ExampleHost.Run("difficulty Rainstorm", "wait 0.5", "screen");
            Assert.Contains("Artifacts", output);
            Assert.Contains("Karma", output);
            Assert.DoesNotContain("Map Vote", output);
        }

        [Fact]
        public void J7_ModeVotesFromHostAndClientAreTalliedAndATieTakesTheDefault()
        {
            ExampleHost.Start();
            // KOTH is made the host default before the lobby is built, so a tie is settled in its
            // favour.
            ExampleHost.Run("set Default Arena mode = KOTH");
            string output = ExampleHost.Run("join Alice", "client Carol", "difficulty Arena", "wait 1", "click Teams", "click KOTH", "wait 0.5", "screen");
            Assert.Contains("[button] [X] Teams / 1 vote", output); // the second click came within 0.15 s and was dropped
            Assert.Contains("Mode vote · Teams", output);

            var carol = User("Carol");
            // The first message names the joined user, not the sender; the FFA count of 0 below
            // shows it was dropped.
            ClientVote("Carol", User("Alice").netId.Value, 0, true); // a client cannot vote for another player
            ClientVote("Carol", carol.netId.Value, 2, true);
            output = ExampleHost.Run("wait 0.5", "screen");
            // Teams and KOTH tie at one vote each, and the selected mode is KOTH, the default set
            // above.
            Assert.Contains("[button] FFA / 0 votes", output);
            Assert.Contains("[button] KOTH / 1 vote", output);
            Assert.Contains("Mode vote · KOTH", output);
            var view = ArenaLobby.Views[carol.netId.Value]; // Carol's copy, received over 0x7003
            // ModeVotes is indexed FFA, Teams, KOTH; VotedMode 2 is the client user's own KOTH
            // vote.
            Assert.Equal(new[] { 0, 1, 1 }, view.ModeVotes);
            Assert.Equal(2, view.VotedMode);
            Assert.Equal((int)ArenaMode.KOTH, view.SelectedMode);
        }

        [Fact]
        public void J8_MapVoteOffersEligibleMapsCountsVotesAndATieTakesTheDefault()
        {
            // Sets the rule Expansions.DLC1.Off, opens the map vote with F4, tries to vote for
            // Bazaar, then votes for Distant Roost.
            string output = Lobby("rule Expansions.DLC1.Off", "wait 0.5", "key F4", "screen", "click Bazaar", "click Distant Roost", "wait 0.5", "screen");
            Assert.Contains("Vote for the Arena", output);
            Assert.DoesNotContain("[button] Void Locus", output); // needs the disabled expansion
            Assert.Contains("no such button", output); // Bazaar is blacklisted
            Assert.Contains("[button] [X] Distant Roost / 1 vote", output);
            Assert.Contains("Most voted: 1 vote", output);

            var carol = User("Carol");
            // A map vote carries a SceneCatalog scene index in Map, and Mode false marks it as a
            // map vote rather than a mode vote.
            int plains = (int)SceneCatalog.FindSceneIndex("golemplains");
            ClientVote("Carol", carol.netId.Value, plains, false);
            output = ExampleHost.Run("wait 0.5", "screen");
            Assert.Contains("[button] Titanic Plains / 1 vote", output);
            var view = ArenaLobby.Views[carol.netId.Value];
            Assert.Equal(plains, view.SelectedMap); // 1 : 1, the host default wins
            // Both votes, one from each player, are counted across the offered maps.
            Assert.Equal(2, view.Maps.Sum(m => m.Votes));
        }

        [Fact]
        public void J9_HostEditsMatchSettingsInTheLobby()
        {
            // Each button is named with its current value: the asserts below show the clicks turn
            // Reward on kill on and move Item selection from Command to Draft, and the text abc
            // for Kills to win is rejected.
            string output = Lobby("click Match settings", "click FFA", "click Reward on kill > Off", "click Item selection > Command",
                "slide Draft choices = 6.4", "type Kills to win = abc");
            // The rejected text leaves Kills to win at 20.
            Assert.Equal(20, Plugin.Settings.Profile(ArenaMode.FFA).KillLimit.Value);
            // The essence slider is greyed out because the selection is now Draft, so its slide
            // fails and the chance stays 55.
            output += ExampleHost.Run("type Kills to win = 12", "slide Warmup seconds = 47.3", "slide White essence chance = 40",
                "click Item blacklist > Choose bans / limits", "click Syringe", "click Apply", "click Back");
            Assert.Contains("no such slider (or greyed out)", output); // essence chances are for Weighted only
            var profile = Plugin.Settings.Profile(ArenaMode.FFA);
            Assert.True(profile.OnKill.Value);
            Assert.Equal(ItemSelection.Draft, profile.Selection.Value);
            // The draft slider stores whole numbers, so 6.4 becomes 6, just as 47.3 warmup seconds
            // becomes 47 below.
            Assert.Equal(6, profile.DraftSize.Value);
            Assert.Equal(12, profile.KillLimit.Value);
            Assert.Equal(47f, profile.WarmupSeconds.Value);
            Assert.Equal(55, profile.WhiteEssenceChance.Value);
            Assert.Contains("Syringe", profile.BannedItems.Value.Split(','));
            // Edits stay in the FFA profile; Teams still has 20 kills to win.
            Assert.Equal(20, Plugin.Settings.Profile(ArenaMode.Teams).KillLimit.Value);
            // Back must close the match-settings panel.
            Assert.False(ArenaLobbyOptions.IsOpen);
        }
    }
}
