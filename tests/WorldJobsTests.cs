using System.Linq;
using Aerolt.UI;
using RoR2;
using RoR2.Networking;
using Xunit;

namespace ArenaPvP.Tests
{
    // J18-J27: bots, teams and visibility, the scrapper, damage rules, map cleanup, game rules, late joiners,
    // the menu plug-in deferral, item side effects, loading and timings; each run through the example's commands.
    public class WorldJobsTests
    {
        static ArenaMatch Match => ArenaMatch.Instance;
        static ArenaPlayer P(string name) => Match.AllPlayers.First(p => p.Name == name);
        static CharacterBody Body(string name) => P(name).Master.GetBody();
        static string Id(ArenaPlayer bot) => "#" + bot.Master.netId.Value;

        // A hosted Arena lobby with the players (the plug-ins named in optional loaded too), then the given commands.
        static string Arena(string players, string[] optional, params string[] more) =>
            ExampleHost.Start(optional) + ExampleHost.Run(players.Split(' ').Select(p => "join " + p)
                .Concat(more.TakeWhile(c => !c.StartsWith("launch"))).Concat(new[] { "difficulty Arena" })
                .Concat(more.SkipWhile(c => !c.StartsWith("launch"))).ToArray());
        static string Arena(string players, params string[] more) => Arena(players, new string[0], more);

        [Fact]
        public void J18_BotsSpawnFromTheSettingTargetPlayersOrTheHillBuildAndShowOnTheBoard()
        {
            string log = Arena("Alice", "set Default Arena mode = KOTH", "set 04 KOTH/Starting survivor bots = 1",
                "set 04 KOTH/Anti-one-shot protection = false", "launch", "wait 1");
            Assert.Contains("[Chat] Bot 1 - Commando joined the arena.", log);
            var bot = Assert.Single(Match.Bots);
            Assert.Equal(3, bot.Master.inventory.itemAcquisitionOrder.Count);
            Assert.Contains(Id(bot) + " targets Alice", ExampleHost.Run("wait 10", "ai"));
            // With its only opponent dead, the bot heads for the hill.
            Assert.Contains("heads for " + Match.Hill.View(Match.Rules).To, ExampleHost.Run("kill Alice Alice", "wait 1", "ai"));
            Assert.Contains("Bot 1 - Commando", ExampleHost.Run("respawn Alice", "hold Tab on", "screen", "hold Tab off"));
            // Esc (the first closes the reward picker) > Arena bots: the host cycles the survivor, adds one and removes both;
            // a third removal finds none.
            log = ExampleHost.Run("key Escape", "key Escape", "click Arena bots", "click Commando", "click Add bot", "screen");
            Assert.Contains("Spawned Bot 2 - Captain", log);
            Assert.Contains("No bots to remove.", ExampleHost.Run("click Remove bot", "click Remove bot", "click Remove bot", "screen"));
            Assert.All(Match.Bots, b => Assert.True(b.BotRemoved));
        }

