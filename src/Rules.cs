/*
 * Holds arena rule calculations as plain functions with no engine calls: map vote tallying, level
 * caps, respawn gating, scrap batch limits and continued-match targets. RewardQueue is the only
 * type with state. Offers enter through Enqueue and leave only from the head through TryConsume,
 * up to twelve pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArenaPvP
{
    public static class MapVotingRules
    {
        /// <summary>
        /// Works on a copy with the default map swapped to the front. Because the tie picker here
        /// always returns 0, the default wins any tie it is part of. For example, eligible [3,5,7]
        /// with default 7 and no ballots orders to [7,5,3], so all three tie at 0 and 7 is
        /// returned.
        /// </summary>
        public static int Preview(int[] eligible, int[] ballots, int defaultMap)
        {
            if (eligible.Length == 0) return -1;
            var ordered = (int[])eligible.Clone();
            var defaultIndex = Array.IndexOf(ordered, defaultMap);
            if (defaultIndex > 0) { var original = ordered[0]; ordered[0] = ordered[defaultIndex]; ordered[defaultIndex] = original; }
            return Select(ordered, ballots, _ => 0);
        }

        /// <summary>
        /// Ballots for maps that are not eligible are ignored. Leaders are kept in eligible order,
        /// and chooseTie receives their count and must return an index within it. For example,
        /// eligible [1,2,3] with ballots [2,3,3,9] gives 3 two votes, so 3 wins alone.
        /// </summary>
        public static int Select(int[] eligible, int[] ballots, Func<int, int> chooseTie)
        {
            if (eligible.Length == 0) return -1;
            var votes = new Dictionary<int, int>();
            foreach (var map in eligible) votes[map] = 0;
            foreach (var map in ballots)
                if (votes.ContainsKey(map)) votes[map]++;
            var top = -1;
            var leaders = new List<int>();
            foreach (var map in eligible)
            {
                if (votes[map] > top) { top = votes[map]; leaders.Clear(); }
                if (votes[map] == top) leaders.Add(map);
            }
            return leaders[chooseTie(leaders.Count)];
        }
    }

    public static class ArenaRules
    {
        public static int RandomLevel(float elapsed, float interval, int maximum, bool enabled)
            => enabled ? LevelCap(elapsed, 1, interval, 1, maximum) : 1;

        public static bool IsUserPresent(bool serverActive, bool isLocalUser, bool hasClientConnection)
            => hasClientConnection || (serverActive && isLocalUser);

        public static bool IsMatchSettingGroup(string section)
            => section == "01 General" || section == "02 FFA" || section == "03 Teams" || section == "04 KOTH";

        /// <summary>
        /// Automatic scrapping is limited only by the request. Manual scrapping is also limited by
        /// the space left in the reward queue. For example, requested 5 with 10 pending leaves 12 -
        /// 10 = 2. Negative inputs count as 0.
        /// </summary>
        public static int ScrapBatchLimit(int requested, int pending, bool automatic, bool rewardAvailable)
        {
            if (!rewardAvailable) return 0;
            var reserve = automatic ? Math.Max(0, requested) : Math.Max(0, RewardQueue.MaximumPending - Math.Max(0, pending));
            return Math.Min(Math.Max(0, requested), reserve);
        }

        /// <summary>
        /// The target is raised to at least the leader's kills, then 20 is added. Working in long
        /// makes the result stop at int.MaxValue instead of wrapping. For example, target 30 with
        /// the leader at 35 gives 55.
        /// </summary>
        public static int ContinuedKillTarget(int currentTarget, int leaderKills)
            => (int)Math.Min(int.MaxValue, (long)Math.Max(0, Math.Max(currentTarget, leaderKills)) + 20L);

        public static float ContinuedDeadline(float elapsed, float duration)
            => duration > 0f ? Math.Max(0f, elapsed) + duration : 0f;

        /// <summary>
        /// initial is clamped to between 1 and maximum, with 1 winning when maximum is below 1. A
        /// non-positive interval or NaN elapsed returns it unchanged. For example, elapsed 125 with
        /// interval 60, step 1 and initial 1 gives floor(2.08) = 2 steps, so level 3, capped at
        /// maximum.
        /// </summary>
        public static int LevelCap(double elapsed, int initial, double interval, int step, int maximum)
        {
            initial = Math.Max(1, Math.Min(initial, maximum));
            if (interval <= 0 || double.IsNaN(elapsed)) return initial;
            var increments = Math.Floor(Math.Max(0, elapsed) / interval) * Math.Max(0, step);
            return (int)Math.Min(maximum, initial + increments);
        }

        public static bool CanRespawn(RespawnRule rule, bool choiceRequired, bool choiceComplete, double now, double readyAt)
        {
            var elapsed = now >= readyAt;
            // The choice only gates respawn when it is required and the rule isn't Timer.
            if (!choiceRequired || rule == RespawnRule.Timer) return elapsed;
            return choiceComplete && elapsed;
        }
    }

    public sealed class RewardOffer
    {
        public uint Id;
        public bool GatesRespawn;
        public bool Catchup;
        public int[] Items = Array.Empty<int>();
        public int ScrapTier = -1;
    }

    public sealed class RewardQueue
    {
        public const int MaximumPending = 12;
        private readonly List<RewardOffer> offers = new List<RewardOffer>();
        public int Count => offers.Count;
        public RewardOffer First => Count == 0 ? null : offers[0];
        /// <summary>
        /// Rises with each accepted offer and skips 0 when it wraps, so 0 appears only after
        /// construction or Clear.
        /// </summary>
        public uint ArrivalRevision { get; private set; }
        public int ReturnedCatchup { get; private set; }
        public int PendingCatchup => offers.FindAll(o => o.Catchup).Count;
        public int TakeReturnedCatchup() { var count = ReturnedCatchup; ReturnedCatchup = 0; return count; }

        public void Clear()
        {
            offers.Clear();
            ArrivalRevision = 0;
            ReturnedCatchup = 0;
        }

        /// <summary>
        /// Respawn-gating offers always go to the front. When the queue is full, the last offer is
        /// evicted first, and it is counted in ReturnedCatchup if it was a catch-up offer. Other
        /// offers are appended, and they are refused with false when the queue already holds 12.
        /// </summary>
        public bool Enqueue(RewardOffer offer)
        {
            if (offer.GatesRespawn)
            {
                if (Count >= MaximumPending)
                {
                    if (offers[Count - 1].Catchup) ReturnedCatchup++;
                    offers.RemoveAt(Count - 1);
                }
                // A death's next respawn is more urgent than unrelated older loot.
                offers.Insert(0, offer);
                AdvanceArrival();
                return true;
            }
            if (Count >= MaximumPending) return false;
            offers.Add(offer);
            AdvanceArrival();
            return true;
        }

        private void AdvanceArrival()
        {
            ArrivalRevision++;
            if (ArrivalRevision == 0) ArrivalRevision = 1;
        }

        /// <summary>
        /// Only the head offer can be consumed, and only with its id. A selection of -1 takes a
        /// level and needs mayLevel. Any other selection must be one of the head's items and must
        /// pass canGrant if one is given. When ScrapTier is 0 or more, the selection must also map
        /// to that tier through tierOf, and a missing tierOf rejects it.
        /// </summary>
        public bool TryConsume(uint id, int selection, bool mayLevel, out RewardOffer consumed,
            Func<int, int> tierOf = null, Func<int, bool> canGrant = null)
        {
            consumed = null;
            var head = First;
            if (head == null || head.Id != id) return false;
            var valid = selection == -1 ? mayLevel : Array.IndexOf(head.Items, selection) >= 0;
            if (valid && selection != -1 && canGrant != null) valid = canGrant(selection);
            if (valid && selection != -1 && head.ScrapTier >= 0) valid = tierOf != null && tierOf(selection) == head.ScrapTier;
            if (!valid) return false;
            consumed = head;
            offers.RemoveAt(0);
            return true;
        }
    }
}
