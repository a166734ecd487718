/*
 * Holds helpers for catch-up credit math, change detection on the rendered choice list, queued
 * level-up experience, and a majority vote to continue or restart. Each keeps its own small state,
 * and callers drive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoR2;
using RoR2.UI;
using R2API;

namespace ArenaPvP {
	/// Catch-up credits fill the gap up to the least-items count, so held items
	/// cannot increase the entitlement.
	internal static class CatchupRules {
		/// <summary>
		/// With leastItems 10 and held 7 the result is 3; held 12 gives 0. Negative held counts as
		/// 0, and long math avoids overflow.
		/// </summary>
		internal static int Credits(int leastItems, int held) { return (int)Math.Max(0L, Math.Min(int.MaxValue, (long)leastItems - Math.Max(0, held))); }
		internal static int Total(int held, int outstanding) { return (int)Math.Min(int.MaxValue, (long)Math.Max(0, held) + Math.Max(0, outstanding)); }
	}

	/// Change-detects the rendered choice list.
	internal sealed class ChoiceListVersion {
		private int[] rendered;
		/// <summary>
		/// Null counts as an empty list, and the first call always reports a change. A clone is
		/// stored so that later edits to the caller's array are still detected.
		/// </summary>
		internal bool Update(int[] choices) {
			choices = choices ?? new int[0];
			bool unchanged = rendered != null && rendered.Length == choices.Length;
			for (int i = 0; unchanged && i < choices.Length; i++)
				if (rendered[i] != choices[i]) unchanged = false;
			if (unchanged) return false;
			rendered = (int[])choices.Clone();
			return true;
		}
	}

	/// Queues the experience between level thresholds while an item is held and
	/// awards each gap once the body is ready.
	internal sealed class LevelExperienceQueue {
		private readonly Queue<ulong> pending = new Queue<ulong>();
		internal int Count { get { return pending.Count; } }
		internal void Clear() { pending.Clear(); }

		/// <summary>
		/// For each level from previous (at least 1) up to current, the queue gets
		/// threshold(level+1) minus threshold(level). Previous 2 and current 4 queue the 2→3 and
		/// 3→4 gaps. Gaps that do not increase are skipped.
		/// </summary>
		internal void Record(int previous, int current, bool heldItem, Func<uint, ulong> threshold) {
			if (!heldItem) return;
			for (int level = Math.Max(1, previous); level < current; level++) {
				ulong cost = threshold((uint)level);
				ulong next = threshold((uint)(level + 1));
				if (next > cost) pending.Enqueue(next - cost);
			}
		}
		/// <summary>
		/// Gaps are awarded in the order recorded, and they stay queued while the body is not
		/// ready.
		/// </summary>
		internal void Drain(bool bodyReady, Action<ulong> award) {
			while (bodyReady && pending.Count > 0) award(pending.Dequeue());
		}
	}

	/// One vote per eligible player per round; a majority of the eligible players
	/// passes either continue or restart.
	internal sealed class ContinueBallot<T> {
		private readonly HashSet<T> eligible = new HashSet<T>();
		private readonly HashSet<T> votes = new HashSet<T>();
		private readonly HashSet<T> restartVotes = new HashSet<T>();
		internal uint Round { get; private set; }
		internal bool Open { get; private set; }
		internal int EligibleCount { get { return eligible.Count; } }
		internal int VoteCount { get { return votes.Count; } }
		internal int RestartVoteCount { get { return restartVotes.Count; } }
		/// <summary>
		/// A strict majority is needed: 4 eligible need 3, and 5 need 3. Passed also requires at
		/// least one eligible player.
		/// </summary>
		internal int Required { get { return eligible.Count == 0 ? 0 : eligible.Count / 2 + 1; } }
		internal bool Passed { get { return Open && eligible.Count > 0 && votes.Count >= Required; } }
		internal bool RestartPassed { get { return Open && eligible.Count > 0 && restartVotes.Count >= Required; } }

		/// <summary>
		/// Closing first wipes the old votes, and bumping Round makes SetVote reject votes tagged
		/// with an earlier round.
		/// </summary>
		internal void Begin(IEnumerable<T> players) {
			Close();
			Round++;
			// Round zero is skipped when the counter wraps.
			if (Round == 0) Round++;
			Open = true;
			Refresh(players);
		}
		internal void Refresh(IEnumerable<T> players) {
			eligible.Clear();
			// When the ballot is closed, eligible stays empty. Votes from players who are no
			// longer eligible are dropped.
			if (Open) foreach (var p in players) eligible.Add(p);
			votes.RemoveWhere(v => !eligible.Contains(v));
			restartVotes.RemoveWhere(v => !eligible.Contains(v));
		}
		internal bool CanVote(T player) { return Open && eligible.Contains(player); }
		internal bool HasVoted(T player) { return Open && votes.Contains(player); }
		internal bool HasRestartVoted(T player) { return Open && restartVotes.Contains(player); }
		internal bool SetVote(T player, uint round, bool support, bool restart = false) {
			if (!Open || round != Round || !eligible.Contains(player)) return false;
			var target = restart ? restartVotes : votes;
			var other = restart ? votes : restartVotes;
			// Continue and restart exclude each other, so supporting one removes the other.
			// Withdrawing affects only the named choice. The return value tells whether any set
			// changed.
			bool changed = support ? target.Add(player) : target.Remove(player);
			if (support) changed |= other.Remove(player);
			return changed;
		}
		internal void Close() {
			Open = false;
			eligible.Clear(); votes.Clear(); restartVotes.Clear();
		}
	}
}