        [Fact]
        public void J19_SidesShareTeamsMinionsJoinTheirOwnerAndNametagsFollowTheSettings()
        {
            Arena("Alice Bob Carol", "set Default Arena mode = Teams", "launch", "wait 11");
            var red = Match.Players.Values.Where(p => p.Side == 0).ToArray();
            var blue = Match.Players.Values.Single(p => p.Side == 1);
            Assert.Equal(Body(red[0].Name).teamComponent.teamIndex, Body(red[1].Name).teamComponent.teamIndex);
            Assert.NotEqual(Body(red[0].Name).teamComponent.teamIndex, Body(blue.Name).teamComponent.teamIndex);
            // A hit on a teammate is refused; an opponent takes it.
            ExampleHost.Run("damage " + red[0].Name + " " + red[1].Name + " 40", "damage " + red[0].Name + " " + blue.Name + " 40");
            Assert.Equal(Body(red[1].Name).healthComponent.fullHealth, Body(red[1].Name).healthComponent.health);
            Assert.True(Body(blue.Name).healthComponent.health < Body(blue.Name).healthComponent.fullHealth);
            Assert.Contains("summoned on team " + (int)Body(blue.Name).teamComponent.teamIndex, ExampleHost.Run("summon " + blue.Name + " LemurianMaster"));
            string plates = ExampleHost.Run("nameplates");
            Assert.Contains(blue.Name + ": label \"" + blue.Name + "\" " + ArenaTeams.SideColor(1), plates);
            Assert.Contains(red[0].Name + ": label \"" + red[0].Name + "\" " + ArenaTeams.SideColor(0), plates);
            plates = ExampleHost.Run("set Show player nametags = false", "set Show opponent arrows = false", "nameplates");
            Assert.Contains(blue.Name + ": label hidden, marker hidden", plates);

            // Free-for-all: every player on a team of their own.
            Arena("Alice Bob Carol", "launch", "wait 1");
            Assert.Equal(3, Match.Players.Values.Select(p => p.Master.teamIndex).Where(ArenaTeams.IsArenaTeam).Distinct().Count());
        }

