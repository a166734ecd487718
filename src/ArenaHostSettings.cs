/*
 * Lets clients in a selected Arena lobby read the host's match rules. The server captures every
 * match setting into a HostSettingsView, turns it into JSON, encodes it with SettingsSnapshotCodec
 * and sends it when a client asks. The client validates the decoded view before storing it in
 * ClientView. Each request carries the revision the client already holds, so the server replies
 * only when MatchRevision differs, and it reuses one encoded string per revision. TryEdit changes
 * a rule on the server, and Clear resets all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP {
    // Host authority for match rules is revision-gated.
    internal static class ArenaHostSettings {
        internal const short RequestId = 28676;
        internal const short ViewId = 28677;
        internal static HostSettingsView ClientView;
        /// <summary>
        /// Time of the last accepted request for each user net id, in unscaled seconds, used to
        /// throttle repeat requests.
        /// </summary>
        private static readonly Dictionary<uint, float> lastRequests = new Dictionary<uint, float>();
        private static uint cachedRevision;
        private static string cachedJson;

        internal static string Id(ConfigEntryBase entry) {
            return entry.Definition.Section + "/" + entry.Definition.Key;
        }

        /// <summary>
        /// Formats with the invariant culture so a float 1.5 becomes "1.5" on every locale.
        /// </summary>
        internal static string Value(ConfigEntryBase entry) {
            return Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture) ?? "";
        }

        internal static HostSettingsView Capture() {
            return new HostSettingsView {
                Revision = Plugin.Settings.MatchRevision,
                Rules = Plugin.Settings.MatchEntries.Select(e => new HostRuleView {
                    Group = e.Definition.Section,
                    Name = e.Definition.Key,
                    Description = e.Description.Description,
                    Value = Value(e),
                    Enabled = Plugin.Settings.IsEnabled(e)
                }).ToArray()
            };
        }

        /// <summary>
        /// Parses the text according to the entry's setting type and stores it. Returns false when
        /// not on the server, outside a selected Arena lobby, for entries not among the match
        /// settings, for unsupported types, or when parsing fails.
        /// </summary>
        internal static bool TryEdit(ConfigEntryBase entry, string value) {
            if (!NetworkServer.active || !ArenaLobby.Selected || entry == null || !Plugin.Settings.MatchEntries.Contains(entry))
                return false;
            try {
                object parsed;
                // Integers accept surrounding spaces and trailing percent signs, so " 25% " parses
                // as 25. Enum names go through Enum.Parse, which is case-sensitive here.
                if (entry.SettingType == typeof(bool)) parsed = bool.Parse(value);
                else if (entry.SettingType == typeof(int))
                    parsed = int.Parse(value.Trim().TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture);
                else if (entry.SettingType == typeof(float)) {
                    float f = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    // NaN and infinities parse successfully but are refused, so they never reach
                    // the stored setting.
                    if (float.IsNaN(f) || float.IsInfinity(f)) return false;
                    parsed = f;
                }
                else if (entry.SettingType.IsEnum) parsed = Enum.Parse(entry.SettingType, value);
                else if (entry.SettingType == typeof(string)) parsed = value;
                else return false;
                entry.BoxedValue = parsed;
                return true;
            } catch (FormatException) {
                return false;
            } catch (OverflowException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
        }

        /// <summary>
        /// Runs on a client only. Asks the host for its rules through the first connected client,
        /// sending the local user's net id and the revision already held, or 0 when there is no
        /// view yet.
        /// </summary>
        internal static void Request(NetworkUser user) {
            if (!ArenaLobby.Selected || NetworkServer.active || !user || user.localUser == null) return;
            var client = NetworkClient.allClients.FirstOrDefault(c => c != null && c.isConnected);
            if (client == null) return;
            client.Send(RequestId, new HostSettingsRequest {
                UserId = user.netId.Value,
                KnownRevision = ClientView == null ? 0u : ClientView.Revision
            });
        }

        internal static void ReceiveRequest(NetworkMessage message) {
            if (!NetworkServer.active || !ArenaLobby.Selected || message.conn == null) return;
            try {
                var request = message.ReadMessage<HostSettingsRequest>();
                var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId.Value == request.UserId);
                // The claimed user must belong to the sending connection, otherwise the request is
                // dropped.
                if (!user || user.connectionToClient != message.conn) return;
                float lastRequest;
                // A second request from the same user within 0.25 s is dropped. The time is stored
                // only for accepted requests, so dropped ones do not extend the wait.
                if (lastRequests.TryGetValue(request.UserId, out lastRequest) && Time.unscaledTime - lastRequest < 0.25f) return;
                lastRequests[request.UserId] = Time.unscaledTime;
                // A client already at the current revision gets no reply.
                if (request.KnownRevision == Plugin.Settings.MatchRevision) return;
                if (cachedJson == null || cachedRevision != Plugin.Settings.MatchRevision) {
                    cachedJson = SettingsSnapshotCodec.Encode(JsonUtility.ToJson(Capture()));
                    cachedRevision = Plugin.Settings.MatchRevision;
                }
                // Snapshots of 60000 characters or more are not sent, which keeps them within the
                // client's 60000 limit.
                if (cachedJson.Length < 60000)
                    message.conn.Send(ViewId, new SnapshotMessage { Json = cachedJson });
            } catch (Exception e) {
                Plugin.Warn("Host settings read request was ignored: " + e.Message);
            }
        }

        internal static void ReceiveView(NetworkMessage message) {
            if (NetworkServer.active || !ArenaLobby.Selected) return;
            try {
                string json = message.ReadMessage<SnapshotMessage>().Json;
                if (string.IsNullOrEmpty(json) || json.Length > 60000) return;
                var view = JsonUtility.FromJson<HostSettingsView>(SettingsSnapshotCodec.Decode(json));
                // A view is accepted only with at most 256 rules. Every rule must be present,
                // belong to a match-setting group and have a name of 1 to 128 characters. Its
                // value and description must stay within the length caps.
                if (view == null || view.Rules == null || view.Rules.Length > 256) return;
                if (view.Rules.Any(r => r == null || !ArenaRules.IsMatchSettingGroup(r.Group)
                    || string.IsNullOrEmpty(r.Name) || r.Name.Length > 128
                    || (r.Value ?? "").Length > 16384 || (r.Description ?? "").Length > 4096)) return;
                ClientView = view;
            } catch (Exception) {
                // Stale or malformed packets do not replace the last valid host view.
            }
        }

        /// <summary>
        /// Drops the client view, the server cache and the throttle times, so the next snapshot is
        /// encoded again from scratch.
        /// </summary>
        internal static void Clear() {
            ClientView = null;
            cachedJson = null;
            cachedRevision = 0u;
            lastRequests.Clear();
        }
    }

    // Deflate, then Base64, so the compressed snapshot rides in an ordinary string message.
    internal static class SettingsSnapshotCodec {
        internal static string Encode(string json) {
            return Convert.ToBase64String(MatchSnapshotCodec.Encode(json));
        }

        internal static string Decode(string text) {
            return MatchSnapshotCodec.Decode(Convert.FromBase64String(text));
        }
    }
}
