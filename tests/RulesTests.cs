/*
 * Tests of the plug-in's pure rule types, run without a host. Where a rule draws randomness it
 * takes a roll delegate; the tests record the bound it is given and fix what it returns, so every
 * draw is deterministic. Most cases pack several calls into one array so a single assertion shows
 * a whole table of inputs and results, and the stateful types (queues, ballots, guards, trackers)
 * are driven through fixed sequences of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ArenaPvP.Tests
{
    /// Host-free rules of the plug-in; each group names the jobs (JOBS.md) that rest on it.
    public class RulesTests
    {
        // ---- Map and mode vote (J7, J8): a tie takes the default, ballots outside eligible are ignored ----
        [Fact]
        public void MapVote_TiesTakeDefault_MajorityWins_IneligibleBallotsIgnored()
        {
            // Eligible maps 3, 5 and 7; the last argument is the default.
            int[] maps = { 3, 5, 7 };
            Assert.Equal(7, MapVotingRules.Preview(maps, new int[0], 7));
            // A one-to-one tie between 3 and 7 takes the default 7.
            Assert.Equal(7, MapVotingRules.Preview(maps, new[] { 3, 7 }, 7));
            Assert.Equal(5, MapVotingRules.Preview(maps, new[] { 5, 5, 7 }, 7));
            // The two ballots for 9 fall outside the eligible maps, so the single vote for 5 wins.
            Assert.Equal(5, MapVotingRules.Preview(new[] { 3, 5 }, new[] { 9, 9, 5 }, 3));
            // The default 9 is not eligible, so the first eligible map, 3, is taken.
            Assert.Equal(3, MapVotingRules.Preview(new[] { 3, 5 }, new int[0], 9));
            // No eligible map gives -1 whatever the ballots.
            Assert.Equal(-1, MapVotingRules.Preview(new int[0], new[] { 3 }, 3));
            int count = 0;
            // Select rolls over the two tied maps: the delegate sees 2 and returns index 1, which
            // gives 7.
            Assert.Equal(7, MapVotingRules.Select(maps, new[] { 7, 3 }, n => { count = n; return n - 1; }));
            Assert.Equal(2, count);
            // Menu and intro scenes never count as playable maps.
            foreach (var type in new[] { RoR2.SceneType.UI, RoR2.SceneType.Intro })
            {
                // A bare SceneDef with only its type set.
                var scene = UnityEngine.ScriptableObject.CreateInstance<RoR2.SceneDef>();
                scene.sceneType = type;
                Assert.False(ArenaStages.Playable(scene));
            }
        }

        // ---- Respawn gate (J14) ----
        [Theory]
        [InlineData(RespawnRule.Timer, true, false, 5.0, 5.0, true)]
        [InlineData(RespawnRule.Timer, false, false, 4.0, 5.0, false)]
        [InlineData(RespawnRule.AfterChoice, true, false, 9.0, 5.0, false)]
        [InlineData(RespawnRule.AfterChoice, true, true, 9.0, 5.0, true)]
        [InlineData(RespawnRule.TimerAndChoice, true, true, 4.0, 5.0, false)]
        [InlineData(RespawnRule.TimerAndChoice, false, false, 5.0, 5.0, true)]
        public void Respawn_ChoiceGatesOnlyWhenRequiredAndNotTimer(RespawnRule rule, bool required, bool complete, double now, double readyAt, bool expected)
        {
            // Timer passes once now reaches readyAt whatever the choice; AfterChoice holds a
            // required, incomplete choice even past readyAt; TimerAndChoice needs the time and,
            // when a choice is required, the choice.
            Assert.Equal(expected, ArenaRules.CanRespawn(rule, required, complete, now, readyAt));
        }

        // ---- Level cap growth and continuation targets (J11, J16) ----
        [Fact]
        public void LevelCapAndContinueTargets_GrowClampAndSaturate()
        {
            // The values fit the start level plus the step for each whole interval, kept between 1
            // and the maximum: 125 s at 60 s is two steps of 2 from 1, giving 5; 6000 s clamps to
            // 10; a zero interval, NaN or negative time keep the start; a start of 20 clamps to 10
            // and 0 rises to 1.
            Assert.Equal(new[] { 5, 10, 3, 3, 2, 10, 1 }, new[] { ArenaRules.LevelCap(125, 1, 60, 2, 10), ArenaRules.LevelCap(6000, 1, 60, 2, 10),
                ArenaRules.LevelCap(500, 3, 0, 1, 10), ArenaRules.LevelCap(double.NaN, 3, 60, 1, 10), ArenaRules.LevelCap(-100, 2, 60, 1, 10),
                ArenaRules.LevelCap(0, 20, 60, 1, 10), ArenaRules.LevelCap(0, 0, 60, 1, 10) });
            // RandomLevel gives 1 with the flag off and 3 with it on at the same 125 s.
            Assert.Equal(new[] { 1, 3 }, new[] { ArenaRules.RandomLevel(125, 60, 10, false), ArenaRules.RandomLevel(125, 60, 10, true) });
            // Each target is the larger argument, negatives as zero, plus 20, saturating: 10 and
            // 15 give 35, 30 and 15 give 50, and -5 and -3 give 20.
            Assert.Equal(new[] { 35, 50, 20, int.MaxValue }, new[] { ArenaRules.ContinuedKillTarget(10, 15),
                ArenaRules.ContinuedKillTarget(30, 15), ArenaRules.ContinuedKillTarget(-5, -3), ArenaRules.ContinuedKillTarget(int.MaxValue, 0) });
            // 100 extended by 60 gives 160; a negative start counts as 0; a zero extension gives
            // 0.
            Assert.Equal(new[] { 160f, 60f, 0f }, new[] { ArenaRules.ContinuedDeadline(100, 60),
                ArenaRules.ContinuedDeadline(-5, 60), ArenaRules.ContinuedDeadline(100, 0) });
            // Hill targets rise to 7 and 10 and stay saturated at int.MaxValue.
            Assert.Equal(new[] { 7, 10, int.MaxValue }, new[] { HillScore.ContinuedTarget(5, 5, 3, 2),
                HillScore.ContinuedTarget(5, 3, 9, 0), HillScore.ContinuedTarget(int.MaxValue, 0, 0, 5) });
        }

        // ---- Scrap batch limit (J20) ----
        [Theory]
        [InlineData(5, 9, false, true, 3)]
        [InlineData(5, 9, true, true, 5)]
        [InlineData(5, 0, false, false, 0)]
        [InlineData(-2, 0, true, true, 0)]
        [InlineData(5, 14, false, true, 0)]
        public void ScrapBatch_ManualLimitedToFreeSlots_AutomaticOnlyClamped(int requested, int pending, bool automatic, bool available, int expected)
        {
            // With twelve slots, 9 pending leaves 3 for a manual batch of 5; an automatic batch
            // keeps all 5; an unavailable, negative or over-full case gives 0.
            Assert.Equal(expected, ArenaRules.ScrapBatchLimit(requested, pending, automatic, available));
        }

        // ---- Presence (J7, J8 vote counting), settings pages and old preset names (J3) ----
        [Fact]
        public void Presence_SettingGroups_LayoutKeys_SelectionNames()
        {
            // The results fit: present when the third flag is set, or when both of the first two
            // are.
            Assert.Equal(new[] { true, true, false, false }, new[] { ArenaRules.IsUserPresent(false, false, true),
                ArenaRules.IsUserPresent(true, true, false), ArenaRules.IsUserPresent(false, true, false), ArenaRules.IsUserPresent(true, false, false) });
            // Each mode's profile is its numbered settings page.
            var profiles = new[] { ArenaMode.FFA, ArenaMode.Teams, ArenaMode.KOTH }.Select(SettingsLayout.Profile).ToArray();
            Assert.Equal(new[] { "02 FFA", "03 Teams", "04 KOTH" }, profiles);
            // Every profile page and General hold match settings; Controls does not.
            Assert.All(profiles.Append(SettingsLayout.General), g => Assert.True(ArenaRules.IsMatchSettingGroup(g)));
            Assert.False(ArenaRules.IsMatchSettingGroup(SettingsLayout.Controls));
            // A key joins section and title; a bare title splits into an empty section and itself.
            string key = SettingsLayout.Key("02 FFA", "Rounds");
            Assert.Equal(new[] { "02 FFA", "Rounds", "", "Rounds" }, new[] { SettingsLayout.Section(key), SettingsLayout.Title(key),
                SettingsLayout.Section("Rounds"), SettingsLayout.Title("Rounds") });
            // An old name in mixed case maps to Weighted; Draft comes back unchanged.
            Assert.Equal(new[] { "Weighted", "Draft" }, new[] { SelectionNames.Normalize("weightedESSENCE"), SelectionNames.Normalize("Draft") });
        }

        // ---- Reward queue (J13 up to 12 banked, J14 death offer first, J24 returned catch-up) ----
        [Fact]
        public void RewardQueue_GatingEvictsTail_CatchupReturned_NonGatingRefusedWhenFull()
        {
            var q = new RewardQueue();
            // Fills the queue to its maximum, marking ids 11 and 12 as catch-up.
            for (uint i = 1; i <= RewardQueue.MaximumPending; i++) Assert.True(q.Enqueue(new RewardOffer { Id = i, Catchup = i >= 11 }));
            Assert.Equal(2, q.PendingCatchup);
            // A full queue refuses an ordinary offer.
            Assert.False(q.Enqueue(new RewardOffer { Id = 13 }));
            // Gating offers are still accepted when full: each pushes out the tail, so ids 12, 11
            // and 10 leave, taking both catch-up offers.
            for (uint i = 14; i <= 16; i++) Assert.True(q.Enqueue(new RewardOffer { Id = i, GatesRespawn = true }));
            // Count stays at the maximum, the newest gating offer 16 is first, and the revision
            // counts only the 15 accepted arrivals.
            Assert.Equal(new long[] { RewardQueue.MaximumPending, 16, 0, 15 }, new long[] { q.Count, q.First.Id, q.PendingCatchup, q.ArrivalRevision });
            // The two evicted catch-up offers are handed back once; the next take finds none.
            Assert.Equal(new[] { 2, 0 }, new[] { q.TakeReturnedCatchup(), q.TakeReturnedCatchup() });
            q.Clear();
            // Clear also resets the arrival revision.
            Assert.Equal(new long[] { 0, 0 }, new long[] { q.Count, q.ArrivalRevision });
            q.Enqueue(new RewardOffer { Id = 1 });
            q.Enqueue(new RewardOffer { Id = 2, GatesRespawn = true });
            // A gating offer goes ahead of an earlier ordinary one.
            Assert.Equal(2u, q.First.Id);
        }

        [Fact]
        public void RewardQueue_ConsumesOnlyHeadWithValidChoice()
        {
            var q = new RewardQueue();
            q.Enqueue(new RewardOffer { Id = 1, Items = new[] { 10, 11 } });
            q.Enqueue(new RewardOffer { Id = 2, Items = new[] { 20 }, ScrapTier = 1 });
            q.Enqueue(new RewardOffer { Id = 3 });
            RewardOffer taken;
            // Not the head, not offered, level not allowed, not grantable.
            Assert.False(q.TryConsume(2, 10, true, out taken) || q.TryConsume(1, 12, true, out taken) || q.TryConsume(1, -1, false, out taken)
                || q.TryConsume(1, 10, true, out taken, canGrant: p => false));
            // Item 10 is taken although the flag is false, so the flag gates only the -1 choice.
            Assert.True(q.TryConsume(1, 10, false, out taken));
            Assert.Equal(1u, taken.Id);
            // Offer 2 has ScrapTier 1: with no tier lookup, or one that reports tier 2, item 20 is
            // refused.
            Assert.False(q.TryConsume(2, 20, true, out taken) || q.TryConsume(2, 20, true, out taken, p => 2));
            // A lookup that reports tier 1 matches, and the offer is consumed.
            Assert.True(q.TryConsume(2, 20, true, out taken, p => 1));
            // Offer 3 has no items; -1 with the flag set consumes it and empties the queue.
            Assert.True(q.TryConsume(3, -1, true, out taken));
            Assert.Equal(0, q.Count);
        }

        // ---- Team slots and balancing (J11, J18) ----
        [Fact]
        public void TeamSlotsAndBalance_StableSlots_NewcomersToSmallerSide_BalanceFromEnd()
        {
            var slots = new TeamSlots<string>(2);
            // Two slots: a and b fill them, a keeps its slot when asked again, and c finds none.
            Assert.Equal(new[] { 0, 1, 0, -1 }, new[] { "a", "b", "a", "c" }.Select(slots.GetOrAssign));
            slots.Clear();
            // Clear frees the slots, so c now gets slot 0.
            Assert.Equal(0, slots.GetOrAssign("c"));
            // A negative slot count assigns nothing.
            Assert.Equal(-1, new TeamSlots<string>(-3).GetOrAssign("a"));

            var teams = new BalancedTeams<string>();
            teams.AssignPresent(new[] { "a", "b", "c" });
            // The known three keep their sides and newcomer d joins the smaller side, blue;
            // unknown x has -1.
            teams.AssignPresent(new[] { "a", "b", "c", "d" });
            Assert.Equal(new[] { 0, 1, 0, 1, -1 }, new[] { "a", "b", "c", "d", "x" }.Select(teams.Side));
            // redOffset 2 counts two extra players on red, so x goes blue.
            teams.AssignPresent(new[] { "x" }, redOffset: 2);
            Assert.Equal(1, teams.Side("x"));
            var five = new BalancedTeams<string>();
            // blueOffset 100 sends all five to red; redOffset 100 then sends f to blue, five
            // against one.
            five.AssignPresent(new[] { "a", "b", "c", "d", "e" }, blueOffset: 100);
            five.AssignPresent(new[] { "f" }, redOffset: 100);
            // Balancing moves players from the end of the list, so d and e join f on blue for
            // three against three.
            five.Balance(new[] { "a", "b", "c", "d", "e", "f" });
            Assert.Equal(new[] { 0, 0, 0, 1, 1, 1 }, new[] { "a", "b", "c", "d", "e", "f" }.Select(five.Side));
        }

        // ---- Essence rolls and weights (J13 Weighted offers) ----
        [Fact]
        public void EssenceRoll_BandsInFixedOrder_DistinctKinds_ZeroTotal_BadRoll_WeightClamp()
        {
            var all = (EssenceKind[])Enum.GetValues(typeof(EssenceKind));
            // Default weights 55/25/10/3/2/5 in the order White, Green, Red, Void, Lunar, Equipment.
            var bands = new Dictionary<int, EssenceKind> { { 54, EssenceKind.White }, { 55, EssenceKind.Green }, { 80, EssenceKind.Red },
                { 90, EssenceKind.Void }, { 93, EssenceKind.Lunar }, { 95, EssenceKind.Equipment } };
            // Each roll sits on a band edge: 0-54 White, 55-79 Green, 80-89 Red, 90-92 Void, 93-94
            // Lunar, 95-99 Equipment; the delegate is asked for a roll below the total 100.
            foreach (var band in bands)
            {
                int total = -1;
                Assert.Equal<EssenceKind?>(band.Value, EssenceRollRules.Choose(all, n => { total = n; return band.Key; }));
                Assert.Equal(100, total);
            }
            // Duplicates count once and Boss weighs 0, so the total is Green 25 plus Red 10, which
            // is 35.
            var some = new[] { EssenceKind.Red, EssenceKind.Green, EssenceKind.Green, EssenceKind.Boss };
            int someTotal = -1;
            // Bands keep the fixed kind order, so Green takes rolls 0-24 though Red is listed
            // first.
            Assert.Equal<EssenceKind?>(EssenceKind.Green, EssenceRollRules.Choose(some, n => { someTotal = n; return 0; }));
            Assert.Equal(35, someTotal);
            // Roll 25 opens Red's band, 25-34.
            Assert.Equal<EssenceKind?>(EssenceKind.Red, EssenceRollRules.Choose(some, n => 25));
            bool rolled = false;
            // Green and Red weigh 0 here, so the total is zero and null comes back without a roll.
            Assert.Null(EssenceRollRules.Choose(some, new EssenceWeights(100, 0, 0, 100, 100), n => { rolled = true; return 0; }));
            Assert.False(rolled);
            // A roll equal to the total, or negative, throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => EssenceRollRules.Choose(some, n => n));
            Assert.Throws<ArgumentOutOfRangeException>(() => EssenceRollRules.Choose(some, n => -1));
            // Weights clamp to 0..100 and Boss gets none.
            var custom = new EssenceWeights(150, -5, 3, 4, 5, 6);
            Assert.Equal(new[] { 100, 0, 3, 4, 5, 6, 0 }, new[] { EssenceKind.White, EssenceKind.Green, EssenceKind.Red,
                EssenceKind.Void, EssenceKind.Lunar, EssenceKind.Equipment, EssenceKind.Boss }.Select(custom.Weight));
        }

        // ---- Scrap choices (J20) ----
        [Fact]
        public void ScrapChoices_TierFilter_DistinctDraws_CommandCopies()
        {
            // The tier is the tens digit: tier 1 holds 10, 11, 10 and 12; tier 2 holds 20 and 21.
            int[] eligible = { 10, 20, 11, 10, 12, 21 };
            Func<int, int> tier = p => p / 10;
            // Command returns a new array with every eligible pickup, whatever the tier and count.
            var copy = ScrapRewardRules.Choices(ItemSelection.Command, eligible, 1, 3, tier, n => 0);
            Assert.Equal(eligible, copy);
            Assert.NotSame(eligible, copy);
            // Weighted returns each distinct tier-1 pickup in order, although the count is 1.
            Assert.Equal(new[] { 10, 11, 12 }, ScrapRewardRules.Choices(ItemSelection.Weighted, eligible, 1, 1, tier, n => 0));
            // Random draws one: roll n-1 takes the last distinct tier-2 pickup, 21.
            Assert.Equal(new[] { 21 }, ScrapRewardRules.Choices(ItemSelection.Random, eligible, 2, 5, tier, n => n - 1));
            // Draft draws count distinct pickups, and roll 0 takes the first one left each time.
            Assert.Equal(new[] { 10, 11 }, ScrapRewardRules.Choices(ItemSelection.Draft, eligible, 1, 2, tier, n => 0));
            // Five asked of three distinct pickups gives all three, each draw taking the last one
            // left.
            Assert.Equal(new[] { 12, 11, 10 }, ScrapRewardRules.Choices(ItemSelection.Draft, eligible, 1, 5, tier, n => n - 1));
            // A negative count, or no pickup in the tier, gives an empty result.
            Assert.Empty(ScrapRewardRules.Choices(ItemSelection.Draft, eligible, 1, -1, tier, n => 0));
            Assert.Empty(ScrapRewardRules.Choices(ItemSelection.Draft, eligible, -1, 3, p => -1, n => 0));
            Assert.Empty(ScrapRewardRules.Choices(ItemSelection.Weighted, eligible, -1, 3, p => -1, n => 0));
            // A roll equal to its bound throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => ScrapRewardRules.Choices(ItemSelection.Draft, eligible, 1, 2, tier, n => n));
            Assert.Equal(new[] { false, true }, new[] { ScrapRewardRules.PreservesTier(ItemSelection.Command), ScrapRewardRules.PreservesTier(ItemSelection.Draft) });
        }

        // ---- Death reward plans (J12, J13, J14) ----
        [Theory]
        [InlineData(true, ItemSelection.Draft, RespawnRule.AfterChoice, true, true, true, 2, 1, false, 0, 0, 0)]
        [InlineData(false, ItemSelection.Draft, RespawnRule.AfterChoice, true, true, true, 2, 1, true, 2, 1, 1)]
        [InlineData(false, ItemSelection.Random, RespawnRule.AfterChoice, true, false, false, 2, 1, false, 2, 0, 0)]
        [InlineData(false, ItemSelection.Command, RespawnRule.Timer, true, true, false, 1, 3, false, 1, 3, 0)]
        [InlineData(false, ItemSelection.Weighted, RespawnRule.TimerAndChoice, false, true, true, 2, 1, false, 0, 1, 0)]
        [InlineData(false, ItemSelection.Draft, RespawnRule.AfterChoice, true, true, true, 0, -4, false, 0, 0, 0)]
        public void DeathReward_Plan(bool voidDeath, ItemSelection selection, RespawnRule respawn, bool onDeath, bool onKill, bool catchup,
            int deathAmount, int killAmount, bool choice, int victim, int killer, int catchupRewards)
        {
            // Columns: void death, selection, respawn rule, reward on death, on kill, catch-up,
            // death and kill amounts, then the expected choice, victim, killer and catch-up
            // rewards. A void death or non-positive amounts give nothing, Draft with AfterChoice
            // needs a choice, and Random or Command grant without one.
            var plan = DeathRewardRules.Create(voidDeath, selection, respawn, onDeath, onKill, catchup, deathAmount, killAmount);
            Assert.Equal(new object[] { choice, victim, killer, catchupRewards },
                new object[] { plan.RequiresChoice, plan.VictimRewards, plan.KillerRewards, plan.CatchupRewards });
        }

        // ---- Catch-up credits (J24) ----
        [Fact]
        public void Catchup_CreditsFillGapOnly_TotalsSaturate()
        {
            // Credits fill only the gap up to the first value, a negative second value counting as
            // 0: 10 and 7 give 3, 10 and -4 give 10.
            Assert.Equal(new[] { 3, 0, 10, 0, int.MaxValue }, new[] { CatchupRules.Credits(10, 7), CatchupRules.Credits(10, 12),
                CatchupRules.Credits(10, -4), CatchupRules.Credits(-3, 0), CatchupRules.Credits(int.MaxValue, -1) });
            // Totals drop a negative part and saturate at int.MaxValue.
            Assert.Equal(new[] { 7, 5, int.MaxValue }, new[] { CatchupRules.Total(3, 4), CatchupRules.Total(-2, 5), CatchupRules.Total(int.MaxValue, 1) });
        }

        // ---- Bot builds (J18) ----
        [Fact]
        public void BotBuild_ForBodyAndLevelWish()
        {
            // Body name, a number, a flag and the expected build; an unlisted body falls back to
            // SkillCaster.
            var bodies = new (string, int, bool, BotBuildKind)[] { ("MageBody", 0, false, BotBuildKind.SkillCaster), ("MageBody", 1, false, BotBuildKind.Bulwark),
                ("HuntressBody", 1, false, BotBuildKind.OnHit), ("HuntressBody", 2, false, BotBuildKind.Critical), ("EngiBody", 1, false, BotBuildKind.OnHit),
                ("EngiBody", 0, false, BotBuildKind.Bulwark), ("CommandoBody", 1, true, BotBuildKind.Critical), ("CommandoBody", 0, false, BotBuildKind.OnHit),
                ("CommandoBody", 2, true, BotBuildKind.Bulwark), ("OtherBody", 6, false, BotBuildKind.SkillCaster) };
            Assert.All(bodies, b => Assert.Equal(b.Item4, BotBuildRules.ForBody(b.Item1, b.Item2, b.Item3)));
            // The level wish fires on spends 4, 9 and 14 only, below the cap and when enabled.
            Assert.Equal(new[] { 4, 9, 14 }, Enumerable.Range(-1, 17).Where(spent => BotBuildRules.WantsLevel(spent, 1, 10, true)));
            // At the cap, or with the wish turned off, spend 4 wants nothing.
            Assert.False(BotBuildRules.WantsLevel(4, 10, 10, true) || BotBuildRules.WantsLevel(4, 1, 10, false));
        }

        /// <summary>
        /// An offered pickup with its owned count and flags; AI use is allowed unless told
        /// otherwise.
        /// </summary>
        static BotBuildItem Item(int pickup, string name, int owned = 0, bool rare = false, bool equipment = false, bool ai = true)
            => new BotBuildItem { Pickup = pickup, Name = name, Owned = owned, Rare = rare, Equipment = equipment, AiAllowed = ai };

        /// <summary>
        /// Passes the build, the offers, the rewards earned so far and whether Command selection
        /// applies.
        /// </summary>
        static int Pick(BotBuildKind kind, int earned, bool command, params BotBuildItem[] offered)
            => BotBuildRules.Choose(kind, offered, earned, command);

        [Fact]
        public void BotBuild_ChoiceScoring()
        {
            // Goals combine by maximum: Medkit is 94 shared and 100 in Bulwark, below Seed's 110.
            Assert.Equal(2, Pick(BotBuildKind.Bulwark, 0, false, Item(1, "Medkit"), Item(2, "Seed")));
            // Copies diminish: Syringe 100 / 2.1 = 47.6 loses to SprintBonus 48; one copy (64.5) wins.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 0, false, Item(1, "Syringe", 2), Item(2, "SprintBonus")));
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 0, false, Item(1, "Syringe", 1), Item(2, "SprintBonus")));
            // A goal stops at its count, leaving the baseline 4 / 3 below a fresh item's 4.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 0, false, Item(1, "Missile", 2), Item(2, "Widget")));
            // After only applies in command mode.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 10, true, Item(1, "Clover"), Item(2, "SprintBonus")));
            // At 14 earned in Command mode Clover is past its gate; outside Command mode it wins
            // at 10 already.
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 14, true, Item(1, "Clover"), Item(2, "SprintBonus")));
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 10, false, Item(1, "Clover"), Item(2, "SprintBonus")));
            // Rare items are cut in command mode before 8 earned.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 7, true, Item(1, "ChainLightningVoid", rare: true), Item(2, "Widget")));
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 8, true, Item(1, "ChainLightningVoid", rare: true), Item(2, "Widget")));
            // Equipment is suppressed early or when one is held, but wins alone.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 5, false, Item(1, "Gadget", equipment: true), Item(2, "Widget", 2)));
            // At 6 earned a fresh Gadget beats a Widget held twice, but holding one Gadget
            // suppresses it again at 10.
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 6, false, Item(1, "Gadget", equipment: true), Item(2, "Widget", 2)));
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 10, false, Item(1, "Gadget", 1, equipment: true), Item(2, "Widget", 2)));
            Assert.Equal(1, Pick(BotBuildKind.OnHit, 0, false, Item(1, "Gadget", equipment: true)));
            // Items the AI may not take lose even with a goal.
            Assert.Equal(2, Pick(BotBuildKind.OnHit, 0, false, Item(1, "Syringe", ai: false), Item(2, "Widget", 2)));
            // Ties go to the lower pickup in any order; nothing offered gives -1.
            Assert.Equal(3, Pick(BotBuildKind.OnHit, 0, false, Item(7, "Widget"), Item(3, "Gizmo")));
            Assert.Equal(3, Pick(BotBuildKind.OnHit, 0, false, Item(3, "Gizmo"), Item(7, "Widget")));
            Assert.Equal(-1, Pick(BotBuildKind.OnHit, 0, false));
        }

        [Fact]
        public void BotTargetScore_DistanceHealthCurrentObjective_ProtectedNever()
        {
            // At distance 50 and half health the score is 81; one flag raises it to 90, another to
            // 105.
            Assert.Equal(new[] { 81.0, 105.0, 90.0 }, new[] { BotBuildRules.TargetScore(50, 0.5f, false, false, false),
                BotBuildRules.TargetScore(50, 0.5f, false, true, false), BotBuildRules.TargetScore(50, 0.5f, true, false, false) }.Select(x => Math.Round(x, 3)));
            // The last flag rules the target out: negative infinity even at distance 0 and no
            // health.
            Assert.Equal(float.NegativeInfinity, BotBuildRules.TargetScore(0, 0f, true, true, true));
        }

        // ---- Ban and limit list (J5, J13) ----
        [Fact]
        public void BanList_Parsing_Serialization_ToggleAdjustGrant()
        {
            // Entries are trimmed and matched without case, empty entries drop out, and a later
            // duplicate replaces the limit but keeps the first spelling.
            var bans = new BlacklistSelection(" Hoof , Bear=3,,Syringe=0,Clover=abc,Key=Value=2,=4, Fuel = 2 ,bear=5");
            Assert.True(bans.Contains("HOOF"));
            // Plain names are bans with limit 0 and unlisted names give -1; only a positive number
            // after the last '=' with a name before it becomes a limit, so Syringe=0, Clover=abc
            // and =4 stay whole names.
            Assert.Equal(new[] { 0, 5, -1, 0, 0, 2, 0, 2 }, new[] { "hoof", "Bear", "Syringe", "Syringe=0", "Clover=abc",
                "Key=Value", "=4", "Fuel" }.Select(bans.Limit));
            string saved = bans.Serialize();
            // Saving sorts the entries and writes name=limit for limited ones.
            Assert.Equal("=4,Bear=5,Clover=abc,Fuel=2,Hoof,Key=Value=2,Syringe=0", saved);
            // Parsing the saved text gives the same text back.
            Assert.Equal(saved, new BlacklistSelection(saved).Serialize());
            Assert.Equal("", new BlacklistSelection(null).Serialize());

            bans = new BlacklistSelection("Hoof,Bear=3");
            // A count below the limit is allowed, a ban refuses any count and an unlisted name
            // allows any: Bear=3 allows 2 and -5 but not 3.
            Assert.Equal(new[] { true, false, true, false, true }, new[] { bans.CanGrant("Bear", 2), bans.CanGrant("Bear", 3),
                bans.CanGrant("Bear", -5), bans.CanGrant("Hoof", 0), bans.CanGrant("Syringe", long.MaxValue) });
            // Toggle lifts a ban, turns a limit into a ban and bans an unlisted name.
            bans.Toggle("hoof");
            bans.Toggle("Bear");
            bans.Toggle("Medkit");
            Assert.Equal(new[] { -1, 0, 0 }, new[] { "Hoof", "Bear", "Medkit" }.Select(bans.Limit));
            // Unlisted and banned names both count from 0: Syringe +2 gives 2, Medkit +1 gives 1.
            bans.Adjust("Syringe", 2);
            bans.Adjust("Medkit", 1);
            Assert.Equal(new[] { 2, 1 }, new[] { "Syringe", "Medkit" }.Select(bans.Limit));
            // Falling to 0 removes the entry; raising a limit saturates at int.MaxValue.
            bans.Adjust("Syringe", -2);
            bans.Adjust("Medkit", int.MaxValue);
            Assert.Equal(new[] { -1, int.MaxValue }, new[] { "Syringe", "Medkit" }.Select(bans.Limit));
        }

        // ---- Minor pickups by arena team (J26) ----
        [Fact]
        public void MinorPickup_OwnedByTeam_UnownedByFilter_OutsideArenaRefused()
        {
            // owned, owner team, filter team, collector team, vanilla player filter, arena collector, expected
            var cases = new (bool, int, int, int, bool, bool, bool)[] { (false, 0, 1, 1, true, false, false), (true, 2, 0, 2, false, true, true),
                (true, 2, 2, 3, true, true, false), (false, 0, 1, 3, true, true, true), (false, 0, 3, 3, false, true, true), (false, 0, 1, 3, false, true, false) };
            // Only the first row has a collector outside the arena, and it is refused; an owned
            // pickup goes only to its owner's team, and an unowned one to anyone under the vanilla
            // filter or to the filter's own team.
            Assert.All(cases, c => Assert.Equal(c.Item7, MinorPickupRules.CanCollect(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5, c.Item6)));
        }

        // ---- Burst protection (J14 spawn protection) ----
        [Fact]
        public void BurstGuard_ArmedHitFlooredOnce_WindowNotExtended()
        {
            var guard = new BurstGuard();
            bool hit;
            // Before any Observe the value passes through.
            Assert.Equal(20f, guard.Clamp(0, 20, 400, 500, 2, out hit));
            // Observing at 1 opens a window that ends at 3.0, one plus the 2 s window.
            guard.Observe(1, 0.95f);
            // The first armed hit is clamped and reported.
            Assert.Equal(50f, guard.Clamp(1, 20, 400, 500, 2, out hit));
            Assert.True(hit);
            // A second hit in the same window is clamped but not reported, and the window still
            // ends at 3.0.
            Assert.Equal(50f, guard.Clamp(2, 10, 60, 500, 2, out hit));
            Assert.False(hit || guard.Until != 3.0);
            // Observing again at 2.5 does not extend the window.
            guard.Observe(2.5, 1f);
            // At 4 the window is over and the value passes unchanged.
            Assert.Equal(10f, guard.Clamp(4, 10, 400, 500, 2, out hit));
            guard.Observe(5, 0.9f);
            // A fresh window at 5: 100 against 400 passes, while 1 against 30 comes back as 30 and
            // is reported.
            Assert.Equal(100f, guard.Clamp(5, 100, 400, 500, 2, out hit));
            Assert.Equal(30f, guard.Clamp(5, 1, 30, 500, 2, out hit));
            Assert.True(hit);
            // Reset clears the state, so a window opened at 0 applies at once.
            guard.Reset();
            guard.Observe(0, 1f);
            Assert.Equal(1f, guard.Clamp(0, 0, 5, 5, 2, out hit));
        }

        // ---- Hill capture (J15) ----
        [Fact]
        public void HillScore_ChargeCaptureContestAndProgress()
        {
            var hill = new HillScore();
            // Nineteen half-second ticks with one player on side 0, at 10 s per charge, build 9.5
            // s without a capture.
            Assert.All(Enumerable.Range(0, 19).Select(i => hill.Tick(1, 0, 0.5f, 10)).ToArray(), side => Assert.Equal(-1, side));
            // The twentieth tick completes 10 s, so side 0 captures.
            Assert.Equal(0, hill.Tick(2, 0, 0.5f, 10));
            // The capture is counted and side 0's charge starts again from 0.
            Assert.Equal(new[] { 1f, 0f }, new[] { (float)hill.Captures[0], hill.Charge[0] });
            // Side 1 alone gains 0.5; a contested or empty hill, a zero step and a zero charge
            // time change nothing.
            Assert.Equal(new[] { -1, -1, -1, -1, -1 }, new[] { hill.Tick(0, 3, 5, 10), hill.Tick(1, 1, 5, 10), hill.Tick(0, 0, 5, 10),
                hill.Tick(0, 1, 0, 10), hill.Tick(0, 1, 5, 0) });
            // Progress is captures plus charge over the target: side 1 is 0.5 / 2, side 0 is 1 /
            // 2; an unknown side or a zero target gives 0.
            Assert.Equal(new[] { 0.5f, 0.25f, 0.5f, 0f, 0f }, new[] { hill.Charge[1], hill.Progress(1, 2), hill.Progress(0, 2),
                hill.Progress(2, 2), hill.Progress(0, 0) });
            // 0.5 plus 0.6 completes side 1's charge and the excess is not carried over.
            Assert.Equal(1, hill.Tick(0, 1, 6, 10));
            Assert.Equal(0f, hill.Charge[1]);
        }

        // ---- Continue / Play Again ballot (J16) ----
        [Fact]
        public void ContinueBallot_MajorityRoundsSwitchingAndEligibility()
        {
            var ballot = new ContinueBallot<string>();
            ballot.Begin(new[] { "a", "b", "c", "d" });
            // Four voters need three.
            Assert.Equal(3, ballot.Required);
            // A stale round or an unknown voter is refused.
            Assert.False(ballot.SetVote("a", ballot.Round - 1, true) || ballot.SetVote("x", ballot.Round, true));
            Assert.True(ballot.SetVote("a", ballot.Round, true) & ballot.SetVote("b", ballot.Round, true));
            // c's Play Again vote is counted apart, leaving Continue at two.
            Assert.True(ballot.SetVote("c", ballot.Round, true, restart: true));
            Assert.False(ballot.Passed);
            // c switches to Continue: three votes pass and no restart vote remains.
            Assert.True(ballot.SetVote("c", ballot.Round, true));
            Assert.True(ballot.Passed && ballot.RestartVoteCount == 0);
            // Once passed, a further change is refused and the count stays at 3.
            Assert.False(ballot.SetVote("c", ballot.Round, false, restart: true));
            Assert.Equal(3, ballot.VoteCount);
            // With c gone, two votes remain among five voters who need three, so the ballot no
            // longer passes.
            ballot.Refresh(new[] { "a", "b", "d", "e", "f" });
            Assert.Equal(new[] { 2, 3 }, new[] { ballot.VoteCount, ballot.Required });
            Assert.False(ballot.Passed);
            uint round = ballot.Round;
            ballot.Close();
            ballot.Refresh(new[] { "a" });
            // A closed ballot takes no vote even from a present voter.
            Assert.False(ballot.CanVote("a"));
            ballot.Begin(new[] { "a" });
            // Begin opens the next round; votes for the old round are refused.
            Assert.Equal(round + 1, ballot.Round);
            Assert.False(ballot.SetVote("a", round, true));
        }

        // ---- Reward picker presentation (J13): automatic opening, rendered list, double-tap close ----
        [Fact]
        public void MenuArrival_OpensOnNewRequiredOfferArrivalOrAutoOpen()
        {
            var menu = new RewardMenuArrival();
            // A new required offer raises a request; TakeRequest(true) leaves it in place, and the
            // next TakeRequest(false) takes it once.
            menu.Observe(1, 1, true, false, false, false);
            Assert.Equal(new[] { false, true, false }, new[] { menu.TakeRequest(true), menu.TakeRequest(false), menu.TakeRequest(false) });
            // Each step: offer, revision, required, warmup, autoOpen, finished, then whether a request is pending.
            var steps = new (uint, uint, bool, bool, bool, bool, bool)[] {
                (1, 2, true, false, false, false, false), (2, 2, true, false, false, false, true), (2, 3, false, false, false, false, false),
                (2, 4, false, false, true, false, true), (2, 4, false, false, true, false, false), (2, 4, false, false, false, false, false),
                (2, 4, false, false, true, false, true), (2, 5, false, true, false, false, true), (2, 5, true, false, false, true, false),
                (3, 6, true, true, true, false, true), (0, 7, true, true, true, false, false) };
            // A new revision alone does not open the picker; a new required offer, auto-open
            // switching on, or warmup with a new revision does; a finished match or offer 0 does
            // not.
            foreach (var (offer, revision, required, warmup, auto, finished, expected) in steps)
            {
                menu.Observe(offer, revision, required, warmup, auto, finished);
                Assert.Equal(expected, menu.TakeRequest(false));
            }
        }

        [Fact]
        public void ChoiceListVersion_DetectsContentChangesOnly()
        {
            var version = new ChoiceListVersion();
            var list = new[] { 1, 2 };
            // Null and empty count as the same contents; the first real list is a change, the same
            // list again is not.
            Assert.Equal(new[] { true, false, true, false }, new[] { version.Update(null), version.Update(new int[0]), version.Update(list), version.Update(list) });
            // Editing the array in place is noticed, so contents are compared, not references; an
            // equal new array is no change, a longer one is.
            list[1] = 3;
            Assert.Equal(new[] { true, false, true }, new[] { version.Update(list), version.Update(new[] { 1, 3 }), version.Update(new[] { 1, 3, 4 }) });
        }

        [Fact]
        public void DoubleTap_SecondReleaseWithinWindowCloses()
        {
            var tap = new DoubleTapRelease();
            // Each step: menu open, key held, time; true only where the menu should close.
            var steps = new (bool, bool, double)[] { (true, true, 0), (true, false, 0.1), (true, true, 0.2), (true, false, 0.3), (true, true, 0.4),
                (true, false, 0.5), (true, false, 1.0), (true, true, 1.1), (true, false, 1.2), (true, true, 2.0), (true, false, 2.1), (true, true, 2.2),
                (true, false, 2.3), (true, false, 3.0), (true, true, 3.1), (true, false, 3.2), (false, false, 3.3), (true, false, 3.4), (true, true, 3.5),
                (true, false, 3.6) };
            // Gathers the indices of the steps whose Update returned true.
            var closed = steps.Select((s, i) => tap.Update(s.Item1, s.Item2, s.Item3) ? i : -1).Where(i => i >= 0);
            // Only the releases at 0.5 and 2.3 close; 2.1 comes 0.9 s after the release at 1.2 and
            // does not, and the closed menu at 3.3 clears the taps, so 3.6 does not.
            Assert.Equal(new[] { 5, 12 }, closed.ToArray());
        }

        // ---- Bead experience (J26) ----
        [Fact]
        public void LevelExperience_QueuesGapsWhileHeld_DrainsWhenReady()
        {
            var queue = new LevelExperienceQueue();
            // Level n needs n squared times 100.
            Func<uint, ulong> threshold = level => level * level * 100UL;
            // Climbing 2 to 4 while held queues 900-400 = 500 and 1600-900 = 700.
            queue.Record(2, 4, true, threshold);
            // From 0 to 2 only the 1-to-2 gap, 300, is queued.
            queue.Record(0, 2, true, threshold);
            // Nothing is queued when not held.
            queue.Record(1, 3, false, threshold);
            // A flat threshold leaves zero gaps and queues nothing.
            queue.Record(1, 3, true, level => 50UL);
            var awarded = new List<ulong>();
            // Draining while not ready awards nothing and keeps all three.
            queue.Drain(false, awarded.Add);
            Assert.Equal(3, queue.Count);
            queue.Drain(true, awarded.Add);
            // A ready drain awards in the order recorded.
            Assert.Equal(new ulong[] { 500, 700, 300 }, awarded);
        }

        // ---- Map sweep and cleanup (J22) ----
        [Fact]
        public void HierarchyWorkQueue_PreOrderOneUnitPerStep_NegativeSkipsSubtree()
        {
            // Tree: 0 has children 1 and 4, 1 has 2 and 3, and 4 has 5.
            var children = new Dictionary<int, int[]> { { 0, new[] { 1, 4 } }, { 1, new[] { 2, 3 } }, { 4, new[] { 5 } } };
            Func<int, int[]> kids = n => children.TryGetValue(n, out var c) ? c : new int[0];
            var order = new List<int>();
            var depth = new Dictionary<int, int>();
            int skip = -1;
            var work = new HierarchyWorkQueue<int>();
            // The visitor records each node and its context and returns the child context, or -1
            // for the node to skip.
            void Step() => work.Step((n, ctx) => { order.Add(n); depth[n] = ctx; return n == skip ? -1 : ctx + 1; }, n => kids(n).Length, (n, i) => kids(n)[i]);
            // Steps until the queue empties, stopping after 100, and returns how many steps it
            // took.
            int Run() { int steps = 0; while (work.Pending && steps < 100) { Step(); steps++; } return steps; }
            work.Begin(0);
            // One step visits only the root.
            Step();
            Assert.Equal(new[] { 0 }, order);
            // Sixteen more steps finish a pre-order walk with depth as the context.
            Assert.Equal(16, Run());
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, order);
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 2 }, order.Select(n => depth[n]));
            order.Clear();
            // A negative return at node 1 skips 2 and 3 but not 1 itself.
            skip = 1;
            work.Begin(0);
            Run();
            Assert.Equal(new[] { 0, 1, 4, 5 }, order);
            order.Clear();
            work.Begin(0);
            Step();
            // Begin drops the pending work and restarts from 4.
            work.Begin(4);
            Run();
            Assert.Equal(new[] { 0, 4, 5 }, order);
        }

        [Fact]
        public void WorldCleanup_KeepsOnlyOccupiedSeats()
        {
            // A vehicle is kept only when the first flag is set and at least one of the other
            // three is.
            Assert.Equal(new[] { false, false, true, true, true }, new[] { WorldCleanupRules.PreserveVehicle(false, true, true, true),
                WorldCleanupRules.PreserveVehicle(true, false, false, false), WorldCleanupRules.PreserveVehicle(true, true, false, false),
                WorldCleanupRules.PreserveVehicle(true, false, true, false), WorldCleanupRules.PreserveVehicle(true, false, false, true) });
        }

        // ---- Menu plug-in deferral (J25) ----
        [Fact]
        public void DeferredMenu_ArenaRunHeldUntilPressAndReady()
        {
            var menu = new DeferredMenuStartup();
            // A non-arena start goes ahead: nothing waits and a press is refused.
            Assert.Equal(new[] { true, false, false }, new[] { menu.OnRunStarting(false, false), menu.Waiting, menu.Request(true) });
            // An arena start is held.
            Assert.Equal(new[] { false, true }, new[] { menu.OnRunStarting(true, false), menu.Waiting });
            // Only the first press returns true; each press toggles whether the menu opens on completion.
            Assert.Equal(new[] { false, true, false, false }, new[] { menu.Request(false), menu.Request(true), menu.Request(true), menu.Request(true) });
            // A repeated start of the held run is refused and keeps the state.
            Assert.Equal(new[] { false, true, true }, new[] { menu.OnRunStarting(true, false), menu.Waiting, menu.OnRunStarting(true, true) });
            // Complete(false) keeps waiting; Complete(true) releases the held run once, and a
            // second call has nothing to release.
            Assert.Equal(new[] { false, true, false, false }, new[] { menu.Complete(false), menu.Complete(true), menu.Waiting, menu.Complete(true) });
            menu.OnRunStarting(true, false);
            // A new held run takes the first press again; two presses cancel out, so completing
            // opens no menu.
            Assert.Equal(new[] { true, false, false }, new[] { menu.Request(true), menu.Request(true), menu.Complete(true) });
        }
    }
}
