/*
 * Tests for code between the rules and the game: snapshot packing, the startup callback runner,
 * bot item choice against a real inventory, and bot targeting in a hosted match. The first two
 * call static helpers directly. The last two start ExampleHost; one builds a bot master by hand
 * and the other launches FFA and then Teams runs with a bot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace ArenaPvP.Tests
{
    public class OwnCodeTests
    {
        /// <summary>
        /// Fills a MatchView with 2048 items and 48 players with non-ASCII names, close to the
        /// largest expected view, and requires the encoded JSON to stay below 65535 bytes.
        /// </summary>
        [Fact]
        public void AFullCommandViewPacksUnderTheSixteenBitLength()
        {
            // A fixed seed keeps the data and the packed size the same on every run.
            var random = new System.Random(7);
            var view = new MatchView
            {
                Items = Enumerable.Range(0, 2048).Select(i => random.Next(0, 4000)).ToArray(),
                Players = Enumerable.Range(0, 48).Select(i => new PlayerView { UserId = (uint)i, Name = "Player ✓ " + random.Next(), Kills = random.Next(50) }).ToArray(),
                Result = "Red wins"
            };
            byte[] packed = MatchSnapshotCodec.Encode(JsonUtility.ToJson(view));
            Assert.True(packed.Length < 65535, "packed " + packed.Length);
        }

        [Fact]
        public void StartupCallbacksRunInOrderAndStopAtAFailure()
        {
            var calls = new List<string>();
            var reported = new List<Delegate>();
            // Combining with + builds multicast delegates, and Invoke must walk their invocation
            // list in order.
            Action<Run> first = r => calls.Add("first"), failing = r => throw new InvalidOperationException("boom"), last = r => calls.Add("last");
            // The reporter gets each delegate once, after it runs, in call order.
            StartupCallbacks.Invoke(first + last, null, (d, ms) => reported.Add(d));
            Assert.Equal(new[] { "first", "last" }, calls);
            Assert.Equal(new Delegate[] { first, last }, reported);
            calls.Clear();
            // The exception leaves Invoke, so last never runs.
            Assert.Throws<InvalidOperationException>(() => StartupCallbacks.Invoke(first + failing + last, null, (d, ms) => { }));
            Assert.Equal(new[] { "first" }, calls);
        }

        [Fact]
        public void BotBuildChoiceReadsTheBotsRealInventory()
        {
            ExampleHost.Start();
            var masterObject = new GameObject("Bot master");
            // The Inventory sits on the master's object so ArenaBotBuilds reads real item counts.
            masterObject.AddComponent<Inventory>();
            var master = masterObject.AddComponent<CharacterMaster>();
            var bot = new ArenaPlayer { BotOrdinal = 0, BotMaster = master, BotBuild = BotBuildKind.Bulwark };
            int bear = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Bear")).value;
            int syringe = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Syringe")).value;
            // Nothing offered gives -1.
            Assert.Equal(-1, ArenaBotBuilds.Choose(bot, new int[0], ItemSelection.Draft));
            // Bulwark takes Bear over Syringe while none is held; after five Bears are given the
            // choice flips to Syringe.
            Assert.Equal(bear, ArenaBotBuilds.Choose(bot, new[] { syringe, bear }, ItemSelection.Draft));
            master.inventory.GiveItem(ItemCatalog.FindItemIndex("Bear"), 5);
            Assert.Equal(syringe, ArenaBotBuilds.Choose(bot, new[] { syringe, bear }, ItemSelection.Draft));
        }
    

        [Fact]
        public void BotBrainPassesOverTeamMatesAndProtectedOpponents()
        {
            ExampleHost.Start();
            // One starting bot in each mode's profile, no warmup.
            ExampleHost.Run("join Alice", "join Bob", "set 02 FFA/Starting survivor bots = 1", "set 03 Teams/Starting survivor bots = 1",
                "set 02 FFA/Warmup seconds = 0", "set 03 Teams/Warmup seconds = 0", "difficulty Arena", "launch", "wait 4");
            // Scripts address a bot by '#' and its master's network id.
            string bot = "#" + ArenaMatch.Instance.Bots.Single().Master.netId.Value;
            // Bob stands beside the bot; while a one-shot guard protects him, the bot goes for Alice.
            ExampleHost.Run("goto Alice 60 0 0", "goto Bob 3 0 0", "goto " + bot + " 0 0 0", "wait 1");
            Assert.Contains(bot + " targets Bob", ExampleHost.Run("ai"));
            // After 1000 damage and 0.6 s, Bob's one-shot guard protects him and the bot turns to
            // Alice.
            Assert.Contains(bot + " targets Alice", ExampleHost.Run("damage Alice Bob 1000", "wait 0.6", "ai"));
            // In Teams the team-mate beside the bot is passed over for the opponent far away.
            ExampleHost.Run("endrun", "set Default Arena mode = Teams", "difficulty Arena", "launch", "wait 4");
            var match = ArenaMatch.Instance;
            var self = match.Bots.Single();
            // One bot and two players in Teams, so exactly one player shares the bot's side.
            string mate = match.Players.Values.Single(p => p.Side == self.Side).Name, foe = match.Players.Values.Single(p => p.Side != self.Side).Name;
            bot = "#" + self.Master.netId.Value;
            Assert.Contains(bot + " targets " + foe, ExampleHost.Run("goto " + foe + " 60 0 0", "goto " + mate + " 3 0 0", "goto " + bot + " 0 0 0", "wait 1", "ai"));
        }
    }
}
