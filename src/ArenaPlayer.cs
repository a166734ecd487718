/*
 * Per-participant match state for one human or bot: identity, team side, score, death and choice
 * flags, catch-up bookkeeping and reward queues, read and written by ArenaMatch.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
namespace ArenaPvP
{
    internal sealed class ArenaPlayer
    {
        /// <summary>
        /// A record is a bot exactly when its ordinal is non-negative; humans keep -1.
        /// </summary>
        internal bool IsBot { get { return BotOrdinal >= 0; } }
        internal int BotOrdinal = -1;
        internal NetworkUser User; internal CharacterMaster BotMaster; internal bool BotRemoved;
        internal BotBuildKind BotBuild;
        internal int BotRewards;
        internal string Name;
        /// <summary>
        /// Side -1 means no team, as in FFA.
        /// </summary>
        internal int Level = 1, Side = -1;
        internal int Kills, Deaths;
        internal bool ClearDots;
        internal bool InitialGranted, Dead;
        internal bool ChoiceRequired, ChoiceComplete;
        internal bool LateEntrant;
        internal bool CatchupPrepared;
        internal int CatchupRemaining;
        internal int CatchupTarget;
        // Catch-up still owed, counting pending and returned catch-up rewards.
        internal int CatchupOutstanding { get { return CatchupRules.Total(CatchupRemaining, Rewards.PendingCatchup + Rewards.ReturnedCatchup); } }
        internal int PendingRewards
        {
            get { return CatchupRules.Total(Rewards.Count, CatchupRules.Total(CatchupRemaining, Rewards.ReturnedCatchup)); }
        }
        /// <summary>
        /// Bots get an id computed from their ordinal, humans their network id, and a record with
        /// no user gets 0.
        /// </summary>
        internal uint UserId { get { return IsBot ? unchecked((uint)(-268435456 + BotOrdinal)) : User ? User.netId.Value : 0u; } }
        internal CharacterMaster Master { get { return IsBot ? BotMaster : User ? User.master : null; } }
        /// <summary>
        /// Bots count as connected until removed or their master is gone; humans count while
        /// present and participating.
        /// </summary>
        internal bool Connected { get { return IsBot ? (!BotRemoved && BotMaster) : ArenaNetwork.IsUserPresent(User) && User.isParticipating; } }
        internal float RespawnAt;
        internal float ProtectionUntil;
        internal readonly BurstGuard Burst = new BurstGuard();
        internal float LastHitTime = -100f;
        internal uint LastAttacker;
        internal int LastBody;
        internal float LastRequest = -100f;
        internal readonly RewardQueue Rewards = new RewardQueue();
        internal readonly LevelExperienceQueue BeadExperience = new LevelExperienceQueue();
    }
}
