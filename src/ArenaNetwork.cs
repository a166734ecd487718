/*
 * Carries arena match state from the host to clients, and patches game methods while Plugin.Active
 * is set. On the server, SendSnapshots builds one roster that goes to every client and one
 * MatchView per connected player. Local host users get their view written straight into Views.
 * Remote users are sent deflated JSON, and OnSnapshot and OnRoster fill Views on their side.
 * Choose and VoteContinue call ArenaMatch directly on the host; on a client they send a message,
 * and the server handler first checks that the sending connection owns the named user.
 * EnsureHandlers registers the network handlers, and Shutdown removes them and resets the shared
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
namespace ArenaPvP {
  /// <summary>
  /// Per-user match state, serialized with JsonUtility, so only public fields travel. Remote copies
  /// are sent with an empty Players array, and the client fills it from the separately broadcast
  /// roster.
  /// </summary>
  [Serializable]
  internal sealed class MatchView {
    public uint UserId, OfferId, RewardRevision, RunId;
    public uint ContinueRound;
    public int ContinueVotes, ContinueVoters, ContinueRequired;
    public bool CanVoteContinue, HasContinueVote, ReturningToLobby, HasPlayAgainVote, Restarting;
    public float Elapsed, Warmup, NextReward, NextCap, Respawn;
    public int Cap, MaximumCap, PlayAgainVotes, Pending, Selection, KillLimit, Mode, RedKills, BlueKills;
    public HillView Hill;
    public float TimeLimit;
    public bool Finished, LevelEnabled, CanLevel, WaitingChoice, TimerEnabled, NoFallDamage;
    public bool ScrapperEnabled;
    public string Result;
    /// <summary>
    /// ScrapTier is -1 when the player has no pending offer. OwnSide keeps -1 unless the server
    /// assigns a side.
    /// </summary>
    public int[] Items; public PlayerView[] Players; public int ScrapTier = -1;
    public int OwnSide = -1;
  }
  /// <summary>
  /// Sends its JSON as a plain string with no compression, unlike MatchSnapshotMessage, which is
  /// what the snapshot and roster paths use.
  /// </summary>
  internal sealed class SnapshotMessage : MessageBase {
    internal string Json;
    public override void Serialize(NetworkWriter writer) { writer.Write(Json); }
    public override void Deserialize(NetworkReader reader) { Json = reader.ReadString(); }
  }
  [Serializable]
  internal sealed class RosterView {
    public uint RunId;
    public PlayerView[] Players;
  }
  /// <summary>
  /// The encoded bytes are cached on the first Serialize, so a message broadcast through SendToAll
  /// is compressed once for all connections. Json changed after that first send is not re-encoded.
  /// </summary>
  internal sealed class MatchSnapshotMessage : MessageBase {
    internal string Json;
    private byte[] encoded;
    public override void Serialize(NetworkWriter writer) {
      if (encoded == null) encoded = MatchSnapshotCodec.Encode(Json);
      // WriteBytesFull prefixes a 16-bit length, which ReadBytesAndSize in Deserialize reads back.
      writer.WriteBytesFull(encoded);
    }
    public override void Deserialize(NetworkReader reader) {
      Json = MatchSnapshotCodec.Decode(reader.ReadBytesAndSize());
    }
  }
  internal static class MatchSnapshotCodec {
    // Deflated UTF-8: a full Command-mode view (2048 offered items and the roster) packs well
    // under the 65535 bytes that WriteBytesFull's 16-bit length allows.
    internal static byte[] Encode(string json) {
      // ToArray is called after the using block because the DeflateStream writes its final block
      // only when disposed, and MemoryStream.ToArray still works after the stream is closed.
      var output = new MemoryStream();
      using (var deflate = new DeflateStream(output, CompressionLevel.Optimal)) {
        var bytes = Encoding.UTF8.GetBytes(json);
        deflate.Write(bytes, 0, bytes.Length);
      }
      return output.ToArray();
    }
    internal static string Decode(byte[] data) {
      // Disposing the reader also disposes the deflate and memory streams beneath it. Malformed
      // data throws here, and the callers' catch blocks drop that message.
      using (var reader = new StreamReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
        return reader.ReadToEnd();
    }
  }
  /// <summary>
  /// Serialize and Deserialize must keep the same field order and types, or every later field is
  /// misread.
  /// </summary>
  internal sealed class ChooseMessage : MessageBase {
    internal uint UserId, OfferId; internal int Selection;
    public override void Serialize(NetworkWriter writer) { writer.Write(UserId); writer.Write(OfferId); writer.Write(Selection); }
    public override void Deserialize(NetworkReader reader) { UserId = reader.ReadUInt32(); OfferId = reader.ReadUInt32(); Selection = reader.ReadInt32(); }
  }
  internal sealed class ContinueVoteMessage : MessageBase {
    internal uint UserId, Round; internal bool Support, PlayAgain;
    public override void Serialize(NetworkWriter writer) { writer.Write(UserId); writer.Write(Round); writer.Write(Support); writer.Write(PlayAgain); }
    public override void Deserialize(NetworkReader reader) { UserId = reader.ReadUInt32(); Round = reader.ReadUInt32(); Support = reader.ReadBoolean(); PlayAgain = reader.ReadBoolean(); }
  }
  internal static class ArenaNetwork {
    /// <summary>
    /// These ids are registered next to ArenaLobby's and ArenaHostSettings' ids on the same server
    /// and clients, so none of them may repeat another.
    /// </summary>
    internal const short ChooseId = 0x7000, SnapshotId = 0x7001, ContinueVoteId = 0x7006, RosterId = 0x7007;
    /// <summary>
    /// Keyed by NetworkUser netId value. On the host it holds views for local users; on a client it
    /// holds the views received from the server.
    /// </summary>
    internal static readonly Dictionary<uint, MatchView> Views = new Dictionary<uint, MatchView>();
    /// <summary>
    /// Lets EnsureHandlers register each NetworkClient's handlers only once, and tells Shutdown
    /// which clients to unregister.
    /// </summary>
    private static readonly HashSet<NetworkClient> registeredClients = new HashSet<NetworkClient>();
    private static bool serverRegistered;
    /// <summary>
    /// One array shared by every stored view. OnRoster replaces it and repoints all views to the
    /// new one.
    /// </summary>
    private static PlayerView[] roster = new PlayerView[0];
    internal static bool IsUserPresent(NetworkUser user) {
      return user && user.isActiveAndEnabled && ArenaRules.IsUserPresent(NetworkServer.active, user.localUser != null, user.connectionToClient != null);
    }
    internal static bool IsHostUser(NetworkUser user) {
      // True only on the server, and only for a user with a local player attached, so remote
      // clients' users never count as host.
      return NetworkServer.active && user && user.localUser != null && IsUserPresent(user);
    }
    /// <summary>
    /// Can be called repeatedly. Server handlers are registered once per hosting session, and the
    /// flag resets whenever the server is inactive, so the next session registers them again.
    /// </summary>
    internal static void EnsureHandlers() {
      if (NetworkServer.active && !serverRegistered) {
        NetworkServer.RegisterHandler(ChooseId, OnChoose);
        NetworkServer.RegisterHandler(ContinueVoteId, OnContinueVote);
        NetworkServer.RegisterHandler(ArenaLobby.VoteId, ArenaLobby.ReceiveVote);
        NetworkServer.RegisterHandler(ArenaHostSettings.RequestId, ArenaHostSettings.ReceiveRequest);
        serverRegistered = true;
      } else if (!NetworkServer.active) serverRegistered = false;
      // HashSet.Add returns false for a client already seen, which skips registering the same
      // handlers twice.
      foreach (NetworkClient client in NetworkClient.allClients) if (client != null && registeredClients.Add(client)) {
        client.RegisterHandler(SnapshotId, OnSnapshot);
        client.RegisterHandler(ArenaLobby.LobbyId, ArenaLobby.ReceiveView);
        client.RegisterHandler(RosterId, OnRoster);
        client.RegisterHandler(ArenaHostSettings.ViewId, ArenaHostSettings.ReceiveView);
      }
      // Drops clients that no longer exist, so the set does not grow and Shutdown touches only
      // live clients.
      registeredClients.RemoveWhere(c => !NetworkClient.allClients.Contains(c));
    }
    private static void OnChoose(NetworkMessage message) {
      // Ignored unless this process is the active server with a running match; choices are applied
      // only by the host.
      if (!NetworkServer.active || !Plugin.Active || !ArenaMatch.Instance || message.conn == null) return;
      try {
        var request = message.ReadMessage<ChooseMessage>();
        var owner = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId.Value == request.UserId);
        // The named user must belong to the connection the message arrived on, so a client can
        // only make choices for its own users. Unknown ids and malformed messages are dropped, the
        // latter through the empty catch.
        if (!owner || owner.connectionToClient != message.conn) return;
        ArenaMatch.Instance.Choose(owner, request.OfferId, request.Selection);
      } catch (Exception) { }
    }
    private static void OnSnapshot(NetworkMessage message) {
      if (!Plugin.Active) return;
      try {
        var envelope = message.ReadMessage<MatchSnapshotMessage>();
        var view = JsonUtility.FromJson<MatchView>(envelope.Json);
        // Rejects views from another run, such as stale packets after a restart, and item lists
        // longer than the 2048 the codec was sized for. If no Run exists, the property access
        // throws and the catch drops the message.
        if (view != null && view.RunId == Run.instance.netId.Value && view.Items != null && view.Items.Length <= 2048) {
          // The server sends remote views with no player list, so the latest roster is attached
          // here.
          view.Players = roster;
          Views[view.UserId] = view;
        }
      } catch (Exception) { }
    }
    private static void OnRoster(NetworkMessage message) {
      if (!Plugin.Active) return;
      try {
        var envelope = message.ReadMessage<MatchSnapshotMessage>();
        var update = JsonUtility.FromJson<RosterView>(envelope.Json);
        if (update == null || update.RunId != Run.instance.netId.Value || update.Players == null) return;
        roster = update.Players;
        // Repointing existing views means roster and snapshot messages can arrive in either order
        // and each view still ends up with the newest roster.
        foreach (var view in Views.Values) view.Players = roster;
      } catch (Exception) { }
    }
    private static void OnContinueVote(NetworkMessage message) {
      if (!NetworkServer.active || !Plugin.Active || !ArenaMatch.Instance || message.conn == null) return;
      try {
        var request = message.ReadMessage<ContinueVoteMessage>();
        var owner = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId.Value == request.UserId);
        // Same ownership rule as OnChoose: only a user owned by the sending connection can cast
        // its vote.
        if (!owner || owner.connectionToClient != message.conn) return;
        ArenaMatch.Instance.VoteContinue(owner, request.Round, request.Support, request.PlayAgain);
      } catch (Exception) { }
    }
    internal static void VoteContinue(NetworkUser user, uint round, bool support, bool playAgain = false) {
      // Only local users can vote from this process. Non-local or null users, or an inactive
      // plugin, make this do nothing.
      if (!user || user.localUser == null || !Plugin.Active) return;
      if (NetworkServer.active) {
        if (ArenaMatch.Instance) ArenaMatch.Instance.VoteContinue(user, round, support, playAgain);
        return;
      }
      // Uses the first connected client. If none is connected, the vote is dropped without notice.
      var client = NetworkClient.allClients.FirstOrDefault(c => c != null && c.isConnected);
      if (client != null) client.Send(ContinueVoteId, new ContinueVoteMessage {
        UserId = user.netId.Value, Round = round, Support = support, PlayAgain = playAgain });
    }
    internal static void Choose(NetworkUser user, uint offerId, int item) {
      // Mirrors VoteContinue: the host applies the choice itself, while a client sends a
      // ChooseMessage that OnChoose checks on the server.
      if (!user || user.localUser == null || !Plugin.Active) return;
      if (NetworkServer.active) {
        if (ArenaMatch.Instance) ArenaMatch.Instance.Choose(user, offerId, item);
        return;
      }
      var client = NetworkClient.allClients.FirstOrDefault(c => c != null && c.isConnected);
      if (client != null) client.Send(ChooseId, new ChooseMessage { UserId = user.netId.Value, OfferId = offerId, Selection = item });
    }
    /// <summary>
    /// Server only. Call it whenever clients should refresh; each call rebuilds the roster and
    /// every connected player's view from the current match state.
    /// </summary>
    internal static void SendSnapshots() {
      var match = ArenaMatch.Instance;
      if (!NetworkServer.active || !match || match.Rules == null) return;
      // Protection is the time left on spawn protection, clamped at zero. For example,
      // ProtectionUntil 12.5 with Clock 10 gives 2.5, and an expired value gives 0.
      var players = match.AllPlayers.Select(other => new PlayerView {
        UserId = other.UserId, Name = ArenaMatch.SafeName(other.Name), Kills = other.Kills,
        MasterId = other.Master ? other.Master.netId.Value : 0u, IsBot = other.IsBot, Deaths = other.Deaths,
        Level = other.Level, Dead = other.Dead, Online = other.Connected, Side = other.Side,
        Protection = Math.Max(0f, other.ProtectionUntil - match.Clock)
      }).ToArray();
      // The roster goes out before the per-player views, so a client normally has players ready
      // when its snapshot arrives.
      NetworkServer.SendToAll(RosterId, new MatchSnapshotMessage { Json = JsonUtility.ToJson(new RosterView {
        RunId = Run.instance.netId.Value, Players = players }) });
      foreach (var player in match.Players.Values.Where(p => p.Connected)) {
        // Only the first queued reward is shown; Pending carries how many are waiting.
        var offer = player.Rewards.First;
        var settings = match.Rules;
        // In Random selection, levels arrive every RandomLevelSeconds; otherwise the cap rises
        // every CapInterval.
        float interval = settings.Selection == ItemSelection.Random ? settings.RandomLevelSeconds : settings.CapInterval;
        // NextCap is the time to the next interval boundary, or 0 once the cap reaches
        // MaximumLevel. For example, with interval 60 and Elapsed 135, 135 % 60 = 15, so NextCap
        // is 45.
        var view = new MatchView {
          UserId = player.UserId, RunId = Run.instance.netId.Value,
          Elapsed = match.Elapsed, Warmup = match.WarmupRemaining,
          ContinueRound = match.ContinueVotes.Round, ContinueVotes = match.ContinueVotes.VoteCount,
          ContinueVoters = match.ContinueVotes.EligibleCount, ContinueRequired = match.ContinueVotes.Required,
          CanVoteContinue = match.Finished && !match.ReturningToLobby && match.ContinueVotes.CanVote(player.User.id),
          HasContinueVote = match.ContinueVotes.HasVoted(player.User.id),
          ReturningToLobby = match.ReturningToLobby,
          PlayAgainVotes = match.ContinueVotes.RestartVoteCount, HasPlayAgainVote = match.ContinueVotes.HasRestartVoted(player.User.id), Restarting = match.Restarting,
          NextReward = Math.Max(0f, match.NextReward - match.Elapsed),
          NextCap = match.Cap >= settings.MaximumLevel ? 0f : interval - match.Elapsed % interval,
          Cap = match.Cap, MaximumCap = settings.MaximumLevel, KillLimit = settings.KillLimit, TimeLimit = match.TimeLimit,
          TimerEnabled = settings.OnTimer, ScrapperEnabled = settings.EnableScrapper,
          Respawn = player.Dead ? Math.Max(0f, player.RespawnAt - match.Clock) : 0f,
          WaitingChoice = player.Dead && player.ChoiceRequired && !player.ChoiceComplete,
          Pending = player.PendingRewards, Selection = (int)settings.Selection,
          Finished = match.Finished, Result = match.Result,
          OfferId = offer == null ? 0u : offer.Id, RewardRevision = player.Rewards.ArrivalRevision,
          Items = offer == null ? new int[0] : match.AvailableChoices(player, offer.Items),
          ScrapTier = offer == null ? -1 : offer.ScrapTier,
          Mode = (int)settings.Mode, OwnSide = player.Side, RedKills = match.TeamKills[0], BlueKills = match.TeamKills[1],
          Hill = settings.Mode == ArenaMode.KOTH ? match.Hill.View(settings) : null,
          LevelEnabled = settings.AllowLevel && settings.Selection != ItemSelection.Random,
          CanLevel = settings.AllowLevel && player.Level < match.Cap,
          NoFallDamage = settings.NoFallDamage,
          Players = players
        };
        // Local users' views hold the full shared players array. Remote views are sent with an
        // empty one to keep the packet small, and the client restores it from the roster.
        if (player.User.localUser != null) Views[player.UserId] = view;
        else {
          view.Players = new PlayerView[0];
          player.User.connectionToClient.Send(SnapshotId, new MatchSnapshotMessage { Json = JsonUtility.ToJson(view) });
        }
      }
    }
    /// <summary>
    /// Resets received state but leaves handlers registered, unlike Shutdown.
    /// </summary>
    internal static void ClearViews() {
      Views.Clear();
      roster = new PlayerView[0];
      ArenaHostSettings.Clear();
    }
    internal static void Shutdown() {
      // Server handlers are removed only while the server is still active; otherwise only the flag
      // is reset below.
      if (NetworkServer.active && serverRegistered) {
        NetworkServer.UnregisterHandler(ChooseId);
        NetworkServer.UnregisterHandler(ContinueVoteId);
        NetworkServer.UnregisterHandler(ArenaLobby.VoteId);
        NetworkServer.UnregisterHandler(ArenaHostSettings.RequestId);
      }
      foreach (var client in registeredClients) if (client != null) {
        client.UnregisterHandler(SnapshotId);
        client.UnregisterHandler(RosterId);
        client.UnregisterHandler(ArenaLobby.LobbyId);
        client.UnregisterHandler(ArenaHostSettings.ViewId);
      }
      registeredClients.Clear();
      serverRegistered = false;
      Views.Clear();
      ArenaHostSettings.Clear();
      roster = new PlayerView[0];
    }
  }
  /// <summary>
  /// While active, the prefix reports every Captain orbital skill as available and skips the game's
  /// own check.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(RoR2.Skills.CaptainOrbitalSkillDef), "get_isAvailable")]
  internal static class ArenaOrbitalSkills {
    private static bool Prefix(ref bool __result) {
      if (!Plugin.Active) return true;
      __result = true;
      return false;
    }
  }
  /// <summary>
  /// While active, the game's player death handling is skipped entirely.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(RoR2.GlobalEventManager), "OnPlayerCharacterDeath")]
  internal static class OneArenaDeathMessage {
    private static bool Prefix() { return !Plugin.Active; }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.UI.Nameplate), "LateUpdate")]
  internal static class ArenaNametagVisibility {
    /// <summary>
    /// Runs after every LateUpdate, so these settings override whatever the game set that frame.
    /// Labels are hidden only by the ShowNametags setting, and a side below zero leaves the game's
    /// colors unchanged.
    /// </summary>
    private static void Postfix(RoR2.UI.Nameplate __instance, CharacterBody ___body) {
      if (!Plugin.Active || !ArenaTeams.IsCombatantBody(___body)) return;
      if (!Plugin.Settings.ShowNametags.Value && __instance.label) __instance.label.enabled = false;
      int side = ArenaTeams.SideOf(___body.master);
      if (side >= 0) {
        var color = ArenaTeams.SideColor(side);
        if (__instance.label) __instance.label.color = color;
        if (__instance.criticallyHurtSpriteRenderer) __instance.criticallyHurtSpriteRenderer.color = color;
        if (__instance.coloredSprites != null) foreach (var renderer in __instance.coloredSprites)
          if (renderer) renderer.color = color;
      }
      // With opponent arrows turned off, the alive and dead markers and all sprites are hidden;
      // the label is still controlled only by the code above.
      if (Plugin.Settings.ShowOpponentArrows.Value) return;
      if (__instance.aliveObject) __instance.aliveObject.SetActive(false);
      if (__instance.deadObject) __instance.deadObject.SetActive(false);
      if (__instance.criticallyHurtSpriteRenderer) __instance.criticallyHurtSpriteRenderer.enabled = false;
      if (__instance.coloredSprites != null) foreach (var renderer in __instance.coloredSprites)
        if (renderer) renderer.enabled = false;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.TeamComponent), "SetupIndicator")]
  internal static class ArenaPlayerPositionIndicators {
    /// <summary>
    /// Swaps the default indicator prefab only for the duration of this call, and __state remembers
    /// the original. If the arena indicator is missing, the Failed flag decides whether the game
    /// builds its default indicator or none.
    /// </summary>
    private static bool Prefix(TeamComponent __instance, ref GameObject ___defaultIndicatorPrefab, out GameObject __state) {
      __state = ___defaultIndicatorPrefab;
      if (!Plugin.Active || !ArenaTeams.IsCombatantBody(__instance.body)) return true;
      var indicator = ArenaIndicatorAssets.PlayerIndicator;
      if (!indicator) return ArenaIndicatorAssets.Failed;
      ___defaultIndicatorPrefab = indicator;
      return true;
    }
    /// <summary>
    /// Restores the saved prefab so bodies set up later, including non-combatants, get the default
    /// indicator again.
    /// </summary>
    private static void Postfix(ref GameObject ___defaultIndicatorPrefab, GameObject __state) {
      ___defaultIndicatorPrefab = __state;
    }
  }
  /// <summary>
  /// While active, the run never reaches game over, even when every player is dead.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(RoR2.Run), "BeginGameOver")]
  internal static class PreventTeamWipe {
    private static bool Prefix() { return !Plugin.Active; }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.CombatDirector), "FixedUpdate")]
  internal static class StopCombatDirectors {
    private static bool Prefix() { return !Plugin.Active; }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.DirectorCore), "TrySpawnObject")]
  internal static class StopEnemySpawnRequests {
    /// <summary>
    /// While active, interactables spawn only as the arena scrapper while ArenaScrapper.Spawning is
    /// set. Characters spawn only when summoned by a body whose master is a player or owned by one.
    /// Spawns of any other card type are left to the game.
    /// </summary>
    private static bool Prefix(DirectorSpawnRequest directorSpawnRequest, ref GameObject __result) {
      if (!Plugin.Active) return true;
      if (directorSpawnRequest.spawnCard is InteractableSpawnCard) {
        if (ArenaScrapper.Spawning && directorSpawnRequest.spawnCard == ArenaScrapper.SpawnCard)
          return true;
        __result = null;
        return false;
      }
      if (!(directorSpawnRequest.spawnCard is CharacterSpawnCard)) return true;
      var owner = directorSpawnRequest.summonerBodyObject
        ? directorSpawnRequest.summonerBodyObject.GetComponent<CharacterBody>() : null;
      if (owner && ArenaMatch.IsPlayerOrOwned(owner.master)) return true;
      __result = null;
      return false;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.TeleporterInteraction), "OnInteractionBegin")]
  internal static class DisableTeleporter {
    /// <summary>
    /// While active, the prefix returns false, so the original never runs and teleporter
    /// interactions do nothing.
    /// </summary>
    private static bool Prefix() { return !Plugin.Active; }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.PurchaseInteraction), "OnInteractionBegin")]
  internal static class DisablePurchases {
    /// <summary>
    /// Same rule for purchases: while active, the original is skipped and nothing is bought.
    /// </summary>
    private static bool Prefix() { return !Plugin.Active; }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.TeamManager), "GiveTeamExperience")]
  internal static class DisableSharedExperience {
    /// <summary>
    /// While active, experience is shared only for teams other than the player team and the arena
    /// teams.
    /// </summary>
    private static bool Prefix(TeamIndex teamIndex) {
      return !Plugin.Active || teamIndex != TeamIndex.Player && !ArenaTeams.IsArenaTeam(teamIndex);
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.CharacterMaster), "TryReviveOnBodyDeath")]
  internal static class ReplaceNativeRevives {
    private static bool Prefix(CharacterMaster __instance, ref bool __result) {
      // For player masters, reports that no revive happened and skips the game's revive logic;
      // other masters revive as usual.
      if (!Plugin.Active || !__instance.playerCharacterMasterController) return true;
      __result = false;
      return false;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.TeamManager), "SetTeamLevel")]
  internal static class KeepBaseTeamLevelAtOne {
    /// <summary>
    /// Keeps the base level of the player team and the arena teams at 1 whatever level the game
    /// requests.
    /// </summary>
    private static void Prefix(TeamIndex teamIndex, ref uint newLevel) {
      if (!Plugin.Active) return;
      if (teamIndex == TeamIndex.Player || ArenaTeams.IsArenaTeam(teamIndex)) newLevel = 1u;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.HealthComponent), "TakeDamageProcess")]
  internal static class ArenaDamage {
    /// <summary>
    /// Health writes inside TakeDamageProcess are rewritten through ArenaBurstProtection, which
    /// works together with its Before check in the prefix.
    /// </summary>
    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
      IEnumerable<HarmonyLib.CodeInstruction> instructions) {
      return ArenaBurstProtection.ProtectHealthWrites(instructions);
    }
    private static bool Prefix(HealthComponent __instance, DamageInfo damageInfo, out float __state) {
      // Health is recorded before any early return, so Postfix can always tell whether this hit
      // actually lowered it.
      __state = __instance.combinedHealth;
      var match = ArenaMatch.Instance;
      if (!Plugin.Active || !NetworkServer.active || !match || match.Rules == null || !__instance.body) return true;
      var body = __instance.body;
      var victim = match.Find(ArenaMatch.PlayerOwner(body.master));
      if (victim == null) return true;
      // All damage to a match player is rejected after the match ends, during warmup, or while the
      // victim is protected.
      if (match.Finished || match.WarmupRemaining > 0f || victim.ProtectionUntil > match.Clock) {
        damageInfo.rejected = true;
        return false;
      }
      if (match.Rules.NoFallDamage && (ulong)(damageInfo.damageType & DamageType.FallDamage) != 0UL) {
        damageInfo.rejected = true;
        return false;
      }
      if (!ArenaBurstProtection.Before(__instance, damageInfo)) return false;
      CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
      var attacker = attackerBody ? match.Find(ArenaMatch.PlayerOwner(attackerBody.master)) : null;
      if (attacker != null) {
        if (attacker == victim) return true;
        if (!match.AreOpponents(attacker, victim)) {
          damageInfo.rejected = true;
          return false;
        }
        // Hitting an opponent ends the attacker's own protection at once. Scaling by DamageScale
        // applies only to hits between opponents, so self-damage and damage from non-player
        // sources are unscaled.
        attacker.ProtectionUntil = match.Clock;
        damageInfo.damage *= match.Rules.DamageScale;
      }
      return true;
    }
    private static void Postfix(HealthComponent __instance, DamageInfo damageInfo, float __state) {
      var match = ArenaMatch.Instance;
      // Records a hit only when the damage was accepted and combined health dropped below the
      // value saved in the prefix.
      if (!Plugin.Active || !NetworkServer.active || !match || match.Rules == null || damageInfo.rejected ||
          !__instance.body || __instance.combinedHealth >= __state) return;
      var victim = match.Find(ArenaMatch.PlayerOwner(__instance.body.master));
      CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
      var attacker = attackerBody ? match.Find(ArenaMatch.PlayerOwner(attackerBody.master)) : null;
      // Keeps the last opposing player who hurt the victim and when that happened.
      if (match.AreOpponents(victim, attacker)) { victim.LastAttacker = attacker.UserId; victim.LastHitTime = match.Clock; }
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(RoR2.PlayerCharacterMasterController), "PollInputToButtonBuffers")]
  internal static class BlockSkillsWhileChoosing {
    /// <summary>
    /// Looked up once through reflection; if the method is not found, the postfix does nothing.
    /// </summary>
    private static readonly MethodInfo suppress = HarmonyLib.AccessTools.Method(
      typeof(RoR2.PlayerCharacterMasterController), "SuppressAllButtonsUntilReleased");
    /// <summary>
    /// After the game reads input each frame, all buttons are suppressed while this user's arena
    /// menu is open, so clicking choices does not fire skills.
    /// </summary>
    private static void Postfix(PlayerCharacterMasterController __instance) {
      if (!Plugin.Active || !ArenaUI.Instance || !ArenaUI.Instance.IsOpenFor(__instance.networkUser)) return;
      if (suppress != null) suppress.Invoke(__instance, null);
    }
  }
}
