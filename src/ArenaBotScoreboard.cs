/*
 * Adds inventory rows for Arena bots to the native scoreboard and keeps them in step with the
 * current match. After each native Rebuild, the postfix attaches one ArenaBotScoreboard to the
 * controller and has it refresh with reordering. From then on, Update refreshes it four times a
 * second. Rows are keyed by the bot master's network id and built from the controller's own strip
 * prefab. They are destroyed when their bot leaves the match view or the plugin turns inactive.
 * While that component exists, selecting the first strip bypasses the vanilla method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ArenaPvP
{
    // The vanilla scoreboard instantiates inventory strips only for canonical PlayerCharacterMasterControllers.
    // Arena bots are server-owned CharacterMasters, so expose their inventories without adding
    // disconnected profiles or another UI layer.
    [HarmonyPatch(typeof(ScoreboardController), "Rebuild")]
    static class AddArenaBotInventoryRows
    {
        static void Postfix(ScoreboardController __instance)
        {
            // When the plugin is inactive no component is added, and an existing one clears its
            // own rows in Update.
            if (!Plugin.Active) return;
            var overlay = __instance.GetComponent<ArenaBotScoreboard>();
            // Reusing the component already on the controller keeps one overlay and one set of
            // rows per scoreboard across rebuilds.
            if (!overlay) overlay = __instance.gameObject.AddComponent<ArenaBotScoreboard>();
            overlay.NativeRebuilt(__instance);
        }
    }

    // While bot rows are present, select the first strip in the container directly instead of
    // running the vanilla selection.
    [HarmonyPatch(typeof(ScoreboardController), "SelectFirstScoreboardStrip")]
    static class SelectArenaInventoryRow
    {
        static bool Prefix(ScoreboardController __instance, MPEventSystem ___eventSystem)
        {
            // Returning true runs the vanilla selection. Past this point the vanilla method is
            // skipped even when no strip or event system was found.
            if (!Plugin.Active || !__instance.GetComponent<ArenaBotScoreboard>()) return true;
            // GetComponentInChildren skips inactive objects by default, so rows deactivated before
            // their deferred destruction are never selected.
            var strip = __instance.container
                ? __instance.container.GetComponentInChildren<ScoreboardStrip>() : null;
            if (strip && ___eventSystem)
                ___eventSystem.SetSelectedObject(strip.gameObject);
            return false;
        }
    }

    internal sealed class ArenaBotScoreboard : MonoBehaviour
    {
        ScoreboardController controller;
        /// <summary>
        /// Live rows keyed by the bot master's NetworkInstanceId value; present and removed are
        /// scratch collections cleared on each refresh.
        /// </summary>
        readonly Dictionary<uint, ScoreboardStrip> rows = new Dictionary<uint, ScoreboardStrip>();
        readonly HashSet<uint> present = new HashSet<uint>();
        readonly List<uint> removed = new List<uint>();
        float nextRefresh;

        internal void NativeRebuilt(ScoreboardController source)
        {
            controller = source;
            // Passing true moves bot rows to the end of the container, after the strips the native
            // rebuild just created.
            Refresh(true);
        }
        void Update()
        {
            if (!Plugin.Active) { Clear(); return; }
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .25f;
            Refresh(false);
        }
        void Refresh(bool rebuildOrder)
        {
            if (!Plugin.Active || !controller || !controller.container || !controller.stripPrefab) return;
            var match = ArenaUI.Instance ? ArenaUI.Instance.CurrentMatch : null;
            present.Clear();
            if (match?.Players != null)
            {
                foreach (var view in match.Players)
                {
                    // Only online bots with a nonzero master id get a row, and present.Add drops a
                    // second view with the same id in the same pass.
                    if (!view.IsBot || !view.Online || view.MasterId == 0
                        || !present.Add(view.MasterId)) continue;
                    if (!rows.TryGetValue(view.MasterId, out var strip) || !strip)
                    {
                        // A row missing from rows or already destroyed is rebuilt. The master is
                        // looked up among server objects on the host and among client-scene
                        // objects elsewhere. A bot whose master or inventory isn't found gets no
                        // row until a later refresh finds it.
                        var server = NetworkServer.active;
                        var id = new NetworkInstanceId(view.MasterId);
                        var masterObject = server ? NetworkServer.FindLocalObject(id)
                            : ClientScene.FindLocalObject(id);
                        var master = masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
                        if (!master || !master.inventory) continue;
                        var row = Instantiate(controller.stripPrefab, controller.container, false);
                        row.name = "Arena bot inventory " + view.MasterId;
                        strip = row.GetComponent<ScoreboardStrip>();
                        if (!strip) { Destroy(row); continue; }
                        // Bots have no user profile; hide the avatar instead of requesting one.
                        if (strip.userAvatar)
                        {
                            strip.userAvatar.enabled = false;
                            if (strip.userAvatar.GetComponent<RawImage>() is RawImage raw) raw.enabled = false;
                        }
                        strip.SetMaster(master);
                        rows[view.MasterId] = strip;
                    }
                    // The label is rewritten on every refresh, so a renamed bot updates within a
                    // quarter second.
                    if (strip.nameLabel) strip.nameLabel.text = ArenaMatch.SafeName(view.Name);
                    if (rebuildOrder) strip.transform.SetAsLastSibling();
                }
            }

            removed.Clear();
            // Ids are collected first and removed afterwards, since a Dictionary can't change
            // while it is being enumerated.
            foreach (var entry in rows)
                if (!present.Contains(entry.Key) || !entry.Value) removed.Add(entry.Key);
            foreach (var id in removed)
            {
                var strip = rows[id];
                if (strip)
                {
                    // Destroy only takes effect at the end of the frame, so deactivating first
                    // takes the row out of layout and selection at once.
                    strip.gameObject.SetActive(false);
                    Destroy(strip.gameObject);
                }
                rows.Remove(id);
            }
        }
        void Clear()
        {
            foreach (var strip in rows.Values)
                if (strip)
                {
                    strip.gameObject.SetActive(false);
                    Destroy(strip.gameObject);
                }
            rows.Clear();
            present.Clear();
            removed.Clear();
        }
        void OnDisable() { Clear(); }
        void OnDestroy() { Clear(); }
    }
}
