/*
 * Times Run.Start and NetworkSession.BeginRun, plus each Action<Run> listener that Run.Start
 * invokes. Harmony prefixes record a Stopwatch timestamp, and finalizers pass it to End, which
 * logs the elapsed time and hands any exception back unchanged. A transpiler swaps Run.Start's
 * single Action<Run>.Invoke call for InvokeListeners, which times each listener through
 * StartupCallbacks and reports those taking at least 5 ms. When the plugin is inactive, listeners
 * run as one plain multicast call and the finalizers log nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace ArenaPvP
{
	internal static class ArenaStartupTiming
	{
		private static readonly Action<Delegate, double> report = (callback, milliseconds) =>
		{
			// Only listeners of 5 ms or more are logged. Each is named by its declaring type and
			// method, or by the module name for methods with no declaring type.
			if (milliseconds >= 5) Log("callback " + (callback.Method.DeclaringType == null ? callback.Method.Module.Name : callback.Method.DeclaringType.FullName) + "." + callback.Method.Name, milliseconds);
		};

		internal static void InvokeListeners(Action<Run> listeners, Run run)
		{
			if (!Plugin.Active) { listeners(run); return; }
			StartupCallbacks.Invoke(listeners, run, report);
		}

		internal static Exception End(string phase, long started, Exception error)
		{
			// Converts ticks to milliseconds. For example, 50,000 ticks at a frequency of
			// 10,000,000 gives 5.0 ms. A start of 0 means no timestamp was taken, so nothing is
			// logged.
			if (Plugin.Active && started != 0) Log(phase, (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
			// Returning the incoming exception makes Harmony rethrow it as is, and null stays
			// null, so timing never swallows or adds a failure.
			return error;
		}

		private static void Log(string phase, double milliseconds) => Plugin.Log("Arena startup [" + (NetworkServer.active ? "server" : "client") + "] " + phase + ": " + milliseconds.ToString("0.0") + " ms.");
	}

	[HarmonyPatch(typeof(Run), nameof(Run.Start))]
	internal static class TimeArenaRunStartup
	{
		private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();
		private static Exception Finalizer(long __state, Exception __exception) => Plugin.Active ? ArenaStartupTiming.End("native Run.Start", __state, __exception) : __exception;

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			// The delegate and its Run argument are already on the stack for Invoke, matching the
			// static InvokeListeners(Action<Run>, Run) exactly, so a plain call swap needs no
			// other IL change.
			var original = AccessTools.Method(typeof(Action<Run>), nameof(Action<Run>.Invoke));
			var replacement = AccessTools.Method(typeof(ArenaStartupTiming), nameof(ArenaStartupTiming.InvokeListeners));
			var count = 0;
			foreach (var instruction in instructions)
			{
				if (!instruction.Calls(original)) { yield return instruction; continue; }
				// Preserve Harmony branch labels/exception blocks on the replacement for the original instruction.
				var replacementInstruction = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
				replacementInstruction.labels.AddRange(instruction.labels);
				replacementInstruction.blocks.AddRange(instruction.blocks);
				count++;
				yield return replacementInstruction;
			}
			// Exactly one invocation must be replaced; throwing otherwise makes the patch fail
			// rather than leave listeners untimed or timed twice.
			if (count != 1) throw new InvalidOperationException("Native Run.Start callback invocation changed; cannot profile startup safely.");
		}
	}

	[HarmonyPatch(typeof(NetworkSession), nameof(NetworkSession.BeginRun))]
	internal static class TimeArenaSessionStartup
	{
		private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();
		private static Exception Finalizer(long __state, Exception __exception) => Plugin.Active ? ArenaStartupTiming.End("native NetworkSession.BeginRun", __state, __exception) : __exception;
	}

	internal static class StartupCallbacks
	{
		// Times each listener in order; an exception stops the rest and propagates, as the plain
		// multicast call would.
		internal static void Invoke(Action<Run> listeners, Run run, Action<Delegate, double> report)
		{
			foreach (Action<Run> listener in listeners.GetInvocationList())
			{
				long started = Stopwatch.GetTimestamp();
				listener(run);
				// Reported only after the listener returns normally, so a throwing listener is
				// never logged.
				report(listener, (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
			}
		}
	}
}
