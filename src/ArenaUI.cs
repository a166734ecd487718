/*
 * Builds and drives the Arena overlay for the first local player: a map-vote grid in the lobby, a
 * two-level reward picker (essence overview, then that essence's pickups or a level-up) during a
 * match, a scoreboard, and an end-of-match vote screen. Each frame, Update reads shared MatchView
 * or LobbyView state, toggles panels from hotkeys and automatic reward arrival, and rebuilds the
 * picker only when a signature string or the item list changes. Picker panels are built in an
 * inactive staging object and then moved into the canvas. The mouse cursor is held by a counted
 * claim on the player's event system, and the HUD objective panels are hidden and later restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
namespace ArenaPvP
{
    internal sealed class ArenaUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null whenever no overlay component
        /// exists.
        /// </summary>
        internal static ArenaUI Instance;
        /// <summary>
        /// canvasObject is created once and reused; nativeRoot and panelStaging exist only while a
        /// picker or vote panel is built or shown; boardRoot holds the scoreboard and end-screen
        /// buttons.
        /// </summary>
        GameObject canvasObject, nativeRoot, panelStaging, boardRoot;
        ArenaCommandPanel nativePanel;
        TMP_Text boardText, boardVoteText, subtitle;
        TMP_Text continueText, playAgainText;
        MPButton lobbyButton, continueButton, playAgainButton;
        TMP_FontAsset font;
        ScrollRect gridScroll;
        MPEventSystem cursorSystem;
        /// <summary>
        /// picker and voting select which panel is open and board is the scoreboard toggle; the
        /// other three remember last frame's state so Update can react to changes.
        /// </summary>
        bool picker, board, voting, wasLobby, nativeWasOpen, endScreenWasVisible;
        uint seenOffer, submittedOffer;
        float submittedAt, nextObjectiveScan;
        /// <summary>
        /// Maps each objective panel to its activeSelf value from the first time it was seen, so
        /// Close can restore that value even after many rescans.
        /// </summary>
        readonly Dictionary<GameObject, bool> hiddenObjectives = new Dictionary<GameObject, bool>();
        ArenaHudPanel hudPanel;
        readonly DoubleTapRelease pickerClose = new DoubleTapRelease();
        readonly RewardMenuArrival rewardArrival = new RewardMenuArrival();
        readonly ChoiceListVersion rewardChoices = new ChoiceListVersion();
        /// <summary>
        /// essence is -1 on the essence overview, otherwise the EssenceKind whose pickups are
        /// listed. signature caches the key of the last built panel; clearing it forces a rebuild.
        /// actions runs parallel to buttons: a value &lt;= -100 opens essence kind (-100 - value),
        /// -1 buys a level, and any value &gt;= 0 is a pickup index.
        /// </summary>
        int essence = -1; string signature = ""; readonly List<int> actions = new List<int>();
        /// <summary>
        /// Procedural icons cached by id so each texture is generated at most once.
        /// </summary>
        readonly Dictionary<int, Sprite> essenceIcons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Parallel to buttons while a map vote is open, so RefreshMapPreviews can rewrite each
        /// caption in place.
        /// </summary>
        TMP_Text[] mapCaptions = new TMP_Text[0];
        RoR2.UI.MPButton[] buttons = new RoR2.UI.MPButton[0];
        /// <summary>
        /// Every generated texture and sprite is added here so OnDestroy can destroy them.
        /// </summary>
        readonly List<UnityEngine.Object> ownedArt = new List<UnityEngine.Object>();
        /// <summary>
        /// The first network user that has a local user; every view, event system and network call
        /// in this class goes through it.
        /// </summary>
        NetworkUser Selected => NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.localUser != null);
        MatchView View => Selected && ArenaNetwork.Views.TryGetValue(Selected.netId.Value, out var v) ? v : null;
        LobbyView Ballot => Selected && ArenaLobby.Views.TryGetValue(Selected.netId.Value, out var b) ? b : null;
        /// <summary>
        /// The panel prefab from the Command artifact's cube; when it is missing, UpdateSafe
        /// returns before building anything and EnsureCanvas has no font source.
        /// </summary>
        GameObject Prefab
        {
            get
            {
                var cube = CommandArtifactManager.commandCubePrefab;
                var controller = cube ? cube.GetComponent<PickupPickerController>() : null;
                return controller ? controller.panelPrefab : null;
            }
        }
        /// <summary>
        /// The HUD panel is added to the same GameObject, so its lifetime follows this component.
        /// </summary>
        void Awake() { Instance = this; hudPanel = gameObject.AddComponent<ArenaHudPanel>(); }
        /// <summary>
        /// Opens voting only while a lobby is selected, and clears the signature so the next frame
        /// builds the panel.
        /// </summary>
        internal void OpenMapVote() { if (ArenaLobby.Selected) { voting = true; picker = false; pickerClose.Reset(); signature = ""; } }
        internal Sprite MapPreview(int sceneIndex) { return MapIcon(sceneIndex); }
        internal LobbyView CurrentBallot => Ballot;
        internal MatchView CurrentMatch => View;
        /// <summary>
        /// Close runs first so objectives, the cursor claim and the selection are restored before
        /// the canvas and the generated art are destroyed.
        /// </summary>
        void OnDestroy() { Close(); ArenaArtwork.Dispose(); if (canvasObject) Destroy(canvasObject); foreach (var art in ownedArt) if (art) Destroy(art); Instance = null; }
        /// <summary>
        /// True only for the local selected user, and only while a vote or picker panel is active
        /// or while the scoreboard shows a finished match.
        /// </summary>
        internal bool IsOpenFor(NetworkUser user)
        {
            return user && user == Selected && ((nativeRoot && nativeRoot.activeInHierarchy && (picker || voting))
                || (boardRoot && boardRoot.activeInHierarchy && View != null && View.Finished));
        }
        /// <summary>
        /// Resets every panel state and gives back what the overlay took: the UI selection, the
        /// cursor claim and the hidden objective panels. The canvas is only deactivated, so
        /// EnsureCanvas will not rebuild it.
        /// </summary>
        internal void Close()
        {
            if (hudPanel) hudPanel.Clear();
            // The selection is cleared only when it lies inside this canvas, so focus held by
            // other UI is left alone.
            var system = Selected?.localUser.eventSystem;
            if (system && canvasObject && system.currentSelectedGameObject
                && system.currentSelectedGameObject.transform.IsChildOf(canvasObject.transform))
                system.SetSelectedGameObject(null);
            endScreenWasVisible = false;
            picker = voting = board = false; seenOffer = submittedOffer = 0; pickerClose.Reset();
            rewardArrival.Reset();
            DestroyNative(); SetCursor(false);
            // Panels destroyed meanwhile fail the Unity null check and are skipped.
            foreach (var item in hiddenObjectives) if (item.Key) item.Key.SetActive(item.Value);
            hiddenObjectives.Clear();
            if (canvasObject) canvasObject.SetActive(false);
        }
        void Update()
        {
            try { UpdateSafe(); }
            catch (Exception e)
            {
                // Never allow an open-panel rebuild mistake or invalid transient UI object to
                // strand an immovable, click-through modal in the player's session.
                picker = voting = false; signature = ""; pickerClose.Reset();
                rewardArrival.Dismiss(); DestroyNative(); SetCursor(false);
                wasLobby = ArenaLobby.Selected;
                Plugin.Warn("Arena UI was closed safely after an error: " + e);
            }
        }
        void UpdateSafe()
        {
            // Escape closes any open or half-built panel and returns at once, so no hotkey or
            // auto-open logic can reopen it in the same frame.
            if (Input.GetKeyDown(KeyCode.Escape) && (picker || voting || nativeRoot || panelStaging))
            { voting = picker = false; signature = ""; rewardArrival.Dismiss(); pickerClose.Reset(); DestroyNative(); SetCursor(false); wasLobby = ArenaLobby.Selected; return; }
            var lobby = ArenaLobby.Selected;
            // With no active match and no lobby, the overlay shuts down completely, but only when
            // the canvas is actually showing.
            if (!Plugin.Active && !lobby) { if (canvasObject && canvasObject.activeSelf) Close(); wasLobby = false; return; }
            // In the lobby, once character switching is no longer allowed, the vote panel is torn
            // down every frame and cannot be reopened.
            if (lobby && !Plugin.Active && !PreGameController.instance.IsCharacterSwitchingCurrentlyAllowed())
            { voting = picker = false; DestroyNative(); SetCursor(false); return; }
            // Nothing is built until a local user, its event system and the command panel prefab
            // all exist.
            if (!Selected || !Selected.localUser.eventSystem || !Prefab) return;
            EnsureCanvas(); canvasObject.SetActive(true);
            // Entering the lobby starts with every panel closed and a fresh signature.
            if (lobby && !wasLobby) { voting = picker = false; signature = ""; }
            wasLobby = lobby;
            // The vote hotkey is ignored while the lobby options window is open.
            if (!ArenaLobbyOptions.IsOpen && Plugin.Settings.VoteKey.Value.IsDown() && lobby) { voting = !voting; signature = ""; }
            // Toggling the picker always closes voting and dismisses any pending automatic open,
            // so an offer cannot reopen the picker right after the player shut it.
            if (Plugin.Settings.PickerKey.Value.IsDown() && Plugin.Active) { picker = !picker; voting = false; pickerClose.Reset(); rewardArrival.Dismiss(); signature = ""; }
            if (Plugin.Settings.BoardKey.Value.IsDown() && Plugin.Active) board = !board;
            if (!lobby) voting = false;
            var v = View;
            if (Plugin.Active && v != null)
            {
                // A new offer resets to the essence overview and forces a rebuild.
                if (v.OfferId != seenOffer) { seenOffer = v.OfferId; essence = -1; signature = ""; pickerClose.Reset(); }
                rewardArrival.Observe(v.OfferId, v.RewardRevision, v.WaitingChoice, v.Warmup > 0f,
                    Plugin.Settings.AutoOpen.Value, v.Finished);
                // Auto-open needs both a pending request from the arrival tracker and TakeRequest
                // to accept it given whether the player is busy (AutomaticPickerBlocked).
                if (rewardArrival.Requested && rewardArrival.TakeRequest(AutomaticPickerBlocked()))
                    picker = true;
                // Runs after the auto-open, so a finished match or an empty offer (id 0) always
                // wins over it.
                if (v.Finished || v.OfferId == 0) picker = false;
            }
            // Holding or tapping W is passed to the double-tap tracker with unscaled time, so the
            // close gesture still works while game time is paused.
            bool doubleTapped = pickerClose.Update(picker, Input.GetKey(KeyCode.W), Time.unscaledTime);
            if (doubleTapped)
                picker = false;
            if (doubleTapped) { essence = -1; signature = ""; rewardArrival.Dismiss(); DestroyNative(); SetCursor(false); }
            // If the panel vanished without DestroyNative (which clears nativeWasOpen), the flags
            // are reset so the code does not rebuild a panel the game removed.
            if (nativeWasOpen && !nativeRoot) { nativeWasOpen = false; voting = picker = false; pickerClose.Reset(); signature = ""; }
            if (voting && Ballot != null)
            {
                // The key combines the user and the ordered map indices; vote counts are left out
                // because RefreshMapPreviews updates them without a rebuild.
                string s = "vote:" + Ballot.UserId + ":" + string.Join(",", Ballot.Maps.Select(m => m.Index).ToArray());
                if (signature != s) { BuildVote(Ballot); signature = s; }
                RefreshMapPreviews();
            }
            else if (picker && v != null && v.OfferId != 0)
            {
                // An opened essence with no items left in the current offer falls back to the
                // overview.
                if (essence >= 0 && !v.Items.Any(p => (int)ItemPool.Category(p) == essence)) essence = -1;
                // For example user 7, offer 3, overview, able to level gives "reward:7:3:-1:True";
                // changing any part rebuilds the panel.
                string s = "reward:" + v.UserId + ":" + v.OfferId + ":" + essence + ":" + v.CanLevel;
                bool choicesChanged = rewardChoices.Update(v.Items);
                if (signature != s || choicesChanged) { BuildReward(v); signature = s; }
                if (subtitle) subtitle.text = RewardSubtitle(v);
                // Runs every frame so availability follows the live view. Level buttons need
                // CanLevel, pickup buttons need their index still offered, and essence buttons
                // need at least one offered item of their kind. Everything is locked during the
                // short Pending window after a choice.
                for (int i = 0; i < buttons.Length && i < actions.Count; i++)
                {
                    bool interactable = actions[i] < 0
                        ? actions[i] != -1 || v.CanLevel
                        : v.Items.Contains(actions[i]);
                    if (actions[i] <= -100) interactable = v.Items.Any(p => (int)ItemPool.Category(p) == -100 - actions[i]);
                    if (buttons[i]) buttons[i].interactable = interactable && !Pending(v);
                }
            }
            else if (nativeRoot) DestroyNative();
            // Runs after any rebuild so a freshly selected cell is scrolled into view.
            KeepSelectionVisible();
            UpdateHud(v, lobby);
            // The cursor is claimed only while a panel is on screen or the finished-match board is
            // visible.
            bool cursor = (nativeRoot && nativeRoot.activeInHierarchy && (picker || voting)) || (v != null && v.Finished && boardRoot && boardRoot.activeInHierarchy);
            SetCursor(cursor);
            // Objective panels are rescanned every half second of unscaled time, because new ones
            // can appear later; the first activeSelf seen for each is stored before it is hidden.
            if (Plugin.Active && Time.unscaledTime >= nextObjectiveScan
                && Selected.localUser.cameraRigController && Selected.localUser.cameraRigController.hud)
            {
                nextObjectiveScan = Time.unscaledTime + 0.5f;
                foreach (var panel in Selected.localUser.cameraRigController.hud
                    .GetComponentsInChildren<ObjectivePanelController>(true))
                {
                    if (!hiddenObjectives.ContainsKey(panel.gameObject))
                        hiddenObjectives.Add(panel.gameObject, panel.gameObject.activeSelf);
                    panel.gameObject.SetActive(false);
                }
            }
        }
        /// <summary>
        /// Builds the canvas once: an overlay at sorting order 100 scaled from a 1920x1080
        /// reference, the scrolling scoreboard, a vote-status line and the three end-screen
        /// buttons. Its event-system provider points at the selected user's event system, so input
        /// from other local users does not drive it.
        /// </summary>
        void EnsureCanvas()
        {
            if (canvasObject) return;
            // Borrows the first font from the native picker prefab so the overlay matches the
            // game's text, and falls back to the TextMesh Pro default.
            var source = Prefab.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font);
            font = source ? source.font : TMP_Settings.defaultFontAsset;
            canvasObject = new GameObject("Arena UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(MPEventSystemProvider));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.GetComponent<MPEventSystemProvider>().eventSystem = Selected.localUser.eventSystem;
            boardRoot = Pane("Arena scores", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1040, 700), new Color(.65f,.95f,.6f));
            var boardScroll = boardRoot.AddComponent<ScrollRect>();
            boardScroll.horizontal = false; boardScroll.vertical = true;
            boardScroll.movementType = ScrollRect.MovementType.Clamped; boardScroll.scrollSensitivity = 30f;
            var boardPort = new GameObject("Score list viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            boardPort.transform.SetParent(boardRoot.transform, false);
            // The score viewport leaves 145 units at the bottom for the vote status line and the
            // end buttons.
            Fill(boardPort.GetComponent<RectTransform>(), 35, 30, 35, 145);
            boardPort.GetComponent<Image>().color = Color.clear;
            boardText = Text(boardPort.transform, "Scores", 24, TextAlignmentOptions.TopLeft);
            var boardRect = boardText.rectTransform;
            boardRect.anchorMin = new Vector2(0, 1); boardRect.anchorMax = Vector2.one; boardRect.pivot = new Vector2(.5f,1);
            boardRect.offsetMin = boardRect.offsetMax = Vector2.zero; boardText.enableWordWrapping = true;
            // The score text grows to its preferred height, so the ScrollRect can scroll a long
            // player list inside the clamped viewport.
            boardText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            boardScroll.viewport = boardPort.GetComponent<RectTransform>(); boardScroll.content = boardRect;
            boardVoteText = Text(boardRoot.transform, "Continue vote status", 19, TextAlignmentOptions.Center);
            SetRect(boardVoteText.rectTransform, new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,82), new Vector2(940,50));
            lobbyButton = EndButton("Back to Lobby", -310f, 290f, () => { if (ArenaMatch.Instance) ArenaMatch.Instance.BackToLobby(Selected); });
            // Both vote buttons re-check Finished and CanVoteContinue at click time and send the
            // inverted current vote, so a second click withdraws it. The last argument tells
            // Continue apart from Play Again.
            continueButton = EndButton("Continue (+20 kills)", 0f, 290f, () => { var mv = View; if (mv != null && mv.Finished && mv.CanVoteContinue) ArenaNetwork.VoteContinue(Selected, mv.ContinueRound, !mv.HasContinueVote, false); });
            playAgainButton = EndButton("Play Again", 310f, 290f, () => { var mv = View; if (mv != null && mv.Finished && mv.CanVoteContinue) ArenaNetwork.VoteContinue(Selected, mv.ContinueRound, !mv.HasPlayAgainVote, true); });
            // Explicit navigation chains Lobby, Continue and Play Again left to right for
            // controller use.
            var lobbyNav = lobbyButton.navigation; lobbyNav.mode = Navigation.Mode.Explicit; lobbyNav.selectOnRight = continueButton; lobbyButton.navigation = lobbyNav;
            var continueNav = continueButton.navigation; continueNav.mode = Navigation.Mode.Explicit; continueNav.selectOnLeft = lobbyButton; continueNav.selectOnRight = playAgainButton; continueButton.navigation = continueNav;
            var playAgainNav = playAgainButton.navigation; playAgainNav.mode = Navigation.Mode.Explicit; playAgainNav.selectOnLeft = continueButton; playAgainButton.navigation = playAgainNav;
        }
        /// <summary>
        /// Places a button at horizontal offset x from the bottom centre of the board, 25 units up
        /// and 49 high, with its action as the click listener.
        /// </summary>
        RoR2.UI.MPButton EndButton(string label, float x, float width, UnityEngine.Events.UnityAction action)
        {
            var obj = new GameObject(label, typeof(RectTransform), typeof(Image)); obj.transform.SetParent(boardRoot.transform, false);
            SetRect(obj.GetComponent<RectTransform>(), new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(x,25), new Vector2(width,49));
            var image = obj.GetComponent<Image>(); image.color = new Color(.16f,.23f,.18f,.65f); ArenaStyle.Border(obj, new Color(.65f,.95f,.6f), 1);
            var button = obj.AddComponent<RoR2.UI.MPButton>(); button.targetGraphic = image; button.onClick.AddListener(action);
            var text = Text(obj.transform, "Label", 20, TextAlignmentOptions.Center); Fill(text.rectTransform, 5, 3, 5, 3); text.text = label;
            return button;
        }
        /// <summary>
        /// Builds one option cell per map, sets the map preview as its icon, and adds a two-line
        /// caption: the name, ticked when it is the player's vote, then a correctly pluralised vote
        /// count. Each click submits a vote for that map.
        /// </summary>
        void BuildVote(LobbyView view)
        {
            MakeNative(view.Maps.Select(m => Option(PickupCatalog.FindPickupIndex(ItemTier.Tier1).value, true)).ToArray(), "Vote for the Arena", new Color(.7f,.95f,.65f), 10, new Vector2(124, 105));
            // MakeNative can leave nativePanel null, and then no buttons exist to fill.
            if (!nativePanel) return;
            subtitle.text = "One changeable vote per player. Votes lock when the host starts. The lobby cover shows the current result.\n" + (view.Maps.Length == 0 ? "No maps are allowed. Edit the Arena map blacklist in Mod Options." : "Select a map, then Back to return to the lobby. " + Plugin.Settings.VoteKey.Value + " reopens voting.");
            mapCaptions = new TMP_Text[view.Maps.Length];
            // mapId is copied inside the loop body so each click handler submits its own map.
            // Replacing onClick drops any handler the panel had bound.
            for (int i = 0; i < buttons.Length && i < view.Maps.Length; i++) { var map = view.Maps[i]; var b = buttons[i]; SetIcon(b, MapIcon(map.Index)); var caption = Text(b.transform.parent, "Map caption", 16, TextAlignmentOptions.Bottom); Fill(caption.rectTransform, 3, 3, 3, 3); FitCaption(b, caption); mapCaptions[i] = caption; caption.text = (map.Index == view.VotedMap ? "<color=#A5FF7C>✓ " : "") + map.Name + (map.Index == view.VotedMap ? "</color>" : "") + "\n" + map.Votes + " vote" + (map.Votes == 1 ? "" : "s"); Tooltip(b, map.Name, map.InternalName + "\n" + map.Votes + " vote(s). Click to change your vote.", map.Index == view.VotedMap ? Color.green : Color.white); b.onClick = new Button.ButtonClickedEvent(); int mapId = map.Index; b.onClick.AddListener(() => ArenaLobby.Submit(Selected, mapId, false)); }
            CommitPanel(); SelectFirst();
        }
        /// <summary>
        /// Runs every frame while voting, updating icons and vote captions in place so changes to
        /// the ballot's counts or previews show without a full rebuild.
        /// </summary>
        void RefreshMapPreviews()
        {
            var view = Ballot;
            if (view == null) return;
            for (int i = 0; i < buttons.Length && i < view.Maps.Length; i++)
            {
                var map = view.Maps[i];
                if (!buttons[i]) continue;
                SetIcon(buttons[i], MapIcon(map.Index));
                if (i < mapCaptions.Length && mapCaptions[i])
                    mapCaptions[i].text = (map.Index == view.VotedMap ? "<color=#A5FF7C>[X] " : "") + map.Name + (map.Index == view.VotedMap ? "</color>" : "") + "\n" + map.Votes + " vote" + (map.Votes == 1 ? "" : "s");
            }
        }
        /// <summary>
        /// On the overview, adds one cell per EssenceKind that has at least one offered item, using
        /// that item as its icon, plus a level cell when levelling is enabled. With an essence
        /// open, it lists every offered item of that kind. The heading shows the scrapper tier
        /// first, then either the overview prompt or the essence name.
        /// </summary>
        void BuildReward(MatchView view)
        {
            actions.Clear(); var options = new List<PickupPickerController.Option>(); string heading;
            if (essence < 0)
            {
                foreach (EssenceKind kind in Enum.GetValues(typeof(EssenceKind)))
                {
                    var rolled = view.Items.Where(p => ItemPool.Category(p) == kind).ToArray();
                    if (rolled.Length == 0) continue;
                    options.Add(Option(rolled.Length == 0 ? PickupCatalog.FindPickupIndex(ItemTier.Tier1).value : rolled[0], rolled.Length != 0));
                    // Essence kind k is stored as -100 - k; kind 2, for example, becomes -102, and
                    // Activate recovers it as -100 - (-102) = 2.
                    actions.Add(-100 - (int)kind);
                }
                if (view.LevelEnabled) { options.Add(Option(PickupCatalog.FindPickupIndex(ItemTier.Tier1).value, view.CanLevel)); actions.Add(-1); }
            }
            else
            {
                foreach (int pickup in view.Items.Where(p => (int)ItemPool.Category(p) == essence)) { options.Add(Option(pickup, true)); actions.Add(pickup); }
            }
            heading = view.ScrapTier >= 0
                ? "Scrapper: " + ItemPool.TierName(view.ScrapTier)
                : essence < 0
                    ? (view.Selection == (int)ItemSelection.Weighted ? "Your Command Essence" : "What is your Command?")
                    : EssenceName((EssenceKind)essence) + " Command Essence";
            // The overview puts every option in one row of 112-unit cells, while a pickup list
            // uses 16 columns of 64-unit cells and scrolls vertically.
            MakeNative(options.ToArray(), heading,
                essence < 0 ? Color.white : EssenceColor((EssenceKind)essence), essence < 0 ? Math.Max(1, options.Count) : 16,
                essence < 0 ? new Vector2(112, 112) : new Vector2(64, 64));
            if (!nativePanel) return;
            subtitle.text = RewardSubtitle(view);
            for (int i = 0; i < buttons.Length && i < actions.Count; i++)
            {
                var b = buttons[i]; int action = actions[i]; b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(() => Activate(action));
                // Essence and level cells replace the pickup art with generated icons and
                // captions. Pickup cells keep their native art and get a pickup tooltip.
                if (action <= -100) { var kind = (EssenceKind)(-100 - action); SetIcon(b, EssenceIcon((int)kind)); var caption = Text(b.transform.parent, "Essence label", 16, TextAlignmentOptions.Bottom); Fill(caption.rectTransform, 2, 2, 2, 2); caption.text = EssenceName(kind) + "\nEssence"; FitCaption(b, caption); int count = view.Items.Count(p => ItemPool.Category(p) == kind); Tooltip(b, EssenceName(kind) + " Command Essence", count == 0 ? "No eligible pickups. Check enabled DLCs, pool settings and bans." : "Open " + count + " eligible pickup(s). A reward is spent only on the final pickup choice.", EssenceColor(kind)); }
                else if (action == -1) { SetIcon(b, EssenceIcon(100)); var caption = Text(b.transform.parent, "XP label", 16, TextAlignmentOptions.Bottom); Fill(caption.rectTransform, 2, 2, 2, 2); caption.text = "+1 Level\nPersonal XP"; FitCaption(b, caption); Tooltip(b, "Gain one level", view.CanLevel ? "Spend this reward on one personal survivor level instead of an item." : "Current level cap: " + view.Cap + ". Choose an essence or wait for the cap to rise.", new Color(.4f,.85f,1f)); }
                else
                    ArenaDescriptions.BindPickup(b, new PickupIndex(action));
            }
            CommitPanel(); SelectFirst();
        }
        static PickupPickerController.Option Option(int pickup, bool available) { return new PickupPickerController.Option { pickup = new UniquePickup { pickupIndex = new PickupIndex(pickup) }, available = available }; }
        /// <summary>
        /// Destroys the previous panel first, then builds the background, border, title, grid, Back
        /// button and subtitle. The grid settings are applied before Populate fills it, and every
        /// button's click event is replaced so only handlers added here or by callers run. Callers
        /// must follow with CommitPanel.
        /// </summary>
        void MakeNative(PickupPickerController.Option[] options, string heading, Color tint, int columns, Vector2 cells)
        {
            DestroyNative();
            // Construct inside an inactive staging transform; CommitPanel reparents the
            // finished panel into the real canvas.
            panelStaging = new GameObject("Arena Inactive Panel Staging", typeof(RectTransform));
            panelStaging.SetActive(false);
            panelStaging.transform.SetParent(canvasObject.transform, false);
            nativeRoot = new GameObject("Arena Command Panel", typeof(RectTransform), typeof(Image));
            nativeRoot.transform.SetParent(panelStaging.transform, false);
            nativeRoot.GetComponent<Image>().color = new Color(.055f,.09f,.105f,.88f);
            ArenaStyle.Border(nativeRoot, tint, 2);
            nativePanel = ArenaCommandPanel.Create(nativeRoot, Prefab.GetComponent<PickupPickerPanel>());
            // The provider is tied to the selected user's event system with no fallback to the
            // main one, so only that player's input reaches the panel.
            var provider = nativeRoot.GetComponent<MPEventSystemProvider>() ?? nativeRoot.AddComponent<MPEventSystemProvider>();
            provider.eventSystem = Selected.localUser.eventSystem;
            provider.fallBackToMainEventSystem = false;
            var titleText = Text(nativeRoot.transform, "Arena heading", 34, TextAlignmentOptions.Center);
            SetRect(titleText.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1),
                new Vector2(0, -18), new Vector2(1400, 48));
            titleText.text = heading; titleText.fontStyle = FontStyles.Bold | FontStyles.Italic;
            // Apply the caller's chosen grid before the buttons are populated.
            nativePanel.maxColumnCount = columns;
            nativePanel.gridlayoutGroup.constraintCount = columns;
            nativePanel.gridlayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            nativePanel.gridlayoutGroup.cellSize = cells;
            nativePanel.gridlayoutGroup.spacing = new Vector2(5, 5);
            buttons = nativePanel.Populate(options);
            // Tints the native frame images with the panel colour, and their dark parts with 22
            // percent of it at 0.75 alpha.
            foreach (var image in nativePanel.coloredImages) if (image) image.color = tint;
            foreach (var image in nativePanel.darkColoredImages) if (image) image.color = new Color(tint.r * .22f, tint.g * .22f, tint.b * .22f, .75f);
            foreach (var button in buttons) button.onClick = new Button.ButtonClickedEvent();
            var back = new GameObject("Arena Back", typeof(RectTransform), typeof(Image)); back.transform.SetParent(nativeRoot.transform, false); back.AddComponent<RoR2.UI.MPButton>();
            SetRect(back.GetComponent<RectTransform>(), new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,20), new Vector2(260,46));
            back.GetComponent<Image>().color = new Color(.18f,.22f,.25f,.6f); ArenaStyle.Border(back, Color.white, 1);
            var backButton = back.GetComponent<RoR2.UI.MPButton>(); backButton.targetGraphic = back.GetComponent<Image>();
            // Inside an opened essence, Back returns to the overview by clearing essence and the
            // signature so the next frame rebuilds. Otherwise it closes the panel and dismisses
            // the pending automatic open.
            if (backButton) { backButton.onClick = new Button.ButtonClickedEvent(); backButton.onClick.AddListener(() => { if (picker && essence >= 0) { essence = -1; signature = ""; } else { picker = voting = false; pickerClose.Reset(); rewardArrival.Dismiss(); DestroyNative(); SetCursor(false); } }); var text = Text(backButton.transform, "Back label", 23, TextAlignmentOptions.Center); Fill(text.rectTransform, 6, 3, 6, 3); text.text = picker && essence >= 0 ? "Back to Essences" : "Back";
                // Up from Back goes to the last interactable cell. Down from each of the final
                // columns-count buttons goes to Back; with 23 buttons and 10 columns, that is
                // indices 13 to 22.
                var last = buttons.LastOrDefault(b => b && b.interactable); var nav = backButton.navigation; nav.mode = Navigation.Mode.Explicit; nav.selectOnUp = last; backButton.navigation = nav;
                for (int i = Math.Max(0, buttons.Length - columns); i < buttons.Length; i++) { nav = buttons[i].navigation; nav.selectOnDown = backButton; buttons[i].navigation = nav; }
            }
            subtitle = Text(nativeRoot.transform, "Arena context", 20, TextAlignmentOptions.Center);
            SetRect(subtitle.rectTransform, new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-70), new Vector2(1400,62));
            // Runs last because it moves the native button container into a new scrolling viewport
            // sized from the option count.
            AddScrollViewport(columns, cells, options.Length);
        }
        /// <summary>
        /// Finishes a MakeNative build. A missing root or panel throws, which Update's catch turns
        /// into a full close. Otherwise the root is anchored, moved from staging into the live
        /// canvas, and the staging object is destroyed.
        /// </summary>
        void CommitPanel()
        {
            if (!nativeRoot || !nativePanel) throw new InvalidOperationException("Arena panel construction did not finish.");
            // The essence overview is a compact card; map votes and pickup lists use most of the screen.
            var rect = nativeRoot.GetComponent<RectTransform>();
            bool compact = picker && essence < 0;
            rect.anchorMin = compact ? new Vector2(.1f, .27f) : new Vector2(.05f, .05f);
            rect.anchorMax = compact ? new Vector2(.9f, .73f) : new Vector2(.95f, .95f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            // Until this reparent the panel sat under an inactive parent, so a half-built panel is
            // never shown.
            nativeRoot.transform.SetParent(canvasObject.transform, false);
            if (panelStaging) Destroy(panelStaging);
            panelStaging = null;
            nativeWasOpen = true;
            // Forces layout so the sizes logged below are the final ones.
            Canvas.ForceUpdateCanvases();
            // Diagnose the native layout after the reparent and canvas update.
            var firstCaption = nativeRoot.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Map caption" || t.name == "Essence label");
            Plugin.Log("Arena " + (voting ? "map vote" : "reward picker") + " opened: " + buttons.Length
                + " controls; panel " + rect.rect.size + (firstCaption ? "; caption " + firstCaption.rectTransform.rect.size + " text=" + firstCaption.text : "") + ".");
        }
        /// <summary>
        /// The viewport spans 4 to 96 percent of the panel's width, leaving 95 units at the bottom
        /// for Back and 145 at the top for the title and subtitle. The content size is computed
        /// rather than fitted: columns times (cell + 5) wide and rows times (cell + 5) high. For
        /// example 23 maps at 10 columns with 124x105 cells gives 1290 by 3 x 110 = 330.
        /// </summary>
        void AddScrollViewport(int columns, Vector2 cells, int count)
        {
            var viewport = new GameObject("Arena Grid Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewport.transform.SetParent(nativeRoot.transform, false);
            var rect = viewport.GetComponent<RectTransform>(); rect.anchorMin = new Vector2(.04f,0); rect.anchorMax = new Vector2(.96f,1);
            rect.offsetMin = new Vector2(0, 95); rect.offsetMax = new Vector2(0, -145);
            viewport.GetComponent<Image>().color = Color.clear;
            var content = nativePanel.buttonContainer;
            content.SetParent(rect, false);
            content.anchorMin = content.anchorMax = new Vector2(.5f, 1);
            content.pivot = new Vector2(.5f, 1); content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(columns * (cells.x + 5), Mathf.CeilToInt((float)count / columns) * (cells.y + 5));
            // The native fitter is disabled so it cannot override the computed size.
            var fitter = content.GetComponent<ContentSizeFitter>(); if (fitter) fitter.enabled = false;
            var scroll = viewport.GetComponent<ScrollRect>(); scroll.viewport = rect; scroll.content = content;
            scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 45f;
            gridScroll = scroll;
        }
        /// <summary>
        /// Opening an essence only changes local state and forces a rebuild; it sends nothing.
        /// Level and pickup actions are sent to the network with the current offer id.
        /// </summary>
        void Activate(int action)
        {
            var v = View; if (v == null || Pending(v)) return;
            if (action <= -100) { essence = -100 - action; signature = ""; return; }
            // A level request is dropped here while levelling is unavailable.
            if (action == -1 && !v.CanLevel) return;
            submittedOffer = v.OfferId; submittedAt = Time.unscaledTime; ArenaNetwork.Choose(Selected, v.OfferId, action);
        }
        /// <summary>
        /// Blocks repeat submissions for 0.65 seconds of unscaled time after a choice on the same
        /// offer; a new offer id ends the lock at once.
        /// </summary>
        bool Pending(MatchView v) { return submittedOffer == v.OfferId && Time.unscaledTime - submittedAt < .65f; }
        /// <summary>
        /// Blocks automatic opening during async scene loads, with no stage, or while a pause menu
        /// is open. A missing or dead body does not block. A living body blocks while it rides a
        /// vehicle or while any state machine's minimum interrupt priority is at least 8.
        /// </summary>
        bool AutomaticPickerBlocked()
        {
            if (UnityEngine.Networking.NetworkManager.IsSceneLoadingAsynchronously || !Stage.instance) return true;
            if (PauseScreenController.instancesList.Any(p => p && p.mainPanel && p.mainPanel.gameObject.activeInHierarchy)) return true;
            var user = Selected;
            var body = user && user.master ? user.master.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;
            if (body.currentVehicle) return true;
            foreach (var state in body.GetComponents<EntityStateMachine>())
                if (state.state != null && (int)state.state.GetMinimumInterruptPriority() >= 8)
                    return true;
            return false;
        }
        /// <summary>
        /// Builds two lines: banked rewards, cap status and reward type, then one hint picked in
        /// order: no choices, waiting to respawn, scrap reward, weighted selection, or the default
        /// essence-then-pickup hint.
        /// </summary>
        static string RewardSubtitle(MatchView v)
        {
            return v.Pending + " reward(s) banked  ·  Level cap " + v.Cap
                + (v.Cap < v.MaximumCap ? "  ·  cap rises in " + Seconds(v.NextCap) : "  ·  maximum cap")
                + (v.ScrapTier >= 0 ? "  ·  Recycled " + ItemPool.TierName(v.ScrapTier) : "  ·  Normal reward")
                + (v.Items != null && v.Items.Length == 0 && !v.CanLevel
                    ? "\nNo available choices. Scrap an item to make room; this reward stays banked."
                    : v.WaitingChoice ? "\nChoose one pickup or level to unlock respawning. Timer: " + Seconds(v.Respawn)
                    : v.ScrapTier >= 0 ? "\nChoose a same-tier item" + (v.LevelEnabled ? " or personal XP" : "") + ". Going back keeps this reward's choices."
                    : v.Selection == (int)ItemSelection.Weighted ? "\nOpen your rolled essence or take XP. Going back keeps the same essence."
                    : "\nChoose an essence, then a pickup. Opening an essence does not spend a reward.");
        }
        /// <summary>
        /// Shows the HUD panel except in the lobby, and the scoreboard only when the picker is
        /// closed and either toggled on or the match is finished. The end buttons appear only after
        /// the match ends, the Lobby button only for the host, and they become interactable only
        /// before a return to lobby starts. It then rewrites the score text.
        /// </summary>
        void UpdateHud(MatchView v, bool lobby)
        {
            if (hudPanel) hudPanel.Show(lobby ? null : v, Selected);
            boardRoot.SetActive(!lobby && v != null && !picker && (board || v.Finished));
            bool finished = !lobby && v != null && v.Finished;
            if (!continueText) continueText = continueButton.GetComponentInChildren<TMP_Text>();
            if (continueText) continueText.text = v != null && v.HasContinueVote ? "Withdraw Continue vote"
                : v != null && v.Mode == (int)ArenaMode.KOTH ? "Continue" : "Continue (+20 kills)";
            if (!playAgainText) playAgainText = playAgainButton.GetComponentInChildren<TMP_Text>();
            playAgainText.text = v != null && v.HasPlayAgainVote ? "Withdraw Play Again vote" : "Play Again";
            bool host = ArenaNetwork.IsHostUser(Selected);
            lobbyButton.gameObject.SetActive(finished && host);
            continueButton.gameObject.SetActive(finished);
            playAgainButton.gameObject.SetActive(finished);
            // v cannot be null here, because finished already requires a view.
            bool lobbyReady = finished && host && !v.ReturningToLobby;
            bool continueReady = finished && v.CanVoteContinue && !v.ReturningToLobby;
            boardVoteText.gameObject.SetActive(finished);
            if (finished)
                boardVoteText.text = v.ReturningToLobby
                    ? (v.Restarting ? "Starting a fresh match…" : "Returning to the lobby…")
                    : "Continue: " + v.ContinueVotes + "/" + v.ContinueVoters
                        + " · Play Again: " + v.PlayAgainVotes + "/" + v.ContinueVoters
                        + " · " + v.ContinueRequired + " votes needed"
                        + (v.HasContinueVote ? "\nYour vote: Continue" : v.HasPlayAgainVote ? "\nYour vote: Play Again" : "");
            lobbyButton.interactable = lobbyReady;
            continueButton.interactable = playAgainButton.interactable = continueReady;
            // Without the host's return/start command, keep the continuation pair centred.
            continueButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(host ? 0f : -165f, 25f);
            playAgainButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(host ? 310f : 165f, 25f);
            var navigation = continueButton.navigation; navigation.selectOnLeft = lobbyReady ? lobbyButton : null;
            continueButton.navigation = navigation;
            var system = Selected ? Selected.localUser.eventSystem : null;
            // Focus moves to Continue, or to Lobby when only that is ready, on the frame the end
            // screen appears or whenever nothing is selected. Later frames leave the player's
            // choice alone.
            if ((continueReady || lobbyReady) && system
                && (!endScreenWasVisible || !system.currentSelectedGameObject))
                system.SetSelectedGameObject(continueReady ? continueButton.gameObject : lobbyButton.gameObject);
            if (!finished && endScreenWasVisible && system && system.currentSelectedGameObject
                && system.currentSelectedGameObject.transform.IsChildOf(boardRoot.transform))
                // Clear a selection left on the hidden end screen.
                system.SetSelectedGameObject(null);
            endScreenWasVisible = finished;
            if (v == null || lobby) return;
            var sb = new StringBuilder();
            sb.Clear().Append("<size=34><b><i>").Append(v.Finished ? "MATCH COMPLETE" : "ARENA SCOREBOARD").Append("</i></b></size>\n\n");
            if (v.Finished) sb.Append(v.Result).Append("\n\n"); sb.Append("<size=19><pos=0>SURVIVOR<pos=570>KILLS<pos=700>DEATHS<pos=850>LEVEL</size>\n");
            // Sorted by most kills, then fewest deaths: with equal kills of 5, a player with 1
            // death ranks above one with 2. Fixed pos tags line the columns up, and the local
            // player's name is tinted.
            foreach (var p in v.Players.OrderByDescending(p => p.Kills).ThenBy(p => p.Deaths))
            { sb.Append(p.UserId == v.UserId ? "<color=#A5FF7C>" + p.Name + "</color>" : p.Name).Append(!p.Online ? " (offline)" : p.Dead ? " (respawning)" : "").Append("<pos=570>").Append(p.Kills).Append("<pos=700>").Append(p.Deaths).Append("<pos=850>").Append(p.Level).Append('\n'); }
            if (v.Finished)
            {
                sb.Append("\n<size=19>");
                if (v.ReturningToLobby)
                    sb.Append(v.Restarting ? "Starting a fresh match…" : "Returning to the lobby…");
                else
                    sb.Append("Continue votes: ").Append(v.ContinueVotes).Append('/').Append(v.ContinueVoters)
                        .Append(" · ").Append(v.ContinueRequired).Append(" needed for a majority")
                        .Append(v.HasContinueVote ? " · You voted Continue" : "")
                        .Append("\nItems, levels and scores carry over. ").Append(v.Mode == (int)ArenaMode.KOTH
                            ? "The focus capture target increases."
                            : "The target rises by 20 kills.")
                        .Append("\nPlay Again starts fresh on this map and mode. Choose one vote; click again to withdraw.")
                        .Append("\nOnly the host can return everyone to the lobby.");
                sb.Append("</size>");
            }
            boardText.text = sb.ToString();
        }
        /// <summary>
        /// Must run before any panel rebuild, because MakeNative and several close paths expect the
        /// old root, staging object and button array to be gone. After it, buttons is empty, so the
        /// per-frame loops in UpdateSafe do nothing.
        /// </summary>
        void DestroyNative()
        {
            // Deleting a focused control can leave a stale selection behind. Clear the
            // local event system before removing the subtree.
            var system = Selected?.localUser.eventSystem;
            if (system && nativeRoot && system.currentSelectedGameObject && system.currentSelectedGameObject.transform.IsChildOf(nativeRoot.transform))
                system.SetSelectedGameObject(null);
            if (nativeRoot) { nativeRoot.SetActive(false); Destroy(nativeRoot); }
            if (panelStaging) { panelStaging.SetActive(false); Destroy(panelStaging); }
            panelStaging = null; nativeRoot = null; nativePanel = null; subtitle = null; gridScroll = null; nativeWasOpen = false; buttons = new RoR2.UI.MPButton[0];
        }
        // The native grid can exceed its viewport as the loaded map pool grows. Adjust only
        // when the selected cell leaves view, leaving player scrolling user-controlled.
        void KeepSelectionVisible()
        {
            if (!gridScroll || !Selected || !Selected.localUser.eventSystem) return;
            var selected = Selected.localUser.eventSystem.currentSelectedGameObject;
            if (!selected || !selected.transform.IsChildOf(gridScroll.content)) return;
            RectTransform view = gridScroll.viewport;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(view, selected.transform);
            float adjustment = bounds.min.y < view.rect.yMin ? view.rect.yMin - bounds.min.y
                : bounds.max.y > view.rect.yMax ? view.rect.yMax - bounds.max.y : 0;
            if (Math.Abs(adjustment) < .1f) return;
            var position = gridScroll.content.anchoredPosition;
            position.y = Mathf.Clamp(position.y + adjustment, 0, Math.Max(0, gridScroll.content.rect.height - view.rect.height));
            gridScroll.content.anchoredPosition = position;
        }
        /// <summary>
        /// Focuses the first interactable cell so a controller player can act at once; nothing
        /// happens when none is interactable.
        /// </summary>
        void SelectFirst()
        {
            var first = buttons.FirstOrDefault(x => x && x.interactable);
            if (first && Selected) Selected.localUser.eventSystem.SetSelectedGameObject(first.gameObject);
        }
        /// <summary>
        /// Keeps at most one cursor claim. Switching it off or to another event system first
        /// releases the old claim, never letting a count go below zero, and asking again for the
        /// same state does nothing, so repeated calls each frame do not stack.
        /// </summary>
        void SetCursor(bool open)
        {
            var system = open && Selected ? Selected.localUser.eventSystem : null;
            if (system == cursorSystem) return;
            if (cursorSystem) { cursorSystem.cursorOpenerCount = Math.Max(0, cursorSystem.cursorOpenerCount - 1); cursorSystem.cursorOpenerForGamepadCount = Math.Max(0, cursorSystem.cursorOpenerForGamepadCount - 1); }
            cursorSystem = system;
            if (cursorSystem) { cursorSystem.cursorOpenerCount++; cursorSystem.cursorOpenerForGamepadCount++; }
        }
        /// <summary>
        /// Centre-anchored panels use a translucent dark background that does not block raycasts,
        /// so clicks reach only the buttons placed on them.
        /// </summary>
        GameObject Pane(string name, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, Color border)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image)); obj.transform.SetParent(canvasObject.transform, false);
            SetRect(obj.GetComponent<RectTransform>(), anchor, pivot, position, size);
            var image = obj.GetComponent<Image>(); image.color = new Color(.055f,.09f,.105f,.78f); image.raycastTarget = false;
            ArenaStyle.Border(obj, border, 1); return obj;
        }
        /// <summary>
        /// Every label uses the shared font and ignores raycasts so it never steals clicks from the
        /// button under it.
        /// </summary>
        TMP_Text Text(Transform parent, string name, float size, TextAlignmentOptions alignment)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)); obj.transform.SetParent(parent, false);
            var t = obj.GetComponent<TextMeshProUGUI>(); t.font = font; t.fontSize = size; t.alignment = alignment; t.color = Color.white; t.raycastTarget = false;
            return t;
        }
        static void SetRect(RectTransform r, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        { r.anchorMin = r.anchorMax = anchor; r.pivot = pivot; r.anchoredPosition = position; r.sizeDelta = size; }
        /// <summary>
        /// Stretches r to fill its parent, inset by the given margins; top and right are negated
        /// because offsetMax is measured inward from the top-right corner.
        /// </summary>
        static void Fill(RectTransform r, float left, float top, float right, float bottom)
        { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = new Vector2(left, bottom); r.offsetMax = new Vector2(-right, -top); }
        /// <summary>
        /// Only assigns when the sprite differs, so calling it every frame from RefreshMapPreviews
        /// is cheap.
        /// </summary>
        static void SetIcon(RoR2.UI.MPButton button, Sprite sprite)
        {
            var art = button.GetComponentInParent<ArenaOptionArt>();
            if (art && art.Image.sprite != sprite) art.Set(sprite);
        }
        static void Tooltip(RoR2.UI.MPButton button, string title, string body, Color color)
        {
            ArenaDescriptions.BindText(button, title, body, color);
        }
        static void FitCaption(RoR2.UI.MPButton button, TMP_Text caption)
        {
            // One grid cell is both icon and option button. Reserve a lower art area for the
            // pinned caption so it does not stretch through the middle of the thumbnail.
            caption.rectTransform.anchorMin = new Vector2(0,0); caption.rectTransform.anchorMax = new Vector2(1,0);
            caption.rectTransform.pivot = new Vector2(.5f,0); caption.rectTransform.anchoredPosition = new Vector2(0, 3);
            // The caption is a 38-unit strip at the bottom whose font auto-sizes between 11 and
            // 16. The art is inset 4 units with 42 at the bottom, so the two do not overlap.
            caption.rectTransform.sizeDelta = new Vector2(-6, 38); caption.enableAutoSizing = true; caption.fontSizeMin = 11; caption.fontSizeMax = 16;
            var art = button.GetComponentInParent<ArenaOptionArt>();
            if (art) Fill(art.Image.rectTransform, 4, 4, 4, 42);
        }
        Sprite MapIcon(int id)
        {
            // Maps without artwork fall back to the generated id 101 icon, a cyan gem.
            return ArenaArtwork.Map(id) ?? EssenceIcon(101);
        }
        /// <summary>
        /// Draws a 64x64 point-filtered icon and caches it by id. Ids of 100 or more are cyan;
        /// lower ids take their essence colour. Id 100 draws only a vertical bar topped by a
        /// triangle narrowing upward, since texture rows grow upward. Every other id draws a gem
        /// with a full-colour rim, a left half at 42 percent and a right half at 64 percent.
        /// </summary>
        Sprite EssenceIcon(int id)
        {
            if (essenceIcons.TryGetValue(id, out var cached)) return cached;
            var c = id >= 100 ? new Color(.4f,.85f,1f) : EssenceColor((EssenceKind)id);
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                int dx = x - 32, dy = y - 35;
                bool gem = Math.Abs(dx) < 21 && dy >= -23 && dy <= 18 && Math.Abs(dx) + Math.Abs(dy + 2) < 35;
                bool rim = gem && (Math.Abs(dx) > 18 || Math.Abs(dy + 2) > 19 || Math.Abs(dx) + Math.Abs(dy + 2) > 31
                    || Math.Abs(dx - dy) < 2 || Math.Abs(dx) < 2 && dy < 1);
                bool plus = id == 100 && ((Math.Abs(dx) < 4 && dy >= -17 && dy <= 10) || (dy >= 5 && dy <= 19 && Math.Abs(dx) < 20 - dy));
                tex.SetPixel(x, y, id == 100 ? (plus ? c : Color.clear) : gem ? c * (rim ? 1f : dx < 0 ? .42f : .64f) : Color.clear);
            }
            tex.Apply(); var icon = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)); essenceIcons[id] = icon; ownedArt.Add(icon); ownedArt.Add(tex); return icon;
        }
        /// <summary>
        /// Only Expansion gets a display name; the other kinds show their enum name.
        /// </summary>
        static string EssenceName(EssenceKind k) { return k == EssenceKind.Expansion ? "DLC Special" : k.ToString(); }
        static Color EssenceColor(EssenceKind k) { switch (k) { case EssenceKind.Green: return new Color(.47f,.96f,.31f); case EssenceKind.Red: return new Color(1,.3f,.3f); case EssenceKind.Lunar: return new Color(.4f,.7f,1); case EssenceKind.Void: return new Color(.83f,.5f,1); case EssenceKind.Equipment: return new Color(1,.65f,.24f); case EssenceKind.Boss: return new Color(1,.9f,.3f); case EssenceKind.Expansion: return new Color(.6f,.95f,.84f); default: return Color.white; } }
        /// <summary>
        /// Rounds up and clamps at zero before formatting as mm:ss, so 75.2 seconds becomes 76 and
        /// shows 01:16, and a negative time shows 00:00.
        /// </summary>
        static string Seconds(float v) { int s = Mathf.CeilToInt(Math.Max(0, v)); return (s / 60).ToString("00") + ":" + (s % 60).ToString("00"); }
    }
}
