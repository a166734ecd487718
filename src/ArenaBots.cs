/*
 * Spawns, drives and removes server-owned AI bots for Arena matches, and gives the host a
 * pause-menu panel to control them. Tick spawns the match's starting bots one at a time and
 * rebuilds the list of living targets four times a second. It then lets brains think in
 * round-robin order within a 2 ms budget per call. Each ArenaBotBrain only chooses whom its
 * master's BaseAI attacks or, in KOTH, sends it to the hill. Add reuses a removed bot's slot
 * before creating one, and Despawn tears down the bot's masters and projectiles. ArenaBotBuilds
 * turns offered pickups into the descriptions BotBuildRules scores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ArenaPvP
{
    // Server-owned native players. This deliberately avoids fake profiles.
    internal sealed class ArenaBots : MonoBehaviour
    {
        internal static ArenaBots Instance;
        readonly Stopwatch decisionBudget = new Stopwatch();
        readonly List<ArenaBotBrain> brains = new List<ArenaBotBrain>();
        readonly List<BotTarget> targets = new List<BotTarget>();
        bool initialSpawned;
        /// <summary>
        /// startingRemaining counts starting bots still to spawn, nextBrain is the round-robin
        /// position in brains, and choice indexes Survivors for the next bot.
        /// </summary>
        int startingRemaining, nextBrain, choice;
        /// <summary>
        /// Unscaled times at which the target list is next rebuilt and the next starting bot may
        /// spawn.
        /// </summary>
        float nextRoster, nextSpawn;
        internal string Status = "";
        /// <summary>
        /// Built on first access and not rebuilt; Reset leaves it and choice as they are.
        /// </summary>
        SurvivorDef[] survivors;

        void Awake() { Instance = this; }
        void OnDestroy() { Reset(); Instance = null; }
        internal void Reset()
        {
            initialSpawned = false;
            startingRemaining = 0;
            nextRoster = nextSpawn = 0;
            nextBrain = 0;
            brains.Clear();
            targets.Clear();
            Status = "";
        }

        // Registered survivors with an AI master. Commando comes first when available; the rest are
        // ordered by name and stay selectable without a hand-maintained allow-list.
        internal SurvivorDef[] Survivors
        {
            get
            {
                if (survivors == null)
                {
                    var available = new List<SurvivorDef>();
                    for (int i = 0; i < SurvivorCatalog.survivorCount; i++)
                    {
                        var survivor = SurvivorCatalog.GetSurvivorDef((SurvivorIndex)i);
                        // A survivor qualifies only if its body prefab has a CharacterBody whose
                        // AI master prefab exists and carries a BaseAI. Others are left out here
                        // rather than failing later in Add.
                        if (!survivor || !survivor.bodyPrefab) continue;
                        var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
                        var master = body ? MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(body.bodyIndex)) : null;
                        if (master && master.GetComponent<BaseAI>()) available.Add(survivor);
                    }
                    // Commando sorts under key 0 and every other survivor under 1, with cachedName
                    // breaking ties.
                    survivors = available
                        .OrderBy(s => s.bodyPrefab.name == "CommandoBody" ? 0 : 1)
                        .ThenBy(s => s.cachedName).ToArray();
                }
                return survivors;
            }
        }
        internal string SelectionName => Survivors.Length > 0
            ? Language.GetString(Survivors[choice % Survivors.Length].displayNameToken)
            : "No registered survivor AI";
        internal void NextSurvivor()
        {
            // Wraps around: with five survivors, choice 4 advances to 0; with none, choice stays
            // unchanged.
            if (Survivors.Length > 0) choice = (choice + 1) % Survivors.Length;
        }

        // Low-rate, budgeted AI.
        internal void Tick(ArenaMatch match)
        {
            // Bot logic runs only on the server, and only while a match has rules.
            if (!NetworkServer.active || !Plugin.Active || match.Rules == null) return;

            if (!initialSpawned)
            {
                initialSpawned = true;
                // The starting count is read once, capped at BotCapacity; Reset clears the flag so
                // the next match reads it again.
                startingRemaining = Math.Min(ArenaTeams.BotCapacity, match.Rules.StartingBots);
            }
            if (startingRemaining > 0 && !match.Finished && Time.unscaledTime >= nextSpawn)
            {
                // At most one starting bot spawns per 0.15 s of unscaled time. The first failed
                // Add sets the remaining count to zero, so a failing spawn isn't retried on every
                // call.
                nextSpawn = Time.unscaledTime + .15f;
                if (Add(true)) startingRemaining--;
                else startingRemaining = 0;
            }

            if (match.Finished || brains.Count == 0) return;
            float now = Time.unscaledTime;
            if (now >= nextRoster)
            {
                nextRoster = now + .25f;
                targets.Clear();
                // Drops brains whose GameObject was destroyed, for example when Despawn destroyed
                // their master.
                brains.RemoveAll(b => !b);
                foreach (var player in match.AllPlayers)
                {
                    // Targets are connected players not marked dead whose master has a living
                    // body. Every brain shares this list until the next rebuild.
                    if (!player.Connected || player.Dead || !player.Master) continue;
                    var body = player.Master.GetBody();
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    targets.Add(new BotTarget { Player = player, Body = body });
                }
            }
            // RemoveAll can empty the list, and the modulo on nextBrain below would then divide by
            // zero.
            if (brains.Count == 0) return;

            decisionBudget.Restart();
            // Visits each brain at most once per call, starting where the last call stopped, and
            // brains not yet due still use up a visit. With six brains, nextBrain at 4 and the
            // budget spent after three thinks, brains 4, 5 and 0 run and the next call starts at
            // 1.
            for (int tested = brains.Count; tested-- > 0;)
            {
                nextBrain %= brains.Count;
                var brain = brains[nextBrain++];
                if (brain && now >= brain.NextThink) brain.Think(match, targets, now);
                // The budget is checked after the think, so at least one due brain runs per call
                // even if it alone takes over 2 ms.
                if (decisionBudget.Elapsed.TotalMilliseconds >= 2) break;
            }
        }

        internal bool Add(bool starting = false)
        {
            var match = ArenaMatch.Instance;
            if (!Plugin.Active || !NetworkServer.active || !match || match.Rules == null ||
                !SceneInfo.instance) return false;
            if (match.Finished) { Status = "Continue the match before spawning more bots."; return false; }
            if (Survivors.Length == 0) { Status = "No survivor has a registered AI master."; return false; }

            // A slot left by a removed bot is reused first and keeps its BotOrdinal; only a new
            // slot counts against BotCapacity.
            var bot = match.Bots.FirstOrDefault(p => p.BotRemoved);
            bool createdSlot = bot == null;
            if (createdSlot && match.Bots.Count >= ArenaTeams.BotCapacity)
            {
                Status = $"Bot limit reached ({ArenaTeams.BotCapacity}).";
                return false;
            }

            var survivor = Survivors[choice % Survivors.Length];
            var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            var master = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(body.bodyIndex));
            GameObject staging = null, go = null;
            try
            {
                if (createdSlot)
                {
                    // A new slot's ordinal equals its index in match.Bots.
                    bot = new ArenaPlayer { BotOrdinal = match.Bots.Count };
                    match.Bots.Add(bot);
                }
                staging = new GameObject("Arena bot staging");
                staging.SetActive(false);
                // Instantiated under an inactive parent, the master stays inactive, so its
                // components don't wake until it is activated below.
                go = Instantiate(master, staging.transform, false);
                bot.BotMaster = go.GetComponent<CharacterMaster>();
                bot.BotRemoved = false;
                bot.Dead = false;
                bot.LastBody = 0;
                bot.InitialGranted = false;
                bot.Rewards.Clear();
                // Under Random selection the bot starts at match.Cap; otherwise it starts at level
                // 1.
                bot.Level = match.Rules.Selection == ItemSelection.Random ? match.Cap : 1;
                // Only a bot added by hand after the match clock has started is a late entrant;
                // starting bots never are.
                bot.LateEntrant = !starting && match.Elapsed > 0;
                bot.CatchupTarget = bot.CatchupRemaining = 0;
                bot.CatchupPrepared = false;
                bot.BeadExperience.Clear();
                bot.BotBuild = BotBuildRules.ForBody(survivor.bodyPrefab.name, bot.BotOrdinal,
                    match.Rules.Mode == ArenaMode.KOTH);
                bot.BotRewards = 0;
                bot.Name = "Bot " + (bot.BotOrdinal + 1) + " - " + Language.GetString(survivor.displayNameToken);

                // The brain is attached while the master is still inactive under the staging parent.
                var brain = go.AddComponent<ArenaBotBrain>();
                // Passing true keeps the world position while leaving the staging parent, which is
                // destroyed once the master is live.
                go.transform.SetParent(null, true);
                go.SetActive(true);
                Object.Destroy(staging);
                staging = null;

                // Team assignments are refreshed with the new BotMaster already set, before the
                // object is spawned on the network.
                match.RefreshTeamAssignments();
                NetworkServer.Spawn(go);

                ArenaTeams.Ensure(bot.BotMaster);

                var points = match.SpawnPositions.ToArray();
                // Uses a random match spawn position, or a safe respawn position from the master
                // when the match lists none.
                var spawn = points.Length > 0 ? points[UnityEngine.Random.Range(0, points.Length)]
                    : bot.Master.CalculateSafeRespawnPosition();
                bot.BotMaster.Respawn(spawn, Quaternion.identity, true);
                // Initialize runs after Respawn and before the brain joins the list Tick visits.
                brain.Initialize(bot, survivor.bodyPrefab.name);
                brains.Add(brain);

                // Ambient level and doppelganger items must never leak onto Arena AI.
                foreach (var item in new[]
                    { RoR2Content.Items.UseAmbientLevel, RoR2Content.Items.InvadingDoppelganger })
                {
                    int count = bot.Master.inventory.GetItemCountPermanent(item);
                    if (count > 0) bot.Master.inventory.RemoveItemPermanent(item, count);
                }

                match.EnsureParticipant(bot);
                Status = "Spawned " + bot.Name + " (" + BotBuildRules.Name(bot.BotBuild) + ").";
                var chat = new Chat.SimpleChatMessage();
                chat.baseToken = "ARENA_PVP_BOT_SPAWNED";
                chat.paramTokens = new[] { ArenaMatch.SafeName(bot.Name) };
                Chat.SendBroadcastChat(chat);
                ArenaNetwork.SendSnapshots();
                return true;
            }
            catch (Exception ex)
            {
                // The slot is marked removed so the next Add can reuse it. The master reference is
                // dropped before assignments are recomputed without it.
                if (bot != null)
                {
                    bot.BotRemoved = true;
                    bot.BotMaster = null;
                }
                match.RefreshTeamAssignments();
                // go is set only once instantiation succeeded; the network destroy also covers a
                // master that was already spawned.
                if (go) NetworkServer.Destroy(go);
                Status = "Could not spawn this survivor AI. Try another survivor.";
                Plugin.Warn("Arena bot spawn failed: " + ex);
                return false;
            }
            finally
            {
                // Covers exceptions from instantiation or component setup without touching the parent
                // after successful transfer to the live scene.
                if (staging) Object.Destroy(staging);
            }
        }

        internal bool Remove()
        {
            var match = ArenaMatch.Instance;
            if (!Plugin.Active || !NetworkServer.active || !match || match.Rules == null) return false;
            // The last connected bot in match.Bots goes first, so repeated removals work back from
            // the end of the list.
            var bot = match.Bots.LastOrDefault(p => p.Connected);
            if (bot == null) { Status = "No bots to remove."; return false; }
            Despawn(bot);
            Status = "Removed " + bot.Name + ".";
            ArenaNetwork.SendSnapshots();
            return true;
        }

        internal static void Despawn(ArenaPlayer bot, bool rebalance = true)
        {
            var master = bot.BotMaster;
            // The bot's master and every master whose player owner it is.
            var owned = new HashSet<CharacterMaster>(CharacterMaster.readOnlyInstancesList.Where(m =>
                m && master && ArenaMatch.PlayerOwner(m) == master));
            // Marked removed before its objects are destroyed; the slot stays in match.Bots for
            // Add to reuse.
            bot.BotRemoved = true;
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>())
            {
                var owner = projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;
                // Projectiles are matched through the owner's body to its master. Networked ones
                // are destroyed for all clients, the rest only locally.
                if (!owner || !owned.Contains(owner.master)) continue;
                if (projectile.GetComponent<NetworkIdentity>()) NetworkServer.Destroy(projectile.gameObject);
                else UnityEngine.Object.Destroy(projectile.gameObject);
            }
            foreach (var clone in owned)
                if (clone) NetworkServer.Destroy(clone.gameObject);
            bot.BotMaster = null;
            // During a cycle transaction the caller supplies the final active assignments immediately
            // afterward.
            if (rebalance && ArenaMatch.Instance) ArenaMatch.Instance.RefreshTeamAssignments();
        }
    }

    // The host's bot controls under Esc > Arena bots: an entry in the game's pause menu opens a small
    // panel with the selected survivor (a click cycles it), Add bot, Remove bot and the last Status line.
    internal sealed class ArenaBotMenu : MonoBehaviour
    {
        PauseScreenController screen;
        GameObject panel;
        TMP_Text survivor, status;

        void Update()
        {
            // The bot methods are the server's, so only the host of an Arena run gets the entry.
            var open = NetworkServer.active && Plugin.Active
                ? PauseScreenController.instancesList.FirstOrDefault(p => p && p.mainPanel) : null;
            // Each new pause screen instance gets the entry button once. The click opens a panel
            // only when none exists.
            if (open != screen)
            {
                screen = open;
                if (screen) Button(screen.mainPanel, "Arena bots", () => { if (!panel) Open(); });
            }
            // The panel sits under the pause screen, so closing the pause menu closes it too.
            if (!panel) return;
            // Refreshed every frame while the panel exists, so cycling, adding and removing show
            // at once.
            survivor.text = ArenaBots.Instance.SelectionName;
            status.text = ArenaBots.Instance.Status;
        }

        void Open()
        {
            panel = new GameObject("Arena bots panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(screen.transform, false);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            // Centered on the pause screen, shifted 340 units right, and sized 420 by 340.
            rect.anchoredPosition = new Vector2(340, 0);
            rect.sizeDelta = new Vector2(420, 340);
            panel.GetComponent<Image>().color = new Color(.035f, .035f, .055f, .92f);
            ArenaStyle.Border(panel, new Color(.55f, .55f, .6f, .65f));
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 12, 12);
            layout.spacing = 6;
            layout.childForceExpandHeight = false;
            ArenaStyle.Label(panel.transform, "Arena bots title", Font, 24, TextAlignmentOptions.Center).text = "Arena bots";
            // The survivor button's label is kept so Update can write the current selection onto
            // it.
            survivor = Button(panel.transform, "Survivor", () => ArenaBots.Instance.NextSurvivor());
            Button(panel.transform, "Add bot", () => ArenaBots.Instance.Add());
            Button(panel.transform, "Remove bot", () => ArenaBots.Instance.Remove());
            status = ArenaStyle.Label(panel.transform, "Status", Font, 17, TextAlignmentOptions.Center);
            // Destroying the panel lets the entry button open a new one.
            Button(panel.transform, "Back", () => Destroy(panel));
        }

        // The pause menu's own font, else the default one.
        TMP_FontAsset Font
        {
            get
            {
                var label = screen.mainPanel.GetComponentInChildren<TMP_Text>(true);
                return label ? label.font : TMP_Settings.defaultFontAsset;
            }
        }

        // A button in the look of the Arena lobby's Map Vote, tinted like the pause menu's own buttons.
        TMP_Text Button(Transform parent, string text, UnityAction click)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            // Each button asks the vertical layout for 49 units of height.
            go.GetComponent<LayoutElement>().preferredHeight = 49;
            var image = go.GetComponent<Image>();
            image.color = new Color(.15f, .17f, .22f, .5f);
            ArenaStyle.Border(go, new Color(1, 1, 1, .8f));
            var button = go.AddComponent<MPButton>();
            button.targetGraphic = image;
            var native = screen.mainPanel.GetComponentInChildren<MPButton>(true);
            // Copies the colour tints of the pause menu's first button when there is one;
            // otherwise the MPButton keeps its default colours.
            if (native) button.colors = native.colors;
            button.onClick.AddListener(click);
            var label = ArenaStyle.Label(go.transform, text + " label", Font, 23, TextAlignmentOptions.Center);
            ArenaStyle.Fill(label.rectTransform);
            label.text = text;
            // The label is returned so callers can rewrite the button text.
            return label;
        }
    }

    // A living opponent candidate, rebuilt by ArenaBots.Tick.
    internal sealed class BotTarget
    {
        internal ArenaPlayer Player;
        internal CharacterBody Body;
    }

    // Picks whom the game's own AI on the same master fights; its navigation and skills do the rest.
    internal sealed class ArenaBotBrain : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time at which ArenaBots.Tick next lets this brain think.
        /// </summary>
        internal float NextThink;
        ArenaPlayer bot;
        BaseAI ai;
        /// <summary>
        /// The body chosen last time; TargetScore is told which candidate is the current one.
        /// </summary>
        CharacterBody current;

        internal void Initialize(ArenaPlayer bot, string bodyName)
        {
            this.bot = bot;
            ai = GetComponent<BaseAI>();
        }

        internal void Think(ArenaMatch match, List<BotTarget> targets, float now)
        {
            // Each bot's period differs by up to 20%, so decisions drift apart instead of landing
            // on the same tick.
            NextThink = now + match.Rules.BotThinkSeconds * (.9f + .2f * (bot.BotOrdinal * .618f % 1f));
            // A removed, dead or masterless bot, or one without a body, makes no choice this
            // round.
            var body = bot.BotRemoved || bot.Dead || !bot.Master ? null : bot.Master.GetBody();
            if (!ai || !body) return;
            var hill = match.Rules.Mode == ArenaMode.KOTH ? match.Hill.View(match.Rules) : null;
            // An unready hill counts as no hill, so neither scoring nor the goal position use it.
            if (hill != null && !hill.Ready) hill = null;
            BotTarget best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var target in targets)
            {
                if (!target.Body || !match.AreOpponents(bot, target.Player)) continue;
                // Health fraction: a target at 300 of 600 combined health passes 0.5. A missing
                // health component or zero full health passes 1.
                var health = target.Body.healthComponent;
                // The hill zone as ArenaHill counts it: within the radius across, 8 up or down.
                var offset = hill == null ? Vector3.zero : target.Body.footPosition - hill.To;
                // A protected target scores negative infinity, so it never beats the start value.
                float score = BotBuildRules.TargetScore(Vector3.Distance(body.corePosition, target.Body.corePosition),
                    health && health.fullCombinedHealth > 0 ? health.combinedHealth / health.fullCombinedHealth : 1,
                    target.Body == current,
                    hill != null && Mathf.Abs(offset.y) <= 8f && offset.x * offset.x + offset.z * offset.z <= hill.Radius * hill.Radius,
                    target.Player.ProtectionUntil > match.Clock || target.Player.Burst.Protected(match.Clock));
                // Strictly greater, so among equal scores the first candidate in the list wins.
                if (score > bestScore) { bestScore = score; best = target; }
            }
            current = best == null ? null : best.Body;
            // The chosen body becomes the native AI's enemy. Without one, a ready hill clears the
            // enemy and becomes the goal. With no hill either, the AI's enemy is left as it was.
            if (current) ai.currentEnemy.gameObject = current.gameObject;
            else if (hill != null)
            {
                ai.currentEnemy.gameObject = null;
                ai.SetGoalPosition(hill.To);
            }
        }
    }

    internal static class ArenaBotBuilds
    {
        // Describes each available pickup as BotBuildRules scores it; -1 when nothing is offered.
        internal static int Choose(ArenaPlayer bot, int[] available, ItemSelection selection)
        {
            // Without a master, every Owned count is zero.
            var inventory = bot.Master ? bot.Master.inventory : null;
            var items = new List<BotBuildItem>();
            foreach (int pickup in available)
            {
                var def = PickupCatalog.GetPickupDef(new PickupIndex(pickup));
                if (def == null) continue;
                var item = ItemCatalog.GetItemDef(def.itemIndex);
                var equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                // Pickups that resolve to neither an item nor equipment are skipped. Rare means
                // tier 3 or void tier 3, and AiAllowed is false for items tagged AIBlacklist.
                if (item)
                    items.Add(new BotBuildItem
                    {
                        Pickup = pickup, Name = item.name,
                        Owned = inventory ? inventory.GetItemCountPermanent(item.itemIndex) : 0,
                        Rare = item.tier == ItemTier.Tier3 || item.tier == ItemTier.VoidTier3,
                        AiAllowed = !item.ContainsTag(ItemTag.AIBlacklist)
                    });
                else if (equipment)
                    items.Add(new BotBuildItem
                    {
                        Pickup = pickup, Name = equipment.name, Equipment = true,
                        Owned = inventory && ArenaEquipment.TryFind(inventory, equipment.equipmentIndex, out _) ? 1 : 0
                    });
            }
            // The last argument tells BotBuildRules whether the pick comes from a Command choice.
            return BotBuildRules.Choose(bot.BotBuild, items.ToArray(), bot.BotRewards, selection == ItemSelection.Command);
        }
    }
}
