/*
 * Runs the server-side king-of-the-hill objective for an arena match. Each Tick first finds flat
 * open ground near the spawn positions and places the focus on one spot. It then counts living red
 * and blue players in range and passes the counts to HillScore. When a side completes a charge,
 * the focus moves to a distant spot over a move period, and the match finishes once that side
 * reaches Target. View packages this state for display.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP;

internal sealed class ArenaHill
{
    /// <summary>
    /// Charge and Captures are indexed 0 for red and 1 for blue.
    /// </summary>
    internal HillScore Score { get; private set; } = new();
    /// <summary>
    /// Zero means the value has not yet been taken from the rules. The next active Tick fills it.
    /// </summary>
    internal int Target;
    private readonly List<Vector3> locations = [];
    private Vector3 from;
    private Vector3 to;
    /// <summary>
    /// Seconds left in a relocation. No charging happens while this is above zero.
    /// </summary>
    private float moving;
    private float retryAt;
    private bool ready;
    private bool contested;
    private SceneInfo scene;
    private System.Random random;

    internal void Reset()
    {
        Score = new();
        Target = 0;
        ready = contested = false;
        scene = null;
        moving = retryAt = 0f;
        locations.Clear();
        random = null;
    }

    internal void Tick(ArenaMatch match, float delta, bool canCharge)
    {
        if (!NetworkServer.active || !Plugin.Active || match.Rules.Mode != ArenaMode.KOTH) return;
        if (Target == 0) Target = match.Rules.FocusCaptures;
        if (!SceneInfo.instance) return;
        // A new scene invalidates the cached locations, so the search is redone.
        if (scene != SceneInfo.instance)
        {
            scene = SceneInfo.instance;
            ready = false;
            locations.Clear();
            retryAt = 0f;
        }
        if (!ready)
        {
            // A failed search is retried at most once per second of match clock.
            if (match.Clock < retryAt) return;
            retryAt = match.Clock + 1f;
            // Created once per Reset from the run seed mixed with a constant, so the picks follow
            // the run seed.
            random ??= new((int)Run.instance.seed ^ 0x48494C4C);
            locations.Clear();
            foreach (var spawn in match.SpawnPositions)
            {
                // Probes down 14 units from 5 above each spawn. Misses, and slopes whose normal
                // has y below 0.65, are skipped.
                if (!Physics.Raycast(spawn + Vector3.up * 5f, Vector3.down, out var hit, 14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f)
                    continue;
                var bottom = hit.point + Vector3.up * 2.5f;
                var top = hit.point + Vector3.up * 6f;
                // Rejects a point if a 2-radius capsule from 2.5 to 6 above it hits world
                // geometry, or if it lies within 10 units (100 squared) of an accepted point.
                if (Physics.CheckCapsule(bottom, top, 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || !locations.All(p => (p - hit.point).sqrMagnitude > 100f))
                    continue;
                locations.Add(hit.point);
            }
            if (locations.Count == 0) return;
            from = to = locations[random.Next(locations.Count)];
            moving = 0f;
            ready = true;
            Plugin.Log($"KOTH focus placed; {locations.Count} clear ground locations available.");
        }
        if (!canCharge)
            return;
        if (moving > 0f)
        {
            moving = Mathf.Max(0f, moving - delta);
            contested = false;
            return;
        }

        int red = 0, blue = 0;
        foreach (var player in match.AllPlayers)
        {
            if (!player.Connected || player.Dead || player.Side < 0 || !player.Master) continue;
            var body = player.Master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            var offset = body.footPosition - to;
            if (Mathf.Abs(offset.y) > 8f || new Vector2(offset.x, offset.z).sqrMagnitude > match.Rules.FocusRadius * match.Rules.FocusRadius)
                continue;
            // Needs line of sight from 2 above the focus to the body's core.
            if (Physics.Linecast(to + Vector3.up * 2f, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                continue;
            // Side 0 is red. Any other non-negative side counts as blue.
            if (player.Side == 0) red++; else blue++;
        }
        contested = red > 0 && blue > 0;
        var captured = Score.Tick(red, blue, delta, match.Rules.FocusChargeSeconds);
        // A negative result means no side completed a charge on this tick.
        if (captured < 0)
            return;
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"{(captured == 0 ? "Red" : "Blue")} team charged the Void Focus!" });
        from = to;
        // Prefers points at least twice FocusRadius away, compared as squared distance 4r².
        // Otherwise it takes the farthest point, which is the same point when only one exists.
        var candidates = locations.Where(p => (p - from).sqrMagnitude >= 4f * match.Rules.FocusRadius * match.Rules.FocusRadius).ToArray();
        if (candidates.Length > 0)
        {
            to = candidates[random.Next(candidates.Length)];
        }
        else
        {
            to = locations.OrderByDescending(p => (p - from).sqrMagnitude).First();
        }
        moving = match.Rules.FocusMoveSeconds;
        contested = false;
        if (Score.Captures[captured] >= Target)
            match.Finish();
        ArenaNetwork.SendSnapshots();
    }

    internal HillView View(MatchSettings rules)
    {
        // Clamped to at least 1, so Progress never receives a goal of zero.
        var goal = Math.Max(1, Target == 0 ? rules.FocusCaptures : Target);
        return new HillView
        {
            Ready = ready, Contested = contested, From = from, To = to, MoveRemaining = moving, MoveDuration = rules.FocusMoveSeconds, Radius = rules.FocusRadius,
            RedCharge = Score.Charge[0], BlueCharge = Score.Charge[1], RedCaptures = Score.Captures[0], BlueCaptures = Score.Captures[1], Target = goal,
            RedProgress = Score.Progress(0, goal), BlueProgress = Score.Progress(1, goal)
        };
    }
}
