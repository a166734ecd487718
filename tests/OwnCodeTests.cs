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
        [Fact]
        public void SnapshotCodecsRoundTripAFullCommandViewWithinTheirLimits()
        {
            var random = new System.Random(7);
            var view = new MatchView
            {
                Items = Enumerable.Range(0, 2048).Select(i => random.Next(0, 4000)).ToArray(),
                Players = Enumerable.Range(0, 48).Select(i => new PlayerView { UserId = (uint)i, Name = "Player ✓ " + random.Next(), Kills = random.Next(50) }).ToArray(),
                Result = "Red wins"
            };
            string json = JsonUtility.ToJson(view);
            byte[] packed = MatchSnapshotCodec.Encode(json);
            Assert.True(packed.Length < 65535, "packed " + packed.Length);
            Assert.Equal(json, MatchSnapshotCodec.Decode(packed));
            string text = SettingsSnapshotCodec.Encode(json);
            Assert.True(text.Length < json.Length && text.All(c => c < 128));
            Assert.Equal(json, SettingsSnapshotCodec.Decode(text));
            Assert.Equal("", MatchSnapshotCodec.Decode(MatchSnapshotCodec.Encode(null)));
        }

        [Fact]
        public void LaunchTraceBeginsOnANewOrChangedLobbyAndSurvivesTheRun()
        {
            var trace = new LaunchTraceState();
            Assert.Equal(LaunchTraceChange.None, trace.Observe(0, 0, true, false));
            Assert.Equal(LaunchTraceChange.None, trace.Observe(5, 1, false, false));
            Assert.False(trace.Active);
            Assert.Equal(LaunchTraceChange.Begin, trace.Observe(5, 1, true, false));
            Assert.Equal(LaunchTraceChange.None, trace.Observe(5, 1, true, false));
            Assert.Equal(LaunchTraceChange.Begin, trace.Observe(5, 2, true, false));
            // The lobby disappears once the run runs: the trace goes on, and the run adds no second one.
            Assert.Equal(LaunchTraceChange.None, trace.Observe(0, 0, true, true));
            Assert.True(trace.Active);
            Assert.False(trace.EnterRun());
            trace.Stop();
            Assert.True(trace.EnterRun());
            Assert.True(trace.Active);
        }

        [Fact]
        public void StartupCallbacksRunInOrderAndStopAtAFailure()
        {
            var calls = new List<string>();
            var reported = new List<Delegate>();
            Action<Run> first = r => calls.Add("first"), failing = r => throw new InvalidOperationException("boom"), last = r => calls.Add("last");
            StartupCallbacks.Invoke(first + last, null, (d, ms) => { Assert.True(ms >= 0); reported.Add(d); });
            Assert.Equal(new[] { "first", "last" }, calls);
            Assert.Equal(new Delegate[] { first, last }, reported);
            calls.Clear();
            Assert.Throws<InvalidOperationException>(() => StartupCallbacks.Invoke(first + failing + last, null, (d, ms) => { }));
            Assert.Equal(new[] { "first" }, calls);
        }

        [Fact]
        public void BotBuildChoiceReadsTheBotsRealInventory()
        {
            ExampleHost.Start();
            var masterObject = new GameObject("Bot master");
            masterObject.AddComponent<Inventory>();
            var master = masterObject.AddComponent<CharacterMaster>();
            var bot = new ArenaPlayer { BotOrdinal = 0, BotMaster = master, BotBuild = BotBuildKind.Bulwark };
            int bear = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Bear")).value;
            int syringe = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Syringe")).value;
            Assert.Equal(-1, ArenaBotBuilds.Choose(bot, new int[0], ItemSelection.Draft));
            Assert.Equal(bear, ArenaBotBuilds.Choose(bot, new[] { syringe, bear }, ItemSelection.Draft));
            master.inventory.GiveItem(ItemCatalog.FindItemIndex("Bear"), 5);
            Assert.Equal(syringe, ArenaBotBuilds.Choose(bot, new[] { syringe, bear }, ItemSelection.Draft));
        }
    }
}
