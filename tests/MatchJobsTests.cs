/*
 * End-to-end tests that drive a hosted Arena run through ExampleHost script commands, then read
 * ArenaMatch, ArenaNetwork, the game's singletons and the printed chat and screen text. Each test
 * first builds a lobby with Arena, which starts the host, joins the named players, picks the Arena
 * difficulty, waits half a second and appends its own commands. Later ExampleHost.Run calls
 * continue the same session. Match state is read through the static ArenaMatch.Instance at each
 * assertion, so every check sees the match the latest launch produced.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace ArenaPvP.Tests
{
    // J10-J17: launch, match start and clock, kills, the reward picker, respawns, the hill, the board and match end, the HUD.
    public class MatchJobsTests
    {
        /// <summary>
        /// Read afresh on every use, so a helper call after a relaunch sees the new match.
        /// </summary>
        static ArenaMatch Match => ArenaMatch.Instance;
        /// <summary>
        /// First throws when no player has that name, so the names used must be ones that joined.
        /// </summary>
        static ArenaPlayer P(string name) => Match.Players.Values.First(p => p.Name == name);
        /// <summary>
        /// Null, and false in the Unity bool checks below, while the player has no living body.
        /// </summary>
        static CharacterBody Body(string name) => P(name).Master.GetBody();

        // A hosted Arena lobby with the players, then the given commands (settings of the mode's profile, votes, launch...).
        static string Arena(string players, params string[] more) =>
            ExampleHost.Start() + ExampleHost.Run(players.Split(' ').Select(p => "join " + p)
                .Concat(new[] { "difficulty Arena", "wait 0.5" }).Concat(more).ToArray());

        /// <summary>
        /// Blacklisting every map except the bazaar blocks the launch; a blacklist that leaves two
        /// maps open lets the voted one load.
        /// </summary>
        [Fact]
        public void J10_LaunchIsRefusedWhileEveryMapIsBlacklistedElseTheModeLocksAndTheVotedMapLoads()
        {
            Arena("Alice Bob", "press Blacklisted map names");
            // Selects every stage except bazaar in the blacklist dialog, applies it and tries to
            // launch.
            string refused = ExampleHost.Run(ArenaStages.All().Where(s => s.cachedName != "bazaar").Select(s => "click " + s.cachedName)
                .Concat(new[] { "click Apply", "launch" }).ToArray());
            Assert.Contains("[Chat] Arena: every playable map is blacklisted", refused);
            // No Run exists and character switching is still allowed, so the lobby did not lock
            // the mode.
            Assert.False(Run.instance);
            Assert.True(PreGameController.instance.IsCharacterSwitchingCurrentlyAllowed());

            // Allow the default map and Verdant Falls, vote for Verdant Falls and Teams: the launch takes both.
            ExampleHost.Run("press Blacklisted map names", "click golemplains", "click lakes", "click Apply", "wait 0.5",
                "key F4", "click Verdant Falls", "key Escape", "wait 0.2", "click Teams", "launch");
            // The vote for Verdant Falls, not the default golemplains, decided the scene.
            Assert.Equal("lakes", SceneCatalog.GetSceneDefForCurrentScene().cachedName);
            // The Teams click made in the lobby carries into the match rules.
            Assert.Equal(ArenaMode.Teams, Match.Rules.Mode);
        }

        [Fact]
        public void J11_TheMatchStartsWithTheModesProfileAndItsClockRunsToTheTimeLimit()
        {
            // Warmup 2 s, cap and reward steps every 5 s, a one-minute limit, three local players
            // and Dave joining as a client.
            string log = Arena("Alice Bob Carol", "client Dave", "click Teams", "set 03 Teams/Warmup seconds = 2",
                "set 03 Teams/Seconds between cap increases = 5", "set 03 Teams/Seconds between rewards = 5",
                "set 03 Teams/Match duration minutes = 1", "launch", "key Escape");
            // The host log names the Teams profile, so the match started from that mode's
            // settings.
            Assert.Contains("Arena Teams host initialization", log);
            // Just after launch the warmup is counting down and the match clock has not started.
            Assert.True(Match.WarmupRemaining > 0f && Match.Elapsed == 0f);
            Assert.Equal(2, Match.Players.Values.Count(p => p.Side == 0));
            Assert.Equal(2, Match.Players.Values.Count(p => p.Side == 1));
            // Every player starts with three banked rewards.
            Assert.All(Match.Players.Values, p => Assert.Equal(3, p.Rewards.Count));
            // The client has a snapshot too, keyed by user id.
            Assert.All(Match.Players.Values, p => Assert.True(ArenaNetwork.Views.ContainsKey(p.UserId), p.Name + " has no snapshot"));

            // Eight seconds is the 2 s warmup plus 6 s of play, so one 5 s step has passed: the
            // cap goes from 3 to 4 and each player banks a fourth reward.
            ExampleHost.Run("wait 8");
            Assert.Equal(4, Match.Cap);
            Assert.All(Match.Players.Values, p => Assert.Equal(4, p.Rewards.Count));
            // Dave's snapshot carries the same pending count, so the figure reaches clients.
            Assert.Equal(4, ArenaNetwork.Views[P("Dave").UserId].Pending);
            // Another 55 s carries play past the one-minute limit with no kills, so the match ends
            // in a tie.
            Assert.Contains("Red and Blue tied!", ExampleHost.Run("wait 55"));
            Assert.True(Match.Finished);
        }

        [Fact]
        public void J12_KillsAreCreditedToMinionOwnersAndRecentAttackersHealAndFinishAtTheLimit()
        {
            // FFA with no warmup, no one-shot guard, three kills to win and a reward for each
            // kill.
            Arena("Alice Bob Carol", "set 02 FFA/Warmup seconds = 0", "set 02 FFA/Anti-one-shot protection = false",
                "set 02 FFA/Kills to win = 3", "set 02 FFA/Reward on kill = true", "launch", "key Escape", "wait 3");
            // A self-kill counts a death but no kill.
            Assert.Contains("[Chat] Alice died.", ExampleHost.Run("kill Alice Alice"));
            // The kill and damage commands name the attacker first and the victim second.
            Assert.Equal(0, P("Alice").Kills);
            // Carol's 60 damage leaves room for the heal from Bob's coming kill to show.
            ExampleHost.Run("respawn Alice", "wait 3.5", "damage Carol Bob 60");
            float hurt = Body("Bob").healthComponent.health, heal = Body("Bob").healthComponent.fullHealth * .25f;
            Assert.Contains("[Chat] Bob defeated Alice.", ExampleHost.Run("kill Bob Alice"));
            // A kill heals the killer by a quarter of full health, to within half a point.
            Assert.InRange(Body("Bob").healthComponent.health - hurt, heal - .5f, heal + .5f);
            Assert.Equal(3 + 1, P("Bob").Rewards.Count); // starting rewards and one for the kill
            // The self-kill and Bob's kill both count as Alice's deaths.
            Assert.Equal(2, P("Alice").Deaths);
            // Carol hits Bob, Bob falls out of the world: Carol is credited within 10 s, but not after.
            Assert.Contains("[Chat] Carol defeated Bob.", ExampleHost.Run("damage Carol Bob 10", "void Bob"));
            // Carol's hit shortly before the fall credited her with Bob's death.
            Assert.Equal(1, P("Carol").Kills);
            // Bob's hit on Carol is 11 s old when she falls, past the 10 s window, so only her
            // death is announced.
            Assert.Contains("[Chat] Carol died.", ExampleHost.Run("respawn Bob", "damage Bob Carol 10", "wait 11", "void Carol"));
            // A minion's kill is its owner's: Bob's third kill ends the match.
            ExampleHost.Run("respawn Alice", "respawn Carol", "wait 3.5", "kill Bob Alice", "summon Bob LemurianMaster");
            // The Lemurian's kill goes to Bob, his third after two kills of Alice, which reaches
            // the limit of 3.
            string log = ExampleHost.Run("kill LemurianBody Carol");
            Assert.Contains("[Chat] Bob defeated Carol.", log);
            Assert.Contains("[Chat] ARENA Bob won with 3 kills!", log);
        }

        [Fact]
        public void J12_TeamsFinishOnTheSidesKillTotal()
        {
            // Teams with four players, no warmup, no one-shot guard and two kills to win.
            Arena("Alice Bob Carol Dave", "click Teams", "set 03 Teams/Warmup seconds = 0", "set 03 Teams/Anti-one-shot protection = false",
                "set 03 Teams/Kills to win = 2", "launch", "key Escape", "wait 3");
            // Sides 0 and 1 are red and blue; with four players each array holds two.
            var red = Match.Players.Values.Where(p => p.Side == 0).ToArray();
            var blue = Match.Players.Values.Where(p => p.Side == 1).ToArray();
            // A hit on a teammate is refused, and one kill each by two red players reaches the limit.
            ExampleHost.Run("kill " + red[0].Name + " " + red[1].Name, "kill " + red[0].Name + " " + blue[0].Name);
            // The victim of the teammate attack is still alive.
            Assert.True(Body(red[1].Name).healthComponent.alive);
            // One red kill does not reach the limit of 2.
            Assert.False(Match.Finished);
            Assert.Contains("[Chat] ARENA Red team won!", ExampleHost.Run("kill " + red[1].Name + " " + blue[1].Name));
            // TeamKills is indexed by side: red 2, blue 0.
            Assert.Equal(new[] { 2, 0 }, Match.TeamKills);
        }

        /// <summary>
        /// Command selection: each click in the picker spends one of the three starting rewards.
        /// </summary>
        [Fact]
        public void J13_ThePickerOpensByItselfGrantsTheChoiceAndClosesOnADoubleTapOfW()
        {
            // The picker is on screen after launch with no key pressed.
            Assert.Contains("What is your Command?", Arena("Alice Bob", "launch", "screen"));
            // +1 Level spends one reward; Red then lists the red items.
            ExampleHost.Run("click +1 Level", "wait 1", "click Red");
            Assert.Contains("[button] Behemoth", ExampleHost.Run("screen"));
            Assert.Contains("[Chat] Alice picked up Behemoth", ExampleHost.Run("click Behemoth"));
            // Level went from 1 to 2 and two of the three starting rewards are spent.
            Assert.Equal(2, P("Alice").Level);
            Assert.Equal(1, P("Alice").Rewards.Count);
            // Two W presses three frames apart close the open picker.
            Assert.DoesNotContain("What is your Command?", ExampleHost.Run("key W", "frames 3", "key W", "screen"));
            // F2 reopens the picker and Hoof spends the last reward.
            ExampleHost.Run("key F2", "wait 1", "click White", "click Hoof");
            // Nothing is banked now: F2 opens nothing.
            Assert.DoesNotContain("What is your Command?", ExampleHost.Run("key F2", "screen"));
        }

        [Fact]
        public void J13_RandomGrantsByItselfDraftAndWeightedOfferTheirPicksAndTwelveAreBanked()
        {
            // Random grants all three starting rewards itself and never shows the picker.
            string log = Arena("Alice", "set 02 FFA/Item selection = Random", "launch", "screen");
            // Splitting the log on the grant line counts three grants.
            Assert.Equal(3, log.Split("[Chat] Alice picked up").Length - 1);
            Assert.DoesNotContain("What is your Command?", log);
            Assert.Contains("Your Command Essence", Arena("Alice", "set 02 FFA/Item selection = Weighted", "launch", "screen"));
            // Every item in a Weighted offer falls in one ItemPool category.
            Assert.Single(P("Alice").Rewards.First.Items.Select(ItemPool.Category).Distinct());
            // Rewards every 5 s for 60 s bring more than twelve offers, so the bank stops at
            // RewardQueue.MaximumPending.
            Arena("Alice", "set 02 FFA/Item selection = Draft", "set 02 FFA/Warmup seconds = 0", "set 02 FFA/Seconds between rewards = 5", "launch", "wait 60");
            // Draft offers mix categories, with one to four items in each.
            Assert.All(P("Alice").Rewards.First.Items.GroupBy(ItemPool.Category), essence => Assert.InRange(essence.Count(), 1, 4));
            Assert.Equal(RewardQueue.MaximumPending, P("Alice").Rewards.Count);
        }

        [Fact]
        public void J14_TheDeadRespawnAfterTheirChoiceFarthestFromEnemiesAndProtected()
        {
            // Bob and Carol stand 10 apart; Bob kills Alice.
            Arena("Alice Bob Carol", "set 02 FFA/Warmup seconds = 0", "set 02 FFA/Anti-one-shot protection = false", "launch", "key Escape", "wait 3",
                "goto Bob 0 0 0", "goto Carol 10 0 0", "kill Bob Alice", "wait 6");
            // Six seconds after her death Alice is still dead, held for her reward choice.
            Assert.False(Body("Alice"));
            Assert.Contains("Choose a reward to respawn", ExampleHost.Run("screen"));
            ExampleHost.Run("click White", "click Hoof", "frames 3");
            Vector3 at = Body("Alice").footPosition;
            var enemies = new[] { Body("Bob").footPosition, Body("Carol").footPosition };
            // Squared distance to the nearer of the two enemies.
            float Nearest(Vector3 p) => enemies.Min(e => (e - p).sqrMagnitude);
            // Her spawn point has the largest such distance among all spawn positions.
            Assert.Equal(Match.SpawnPositions.Max(Nearest), Nearest(at));
            ExampleHost.Run("damage Bob Alice 20");
            // Bob's 20 damage leaves her at full health, so the new body is protected.
            Assert.Equal(Body("Alice").healthComponent.fullHealth, Body("Alice").healthComponent.health);
        }

        /// <summary>
        /// Both rules are checked 5.5 s after the death: Timer has brought Alice back, AfterChoice
        /// waits until she picks.
        /// </summary>
        [Theory]
        [InlineData("Timer", 5.5f, true)]
        [InlineData("AfterChoice", 5.5f, false)]
        public void J14_TimerRespawnsWithoutAChoiceAndAfterChoiceWaitsForIt(string rule, float seconds, bool back)
        {
            // Invariant culture writes 5.5 with a dot whatever the machine's locale.
            Arena("Alice Bob", "set 02 FFA/Warmup seconds = 0", "set 02 FFA/Anti-one-shot protection = false", "set 02 FFA/Respawn rule = " + rule,
                "launch", "key Escape", "wait 3",
                "kill Bob Alice", "wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(back, (bool)Body("Alice"));
            if (back) return;
            // Spending the reward and waiting 1.1 s brings her back.
            ExampleHost.Run("click +1 Level", "wait 1.1");
            Assert.True(Body("Alice"));
        }

        [Fact]
        public void J15_TheHillChargesForASideAloneInItCapturesRelocatesAndFinishes()
        {
            // 5 s per charge, two full charges to win and a 2 s relocation.
            Arena("Alice Bob", "click KOTH", "set 04 KOTH/Warmup seconds = 0", "set 04 KOTH/KOTH seconds per charge = 5",
                "set 04 KOTH/KOTH full charges to win = 2", "set 04 KOTH/KOTH relocation seconds = 2", "launch", "key Escape");
            // Both players stand in the focus, so neither side charges.
            string screen = ExampleHost.Run("goto Alice VOID FOCUS", "goto Bob VOID FOCUS", "wait 1", "screen");
            Assert.Contains("CONTESTED · charging paused", screen);
            Assert.True(Object.FindObjectsOfType<LineRenderer>().Single(r => r.name == "Capture boundary").enabled);
            int side = P("Alice").Side;
            // To is the hill's target position; a capture moves it.
            Vector3 first = Match.Hill.View(Match.Rules).To;
            // Bob leaves and Alice charges alone for 5.5 s, past one 5 s charge.
            string log = ExampleHost.Run("goto Bob 500 0 500", "wait 5.5", "screen");
            Assert.Contains((side == 0 ? "Red" : "Blue") + " team charged the Void Focus!", log);
            // One of two charges is shown as 50%.
            Assert.Contains("YOU · " + (side == 0 ? "RED" : "BLUE") + "   50%   1/2", log);
            Assert.NotEqual(first, Match.Hill.View(Match.Rules).To);
            // While no new view arrives, the display counts the move down itself and shows the
            // focus at rest once it ends.
            Match.enabled = false;
            // Three seconds is longer than the 2 s relocation.
            screen = ExampleHost.Run("wait 3", "screen");
            // Re-enabled so the match can reach its finish.
            Match.enabled = true;
            Assert.Contains("Hold the Void Focus", screen);
            Assert.True(Object.FindObjectsOfType<LineRenderer>().Single(r => r.name == "Capture boundary").enabled);
            // Alice waits out the move, enters the new focus and completes the second charge,
            // which wins.
            log = ExampleHost.Run("wait 2.5", "goto Alice VOID FOCUS", "wait 5.5");
            Assert.Contains("[Chat] ARENA " + (side == 0 ? "Red" : "Blue") + " team won!", log);
        }

        [Fact]
        public void J16_TheBoardShowsScoresAndTheFinishOffersContinuePlayAgainAndBackToLobby()
        {
            // Teams, one kill wins, no guard, Verdant Falls voted.
            Arena("Alice Bob", "click Teams", "set 03 Teams/Warmup seconds = 0", "set 03 Teams/Kills to win = 1",
                "set 03 Teams/Anti-one-shot protection = false", "key F4", "click Verdant Falls", "key Escape", "launch", "key Escape", "wait 3");
            // The lobby button appears only once the match has ended.
            Assert.Contains("no such button", ExampleHost.Run("click Back to Lobby"));
            // The second F3, in the next command, closes the board before the kill.
            Assert.Contains("ARENA SCOREBOARD", ExampleHost.Run("key F3", "screen"));
            string winner = P("Alice").Side == 0 ? "Red" : "Blue";
            string board = ExampleHost.Run("key F3", "kill Alice Bob", "wait 1", "screen");
            Assert.Contains("MATCH COMPLETE /  / " + winner + " team won!", board);
            Assert.Contains("Alice  1  0  1 / Bob  0  1  1", board);
            // Two players present, so both votes are needed.
            Assert.Contains("Continue: 0/2 · Play Again: 0/2 · 2 votes needed", board);
            // With Bob gone, Alice's vote alone decides: Continue reopens the match with a higher target.
            Assert.Contains("Continuing: first to 21 kills.", ExampleHost.Run("leave Bob", "click Continue"));
            // The raised target of 21 is the old target of 1 plus 20.
            Assert.False(Match.Finished);

            // Same setup with a one-minute limit, ended by the same kill, then Bob leaves.
            Arena("Alice Bob", "click Teams", "set 03 Teams/Warmup seconds = 0", "set 03 Teams/Kills to win = 1", "set 03 Teams/Match duration minutes = 1",
                "set 03 Teams/Anti-one-shot protection = false", "key F4", "click Verdant Falls", "key Escape", "launch", "key Escape", "wait 3",
                "kill Alice Bob", "wait 1", "leave Bob");
            // Kept so the next checks can tell that Play Again built a new run.
            var first = Run.instance;
            // Play Again did not have to recover Alice's body.
            Assert.DoesNotContain("recovered a missing/dead body", ExampleHost.Run("click Play Again", "wait 1"));
            Assert.True(Run.instance && Run.instance != first);
            // The new run keeps the voted map and the Teams mode.
            Assert.Equal("lakes", SceneCatalog.GetSceneDefForCurrentScene().cachedName);
            Assert.Equal(ArenaMode.Teams, Match.Rules.Mode);
            Assert.False(Match.Finished);
            // Alone, Alice plays to the time limit; then the host returns everyone to the lobby.
            ExampleHost.Run("wait 61", "click Back to Lobby", "wait 1");
            // Back to Lobby ended the run and returned to the pregame lobby.
            Assert.False(Run.instance);
            Assert.True(PreGameController.instance);
        }

        [Fact]
        public void J17_TheHudPanelShowsTheMatchFactsAndTheBoundKeys()
        {
            // Picker rebound to F6, scoreboard bound to a name that is not a key, Timer respawn.
            Arena("Alice Bob Carol", "click Teams", "set 03 Teams/Warmup seconds = 0", "set 03 Teams/Respawn rule = Timer",
                "set 03 Teams/Anti-one-shot protection = false", "set Open reward picker = F6", "set Toggle scoreboard = Banana", "launch", "key Escape", "wait 3");
            string enemy = Match.Players.Values.First(p => p.Side != P("Alice").Side).Name;
            ExampleHost.Run("kill " + enemy + " Alice");
            // The one screen line that holds the panel.
            string hud = ExampleHost.Run("key Escape", "screen").Split('\n').First(l => l.Contains("RiskOfArena /"));
            // Match 00:0 only checks that the clock is under ten seconds.
            Assert.Contains("RiskOfArena / Teams · " + (P("Alice").Side == 0 ? "RED" : "BLUE") + " / Match 00:0", hud);
            // Default target 20, level cap 3, four rewards, 5 s respawn; Next reward is matched
            // only to its tens digit.
            Assert.Contains(" · first to 20 / Red " + Match.TeamKills[0] + " · Blue " + Match.TeamKills[1] + " / Level cap 3 / Command · rewards 4 / Respawn 00:05 / Next reward 00:2", hud);
            Assert.Contains("LEADERBOARD · K / D / 1. " + enemy + "  1 / 0 / 2. ", hud);
            // The Banana binding is shown as Not set.
            Assert.Contains("3. Alice  0 / 1 / F6 rewards · Not set full scores", hud);
        }
    }
}
