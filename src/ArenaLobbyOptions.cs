/*
 * Builds a full-screen lobby overlay that lists the match rules by category. On the host, rows are
 * bound to config entries and can be edited; on clients, rows show a host-supplied view and cannot
 * be changed. Open creates the canvas and this component, then Create lays out the panel. The
 * first ApplyView builds the category buttons and calls ShowGroup, which rebuilds one Row per rule
 * in the chosen group. Update polls for new view revisions, re-requests the view on clients,
 * refreshes rows and scrolls the focused control into view. Close and OnDestroy undo the selection
 * and cursor changes that Open made.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ArenaPvP
{
    /// <summary>
    /// In-lobby match options menu. The host can edit the rules; clients
    /// see a read-only synchronized copy of the host's values.
    /// </summary>
    internal sealed class ArenaLobbyOptions : MonoBehaviour
    {
        /// <summary>
        /// Relies on Unity's overloaded bool conversion, so this reads false as soon as the
        /// component is destroyed, even before OnDestroy clears the field.
        /// </summary>
        internal static bool IsOpen => instance;

        /// <summary>
        /// The single open menu: Open refuses to build a second one while this is set, and
        /// OnDestroy clears it only if it still points at the dying component.
        /// </summary>
        static ArenaLobbyOptions instance;
        MPEventSystem eventSystem;
        /// <summary>
        /// Selection the event system had before opening; OnDestroy puts it back if focus was left
        /// inside this menu.
        /// </summary>
        GameObject previousSelection;
        GameObject panel;
        TMP_FontAsset font;
        TMP_Text status;
        RectTransform categoryList;
        RectTransform content;
        ScrollRect scroll;
        MPButton back;
        readonly List<MPButton> categoryButtons = new List<MPButton>();
        /// <summary>
        /// Filled only on the host, keyed by ArenaHostSettings.Id. ShowGroup looks entries up with
        /// the rule's group and name joined by a slash, so a row is editable only when Id produces
        /// that same form. On clients this stays empty, so every row gets a null entry and is
        /// read-only.
        /// </summary>
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Rows of the currently shown group only, keyed as group + "/" + name; ShowGroup clears
        /// and rebuilds this on every category switch.
        /// </summary>
        readonly Dictionary<string, Row> rows = new Dictionary<string, Row>();
        HostSettingsView view;
        bool host;
        /// <summary>
        /// Revision of the last applied view; Update compares it with the host's MatchRevision or
        /// the client view's Revision to decide whether to reapply.
        /// </summary>
        uint revision;
        /// <summary>
        /// Unscaled-time deadlines, so polling keeps running while game time is paused or scaled.
        /// </summary>
        float nextRequest;
        float nextRefresh;
        string group;

        /// <summary>
        /// One rule line: a full-width focusable button with the title on the left and a control on
        /// the right, chosen by the rule and its entry type.
        /// </summary>
        sealed class Row
        {
            /// <summary>
            /// Replaced by ApplyView whenever a newer view arrives; the entry stays fixed for the
            /// life of the row.
            /// </summary>
            internal HostRuleView Rule;
            readonly ArenaLobbyOptions owner;
            readonly ConfigEntryBase entry;
            readonly TooltipProvider tooltip;
            TMP_Text value;
            TMP_InputField input;
            Slider slider;
            MPButton action;
            /// <summary>
            /// Set only while Refresh runs; the input and slider listeners check it so values
            /// written by Refresh are not sent back as edits.
            /// </summary>
            bool refreshing;

            internal Row(ArenaLobbyOptions owner, HostRuleView rule, ConfigEntryBase entry)
            {
                this.owner = owner;
                Rule = rule;
                this.entry = entry;
                // The row button has an empty click handler; it exists to take gamepad focus and
                // hold the tooltip. Its title is confined to 2%–46% of the width, and controls use
                // roughly the right half.
                var button = owner.Button(owner.content, SettingsLayout.Title(rule.Name), () => { });
                var element = button.gameObject.AddComponent<LayoutElement>();
                element.minHeight = element.preferredHeight = 88f;
                element.flexibleHeight = 0f;
                var title = button.GetComponentsInChildren<TMP_Text>(true).First();
                title.alignment = TextAlignmentOptions.MidlineLeft;
                // Ban-list rules get their own display title in place of the layout title.
                if (ArenaBlacklistSettings.IsRule(rule.Name))
                    title.text = ArenaBlacklistSettings.RuleTitle(rule.Name);
                title.rectTransform.anchorMin = new Vector2(0.02f, 0f);
                title.rectTransform.anchorMax = new Vector2(0.46f, 1f);
                title.rectTransform.offsetMin = title.rectTransform.offsetMax = Vector2.zero;
                ArenaDescriptions.BindText(button, SettingsLayout.Title(rule.Name), rule.Description, new Color(0.7f, 0.95f, 0.65f));
                // May be null; Refresh checks it before writing the tooltip body.
                tooltip = button.GetComponent<TooltipProvider>();

                // Control choice, in order: ban-list rule gets an items button; no entry (any
                // client row, or a host rule without a matching entry) gets a plain label; map
                // blacklist or default map gets a stage button; bool or enum gets a cycling
                // button; anything else gets a text box, plus a slider for int and float.
                if (ArenaBlacklistSettings.IsRule(rule.Name))
                {
                    // Without an entry, the list is opened read-only from the rule's text value;
                    // with one, the entry is cast to ConfigEntry<string>, so ban-list rules must
                    // be string entries on the host.
                    action = owner.Button(button.transform, entry == null ? "View items" : "Choose items", () =>
                        {
                            if (entry == null)
                                ArenaBlacklistSettings.OpenReadOnly(Rule.Value, ArenaBlacklistSettings.EquipmentRule(Rule.Name), Rule.Group);
                            else ArenaBlacklistSettings.Open((ConfigEntry<string>)entry, ArenaBlacklistSettings.EquipmentRule(Rule.Name), true);
                        });
                    Area(action.GetComponent<RectTransform>(), 0.49f, 0.98f);
                    value = action.GetComponentInChildren<TMP_Text>();
                }
                else if (entry == null)
                {
                    // Rich text is off so the host's value is shown literally rather than parsed
                    // for tags.
                    value = owner.Label(button.transform, rule.Value, 18f);
                    value.richText = false;
                    Area(value.rectTransform, 0.48f, 0.98f);
                    value.enableAutoSizing = true;
                    value.fontSizeMin = 12f;
                    value.fontSizeMax = 18f;
                }
                else if (entry == Plugin.Settings.MapBlacklist || entry == Plugin.Settings.DefaultMap)
                {
                    action = owner.Button(button.transform, "Choose stages", () =>
                    {
                        // Checked at click time because the lobby or server role can change while
                        // the menu stays open.
                        if (NetworkServer.active && ArenaLobby.Selected)
                            ArenaStageSettings.Open(entry == Plugin.Settings.MapBlacklist, true);
                    });
                    Area(action.GetComponent<RectTransform>(), 0.49f, 0.98f);
                    value = action.GetComponentInChildren<TMP_Text>();
                }
                else if (entry.SettingType == typeof(bool) || entry.SettingType.IsEnum)
                {
                    // Created with empty text; the Refresh at the end of the constructor fills in
                    // On/Off or the enum name.
                    action = owner.Button(button.transform, "", Cycle);
                    Area(action.GetComponent<RectTransform>(), 0.49f, 0.98f);
                    value = action.GetComponentInChildren<TMP_Text>();
                }
                else
                {
                    bool number = entry.SettingType == typeof(int) || entry.SettingType == typeof(float);
                    input = Input(button.transform, number);
                    // CreateSlider returns without a slider when the entry has no acceptable
                    // range, leaving only the text box.
                    if (number) CreateSlider(button.transform);
                }
                // Fills in the shown value, tooltip and interactable state once all controls
                // exist.
                Refresh();
            }

            /// <summary>
            /// A bool flips its value. An enum moves to the next name and wraps: with names A, B, C
            /// and current C, index 2 gives (2+1)%3 = 0, so A. A value whose string is not a single
            /// name gives index -1, which also lands on the first name.
            /// </summary>
            void Cycle()
            {
                string next;
                if (entry.SettingType == typeof(bool)) next = (!(bool)entry.BoxedValue).ToString();
                else
                {
                    string[] values = Enum.GetNames(entry.SettingType);
                    next = values[(Array.IndexOf(values, ((Enum)entry.BoxedValue).ToString()) + 1) % values.Length];
                }
                // The edit is passed as text, and Refresh then shows whatever value the settings
                // end up holding.
                ArenaHostSettings.TryEdit(entry, next);
                Refresh();
            }

            TMP_InputField Input(Transform parent, bool number)
            {
                var box = new GameObject("Value", typeof(RectTransform), typeof(Image));
                box.transform.SetParent(parent, false);
                var rect = box.GetComponent<RectTransform>();
                Area(rect, 0.49f, 0.98f);
                // Number boxes shrink to the upper-right corner (75%–98% across, 54%–94% up),
                // leaving the lower strip for the slider at 12%–40%.
                if (number)
                {
                    rect.anchorMin = new Vector2(0.75f, 0.54f);
                    rect.anchorMax = new Vector2(0.98f, 0.94f);
                    rect.offsetMin = rect.offsetMax = Vector2.zero;
                }
                box.GetComponent<Image>().color = new Color(0.08f, 0.12f, 0.15f, 0.85f);
                ArenaStyle.Border(box, new Color(0.6f, 0.75f, 0.8f, 0.6f), 1f);
                var viewport = new GameObject("Text viewport", typeof(RectTransform), typeof(RectMask2D));
                viewport.transform.SetParent(box.transform, false);
                ArenaStyle.Fill(viewport.GetComponent<RectTransform>(), 8f, 4f, 8f, 4f);
                var text = owner.Label(viewport.transform, "", 19f);
                text.richText = false;
                ArenaStyle.Fill(text.rectTransform, 0f, 0f, 0f, 0f);

                var editor = box.AddComponent<TMP_InputField>();
                editor.targetGraphic = box.GetComponent<Image>();
                editor.textViewport = viewport.GetComponent<RectTransform>();
                editor.textComponent = text;
                // Restricts typing to integers or decimals to match the entry type; other types
                // accept any text.
                editor.contentType = !number ? TMP_InputField.ContentType.Standard :
                    entry.SettingType == typeof(int) ? TMP_InputField.ContentType.IntegerNumber : TMP_InputField.ContentType.DecimalNumber;
                editor.lineType = TMP_InputField.LineType.SingleLine;
                // Commits when editing ends (Enter or focus loss). The following Refresh
                // overwrites the box with the stored value, so rejected text reverts.
                editor.onEndEdit.AddListener(typed =>
                {
                    if (!refreshing)
                    {
                        ArenaHostSettings.TryEdit(entry, typed);
                        Refresh();
                    }
                });
                return editor;
            }

            void CreateSlider(Transform parent)
            {
                // The slider range comes from the entry's acceptable-value range; only int and
                // float ranges are recognized.
                var integers = entry.Description.AcceptableValues as AcceptableValueRange<int>;
                var floats = entry.Description.AcceptableValues as AcceptableValueRange<float>;
                float min, max;
                if (integers != null) { min = integers.MinValue; max = integers.MaxValue; }
                else if (floats != null) { min = floats.MinValue; max = floats.MaxValue; }
                else return;

                var track = new GameObject("Amount slider", typeof(RectTransform), typeof(Image));
                track.transform.SetParent(parent, false);
                var rect = track.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.50f, 0.12f);
                rect.anchorMax = new Vector2(0.97f, 0.40f);
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                track.GetComponent<Image>().color = new Color(0.20f, 0.30f, 0.33f, 0.80f);

                var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
                handle.transform.SetParent(track.transform, false);
                var handleRect = handle.GetComponent<RectTransform>();
                handleRect.sizeDelta = new Vector2(16f, 0f);
                handle.GetComponent<Image>().color = new Color(0.70f, 0.95f, 0.65f);

                slider = track.AddComponent<Slider>();
                slider.minValue = min;
                slider.maxValue = max;
                slider.wholeNumbers = integers != null;
                slider.handleRect = handleRect;
                slider.targetGraphic = handle.GetComponent<Image>();
                slider.onValueChanged.AddListener(amount =>
                {
                    if (refreshing) return;
                    // The snap step depends on type and range. Integers use 1. For floats: max 300
                    // gives step 5, so 37.4 → round(7.48) = 7 → 35; max 10 gives step 1; max 2
                    // gives 0.05. The result is clamped to the range and formatted with invariant
                    // culture and at most four decimals, so float noise like 0.15000001 is sent as
                    // "0.15" with a dot separator.
                    float step = integers != null ? 1f : max > 120f ? 5f : max > 3f ? 1f : 0.05f;
                    float snapped = Mathf.Clamp(Mathf.Round(amount / step) * step, min, max);
                    ArenaHostSettings.TryEdit(entry, snapped.ToString("0.####", CultureInfo.InvariantCulture));
                    Refresh();
                });
            }

            /// <summary>
            /// Host rows read the live setting; client rows use the host's value from the view.
            /// Read-only rows also append the host value to the tooltip.
            /// </summary>
            internal void Refresh()
            {
                refreshing = true;
                string current = entry == null ? Rule.Value : ArenaHostSettings.Value(entry);
                if (tooltip) tooltip.overrideBodyText = Rule.Description
                    + (entry == null ? "\n\nHost value:\n" + current : "");
                if (value)
                {
                    if (ArenaBlacklistSettings.IsRule(Rule.Name))
                        value.text = entry == null ? "View bans / limits" : "Choose bans / limits";
                    else if (entry == Plugin.Settings.MapBlacklist)
                        value.text = "Choose blacklisted stages";
                    else if (entry == Plugin.Settings.DefaultMap)
                        value.text = "Choose default · " + current;
                    else value.text = current == "True" ? "On" : current == "False" ? "Off" : current;
                }
                // Skipped while the box has focus, because Update calls this every 0.2 s and would
                // otherwise overwrite what the user is typing.
                if (input && !input.isFocused) input.text = current;
                // Updated without firing onValueChanged; the boxed int or float is converted with
                // invariant culture.
                if (slider) slider.SetValueWithoutNotify(Convert.ToSingle(entry.BoxedValue, CultureInfo.InvariantCulture));
                // Clients use the host's per-rule enabled flag; the host asks the settings whether
                // this entry is enabled, which greys out every control type alike.
                bool allowed = entry == null ? Rule.Enabled : Plugin.Settings.IsEnabled(entry);
                if (action) action.interactable = allowed;
                if (input) input.interactable = allowed;
                if (slider) slider.interactable = allowed;
                refreshing = false;
            }

            /// <summary>
            /// Horizontal span as fractions of the row width, vertically inset to 12%–88% of the
            /// row height.
            /// </summary>
            static void Area(RectTransform rect, float left, float right)
            {
                rect.anchorMin = new Vector2(left, 0.12f);
                rect.anchorMax = new Vector2(right, 0.88f);
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Does nothing unless the lobby is selected, no menu is open, and the source button and
        /// its event system exist. It builds a screen-space overlay at sort order 160, scaled from
        /// 1920×1080 with an even width/height match, behind a 55% black backdrop. The overlay is
        /// bound to the source's event system with no fallback, so only that player's input drives
        /// it.
        /// </summary>
        internal static void Open(MPButton source)
        {
            if (!ArenaLobby.Selected || instance || !source || !source.eventSystem) return;

            var root = new GameObject("RiskOfArena Match Settings", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(MPEventSystemProvider), typeof(Image));
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 160;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
            var provider = root.GetComponent<MPEventSystemProvider>();
            provider.eventSystem = source.eventSystem;
            provider.fallBackToMainEventSystem = false;
            root.AddComponent<MPEventSystemLocator>();

            // Assigned before Create so the failure path below can Close it and OnDestroy can
            // clear it.
            instance = root.AddComponent<ArenaLobbyOptions>();
            instance.eventSystem = source.eventSystem;
            instance.previousSelection = source.eventSystem.currentSelectedGameObject;
            // Role captured at open; Update closes the menu if the server state later differs.
            instance.host = NetworkServer.active;
            var reference = source.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font);
            // Font preference: the game's current language font, then the first font found under
            // the source button, then the TextMeshPro default.
            instance.font = HGTextMeshProUGUI.defaultLanguageFont ? HGTextMeshProUGUI.defaultLanguageFont :
                reference ? reference.font : TMP_Settings.defaultFontAsset;
            // Shows the cursor for mouse and gamepad; OnDestroy decrements both counters, floored
            // at zero, so each open is paired with one close.
            source.eventSystem.cursorOpenerCount++;
            source.eventSystem.cursorOpenerForGamepadCount++;
            // Cleared so a client waits for a fresh reply instead of applying a view left over
            // from an earlier session.
            ArenaHostSettings.ClientView = null;
            // If building the UI throws, the warning is logged and the half-built menu is
            // destroyed, which also releases the cursor counters.
            try { instance.Create(); }
            catch (Exception exception)
            {
                Plugin.Warn("Could not open match settings: " + exception);
                instance.Close();
            }
        }

        /// <summary>
        /// Lays out a panel covering 7%–93% of the screen with title, status and hint lines at the
        /// top. A category column takes the left 20% and a scrolling rule list takes 21% to the
        /// right edge. Both sit 90 px above the bottom (room for Back) and 150 px below the top
        /// (under the text lines).
        /// </summary>
        void Create()
        {
            panel = new GameObject("Match rules", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(transform, false);
            var rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.07f, 0.07f);
            rect.anchorMax = new Vector2(0.93f, 0.93f);
            rect.offsetMax = rect.offsetMin = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0.035f, 0.06f, 0.075f, 0.94f);
            ArenaStyle.Border(panel, new Color(0.65f, 0.95f, 0.6f), 2f);

            var title = Label(panel.transform, "Match settings", 34f);
            Place(title.rectTransform, 24f, 16f, -24f, 48f);
            title.fontStyle = FontStyles.Bold | FontStyles.Italic;
            status = Label(panel.transform, host ? "Host · changes save directly to RiskOfOptions"
                : "Host settings · view only", 19f);
            Place(status.rectTransform, 24f, 72f, -24f, 27f);
            status.color = host ? new Color(0.70f, 1f, 0.65f) : new Color(0.65f, 0.85f, 1f);
            Place(Label(panel.transform, host ? "Each mode has its own profile. Item bans, stack limits and the scrapper toggle apply live; other rules apply next match." :
                "Only the host can edit these rules. Values update when the host changes them.", 16f).rectTransform, 24f, 104f, -24f, 28f);

            var categories = new GameObject("Rule categories", typeof(RectTransform));
            categories.transform.SetParent(panel.transform, false);
            categoryList = categories.GetComponent<RectTransform>();
            categoryList.anchorMin = new Vector2(0f, 0f);
            categoryList.anchorMax = new Vector2(0.20f, 1f);
            categoryList.offsetMin = new Vector2(22f, 90f);
            categoryList.offsetMax = new Vector2(-12f, -150f);

            var viewport = new GameObject("Rules viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewport.transform.SetParent(panel.transform, false);
            var viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0.21f, 0f);
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(0f, 90f);
            viewportRect.offsetMax = new Vector2(-22f, -150f);
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.12f);
            // Anchored to the top and sized by the layout group plus size fitter, so its height
            // grows with the rows and the scroll rect can move it.
            var contentObject = new GameObject("Gameplay rules", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentObject.transform.SetParent(viewportRect, false);
            content = contentObject.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMax = content.offsetMin = Vector2.zero;
            var layout = contentObject.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(3, 3, 3, 3);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            contentObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = viewport.GetComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.scrollSensitivity = 45f;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            back = Button(panel.transform, "Back", Close);
            var buttonRect = back.GetComponent<RectTransform>();
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0.5f, 0f);
            buttonRect.pivot = new Vector2(0.5f, 0f);
            buttonRect.anchoredPosition = new Vector2(0f, 22f);
            buttonRect.sizeDelta = new Vector2(260f, 46f);

            // The host captures its own view right away. Clients show a loading status, and their
            // category buttons appear only when Update applies the first received view.
            if (host)
            {
                foreach (var entry in Plugin.Settings.MatchEntries) entries.Add(ArenaHostSettings.Id(entry), entry);
                ApplyView(ArenaHostSettings.Capture());
            }
            else status.text = "Host settings · view only · loading host values…";
            // Gives gamepads a starting focus. On clients no category buttons exist yet, so Back
            // is selected.
            if (eventSystem) eventSystem.SetSelectedGameObject(categoryButtons.Count > 0
                ? categoryButtons[0].gameObject : back.gameObject);
        }

        void Update()
        {
            // Closes when the lobby is deselected or the server state no longer matches the role
            // captured at open.
            if (!ArenaLobby.Selected || host != NetworkServer.active) { Close(); return; }
            // Escape is ignored while a stage or ban-list sub-menu is open, and in the frame one
            // of them closed, so a single press does not close both.
            if (Input.GetKeyDown(KeyCode.Escape) && !ArenaStageSettings.IsOpen &&
                ArenaStageSettings.LastClosedFrame != Time.frameCount &&
                !ArenaBlacklistSettings.IsOpen && ArenaBlacklistSettings.LastClosedFrame != Time.frameCount)
            { Close(); return; }
            try
            {
                if (host)
                {
                    // The host reapplies its captured view whenever the settings' match revision
                    // moves.
                    if (view == null || revision != Plugin.Settings.MatchRevision)
                        ApplyView(ArenaHostSettings.Capture());
                }
                else
                {
                    // Clients re-request the host's view every 0.75 s, sending it for the first
                    // network user that has a local user.
                    if (Time.unscaledTime >= nextRequest)
                    {
                        nextRequest = Time.unscaledTime + 0.75f;
                        var local = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.localUser != null);
                        ArenaHostSettings.Request(local);
                    }
                    // A received view is applied only when its revision differs from the one last
                    // applied.
                    if (ArenaHostSettings.ClientView != null && (view == null || revision != ArenaHostSettings.ClientView.Revision))
                        ApplyView(ArenaHostSettings.ClientView);
                }
                // Every 0.2 s all rows are refreshed, picking up changes made in sub-menus or by
                // the host.
                if (Time.unscaledTime >= nextRefresh)
                {
                    nextRefresh = Time.unscaledTime + 0.2f;
                    foreach (var row in rows.Values) row.Refresh();
                }
                KeepVisible();
            }
            catch (Exception exception)
            {
                Plugin.Warn("Match settings closed safely: " + exception);
                Close();
            }
        }

        /// <summary>
        /// On the first view, one category button is built per distinct group, in order of first
        /// appearance. Labels drop the first three characters, so "01 General" shows as "General".
        /// Buttons stack 60 px apart and are 50 px tall, and the first group is shown.
        /// </summary>
        void ApplyView(HostSettingsView next)
        {
            bool first = view == null;
            view = next;
            revision = next.Revision;
            if (first)
            {
                int i = 0;
                foreach (var group in next.Rules.Select(r => r.Group).Distinct())
                {
                    string chosen = group;
                    var button = Button(categoryList, group.Substring(3), () => ShowGroup(chosen));
                    Place(button.GetComponent<RectTransform>(), 0f, i++ * 60, 0f, 50f);
                    categoryButtons.Add(button);
                }
                ShowGroup(next.Rules.Select(r => r.Group).FirstOrDefault());
            }
            // Later views only patch rows that exist for the shown group; other groups read the
            // stored view when ShowGroup rebuilds them.
            foreach (var rule in next.Rules)
            {
                if (rows.TryGetValue(rule.Group + "/" + rule.Name, out var row))
                {
                    row.Rule = rule;
                    row.Refresh();
                }
            }
            status.text = host ? "Host · changes save directly to RiskOfOptions" :
                "Host settings · view only · synchronized";
        }

        /// <summary>
        /// Switching groups first drops focus if it sits inside the list, so the event system does
        /// not keep a row that is about to be destroyed.
        /// </summary>
        void ShowGroup(string category)
        {
            group = category;
            var focused = eventSystem ? eventSystem.currentSelectedGameObject : null;
            if (focused && focused.transform.IsChildOf(content)) eventSystem.SetSelectedGameObject(null);
            foreach (Transform child in content)
            {
                // Destroy is deferred to the end of the frame, so old rows are deactivated first
                // to keep them out of this frame's layout next to the new ones.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            rows.Clear();
            if (view == null || group == null) return;
            string section = null;
            // A bold header is inserted each time the section title changes; an empty title adds
            // none. In "01 General", "Default Arena mode" goes under Lobby and every other rule
            // goes under Map voting.
            foreach (var rule in view.Rules.Where(r => r.Group == category))
            {
                string title = SettingsLayout.Section(rule.Name);
                if (category == "01 General")
                    title = rule.Name == "Default Arena mode" ? "Lobby" : "Map voting";
                if (title.Length > 0 && section != title)
                {
                    section = title;
                    var header = Label(content, section, 23f);
                    header.fontStyle = FontStyles.Bold;
                    header.color = new Color(0.7f, 0.95f, 0.8f);
                    var layout = header.gameObject.AddComponent<LayoutElement>();
                    layout.minHeight = layout.preferredHeight = 42f;
                }
                ConfigEntryBase entry = null;
                // Only the host looks up an entry; client rows always get null and are therefore
                // read-only.
                if (host) entries.TryGetValue(rule.Group + "/" + rule.Name, out entry);
                var row = new Row(this, rule, entry);
                rows.Add(rule.Group + "/" + rule.Name, row);
            }
            // Forces layout so the content height is known before the scroll is reset to the top
            // (1 is the top).
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 1f;
        }

        TMP_Text Label(Transform parent, string text, float size)
        {
            var label = ArenaStyle.Label(parent, text, font, size, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            return label;
        }

        /// <summary>
        /// Shared by category buttons, Back and row controls; the GameObject is named after the
        /// label text.
        /// </summary>
        MPButton Button(Transform parent, string text, UnityAction action)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.16f, 0.21f, 0.25f, 0.55f);
            ArenaStyle.Border(go, new Color(0.80f, 0.90f, 0.90f, 0.65f), 1f);
            var button = go.AddComponent<MPButton>();
            button.targetGraphic = go.GetComponent<Image>();
            button.onClick.AddListener(action);
            var label = Label(go.transform, text, 20f);
            label.alignment = TextAlignmentOptions.Center;
            ArenaStyle.Fill(label.rectTransform, 5f, 3f, 5f, 3f);
            return button;
        }

        /// <summary>
        /// Stretches the rect across the parent's width, measuring top downward from the parent's
        /// top edge. For example, top 72 and height 27 give bottom offset -99 and top offset -72.
        /// Right is usually negative to inset from the right edge.
        /// </summary>
        static void Place(RectTransform rect, float left, float top, float right, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(left, -top - height);
            rect.offsetMax = new Vector2(right, -top);
        }

        /// <summary>
        /// Measures the focused control in viewport space. If its bottom is below the viewport, the
        /// list moves up by the gap; if its top is above it, the list moves down. For example, a
        /// viewport yMin of -600 and a row bottom of -650 give +50. The position is clamped between
        /// 0 and content height minus viewport height, and gaps under 0.1 are ignored.
        /// </summary>
        void KeepVisible()
        {
            var selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
            if (!selected || !scroll || !selected.transform.IsChildOf(content)) return;
            var viewport = scroll.viewport;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, selected.transform);
            float correction = bounds.min.y < viewport.rect.yMin ? viewport.rect.yMin - bounds.min.y :
                bounds.max.y > viewport.rect.yMax ? viewport.rect.yMax - bounds.max.y : 0f;
            if (Math.Abs(correction) < 0.1f) return;
            var position = content.anchoredPosition;
            position.y = Mathf.Clamp(position.y + correction, 0f, Mathf.Max(0f, content.rect.height - viewport.rect.height));
            content.anchoredPosition = position;
        }

        /// <summary>
        /// Deactivating first hides the menu and stops Update at once, since Destroy only takes
        /// effect at the end of the frame.
        /// </summary>
        void Close()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
            Destroy(gameObject);
        }

        /// <summary>
        /// Closes any open sub-menu. Focus goes back to the previous selection only when nothing is
        /// selected or the selection is inside this menu. The cursor counters are released, and the
        /// static instance is cleared only if it is still this one.
        /// </summary>
        void OnDestroy()
        {
            if (ArenaStageSettings.IsOpen) ArenaStageSettings.CloseOpen();
            if (ArenaBlacklistSettings.IsOpen) ArenaBlacklistSettings.CloseOpen();
            if (eventSystem)
            {
                if (!eventSystem.currentSelectedGameObject ||
                    eventSystem.currentSelectedGameObject.transform.IsChildOf(transform))
                    eventSystem.SetSelectedGameObject(previousSelection ? previousSelection : null);
                eventSystem.cursorOpenerCount = Math.Max(0, eventSystem.cursorOpenerCount - 1);
                eventSystem.cursorOpenerForGamepadCount = Math.Max(0, eventSystem.cursorOpenerForGamepadCount - 1);
            }
            if (instance == this) instance = null;
        }
    }
}
