/*
 * Changes the value that Seeker Reprieve's OnEnter reads as full health. In Arena the value
 * becomes full health plus full shield; otherwise it stays full health alone.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using UnityEngine;
using RoR2.CharacterAI;

#pragma warning disable CS0618
#pragma warning disable CS0109

namespace ArenaPvP {
	internal static class ReprieveBarrierRules {
		/// <summary>
		/// For example, 300 health and 100 shield give 400 in Arena and 300 otherwise.
		/// </summary>
		internal static float HealthBasis(bool arena, float health, float shield) {
			return arena ? health + shield : health;
		}
	}

	/// In Arena, Reprieve reads full health plus full shield; native Reprieve
	/// reads health alone.
	[HarmonyPatch(typeof(EntityStates.Seeker.Reprieve), nameof(EntityStates.Seeker.Reprieve.OnEnter))]
	internal static class ArenaReprieveBarrier {
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
			var original = AccessTools.PropertyGetter(typeof(HealthComponent), nameof(HealthComponent.fullHealth));
			var replacement = AccessTools.Method(typeof(ArenaReprieveBarrier), nameof(HealthBasis));
			int count = 0;
			foreach (var instruction in instructions) {
				if (!instruction.Calls(original)) {
					yield return instruction;
					continue;
				}
				count++;
				// The getter's HealthComponent instance is already on the stack, and this static
				// method takes it as its only argument, so a one-for-one swap keeps the stack
				// balanced. Patching fails unless exactly one getter call is found.
				var shieldBasis = new CodeInstruction(OpCodes.Call, replacement);
				shieldBasis.labels.AddRange(instruction.labels);
				shieldBasis.blocks.AddRange(instruction.blocks);
				yield return shieldBasis;
			}
			if (count != 1)
				throw new InvalidOperationException("Native Reprieve barrier calculation changed; cannot install the shield conversion fix safely.");
		}

		internal static float HealthBasis(HealthComponent health) {
			return Plugin.Active ? ReprieveBarrierRules.HealthBasis(true, health.fullHealth, health.fullShield) : health.fullHealth;
		}
	}


}