        [Fact]
        public void J20_TheScrapperPaysOneRewardPerCopyRefusesAFullBankAndGoesWhenDisabled()
        {
            Assert.Contains("Arena reward scrapper placed on golemplains.", Arena("Alice", "set 02 FFA/Starting rewards = 8", "launch", "wait 11"));
            var inventory = P("Alice").Master.inventory;
            ExampleHost.Run("give Alice Hoof 3", "give Alice Scanner", "interact Alice Scrapper", "click Hoof", "interact Alice Scrapper", "click Scanner");
            Assert.Equal(0, inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("Hoof")));
            Assert.Equal(EquipmentIndex.None, inventory.currentEquipmentIndex);
            Assert.Equal(8 + 3 + 1, P("Alice").Rewards.Count);
            // The bank is full: the item is refused and stays.
            Assert.Contains("[Chat] Alice cannot scrap", ExampleHost.Run("give Alice Hoof", "interact Alice Scrapper", "click Hoof"));
            Assert.Equal(1, inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("Hoof")));
            Assert.DoesNotContain("Scrapper:", ExampleHost.Run("set 02 FFA/Enable Arena scrapper = false", "wait 2", "objects Scrapper"));
        }

        [Fact]
        public void J21_DamageRulesGuardWarmupSpawnsFallsOneShotsAndTheFinish()
        {
            Arena("Alice Bob", "set 02 FFA/Warmup seconds = 2", "set 02 FFA/Spawn protection seconds = 5", "set 02 FFA/Kills to win = 1", "launch",
                "damage Alice Bob 50", "wait 2", "damage Alice Bob 50");
            Assert.Equal(0f, Match.WarmupRemaining);
            Assert.Equal(110f, Body("Bob").healthComponent.health);
            // Protection over: a fall is ignored, a hit is halved, a one-shot is floored at a tenth.
            ExampleHost.Run("wait 3", "fall Bob 50", "damage Alice Bob 40", "damage Bob Alice 400");
            Assert.InRange(Body("Bob").healthComponent.health, 89f, 91f);
            Assert.InRange(Body("Alice").healthComponent.health, 10.9f, 11.5f);
            Assert.Contains("[Chat] ARENA Bob won with 1 kills!", ExampleHost.Run("wait 1.5", "damage Bob Alice 400"));
            float bob = Body("Bob").healthComponent.health;
            ExampleHost.Run("wait 2", "damage Alice Bob 60");
            Assert.True(Body("Alice").healthComponent.alive);
            Assert.True(Body("Bob").healthComponent.health >= bob);
        }

        [Fact]
        public void J22_TheMapIsSweptOfMissionsFogAndInteractablesButKeepsItsScrapperAndRiddenSeats()
        {
            string log = Arena("Alice", "press Default map", "click Void Locus", "click Apply", "launch", "ride Alice", "wait 2");
            Assert.DoesNotContain("Arena reward scrapper placed", log);
            string objects = ExampleHost.Run("objects");
            Assert.Contains("FogController: FogDamageController (off)", objects);
            Assert.Contains("MissionController: VoidStageMissionController (off)", objects);
            Assert.Contains("Scrapper: NetworkIdentity, ScrapperController", objects);
            Assert.Contains("SojournVehicle: NetworkIdentity, VehicleSeat", objects);
            Assert.Contains("SpawnPoint: SpawnPoint  (x16)", objects);
            Assert.DoesNotContain("\nChest1", objects);
            Assert.DoesNotContain("\nSeat:", objects);
            Assert.Contains("error: nothing named Chest", ExampleHost.Run("interact Alice Chest"));
        }

        [Fact]
        public void J23_TheGamesOwnRulesStayOffAndOrbitalSkillsWorkEverywhere()
        {
            string log = Arena("Alice Bob", "survivor Alice CaptainBody", "set 02 FFA/Anti-one-shot protection = false", "press Default map",
                "click Void Locus", "click Apply", "launch", "wait 11");
            // No drop pods, teleporter or director monsters (an object line reads "Name: components").
            Assert.DoesNotContain(":", ExampleHost.Run("objects SurvivorPod", "objects Teleporter", "objects Lemurian"));
            Assert.Contains("spawn refused", ExampleHost.Run("summon world LemurianMaster"));
            Assert.Contains("LemurianBody summoned", ExampleHost.Run("summon Alice LemurianMaster"));
            // The reward picker is open: skills stay blocked; closed, the orbital skill fires on a stage that blocks it.
            Assert.Contains("SupplyDrop ready", ExampleHost.Run("hold R on", "frames 5", "hold R off", "inventory Alice"));
            Assert.Contains("SupplyDrop recharging", ExampleHost.Run("key F2", "hold R on", "frames 5", "hold R off", "inventory Alice"));
            // No revive from an Extra Life, no shared experience, no game over with every player down.
            log = ExampleHost.Run("give Bob ExtraLife", "kill Alice Bob", "kill Alice Alice", "wait 4");
            Assert.Equal(1, P("Bob").Master.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex("ExtraLife")));
            Assert.Equal(1u, TeamManager.instance.GetTeamLevel(P("Alice").Master.teamIndex));
            Assert.DoesNotContain("was killed by", log);
            Assert.False(Run.instance.isGameOverServer);
        }

        [Fact]
        public void J24_ALateJoinerCatchesUpToTheLeastEstablishedPlayerInsteadOfTheDropInPlugin()
        {
            string log = Arena("Alice Bob", new[] { "dropin" }, "set 02 FFA/Anti-one-shot protection = false", "launch", "join Dave", "wait 11",
                "give Alice Hoof 4", "give Bob Hoof 2", "give Dave Hoof 3", "join Carol", "wait 1");
            // Dave came during warmup: starting rewards, no catch-up.
            Assert.DoesNotContain("late arrival Dave", log);
            Assert.Contains("Arena late arrival Carol: 2 catch-up rewards (lowest item count 2).", log);
            Assert.DoesNotContain("[Info   : DropInMultiplayer] Gave", log);
            Assert.Equal(2, P("Carol").Rewards.Count);
            // Carol leaves and comes back: her record (and kill) returns and no second catch-up is given.
            Assert.DoesNotContain("late arrival Carol", ExampleHost.Run("wait 3", "kill Carol Bob", "leave Carol", "wait 1", "join Carol", "wait 1"));
            Assert.Equal(1, P("Carol").Kills);
        }

        [Fact]
        public void J25_TheMenuPluginStartsInAnArenaRunOnlyWhenItsKeyIsPressed()
        {
            // The key in the lobby opens nothing; the Arena run holds the menu back until the key.
            string log = Arena("Alice", new[] { "aerolt" }, "key F1", "launch", "wait 1");
            Assert.Contains("Optional Aerolt adapter enabled", log);
            Assert.False(AeroltUniverseUI.IsReady);
            Assert.Contains("Aerolt menu requested", ExampleHost.Run("key F1", "frames 2"));
            Assert.True(AeroltUniverseUI.IsReady && AeroltUniverseUI.Visible);
        }

        [Fact]
        public void J26_ItemSideEffectsFollowArenaTeamsLevelsAndBotIdentities()
        {
            Arena("Alice", "survivor Alice SeekerBody", "set 02 FFA/Starting survivor bots = 1", "set 02 FFA/Anti-one-shot protection = false",
                "set 02 FFA/Seconds between rewards = 5", "set 02 FFA/Rewards per timer = 2", "set 02 FFA/Respawn delay seconds = 8", "launch", "wait 10");
            var alice = Body("Alice");
            // A level is a LevelBonus item, and with Prayer Beads held it stores stats that apply on the arena team.
            ExampleHost.Run("give Alice ExtraStatsOnLevelUp", "click +1 Level");
            Assert.Equal(1, P("Alice").Master.inventory.GetItemCountPermanent(RoR2Content.Items.LevelBonus));
            Assert.True(alice.maxShield > 0f);
            // Reprieve's barrier counts the shield too.
            ExampleHost.Run("key F2", "hold LeftShift on", "frames 3", "hold LeftShift off");
            Assert.InRange(alice.healthComponent.barrier, (alice.maxHealth + alice.maxShield) * .25f - 1f, (alice.maxHealth + alice.maxShield) * .25f);
            // Alice's healing orb is hers: the bot cannot take it, she can.
            var bot = Match.Bots.Single();
            ExampleHost.Run("drop HealthPickup Alice", "touch " + Id(bot) + " HealthPickup");
            Assert.Contains("HealthPickup", ExampleHost.Run("objects HealthPickup"));
            ExampleHost.Run("damage " + Id(bot) + " Alice 30", "touch Alice HealthPickup");
            Assert.DoesNotContain("HealthPickup:", ExampleHost.Run("objects HealthPickup"));
            // A dead bot's reward (the timer's second: the first is a level) is announced under its Arena name.
            Assert.Contains("[Chat] Bot 1 - Commando picked up", ExampleHost.Run("kill Alice " + Id(bot), "wait 6"));

            // MUL-T gets a second slot, and its stance survives a respawn.
            Arena("Alice", "survivor Alice ToolbotBody", "set 02 FFA/Respawn rule = Timer", "set 02 FFA/Respawn delay seconds = 1",
                "set 02 FFA/Anti-one-shot protection = false", "launch", "wait 10", "key F2", "hold R on", "frames 3", "hold R off");
            Assert.Equal(2u, P("Alice").Master.inventory.equipmentSlotCount);
            Assert.Contains("Stance ToolbotStanceB", ExampleHost.Run("kill Alice Alice", "wait 2", "inventory Alice"));
        }

        [Fact]
        public void J27_TheVotedMapIsPreloadedAndLaunchStartupAndEarlyVehicleExitsAreLogged()
        {
            string log = Arena("Alice") + ExampleHost.Run("wait 2");
            Assert.Contains("Arena background map preload: golemplains.", log);
            Assert.True(NetworkPreloadManager.scenePreloadRequestDictionary["golemplains"].isDone);
            log = ExampleHost.Run("launch", "wait 1");
            foreach (string line in new[] { "native lobby launch observed", "native NetworkSession.BeginRun", "native Run.Start", "local players ready" })
                Assert.Contains(line, log);
            // A ride ended after 1.5 s is normal and not logged; one ended at once is.
            Assert.DoesNotContain("Ability early exit", ExampleHost.Run("ride Alice", "wait 2", "exit Alice"));
            Assert.Contains("Ability early exit: SojournVehicleBase; role=server", ExampleHost.Run("ride Alice", "wait 0.3", "exit Alice"));
        }
    }
}
