/*
 * Holds Arena rule objects that take plain values and return decisions, with no game calls of
 * their own. They cover when the reward menu should open, config key layout, preset name
 * migration, per-item grant limits, minor pickup access, a low-health burst floor, team balancing,
 * hill capture scoring, and double-tap detection. Callers feed them observations each tick or
 * event and act on what they return.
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
	/// Tracks the validated presentation of the host-selected command choices.
	public sealed class RewardMenuArrival {
		private uint offer;
		private uint revision;
		private bool waiting;
		private bool enabled;
		public bool Requested { get; private set; }

		public void Reset() { offer = revision = 0; waiting = enabled = Requested = false; }
		public void Dismiss() { Requested = false; }
		/// <summary>
		/// A request opens in three cases: a required choice newly appears or its offer changes;
		/// auto-open or warmup sees a new offer or arrival revision; or auto-open has just been
		/// turned on. A finished state or offer 0 always clears the request. All inputs are stored
		/// as the baseline for the next call.
		/// </summary>
		public void Observe(uint currentOffer, uint arrivalRevision, bool required, bool warmup, bool autoOpen, bool finished) {
			bool changed = currentOffer != offer;
			bool repeated = arrivalRevision != revision;
			if (finished || currentOffer == 0u) Requested = false;
			else if ((required && (!waiting || changed))
				|| ((autoOpen || warmup) && (changed || repeated || (autoOpen && !enabled))))
				Requested = true;
			offer = currentOffer;
			revision = arrivalRevision;
			waiting = required;
			enabled = autoOpen;
		}
		/// <summary>
		/// While a modal blocks, the request stays pending and is taken on a later call.
		/// </summary>
		public bool TakeRequest(bool modalBlocked) {
			if (!Requested || modalBlocked) return false;
			Requested = false;
			return true;
		}
	}

	/// Keeps the public config organized without changing their stable section/key identities.
	public static class SettingsLayout {
		public const string General = "01 General";
		public const string Controls = "05 Controls";

		public static string Profile(ArenaMode mode) {
			switch (mode) {
				case ArenaMode.FFA: return "02 FFA";
				case ArenaMode.Teams: return "03 Teams";
				case ArenaMode.KOTH: return "04 KOTH";
				default: throw new ArgumentOutOfRangeException("mode");
			}
		}
		/// <summary>
		/// Key("02 FFA", "Lives") gives "02 FFA / Lives". Section and Title split at the first
		/// separator. A key without a separator has Section "" and Title equal to the whole key.
		/// </summary>
		public static string Key(string section, string name) { return section + " / " + name; }
		public static string Section(string key) { int i = key.IndexOf(" / ", StringComparison.Ordinal); return i < 0 ? "" : key.Substring(0, i); }
		public static string Title(string key) { int i = key.IndexOf(" / ", StringComparison.Ordinal); return i < 0 ? key : key.Substring(i + 3); }
	}

	/// Migrates the older preset spelling to the current name.
	public static class SelectionNames {
		public static string Normalize(string name) {
			return string.Equals(name, "WeightedEssence", StringComparison.OrdinalIgnoreCase) ? "Weighted" : name;
		}
	}

	/// Persistent host-wide item blacklist and limits, stored comma separated:
	/// a bare name is blocked, name=N allows up to N, an absent name is unlimited.
	public sealed class BlacklistSelection {
		private readonly Dictionary<string, int> entries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// "Name=3" allows 3 and a bare "Name" blocks. An entry whose text after the last '=' is
		/// not a positive integer is stored whole as a blocked name. When a name repeats, the later
		/// entry wins, compared without regard to case.
		/// </summary>
		public BlacklistSelection(string saved) {
			foreach (string entry in (saved ?? "").Split(',')) {
				string value = entry.Trim();
				if (value.Length == 0) continue;
				int split = value.LastIndexOf('=');
				int limit;
				if (split > 0 && int.TryParse(value.Substring(split + 1), out limit) && limit > 0)
					entries[value.Substring(0, split).Trim()] = limit;
				else entries[value] = 0;
			}
		}

		/// <summary>
		/// Returns -1 when unlimited, 0 when blocked, and a positive number as the cap.
		/// </summary>
		public int Limit(string name) {
			int limit;
			return entries.TryGetValue(name, out limit) ? limit : -1;
		}
		public bool Contains(string name) { return Limit(name) == 0; }
		public void Toggle(string name) {
			if (Contains(name)) entries.Remove(name);
			else entries[name] = 0;
		}
		/// <summary>
		/// An absent or blocked name starts from 0, so +1 gives a cap of 1. A cap reaching 0 or
		/// below removes the name, which makes it unlimited rather than blocked. The long
		/// arithmetic saturates at int.MaxValue.
		/// </summary>
		public void Adjust(string name, int change) {
			int current = Limit(name);
			long next = (long)Math.Max(0, current) + change;
			if (next <= 0) entries.Remove(name);
			else entries[name] = (int)Math.Min(int.MaxValue, next);
		}
		/// <summary>
		/// With a cap of 2, owned 1 gives true and owned 2 gives false. A blocked name always gives
		/// false, and negative owned counts as 0.
		/// </summary>
		public bool CanGrant(string name, long owned) {
			int limit = Limit(name);
			return limit < 0 || Math.Max(0L, owned) < limit;
		}
		/// <summary>
		/// Names are sorted without regard to case, and the format matches what the constructor
		/// parses.
		/// </summary>
		public string Serialize() {
			var names = new List<string>(entries.Keys);
			names.Sort(StringComparer.OrdinalIgnoreCase);
			return string.Join(",", names.ConvertAll(delegate(string name) {
				return entries[name] <= 0 ? name : name + "=" + entries[name];
			}).ToArray());
		}
	}

	/// Decides whether an Arena player may collect a minor pickup.
	/// Collectors outside the Arena are always refused.
	public static class MinorPickupRules {
		public static bool CanCollect(bool owned, int ownerTeam, int filterTeam, int collectorTeam,
			bool vanillaPlayerFilter, bool arenaCollector) {
			if (!arenaCollector) return false;
			// An owned pickup goes only to the owner's team. An unowned one passes the vanilla
			// filter or a matching filter team.
			return owned ? ownerTeam == collectorTeam : vanillaPlayerFilter || filterTeam == collectorTeam;
		}
	}

	/// Arms when the player reaches 90% of max health. While armed, a drop below
	/// 10% of max health is floored there and opens a protection window.
	public sealed class BurstGuard {
		private bool armed;
		public double Until { get; private set; }
		public bool Protected(double now) { return now < Until; }
		public void Reset() { armed = false; Until = 0d; }
		public void Observe(double now, float fraction) {
			// No re-arming during the protection window.
			if (!Protected(now) && fraction >= 0.9f) armed = true;
		}
		/// <summary>
		/// With maximum 200 and current 150, the floor is 20. A proposed value of 5 becomes 20,
		/// disarms the guard and opens the window. While the window lasts, drops are still floored
		/// without retriggering. When current is already below the floor, current itself is the
		/// floor.
		/// </summary>
		public float Clamp(double now, float proposed, float current, float maximum, float seconds, out bool triggered) {
			triggered = false;
			if (!armed && !Protected(now)) return proposed;
			float floor = Math.Min(current, Math.Max(1f, maximum * 0.1f));
			if (proposed >= floor) return proposed;
			if (armed) { armed = false; Until = now + seconds; triggered = true; }
			return floor;
		}
	}

	/// Maintains an auto-balanced, even side count while assigning every present
	/// member to a side.
	public sealed class BalancedTeams<T> {
		private readonly Dictionary<T, int> teams = new Dictionary<T, int>();
		public int Side(T id) { int side; return teams.TryGetValue(id, out side) ? side : -1; }
		public void Clear() { teams.Clear(); }
		/// <summary>
		/// Members are first placed on the smaller side. Then, scanning from the end of the array,
		/// members of the larger side are moved until the sides differ by at most 1. For example, 4
		/// red and 1 blue become 3 and 2.
		/// </summary>
		public void Balance(T[] present) {
			AssignPresent(present);
			int red = 0, blue = 0;
			foreach (T id in present) { int s = Side(id); if (s == 0) red++; else if (s == 1) blue++; }
			for (int i = present.Length - 1; i >= 0 && Math.Abs(red - blue) > 1; i--) {
				int from = red > blue ? 0 : 1;
				if (Side(present[i]) != from) continue;
				teams[present[i]] = 1 - from;
				if (from == 0) { red--; blue++; } else { blue--; red++; }
			}
		}
		/// <summary>
		/// Side 0 is red and side 1 is blue. Unassigned members join the smaller side, and ties go
		/// to red. The offsets count members held outside present.
		/// </summary>
		public void AssignPresent(T[] present, int redOffset = 0, int blueOffset = 0) {
			int red = redOffset, blue = blueOffset;
			foreach (T id in present) { int s = Side(id); if (s == 0) red++; else if (s == 1) blue++; }
			foreach (T id in present) if (Side(id) < 0) { int s = red > blue ? 1 : 0; teams[id] = s; if (s == 0) red++; else blue++; }
		}
	}

	/// Independent red and blue capture progress. Team sizes do not affect output.
	public sealed class HillScore {
		public readonly int[] Captures = new int[2];
		public readonly float[] Charge = new float[2];
		/// <summary>
		/// Only an uncontested hill charges; a contested or empty hill returns -1. With seconds 10
		/// and delta 0.5, charge rises 0.05 per tick, so after 20 ticks it scores, resets and
		/// returns the side. The other side's charge is left unchanged.
		/// </summary>
		public int Tick(int red, int blue, float delta, float seconds) {
			if ((red > 0 && blue > 0) || (red <= 0 && blue <= 0) || delta <= 0f || seconds <= 0f) return -1;
			int side = red > 0 ? 0 : 1; Charge[side] = Math.Min(1f, Charge[side] + delta / seconds);
			if (Charge[side] < 1f) return -1; Captures[side]++; Charge[side] = 0f; return side;
		}
		public float Progress(int side, int target) {
			// With 2 captures, 0.5 charge and target 5, the result is 0.5. An invalid side or a
			// target of 0 or below gives 0.
			return side >= 0 && side <= 1 && target > 0 ? Math.Max(0f, Math.Min(1f, (Captures[side] + Charge[side]) / target)) : 0;
		}
		public static int ContinuedTarget(int target, int red, int blue, int increment) {
			// Target 5, red 5, blue 3 and increment 2 give 7. An increment of 0 or below counts as
			// 1.
			return (int)Math.Min(int.MaxValue, (long)Math.Max(target, Math.Max(red, blue)) + Math.Max(1, increment));
		}
	}

	/// Detects two press-and-release taps within a short window while a menu is open.
	internal sealed class DoubleTapRelease {
		const double WindowSeconds = 0.6;
		private bool active, wasHeld, awaitingRelease, firstTap;
		private double firstReleasedAt;
		/// <summary>
		/// The first call after the menu opens only records the held state, so a button already
		/// held then does not count as a press. A tap is a press followed by a release. A second
		/// release within 0.6 s of the first returns true and resets.
		/// </summary>
		internal bool Update(bool menuOpen, bool held, double now) {
			if (!menuOpen) { Reset(); return false; }
			if (!active) { active = true; wasHeld = held; return false; }
			if (firstTap && now - firstReleasedAt > WindowSeconds) firstTap = false;
			bool press = held && !wasHeld, release = !held && wasHeld;
			wasHeld = held;
			if (press) awaitingRelease = true;
			if (!release || !awaitingRelease) return false;
			awaitingRelease = false;
			if (firstTap) { Reset(); return true; }
			firstTap = true; firstReleasedAt = now; return false;
		}
		internal void Reset() { active = wasHeld = awaitingRelease = firstTap = false; firstReleasedAt = 0; }
	}

}
