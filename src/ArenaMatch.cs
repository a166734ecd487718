/*
 * Runs a server-side arena match. Begin resets state, builds the reward pool and balanced teams,
 * and FixedUpdate then advances warmup, the match clock, timed rewards, hill scoring, catch-up
 * delivery, respawns and periodic snapshots. Deaths arrive through PlayerDied, which credits
 * kills, sets or waives death choices and hands out rewards through GiveReward. Human players
 * answer queued offers with Choose, while bots resolve theirs at once. Finish names the winners
 * and opens a continue ballot, whose outcome extends the limits, replays the mode or returns to
 * the lobby.
 */
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP
{
    internal sealed class ArenaMatch : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static helpers such as PlayerOwner read it to
        /// recognise arena bots.
        /// </summary>
        internal static ArenaMatch Instance;

        internal MatchSettings Rules;
        internal readonly Dictionary<NetworkUserId, ArenaPlayer> Players = new Dictionary<NetworkUserId, ArenaPlayer>();
        internal readonly List<ArenaPlayer> Bots = new List<ArenaPlayer>();
        /// <summary>
        /// Clock runs on every active tick, including warmup and after the finish, and times
        /// respawns and requests. Elapsed runs only after warmup while the match is unfinished, and
        /// drives the level cap, timed rewards and the time limit.
        /// </summary>
        internal float Clock, Elapsed, WarmupRemaining, NextReward, TimeLimit;
        internal bool Finished, ReturningToLobby, Restarting;
        internal string Result = "";
        internal readonly int[] TeamKills = new int[2];
        internal readonly ArenaHill Hill = new ArenaHill();
        internal readonly ContinueBallot<NetworkUserId> ContinueVotes = new ContinueBallot<NetworkUserId>();
        /// <summary>
        /// Maps network ids to a team side; it is rebalanced when the connected set changes.
        /// </summary>
        private readonly BalancedTeams<uint> teamRoster = new BalancedTeams<uint>();
        /// <summary>
        /// Ids the roster was last balanced for, used to detect joins and leaves.
        /// </summary>
        private readonly HashSet<uint> balancedMembers = new HashSet<uint>();
        /// <summary>
        /// Offer ids are incremented from this starting value, so each offer gets an id distinct
        /// from the earlier ones.
        /// </summary>
        private uint offerSequence = 0x5241_0000u;
        /// <summary>
        /// Round-robin cursor into the catch-up queue, so each pump starts after the last player
        /// served.
        /// </summary>
        private int nextCatchup;

        private ItemPool pool;
        private readonly List<Vector3> spawnPositions = new List<Vector3>();
        private float nextSnapshot;
        private bool stageStarted;
        /// <summary>
        /// Limits the empty-pool warning to once per match.
        /// </summary>
        private bool warnedEmptyPool;

        internal IEnumerable<ArenaPlayer> AllPlayers => Players.Values.Concat(Bots);
        internal IEnumerable<Vector3> SpawnPositions => spawnPositions;
        /// <summary>
        /// Without rules the cap is 1. Random selection uses ArenaRules.RandomLevel over Elapsed;
        /// every other selection uses the stepped LevelCap.
        /// </summary>
        internal int Cap => Rules == null ? 1 : Rules.Selection != ItemSelection.Random
            ? ArenaRules.LevelCap(Elapsed, Rules.InitialCap, Rules.CapInterval, Rules.CapStep, Rules.MaximumLevel)
            : ArenaRules.RandomLevel(Elapsed, Rules.RandomLevelSeconds,
                Rules.MaximumLevel, Rules.RandomAutoLevel);

        private void Awake() { Instance = this; Stage.onServerStageBegin += OnStage; }
        private void OnDestroy() { Stage.onServerStageBegin -= OnStage; Instance = null; }

        internal void Begin(MatchSettings settings)
        {
            Stopwatch beginTimer = Stopwatch.StartNew();
            // Clears any previous match first, despawning its bots.
            End();
            Rules = settings;
            pool = new ItemPool(Run.instance, settings);
            if (settings.Mode != ArenaMode.FFA)
            {
                // Seeding from the run seed makes the shuffled order, and so the first teams,
                // repeat for the same run seed and user list.
                System.Random teamRng = new System.Random(unchecked((int)Run.instance.seed) ^ 0x5445_414D);
                teamRoster.Balance(NetworkUser.readOnlyInstancesList.Where(u => ArenaNetwork.IsUserPresent(u)
                    && u.isParticipating).OrderBy(u => teamRng.Next()).Select(u => u.netId.Value).ToArray());
            }
            WarmupRemaining = settings.WarmupSeconds;
            // The first timed reward comes one interval after warmup, because NextReward is
            // compared with Elapsed.
            NextReward = settings.ItemInterval;
            // Zero minutes means no time limit, since FixedUpdate only checks TimeLimit when it is
            // above 0.
            TimeLimit = settings.MatchMinutes * 60f;
            // The team level goes back to 1; player levels come from LevelBonus items in
            // ApplyLevel.
            if (TeamManager.instance) TeamManager.instance.SetTeamLevel(TeamIndex.Player, 1);
            EnsurePlayers();
            Plugin.Log("Arena started. Host mode=" + settings.Selection + "; weighted W/G/R/V/L/E=" +
                settings.WeightedEssences.Describe() + "; start/death/kill/timer amounts=" +
                settings.StartingRewards + "/" + settings.DeathRewards + "/" + settings.KillRewards + "/" + settings.TimedRewards + ".");
            Plugin.Log("Arena " + settings.Mode + " host initialization: " +
                beginTimer.Elapsed.TotalMilliseconds.ToString("0.0") + " ms.");
        }

        internal void End()
        {
            // Bot masters are despawned only on the server, but the list is cleared either way.
            foreach (ArenaPlayer bot in Bots)
                if (NetworkServer.active && bot.BotMaster)
                    ArenaBots.Despawn(bot, false);
            Bots.Clear();
            if (ArenaBots.Instance) ArenaBots.Instance.Reset();
            Players.Clear(); spawnPositions.Clear(); Rules = null; pool = null;
            balancedMembers.Clear(); teamRoster.Clear(); nextCatchup = 0;
            ContinueVotes.Close(); Restarting = false;
            // Resetting stageStarted makes FixedUpdate wait again for a stage with a live body.
            Clock = Elapsed = nextSnapshot = TimeLimit = 0; Finished = ReturningToLobby = stageStarted = warnedEmptyPool = false;
            Result = ""; teamRoster.Clear(); TeamKills[0] = TeamKills[1] = 0; Hill.Reset();
        }

        private void OnStage(Stage stage)
        {
            // Each new server stage marks the match as started and samples fresh spawn positions.
            if (!Plugin.Active || !NetworkServer.active || Rules == null) return;
            stageStarted = true;
            BuildSpawnPositions();
        }

        private void BuildSpawnPositions()
        {
            spawnPositions.Clear();
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (graph != null)
            {
                List<NodeGraph.NodeIndex> nodes = graph.GetActiveNodesForHullMaskWithFlagConditions(
                    HullMask.Golem, NodeFlags.None, NodeFlags.NoCharacterSpawn);
                // The stride keeps about 160 samples: 800 nodes give stride 5 and 160 positions,
                // while 100 nodes give stride 1.
                int stride = Math.Max(1, nodes.Count / 160);
                for (int i = 0; i < nodes.Count; i += stride)
                    if (graph.GetNodePosition(nodes[i], out Vector3 point) &&
                        !PlayerSpawnInhibitor.readOnlyInstancesList.Any(x => x && x.IsInhibiting(graph, nodes[i])))
                        spawnPositions.Add(point);
            }
            // Scene spawn points are the fallback when the graph is missing or every node was
            // filtered out.
            if (spawnPositions.Count == 0)
                foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList)
                    if (point) spawnPositions.Add(point.transform.position);
        }

        private void EnsurePlayers()
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                // Only present, participating users with a master get a record; an existing record
                // is reused by user id, so kills and deaths carry over.
                if (!ArenaNetwork.IsUserPresent(user) || !user.isParticipating || !user.master) continue;
                if (!Players.TryGetValue(user.id, out ArenaPlayer player))
                {
                    // Anyone added after the stage started and warmup ended is a late entrant and
                    // gets catch-up rewards instead of start rewards.
                    player = new ArenaPlayer { LateEntrant = stageStarted && WarmupRemaining <= 0f };
                    Players.Add(user.id, player);
                }
                // Refreshed on every call, so the record follows the current NetworkUser for that
                // id.
                player.User = user;
                player.Name = user.userName;
            }
            RefreshTeamAssignments();
            // Every connected player, bots included, is checked on each call; EnsureParticipant
            // does the first grant only once.
            foreach (ArenaPlayer player in AllPlayers.Where(p => p.Connected).ToArray())
            {
                ArenaTeams.Ensure(player.Master);
                EnsureParticipant(player);
            }
        }

        internal void RefreshTeamAssignments()
        {
            if (!Plugin.Active || !NetworkServer.active || Rules == null) return;
            // Sorted by id, so Balance sees the same order whatever the dictionary order is.
            ArenaPlayer[] connected = AllPlayers.Where(p => p.Connected).OrderBy(p => p.UserId).ToArray();
            if (Rules.Mode == ArenaMode.FFA)
            {
                // FFA gives everyone side -1, and AreOpponents treats any two distinct FFA players
                // as opponents.
                foreach (ArenaPlayer player in connected) player.Side = -1;
                return;
            }
            // Rebalances only when the connected set differs, so teams stay stable between joins
            // and leaves; a single leave changes the count and reshuffles everyone.
            if (balancedMembers.Count != connected.Length ||
                connected.Any(p => !balancedMembers.Contains(p.UserId)))
            {
                teamRoster.Balance(connected.Select(p => p.UserId).ToArray());
                balancedMembers.Clear();
                foreach (ArenaPlayer player in connected) balancedMembers.Add(player.UserId);
            }
            foreach (ArenaPlayer player in connected)
            {
                player.Side = teamRoster.Side(player.UserId);
                ArenaTeams.Ensure(player.Master);
            }
        }

        // Drop-in catch-up values are a snapshot of actual item progress: visible
        // permanent items plus any live equipment.
        private static int HeldItems(ArenaPlayer player)
        {
            Inventory inventory = player.Master ? player.Master.inventory : null;
            if (!inventory) return 0;
            long count = 0;
            foreach (ItemIndex index in inventory.itemAcquisitionOrder)
            {
                ItemDef item = ItemCatalog.GetItemDef(index);
                // Hidden and tierless items and the two level items are skipped, so levels do not
                // inflate the total.
                if (item && !item.hidden && item.tier != ItemTier.NoTier &&
                    item != RoR2Content.Items.LevelBonus && item != RoR2Content.Items.UseAmbientLevel)
                {
                    // Only permanent counts are summed.
                    count += inventory.GetItemCountPermanent(index);
                }
            }
            // Each occupied equipment slot in each set counts as one item.
            for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++)
                for (uint set = 0; set < inventory.equipmentSetCount; set++)
                {
                    EquipmentLocation location = new EquipmentLocation { slot = slot, set = set };
                    if (inventory.GetEquipment(ref location).equipmentIndex != EquipmentIndex.None) count++;
                }
            // The sum is kept in a long and clamped to int.MaxValue before narrowing.
            return (int)Math.Min(int.MaxValue, count);
        }

        /// <summary>
        /// Lowest progress among other connected players who already had their initial grant,
        /// combining held items with the catch-up still owed through CatchupRules.Total; 0 when
        /// nobody qualifies.
        /// </summary>
        private int LeastEstablishedItems(ArenaPlayer joining)
        {
            ArenaPlayer[] others = AllPlayers.Where(p =>
                !ReferenceEquals(p, joining) && p.Connected && p.InitialGranted && p.Master).ToArray();
            return others.Length == 0 ? 0 : others.Min(p => CatchupRules.Total(
                HeldItems(p), p.CatchupOutstanding));
        }

        /// <summary>
        /// Entry point for a user dropping in mid-match: registers them, prepares catch-up and
        /// pushes snapshots.
        /// </summary>
        internal void RegisterDropInUser(NetworkUser user)
        {
            if (!Plugin.Active || !NetworkServer.active || Rules == null ||
                !ArenaNetwork.IsUserPresent(user) || !user.master) return;
            EnsurePlayers();
            if (Players.TryGetValue(user.id, out ArenaPlayer player)) PrepareCatchup(player);
            ArenaNetwork.SendSnapshots();
        }

        // Catch-up credits are computed once and delivered through the ordinary
        // reward path.
        private void PrepareCatchup(ArenaPlayer player)
        {
            // Runs at most once per late entrant; the target fixed at the first grant is compared
            // again with the items held now.
            if (!player.LateEntrant || player.CatchupPrepared) return;
            player.CatchupRemaining = CatchupRules.Credits(player.CatchupTarget, HeldItems(player));
            player.CatchupPrepared = true;
        }

        /// <summary>
        /// Gives at most one catch-up reward per queued player per call, round robin, and stops
        /// early once 2 ms have passed.
        /// </summary>
        private void PumpCatchup()
        {
            ArenaPlayer[] queued = AllPlayers.Where(p => p.Connected &&
                (p.CatchupRemaining > 0 || p.Rewards.ReturnedCatchup > 0)).ToArray();
            if (queued.Length == 0 || Finished) return;
            Stopwatch timer = Stopwatch.StartNew();
            int visited = queued.Length;
            while (visited-- > 0)
            {
                // The modulo keeps the cursor valid after the queue shrinks: with 3 queued and the
                // cursor at 5, the next player is index 2.
                nextCatchup %= queued.Length;
                ArenaPlayer player = queued[nextCatchup++];
                PrepareCatchup(player);
                player.CatchupRemaining = CatchupRules.Total(player.CatchupRemaining,
                    player.Rewards.TakeReturnedCatchup());
                // Needs a live body and, for humans in non-random modes, room in the reward queue.
                // A credit is spent only when GiveReward succeeds, so a blocked player keeps it
                // for a later pump.
                if (player.CatchupRemaining > 0 && player.Master && player.Master.GetBody() &&
                    (Rules.Selection == ItemSelection.Random || player.IsBot ||
                     player.Rewards.Count < RewardQueue.MaximumPending) &&
                    GiveReward(player, false, "late join", true))
                    player.CatchupRemaining--;
                if (timer.Elapsed.TotalMilliseconds >= 2.0) break;
            }
        }

        /// <summary>
        /// Called for each connected player on every tick. It applies master flags, grants first
        /// rewards once, notices new bodies, turns a vanished body into a death, keeps the
        /// random-mode level on the cap and clears damage-over-time effects.
        /// </summary>
        internal void EnsureParticipant(ArenaPlayer player)
        {
            if (!player.Master) return;
            // Keeps the master alive across deaths, so the arena decides when respawns happen.
            player.Master.destroyOnBodyDeath = false;
            player.Master.preventGameOver = true;
            if (!player.InitialGranted)
            {
                // Read before InitialGranted is set; LeastEstablishedItems excludes this player by
                // reference.
                int leastEstablished = player.LateEntrant ? LeastEstablishedItems(player) : 0;
                player.InitialGranted = true;
                // Random selection starts at the current cap; other selections keep the stored
                // level.
                if (Rules.Selection == ItemSelection.Random) player.Level = Cap;
                ApplyLevel(player);
                if (player.LateEntrant)
                {
                    player.CatchupTarget = leastEstablished;
                    player.CatchupRemaining = CatchupRules.Credits(leastEstablished, HeldItems(player));
                    Plugin.Log("Arena late arrival " + SafeName(player.Name) + ": " +
                        player.CatchupRemaining + " catch-up rewards (lowest item count " +
                        leastEstablished + ").");
                }
                else if (Rules.OnStart)
                {
                    for (int i = 0; i < Rules.StartingRewards; i++) GiveReward(player, false, "start");
                }
            }
            CharacterBody body = player.Master.GetBody();
            // LastBody holds the body's instance id, so each body is handled by BodySpawned once.
            if (body && body.healthComponent.alive && player.LastBody != body.GetInstanceID()) BodySpawned(body);
            // Master.preventGameOver protects ordinary loss, but the body can still be
            // removed or killed outside the arena death path; treat that as a death.
            if (player.InitialGranted && player.LastBody != 0 && !player.Dead &&
                (!body || !body.healthComponent || !body.healthComponent.alive))
            {
                // Dead is set first, so a later PlayerDied report for this body is ignored.
                player.Dead = true;
                player.Deaths++;
                player.ChoiceRequired = false;
                player.ChoiceComplete = true;
                player.RespawnAt = Clock + Rules.RespawnSeconds;
                Plugin.Log("Arena recovered a missing/dead body for " + SafeName(player.Name) + "; timed respawn queued without rewards.");
            }
            // In random mode the level follows the cap as Elapsed grows.
            if (Rules.Selection == ItemSelection.Random && player.Level != Cap)
            {
                player.Level = Cap;
                ApplyLevel(player);
            }
            // DoTs are cleared while the burst guard protects, within one physics step after it
            // ends, or when ClearDots was requested.
            if (body && (player.ClearDots || player.Burst.Protected(Clock) ||
                player.Burst.Until > Clock - Time.fixedDeltaTime))
            {
                player.ClearDots = false;
                DotController.RemoveAllDots(body.gameObject);
            }
        }

        /// <summary>
        /// Server tick. Players are refreshed before bots and catch-up act, the clock advances
        /// before respawns are checked, and snapshots go out last.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Plugin.Active || !NetworkServer.active || Rules == null) return;
            // The scrapper setting is read on every tick, so a host change applies mid-match.
            Rules.EnableScrapper = Plugin.Settings.Profile(Rules.Mode).EnableScrapper.Value;
            EnsurePlayers();
            if (Finished) RefreshContinueVotes();
            // Stage start is also inferred from the first live body, which covers a match begun
            // after onServerStageBegin fired.
            if (!stageStarted && Stage.instance && SceneInfo.instance &&
                AllPlayers.Any(p => p.Master && p.Master.GetBody()))
            {
                stageStarted = true; BuildSpawnPositions();
            }
            // Nothing advances until the stage has started and someone is connected.
            if (!stageStarted || !AllPlayers.Any(p => p.Connected)) return;
            if (ArenaBots.Instance) ArenaBots.Instance.Tick(this);
            PumpCatchup();
            Clock += Time.fixedDeltaTime;
            if (!Finished)
            {
                // Warmup counts down to exactly zero, and Elapsed starts on the next tick.
                if (WarmupRemaining > 0f) WarmupRemaining = Math.Max(0f, WarmupRemaining - Time.fixedDeltaTime);
                else
                {
                    Elapsed += Time.fixedDeltaTime;
                    if (Rules.Mode == ArenaMode.KOTH) Hill.Tick(this, Time.fixedDeltaTime, true);
                    if (Rules.OnTimer && Elapsed >= NextReward)
                    {
                        // The next reward is scheduled from now, so a late tick does not bunch
                        // rewards: with a 30 s interval and a tick at 30.02, the next comes at
                        // 60.02.
                        NextReward = Elapsed + Rules.ItemInterval;
                        foreach (ArenaPlayer player in AllPlayers.Where(p => p.Connected))
                            for (int i = 0; i < Rules.TimedRewards; i++) GiveReward(player, false, "timer");
                    }
                    if (TimeLimit > 0f && Elapsed >= TimeLimit) Finish();
                }
                // The hill still ticks during warmup, but with no time added.
                if (WarmupRemaining > 0f && Rules.Mode == ArenaMode.KOTH) Hill.Tick(this, 0f, false);
            }
            foreach (ArenaPlayer player in AllPlayers.Where(p => p.Connected && p.Dead).ToArray())
            {
                // At snapshot rate, a required choice is waived when the first offer has nothing
                // grantable and no level is available, so a dead player cannot be stuck.
                if (Clock >= nextSnapshot && player.ChoiceRequired && !player.ChoiceComplete &&
                    player.Rewards.First != null && AvailableChoices(player, player.Rewards.First.Items).Length == 0 &&
                    (!Rules.AllowLevel || player.Level >= Cap)) player.ChoiceRequired = false;
                // Once the match is finished, every dead player respawns at once; otherwise
                // CanRespawn decides from the rule, the choice state and the timer.
                if (Finished || ArenaRules.CanRespawn(Rules.Respawn, player.ChoiceRequired, player.ChoiceComplete,
                    Clock, player.RespawnAt)) Respawn(player);
            }
            // Snapshots go out every 0.25 s of Clock.
            if (Clock >= nextSnapshot) { nextSnapshot = Clock + 0.25f; ArenaNetwork.SendSnapshots(); }
        }

        /// <summary>
        /// Bots match by master, humans by the network user behind the master's player controller;
        /// any other master gives null.
        /// </summary>
        internal ArenaPlayer Find(CharacterMaster master)
        {
            if (!master) return null;
            ArenaPlayer bot = Bots.FirstOrDefault(p => p.BotMaster == master);
            if (bot != null) return bot;
            PlayerCharacterMasterController controller = master.playerCharacterMasterController;
            return controller && controller.networkUser && Players.TryGetValue(controller.networkUser.id, out ArenaPlayer player) ? player : null;
        }

        /// <summary>
        /// Reads the roster directly by network id, so it answers even before
        /// RefreshTeamAssignments has run; it returns -1 in FFA or without rules.
        /// </summary>
        internal int SideFor(NetworkUser user) =>
            user && Rules != null && Rules.Mode != ArenaMode.FFA ? teamRoster.Side(user.netId.Value) : -1;
        /// <summary>
        /// Rules must be set. In FFA mode any two distinct players are opponents. In team
        /// modes both need an assigned side, and the sides must differ.
        /// </summary>
        internal bool AreOpponents(ArenaPlayer a, ArenaPlayer b) =>
            a != null && b != null && !ReferenceEquals(a, b) &&
            (Rules.Mode == ArenaMode.FFA || (a.Side >= 0 && b.Side >= 0 && a.Side != b.Side));

        /// <summary>True for real players and descendants of their delegated bots.</summary>
        internal static bool IsPlayerOrOwned(CharacterMaster master) =>
            PlayerOwner(master) != null;

        /// <summary>
        /// Climbs minion ownership up to 8 levels and returns the first master that is a player or
        /// an active arena bot; unowned masters and longer chains give null.
        /// </summary>
        internal static CharacterMaster PlayerOwner(CharacterMaster master)
        {
            for (int depth = 0; master && depth < 8; depth++)
            {
                if (master.playerCharacterMasterController) return master;
                // Active arena bots have no player controller but still count as owners.
                if (Instance && Instance.Bots.Any(p => !p.BotRemoved && p.BotMaster == master)) return master;
                master = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            }
            return null;
        }

        internal void BodySpawned(CharacterBody body)
        {
            // Called for each new body; per-life state is reset once per body instance.
            if (Rules == null) return;
            if (body.master && (body.master.playerCharacterMasterController ||
                Bots.Any(p => p.BotMaster == body.master)))
            {
                body.master.destroyOnBodyDeath = false;
                body.master.preventGameOver = true;
            }
            ArenaPlayer player = Find(body.master);
            // An unknown master triggers one EnsurePlayers pass, which registers a player who has
            // only just arrived.
            if (player == null) { EnsurePlayers(); player = Find(body.master); }
            if (player == null || player.LastBody == body.GetInstanceID()) return;
            player.LastBody = body.GetInstanceID();
            player.Dead = false;
            player.Burst.Reset();
            player.ClearDots = false;
            player.ChoiceRequired = false;
            player.ChoiceComplete = false;
            // Spawn protection lasts ProtectionSeconds of Clock.
            player.ProtectionUntil = Clock + Rules.ProtectionSeconds;
            player.LastAttacker = 0;
            // A hit time far in the past makes the 10 s assist window in PlayerDied fail until a
            // new hit is recorded.
            player.LastHitTime = -100f;
            ApplyLevel(player);
            ArenaBeadExperience.Flush(player);
        }

        internal void PlayerDied(DamageReport report)
        {
            if (Rules == null) return;
            ArenaPlayer victim = Find(report.victimMaster);
            if (victim == null || victim.Dead) return;
            // Removed bots get no death handling.
            if (victim.BotRemoved) return;
            // Deaths during warmup or after the finish cost nothing: no death counted, no rewards,
            // and a respawn after 1 s.
            if (Finished || WarmupRemaining > 0f) { victim.Dead = true; victim.ChoiceRequired = false; victim.RespawnAt = Clock + 1f; AnnounceDeath(victim, null); return; }
            victim.Dead = true; victim.Deaths++; victim.RespawnAt = Clock + Rules.RespawnSeconds; victim.ChoiceComplete = false;
            // Void and out-of-bounds deaths are flagged for DeathRewardRules.
            bool fellOutOfWorld = (ulong)(report.damageInfo.damageType &
                (DamageType.VoidDeath | DamageType.OutOfBounds)) != 0;
            // Credit goes to the player who owns the attacker, so kills by minions and bots'
            // minions count.
            ArenaPlayer killer = Find(PlayerOwner(report.attackerMaster));
            // Without a direct killer, the last player to hit the victim within 10 s gets the
            // credit.
            if (killer == null && Clock - victim.LastHitTime <= 10f)
                killer = AllPlayers.FirstOrDefault(p => p.UserId == victim.LastAttacker && p.Connected);
            // Teammates, self-kills and non-players give no credit.
            if (!AreOpponents(killer, victim)) killer = null;
            if (killer != null)
            {
                killer.Kills++;
                // In team modes AreOpponents guarantees a side of 0 or 1; FFA killers have -1 and
                // skip the team tally.
                if (killer.Side >= 0) TeamKills[killer.Side]++;
                CharacterBody killerBody = killer.Master ? killer.Master.GetBody() : null;
                if (killerBody && killerBody.healthComponent.alive && Rules.HealOnKill > 0)
                    killerBody.healthComponent.Heal(killerBody.healthComponent.fullHealth * Rules.HealOnKill, default, true);
            }
            DeathRewardPlan plan = DeathRewardRules.Create(fellOutOfWorld, Rules.Selection, Rules.Respawn,
                Rules.OnDeath, Rules.OnKill, Rules.Catchup &&
                AllPlayers.Max(p => p.Kills) - victim.Kills >= 3, Rules.DeathRewards, Rules.KillRewards);
            victim.ChoiceRequired = plan.RequiresChoice;
            // Under AfterChoice the timer drops to 1 s and the choice itself becomes the gate.
            if (Rules.Respawn == RespawnRule.AfterChoice && victim.ChoiceRequired)
                victim.RespawnAt = Clock + 1f;
            if (killer != null)
                for (int i = 0; i < plan.KillerRewards; i++)
                    GiveReward(killer, false, "kill");
            AnnounceDeath(victim, killer);
            for (int i = 0; i < plan.VictimRewards; i++)
                if (!GiveReward(victim, i == 0 && victim.ChoiceRequired, "death") && i == 0)
                    victim.ChoiceRequired = false;
            for (int i = 0; i < plan.CatchupRewards; i++)
                GiveReward(victim, false, "underdog");
            // The kill limit counts team kills in Teams mode and personal kills in FFA; KOTH is
            // excluded here.
            if (killer != null && Rules.Mode != ArenaMode.KOTH && Rules.KillLimit > 0 &&
                (Rules.Mode == ArenaMode.Teams ? TeamKills[killer.Side] : killer.Kills) >= Rules.KillLimit) Finish();
            ArenaNetwork.SendSnapshots();
        }

        /// <summary>
        /// Broadcasts a localization token with cleaned names: one name for a plain death, two when
        /// there is a killer.
        /// </summary>
        private static void AnnounceDeath(ArenaPlayer victim, ArenaPlayer killer)
        {
            var message = new Chat.SimpleChatMessage
            {
                baseToken = killer == null ? "ARENA_PVP_DIED" : "ARENA_PVP_DEFEATED",
                paramTokens = killer == null ? new[] { SafeName(victim.Name) } :
                    new[] { SafeName(victim.Name), SafeName(killer.Name) }
            };
            Chat.SendBroadcastChat(message);
        }

        /// <summary>
        /// Returns true when the reward was granted or queued; false tells callers such as
        /// PumpCatchup and PlayerDied that nothing was delivered.
        /// </summary>
        internal bool GiveReward(ArenaPlayer player, bool gatesRespawn, string source = "event",
            bool catchup = false)
        {
            if (!player.Master || pool == null || Finished) return false;
            // Ban lists are re-applied before the pool is used.
            RefreshItemRules();
            if (Rules.Selection == ItemSelection.Random)
            {
                // Random mode picks one pickup and grants it at once; a negative pick means
                // nothing is left to give.
                int pickup = pool.Pick(player.Master.inventory);
                if (pickup < 0)
                {
                    WarnEmpty();
                    return false;
                }
                return GrantPickup(player, pickup);
            }
            // Command offers the whole pool, Weighted draws from inventory-aware weights, and the
            // remaining mode drafts DraftSize choices by essence.
            int[] offer = Rules.Selection == ItemSelection.Command ? pool.All
                : Rules.Selection == ItemSelection.Weighted ? pool.Weighted(player.Master.inventory)
                    : pool.DraftByEssence(Rules.DraftSize, player.Master.inventory);
            int[] available = pool.Available(offer, player.Master.inventory);
            // An empty offer still goes ahead when a level-up is possible, so the player can take
            // the level instead.
            if (available.Length == 0)
            {
                if (!Rules.AllowLevel || player.Level >= Cap)
                {
                    WarnEmpty();
                    return false;
                }
            }
            // Bots spend banked credits synchronously. Queuing a bot can starve with
            // no real player to answer, which can leave a respawn gate forever closed.
            if (player.IsBot)
            {
                // A bot that wants a level skips items; it also levels when Choose finds no item,
                // as long as levels remain below the cap.
                int pickup = BotBuildRules.WantsLevel(player.BotRewards, player.Level, Cap, Rules.AllowLevel) ? -1
                    : ArenaBotBuilds.Choose(player, available, Rules.Selection);
                if (pickup < 0)
                {
                    if (!Rules.AllowLevel || player.Level >= Cap) return false;
                    player.Level++;
                    player.BotRewards++;
                    ApplyLevel(player);
                }
                else if (!GrantPickup(player, pickup)) return false;
                // Bots complete a gating choice immediately.
                if (gatesRespawn) player.ChoiceComplete = true;
                return true;
            }
            // Each offer gets a fresh id, so Choose can match an answer to the exact offer.
            uint id = ++offerSequence;
            bool queued = player.Rewards.Enqueue(new RewardOffer
            { Id = id, Items = offer, GatesRespawn = gatesRespawn, Catchup = catchup });
            if (queued && Rules.Selection == ItemSelection.Weighted)
                Plugin.Log("Weighted reward " + id + ": " + SafeName(player.Name) +
                    ", source=" + source + ", essence=" +
                    (offer.Length != 0 ? ItemPool.Category(offer[0]).ToString() : "XP only") +
                    ", configured W/G/R/V/L/E=" + Rules.WeightedEssences.Describe() +
                    ", banked=" + player.Rewards.Count + ".");
            // Enqueue's result is returned, so a refused offer counts as not delivered.
            return queued;
        }

        // Scrapper rewards never gate a respawn.
        internal bool GiveScrapReward(ArenaPlayer player, int tier)
        {
            // ScrapCapacity is 0 whenever scrapping is off, the match is over or the player cannot
            // receive anything.
            if (ScrapCapacity(player, tier, 1) == 0) return false;
            // Modes that do not preserve the scrapped tier hand out an ordinary reward.
            if (!ScrapRewardRules.PreservesTier(Rules.Selection))
                return GiveReward(player, false, "scrapper");
            int[] choices = pool.ScrapChoices(Rules.Selection, tier, Rules.DraftSize, player.Master.inventory);
            if (choices.Length == 0) return false;
            // Random mode grants the first choice directly instead of queueing it.
            if (Rules.Selection == ItemSelection.Random)
                return GrantPickup(player, choices[0]);
            return player.Rewards.Enqueue(new RewardOffer { Id = ++offerSequence, Items = choices, ScrapTier = tier });
        }

        /// <summary>
        /// How many of the requested scrap rewards can be taken now; 0 when scrapping is off, the
        /// match is finished, or the player is missing, disconnected or dead. releasing is
        /// forwarded to pool.CanScrap.
        /// </summary>
        internal int ScrapCapacity(ArenaPlayer player, int tier, int requested, int releasing = -1)
        {
            if (!Plugin.Active || !NetworkServer.active || Rules == null || !Rules.EnableScrapper ||
                pool == null || Finished || player == null || !player.Connected || player.Dead ||
                !player.Master) return 0;
            RefreshItemRules();
            return ArenaRules.ScrapBatchLimit(requested, player.Rewards.Count,
                Rules.Selection == ItemSelection.Random, pool.CanScrap(Rules.Selection, tier,
                Rules.AllowLevel && player.Level < Cap, player.Master.inventory, releasing));
        }

        private void WarnEmpty()
        {
            if (warnedEmptyPool) return;
            warnedEmptyPool = true;
            Plugin.Warn("No valid reward is available with this pool/cap. Reward skipped and any required death choice waived to avoid trapping a dead player.");
        }

        /// <summary>
        /// Applies a player's answer to a queued offer; selection -1 takes a level instead of an
        /// item.
        /// </summary>
        internal bool Choose(NetworkUser user, uint offerId, int selection)
        {
            if (!user || Rules == null || Finished) return false;
            RefreshItemRules();
            if (!Players.TryGetValue(user.id, out ArenaPlayer player) || !player.Connected ||
                !player.Master || Clock - player.LastRequest < 0.08f) return false;

            player.LastRequest = Clock;
            bool levelAvailable = Rules.AllowLevel && player.Level < Cap;
            // TryConsume matches the offer id and selection against the queue, with the pool's
            // grant check deciding whether an item pick is still valid.
            if (!player.Rewards.TryConsume(offerId, selection, levelAvailable, out RewardOffer offer,
                ItemPool.ExactTier,
                pickup => pool.CanGrant(pickup, player.Master.inventory)))
                return false;
            if (selection == -1) { player.Level++; ApplyLevel(player); }
            else GrantPickup(player, selection);
            // Answering a gating offer opens the respawn gate.
            if (offer.GatesRespawn) player.ChoiceComplete = true;
            ArenaNetwork.SendSnapshots();
            return true;
        }

        /// <summary>
        /// Sets the LevelBonus count to the level minus one, limited by Cap: level 5 with cap 4
        /// gives 3 items. Extra items are removed when the cap is lower than the current count.
        /// </summary>
        private void ApplyLevel(ArenaPlayer player)
        {
            if (!player.Master || !player.Master.inventory) return;
            Inventory inventory = player.Master.inventory;
            int current = inventory.GetItemCountPermanent(RoR2Content.Items.LevelBonus);
            int target = Math.Max(0, Math.Min(player.Level, Cap) - 1);
            if (current < target)
            {
                inventory.GiveItemPermanent(RoR2Content.Items.LevelBonus, target - current);
                // Gains are reported as levels, current + 1 to target + 1.
                ArenaBeadExperience.LevelsGained(player, current + 1, target + 1);
            }
            else if (current > target) inventory.RemoveItemPermanent(RoR2Content.Items.LevelBonus, current - target);
        }

        // Re-applies the host's current ban lists to the live reward pool when they change.
        internal void RefreshItemRules()
        {
            if (!Plugin.Active || !NetworkServer.active || Rules == null || pool == null) return;
            ArenaModeConfig active = Plugin.Settings.Profile(Rules.Mode);
            // Returns early when RefreshRestrictions reports no change, so Rules and the log
            // update only when the lists actually changed.
            if (!pool.RefreshRestrictions(active.BannedItems.Value, active.BannedEquipment.Value)) return;
            Rules.BannedItems = active.BannedItems.Value;
            Rules.BannedEquipment = active.BannedEquipment.Value;
            Plugin.Log("Applied " + Rules.Mode + " host item/equipment restrictions to active rewards.");
        }

        internal int[] AvailableChoices(ArenaPlayer player, int[] choices)
        {
            RefreshItemRules();
            return !player.Master || pool == null ? new int[0] :
                pool.Available(choices, player.Master.inventory);
        }

        /// <summary>
        /// Checks again at grant time. Items go in permanently; equipment goes into a slot chosen
        /// by ArenaEquipment after it makes room.
        /// </summary>
        private bool GrantPickup(ArenaPlayer player, int pickup)
        {
            PickupDef definition = PickupCatalog.GetPickupDef(new PickupIndex(pickup));
            if (definition == null || !player.Master || !player.Master.inventory ||
                !pool.CanGrant(pickup, player.Master.inventory)) return false;
            Inventory inventory = player.Master.inventory;
            if (definition.itemIndex != ItemIndex.None)
                inventory.GiveItemPermanent(definition.itemIndex);
            else if (definition.equipmentIndex != EquipmentIndex.None)
            {
                ArenaEquipment.EnsureCapacity(player.Master);
                EquipmentLocation location = ArenaEquipment.GrantLocation(inventory);
                inventory.SetEquipmentIndex(definition.equipmentIndex, ref location);
            }
            GenericPickupController.SendPickupMessage(player.Master, new UniquePickup(new PickupIndex(pickup)));
            // The bot reward count feeds BotBuildRules.WantsLevel.
            if (player.IsBot) player.BotRewards++;
            return true;
        }

        /// <summary>
        /// If a live body already exists, only the dead flag is cleared. Otherwise it picks the
        /// sampled position whose nearest enemy is farthest away, or a random position when there
        /// are no enemies, and keeps CalculateSafeRespawnPosition when nothing was sampled.
        /// </summary>
        private void Respawn(ArenaPlayer player)
        {
            if (!player.Master || !SceneInfo.instance) return;
            CharacterBody existing = player.Master.GetBody();
            if (existing && existing.healthComponent.alive) { player.Dead = false; return; }
            Vector3 position = player.Master.CalculateSafeRespawnPosition(); float best = -1f;
            CharacterBody[] enemies = AllPlayers.Where(p => AreOpponents(player, p) && p.Connected && p.Master)
                .Select(p => p.Master.GetBody()).Where(b => b && b.healthComponent.alive).ToArray();
            foreach (Vector3 candidate in spawnPositions)
            {
                float distance = enemies.Length == 0 ? UnityEngine.Random.value * 100f :
                    enemies.Min(b => (b.footPosition - candidate).sqrMagnitude);
                if (distance > best) { best = distance; position = candidate; }
            }
            CharacterBody body = player.Master.Respawn(position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), true);
            // A failed respawn is retried after 1 s.
            if (body) BodySpawned(body); else player.RespawnAt = Clock + 1f;
        }

        internal void Finish()
        {
            // Repeated calls do nothing once the match is finished.
            if (Finished) return;
            Finished = true;
            ArenaPlayer[] all = AllPlayers.Where(p => p.Connected).ToArray();
            int best = all.Length == 0 ? 0 : all.Max(p => p.Kills);
            IEnumerable<string> winners = all.Where(p => p.Kills == best).Select(p => SafeName(p.Name));
            // Ties list every top scorer; with nobody connected the text reads 0 kills.
            Result = string.Join(" & ", winners.ToArray()) + " won with " + best + " kills!";
            if (Rules.Mode != ArenaMode.FFA)
            {
                // KOTH compares captures plus charge, and float scores within 0.0001 count as a
                // tie.
                float red = Rules.Mode == ArenaMode.Teams ? TeamKills[0] :
                    Hill.Score.Captures[0] + Hill.Score.Charge[0];
                float blue = Rules.Mode == ArenaMode.Teams ? TeamKills[1] :
                    Hill.Score.Captures[1] + Hill.Score.Charge[1];
                Result = Mathf.Abs(red - blue) < 0.0001f ? "Red and Blue tied!" :
                    (red > blue ? "Red" : "Blue") + " team won!";
            }
            // All pending choices are waived, so nobody waits behind a gate after the end.
            foreach (ArenaPlayer player in AllPlayers) player.ChoiceRequired = false;
            ContinueVotes.Begin(EligibleContinueVoters());
            Chat.AddMessage("<color=#44ded1>ARENA</color> " + Result);
            ArenaNetwork.SendSnapshots();
        }

        // Only currently connected players may vote on how the match continues.
        private IEnumerable<NetworkUserId> EligibleContinueVoters() =>
            Players.Where(pair => pair.Value.Connected).Select(pair => pair.Key);

        /// <summary>
        /// Runs on every tick after the finish, so disconnected players leave the ballot and the
        /// outcome is checked again.
        /// </summary>
        private void RefreshContinueVotes()
        {
            if (!Finished || ReturningToLobby) return;
            ContinueVotes.Refresh(EligibleContinueVoters());
            ApplyEndVote();
        }

        internal bool VoteContinue(NetworkUser user, uint round, bool support, bool playAgain = false)
        {
            // The player record must still belong to this exact NetworkUser.
            if (!Plugin.Active || !NetworkServer.active || !Finished || ReturningToLobby ||
                Rules == null || !ArenaNetwork.IsUserPresent(user) ||
                !Players.TryGetValue(user.id, out ArenaPlayer player) || player.User != user ||
                !player.Connected) return false;
            ContinueVotes.Refresh(EligibleContinueVoters());
            if (!ContinueVotes.SetVote(user.id, round, support, playAgain)) return false;
            // A vote that triggers a restart or a continue sends its own snapshot.
            if (!ApplyEndVote()) ArenaNetwork.SendSnapshots();
            return true;
        }

        /// <summary>
        /// A passed restart takes priority; ContinueGame returns false unless the continue vote
        /// passed.
        /// </summary>
        private bool ApplyEndVote() => ContinueVotes.RestartPassed ? PlayAgain() : ContinueGame();

        // Prepares a replay of the same mode and ends the current run.
        private bool PlayAgain()
        {
            // Fails and leaves the ballot open unless ArenaReplay can prepare the same mode.
            if (!Plugin.Active || !NetworkServer.active || !Finished || ReturningToLobby ||
                Rules == null || !ContinueVotes.RestartPassed || !ArenaReplay.Instance ||
                !ArenaReplay.Instance.Prepare(Run.instance, Rules.Mode)) return false;
            ReturningToLobby = Restarting = true;
            ContinueVotes.Close();
            ArenaNetwork.SendSnapshots();
            NetworkSession.instance.EndRun();
            return true;
        }

        private bool ContinueGame()
        {
            if (!Plugin.Active || !NetworkServer.active || !Finished || ReturningToLobby ||
                Rules == null || !ContinueVotes.Passed) return false;
            // max is the larger team tally in Teams mode and the top personal kill count
            // otherwise.
            int max = Rules.Mode == ArenaMode.Teams ? TeamKills.Max() :
                !AllPlayers.Any() ? 0 : AllPlayers.Max(p => p.Kills);
            if (Rules.Mode == ArenaMode.KOTH)
                Hill.Target = HillScore.ContinuedTarget(Hill.Target, Hill.Score.Captures[0],
                    Hill.Score.Captures[1], Rules.FocusCaptures);
            else Rules.KillLimit = ArenaRules.ContinuedKillTarget(Rules.KillLimit, max);
            // Reopen the clock for another match length.
            TimeLimit = ArenaRules.ContinuedDeadline(Elapsed, Rules.MatchMinutes * 60f);
            Finished = false; Result = ""; ContinueVotes.Close();
            foreach (ArenaPlayer player in AllPlayers)
            {
                // Dead players respawn on the next tick, and everyone gets fresh spawn protection.
                player.ChoiceRequired = false; player.ChoiceComplete = true;
                if (player.Dead) player.RespawnAt = Clock;
                player.ProtectionUntil = Clock + Rules.ProtectionSeconds;
            }
            Chat.AddMessage("<color=#44ded1>RiskOfArena</color> Continuing: first to " +
                (Rules.Mode == ArenaMode.KOTH ? Hill.Target + " full focus charges."
                    : Rules.KillLimit + " kills."));
            ArenaNetwork.SendSnapshots();
            return true;
        }

        internal bool BackToLobby(NetworkUser user)
        {
            // Only the host user can return everyone to the lobby.
            if (!Plugin.Active || !ArenaNetwork.IsHostUser(user) || !Finished || ReturningToLobby) return false;
            ReturningToLobby = true;
            ContinueVotes.Close();
            ArenaNetwork.SendSnapshots();
            // Without a network session, the run object is destroyed directly.
            if (NetworkSession.instance) NetworkSession.instance.EndRun();
            else if (Run.instance) Destroy(Run.instance.gameObject);
            return true;
        }

        /// <summary>
        /// Removes angle brackets and turns line breaks into spaces, so a name cannot form
        /// rich-text tags or split a chat line; a null name becomes "Survivor".
        /// </summary>
        internal static string SafeName(string name) =>
            (name ?? "Survivor").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
    }
}
