/*
 * Harmony rewrites GenericPickupController.HandlePickupMessage so that its single
 * Chat.AddPickupMessage call goes to AddPickupMessage below, with the method's CharacterMaster
 * local passed as an extra last argument. At runtime the native message is kept when the plugin is
 * inactive or there is no master. A master with a network user gets a player pickup message bound
 * to that user. A master with no user and no body is named from the player list of ArenaUI's
 * current match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ArenaPvP {
	/// Targets the pickup's native collector for Arena chat without changing
	/// which body owns the item.
	[HarmonyPatch(typeof(GenericPickupController), "HandlePickupMessage")]
	internal static class ArenaPickupChatIdentity {
		/// <summary>
		/// Bound once to the single-parameter Chat.AddMessage overload, so each message below is
		/// posted through that overload.
		/// </summary>
		private static readonly Action<ChatMessageBase> addMessage = (Action<ChatMessageBase>)Delegate.CreateDelegate(
			typeof(Action<ChatMessageBase>),
			AccessTools.Method(typeof(Chat), nameof(Chat.AddMessage), new [] { typeof(ChatMessageBase) }));

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
			var masters = __originalMethod.GetMethodBody().LocalVariables
				.Where(v => v.LocalType == typeof(CharacterMaster)).ToArray();
			// Patching throws unless there is exactly one CharacterMaster local, so an ambiguous
			// local is never loaded.
			if (masters.Length != 1)
				throw new InvalidOperationException("Native pickup master local changed; cannot preserve Arena chat identity safely.");
			var original = AccessTools.Method(typeof(Chat), nameof(Chat.AddPickupMessage),
				new [] { typeof(CharacterBody), typeof(string), typeof(Color32), typeof(uint), typeof(string) });
			var replacement = AccessTools.Method(typeof(ArenaPickupChatIdentity), nameof(AddPickupMessage));
			int count = 0;
			foreach (var instruction in instructions) {
				if (!instruction.Calls(original)) {
					yield return instruction;
					continue;
				}
				count++;
				// The original call's five arguments are already on the stack, so loading the
				// master here fills the replacement's sixth parameter. Copying labels and blocks
				// means branches that targeted the old call land on this load instead.
				var master = new CodeInstruction(OpCodes.Ldloc, (short)masters[0].LocalIndex);
				master.labels.AddRange(instruction.labels);
				master.blocks.AddRange(instruction.blocks);
				yield return master;
				yield return new CodeInstruction(OpCodes.Call, replacement);
			}
			// This check runs only after Harmony has consumed every instruction, so zero or
			// several matching calls make the patch fail.
			if (count != 1)
				throw new InvalidOperationException("Native pickup chat call changed; cannot preserve Arena chat identity safely.");
		}

		/// <summary>
		/// The first five parameters match the native call in the same order, which lets the
		/// transpiler swap the call without reordering the stack.
		/// </summary>
		internal static void AddPickupMessage(CharacterBody body, string token, Color32 color, uint quantity, string format, CharacterMaster master) {
			if (!Plugin.Active || !master) {
				Chat.AddPickupMessage(body, token, color, quantity, format);
				return;
			}

			// Live owners keep their authoritative native user identity. Captured bodies retain
			// only the stable master id, so ArenaUI owns their immutable display-name snapshot.
			var identity = master.playerCharacterMasterController;
			var user = identity ? identity.networkUser : null;
			if (user) {
				addMessage(new Chat.PlayerPickupChatMessage {
					subjectAsNetworkUser = user,
					baseToken = "PLAYER_PICKUP",
					pickupToken = token,
					pickupColor = color,
					pickupQuantity = quantity,
					pickupFormat = format
				});
				return;
			}

			string name = null;
			var view = ArenaUI.Instance ? ArenaUI.Instance.CurrentMatch : null;
			var player = view != null && view.Players != null ? view.Players.FirstOrDefault(p => p.MasterId == master.netId.Value) : null;
			if (player != null) name = player.Name;

			// A body that still exists, or a missing name, sends the native message.
			if (string.IsNullOrEmpty(name) || body) {
				Chat.AddPickupMessage(body, token, color, quantity, format);
				return;
			}
			string item = Language.GetString(token);
			// The localized item name is wrapped by the format token when one is given. The
			// quantity suffix is empty for 1 and reads "(3)" for 3. The name is escaped so
			// rich-text tags inside it are not rendered.
			if (!string.IsNullOrWhiteSpace(format)) item = Language.GetStringFormatted(format, item);
			addMessage(new Chat.SimpleChatMessage {
				baseToken = "PLAYER_PICKUP",
				paramTokens = new [] { Util.EscapeRichTextForTextMeshPro(name), Util.GenerateColoredString(item, color), quantity == 1 ? "" : "(" + quantity + ")" }
			});
		}
	}


}
