/*
 * Builds a full-screen overlay where the user ticks stages, either into the comma-separated
 * blacklist setting or as the single default map. Open replaces any existing menu and calls Show,
 * which builds the canvas around the command artifact's picker panel. Each stage button calls
 * Toggle, which edits a working copy and calls Refresh to redraw the captions. Settings are
 * written only on Apply. Back, Escape, or losing host or lobby status on a host-only menu dismiss
 * without saving. While open, the menu holds one opener count on the event system, and when
 * destroyed it restores the earlier selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace ArenaPvP
{
	// Every menu is opt-in and uses transient UI only. Its captured input must release automatically.
	internal sealed class ArenaStageSettings : MonoBehaviour
	{
		/// <summary>
		/// The single live menu. It is static so CloseOpen, IsOpen and Open can reach it, and so a
		/// new Open replaces the menu rather than stacking another.
		/// </summary>
		private static ArenaStageSettings instance;
		/// <summary>
		/// Set to Time.frameCount by every Dismiss and -1 before any close, so callers can tell
		/// whether a menu closed on the current frame.
		/// </summary>
		internal static int LastClosedFrame { get; private set; } = -1;
		/// <summary>
		/// Uses Unity's object truth test on the instance rather than a plain null check.
		/// </summary>
		internal static bool IsOpen => instance;
		/// <summary>
		/// Working copy of banned names, compared case-insensitively so "Foo" and "foo" are one
		/// entry. It is loaded in Show and written back only by Apply.
		/// </summary>
		private readonly HashSet<string> bans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// When set, Update and Apply close the menu once this machine is no longer the active
		/// server with an Arena lobby selected.
		/// </summary>
		private bool requireHost;
		private GameObject canvasObject;
		/// <summary>
		/// stages, buttons and captions are parallel arrays: index i in each refers to the same
		/// stage.
		/// </summary>
		private SceneDef[] stages;
		private MPButton[] buttons;
		private TMP_Text[] captions;
		private bool blacklist;
		/// <summary>
		/// Default-map name being edited. It starts from the saved setting and is replaced by a
		/// stage's cachedName on each toggle.
		/// </summary>
		private string chosen;
		private MPEventSystem eventSystem;
		/// <summary>
		/// Focus to restore in OnDestroy, or to hand on to a menu that replaces this one.
		/// </summary>
		private GameObject previousSelection;
		private ScrollRect gridScroll;

		internal static void CloseOpen()
		{
			// Does nothing when no menu is open.
			if (instance) instance.Dismiss();
		}

		internal static void Open(bool editBlacklist, bool hostOnly = false)
		{
			// A host-only request is refused before any existing menu is touched unless this
			// machine is the active server with a lobby selected.
			if (hostOnly && (!NetworkServer.active || !ArenaLobby.Selected)) return;
			// The old menu's OnDestroy runs after instance already points at the new one, so it
			// passes its saved selection forward instead of restoring it.
			if (instance) instance.Dismiss();
			instance = new GameObject("RiskOfArena Stage Settings").AddComponent<ArenaStageSettings>();
			instance.requireHost = hostOnly;
			// If Show throws partway, the half-built menu is dismissed, so its objects and any
			// opener counts taken are released by OnDestroy.
			try { instance.Show(editBlacklist); }
			catch (Exception exception) { Plugin.Warn("Could not open stage settings: " + exception); instance.Dismiss(); }
		}

		private void Show(bool editBlacklist)
		{
			blacklist = editBlacklist;
			chosen = Plugin.Settings.DefaultMap.Value;
			// The blacklist setting is comma separated. Blank entries are skipped and the rest
			// trimmed, so "a, ,b" loads a and b.
			foreach (var name in Plugin.Settings.MapBlacklist.Value.Split(','))
				if (!string.IsNullOrWhiteSpace(name)) bans.Add(name.Trim());
			stages = ArenaStages.All();
			// May find no live event system; cursor counting and focus handling are then skipped
			// throughout.
			eventSystem = MPEventSystem.readOnlyInstancesList.FirstOrDefault(e => e);
			if (eventSystem)
			{
				previousSelection = eventSystem.currentSelectedGameObject;
				// Both counts are raised once here and lowered once in OnDestroy, keeping them
				// balanced.
				eventSystem.cursorOpenerCount++;
				eventSystem.cursorOpenerForGamepadCount++;
			}
			// The command artifact's picker panel is the template for the grid and source of the
			// font. If the prefab or panel is not loaded, the throw is caught by Open.
			var source = CommandArtifactManager.commandCubePrefab ? CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>() : null;
			var picker = source && source.panelPrefab ? source.panelPrefab.GetComponent<PickupPickerPanel>() : null;
			if (!picker) throw new InvalidOperationException("Command visual assets are not ready.");
			// Takes the first text in the panel, inactive children included, that has a font, else
			// the TextMesh Pro default.
			var fontSource = picker.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font);
			var font = fontSource ? fontSource.font : TMP_Settings.defaultFontAsset;
			// The Image on the canvas itself is the dim full-screen backdrop set below.
			canvasObject = new GameObject("Stage settings canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(MPEventSystemProvider), typeof(Image));
			canvasObject.transform.SetParent(transform, false);
			var canvas = canvasObject.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = 200;
			var scaler = canvasObject.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			// A value of 0.5 blends width and height equally when scaling from the 1920x1080
			// reference.
			scaler.matchWidthOrHeight = .5f;
			// Routes this canvas's input to the captured event system, falling back to the main
			// one when none was found.
			canvasObject.GetComponent<MPEventSystemProvider>().eventSystem = eventSystem;
			canvasObject.GetComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
			canvasObject.GetComponent<Image>().color = new Color(0, 0, 0, .45f);
			var panel = new GameObject("Stage selection", typeof(RectTransform), typeof(Image));
			panel.transform.SetParent(canvasObject.transform, false);
			var panelRect = panel.GetComponent<RectTransform>();
			// The panel covers the middle 90% of the screen on both axes.
			panelRect.anchorMin = new Vector2(.05f, .05f);
			panelRect.anchorMax = new Vector2(.95f, .95f);
			panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
			panel.GetComponent<Image>().color = new Color(.04f, .07f, .09f, .86f);
			ArenaStyle.Border(panel, new Color(.55f, .95f, .3f), 2);
			var heading = ArenaStyle.Label(panel.transform, "Heading", font, 34, TextAlignmentOptions.Center);
			// With Place, the heading spans 15 to 69 px below the panel top and the instructions
			// 75 to 127 px.
			Place(heading.rectTransform, 15, 54);
			heading.text = blacklist ? "Blacklisted maps" : "Default map";
			heading.fontStyle = FontStyles.Bold | FontStyles.Italic;
			var instructions = ArenaStyle.Label(panel.transform, "Instructions", font, 20, TextAlignmentOptions.Center);
			Place(instructions.rectTransform, 75, 52);
			instructions.text = blacklist ? "Tick stages to exclude them from Arena voting. Untick to allow them.\nAll playable stages are shown; enabled DLC rules still apply to the lobby." : "Tick one stage as the host default when nobody votes.\nA blacklisted or disabled-DLC default falls back to an allowed stage.";
			var visualCommand = ArenaCommandPanel.Create(panel, picker);
			// Six fixed columns of 246x152 cells with 10 px spacing give a row pitch of 162, which
			// the content height below relies on.
			visualCommand.maxColumnCount = 6;
			visualCommand.gridlayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			visualCommand.gridlayoutGroup.constraintCount = 6;
			visualCommand.gridlayoutGroup.cellSize = new Vector2(246, 152);
			visualCommand.gridlayoutGroup.spacing = new Vector2(10, 10);
			// One available option per stage, so buttons[i] belongs to stages[i].
			buttons = visualCommand.Populate(stages.Select(_ => new PickupPickerController.Option { available = true }).ToArray());
			captions = new TMP_Text[stages.Length];
			for (var i = 0; i < stages.Length; i++)
			{
				// A per-iteration copy for the click closure; capturing i directly would give
				// every listener the final value stages.Length.
				var index = i;
				captions[i] = ArenaStyle.Label(buttons[i].transform.parent, "Stage checkbox", font, 17, TextAlignmentOptions.Center);
				var captionRect = captions[i].rectTransform;
				// The caption spans the cell's bottom edge, is 8 px narrower than the cell and 42
				// px tall, and sits 3 px up, inside the 47 px band the art fill leaves free.
				captionRect.anchorMin = Vector2.zero;
				captionRect.anchorMax = new Vector2(1, 0);
				captionRect.pivot = new Vector2(.5f, 0);
				captionRect.anchoredPosition = new Vector2(0, 3);
				captionRect.sizeDelta = new Vector2(-8, 42);
				// Auto-sizing shrinks long stage names from 17 down to 12 points.
				captions[i].enableAutoSizing = true;
				captions[i].fontSizeMin = 12;
				captions[i].fontSizeMax = 17;
				var art = buttons[i].GetComponentInParent<ArenaOptionArt>();
				// Larger preview plus a caption band keeps the selection marker and artwork separate.
				ArenaStyle.Fill(art.Image.rectTransform, 5, 5, 5, 47);
				// Artwork may not be resolved yet; Update keeps retrying it.
				art.Set(ArenaArtwork.Map((int)stages[i].sceneDefIndex));
				// Stage editing uses ordinary checkboxes, not preview/confirm options.
				buttons[i].onClick.AddListener(() => Toggle(index));
			}
			var scrollObject = new GameObject("Scrollable stages", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
			scrollObject.transform.SetParent(panel.transform, false);
			var scrollRect = scrollObject.GetComponent<RectTransform>();
			// The viewport spans 11% to 83% of the panel height, between the instructions and the
			// action buttons.
			scrollRect.anchorMin = new Vector2(.035f, .11f);
			scrollRect.anchorMax = new Vector2(.965f, .83f);
			scrollRect.offsetMin = Vector2.zero;
			scrollRect.offsetMax = Vector2.zero;
			scrollObject.GetComponent<Image>().color = Color.clear;
			var content = visualCommand.buttonContainer;
			// Moving the button container under the masked viewport is what lets the ScrollRect
			// move and clip it.
			content.SetParent(scrollRect, false);
			content.anchorMin = content.anchorMax = new Vector2(.5f, 1);
			content.pivot = new Vector2(.5f, 1);
			content.anchoredPosition = Vector2.zero;
			// One 162 px row per six stages, rounded up. For example, 20 stages give ceil(3.33) =
			// 4 rows, or 648 px.
			content.sizeDelta = new Vector2(1536, Mathf.Ceil(stages.Length / 6f) * 162);
			var scroll = scrollObject.GetComponent<ScrollRect>();
			scroll.viewport = scrollRect;
			scroll.content = content;
			scroll.horizontal = false;
			scroll.scrollSensitivity = 50;
			scroll.movementType = ScrollRect.MovementType.Clamped;
			gridScroll = scroll;
			// Back closes without writing either setting.
			var back = ActionButton(panel.transform, font, "Back", -150, Dismiss);
			var apply = ActionButton(panel.transform, font, "Apply", 150, () =>
			{
				// Host status is checked again at click time; if it was lost, the menu closes
				// without saving.
				if (requireHost && (!NetworkServer.active || !ArenaLobby.Selected)) { Dismiss(); return; }
				// Sorted before joining so the stored text is stable. A set of {b, a} is saved as
				// "a,b".
				if (blacklist) Plugin.Settings.MapBlacklist.Value = string.Join(",", bans.OrderBy(s => s).ToArray());
				else Plugin.Settings.DefaultMap.Value = chosen;
				Dismiss();
			});
			var backNavigation = back.navigation;
			backNavigation.mode = Navigation.Mode.Explicit;
			// Up from either action button goes to the last stage button, or to nothing when there
			// are no stages.
			backNavigation.selectOnUp = buttons.LastOrDefault();
			backNavigation.selectOnRight = apply;
			back.navigation = backNavigation;
			var applyNavigation = apply.navigation;
			applyNavigation.mode = Navigation.Mode.Explicit;
			applyNavigation.selectOnUp = buttons.LastOrDefault();
			applyNavigation.selectOnLeft = back;
			apply.navigation = applyNavigation;
			// The last six buttons may span two rows when the final row is partial. With 20 stages
			// they are indices 14 to 19, and i = 16 (column 4) goes down to Apply.
			for (var i = Math.Max(0, buttons.Length - 6); i < buttons.Length; i++)
			{
				var navigation = buttons[i].navigation;
				navigation.selectOnDown = (i % 6 < 3) ? back : apply;
				buttons[i].navigation = navigation;
			}
			// Draws the initial tick state before anything is shown.
			Refresh();
			Canvas.ForceUpdateCanvases();
			// Gives the first stage focus so gamepad navigation has a starting point.
			if (eventSystem && buttons.Length > 0) eventSystem.SetSelectedGameObject(buttons[0].gameObject);
		}

		private void Toggle(int index)
		{
			var stage = stages[index];
			if (blacklist)
			{
				// Names can match base, cached and localized names; treat matches as one logical map.
				var existing = bans.Where(n => ArenaStages.Matches(stage, n)).ToArray();
				if (existing.Length > 0) foreach (var name in existing) bans.Remove(name);
				else bans.Add(stage.cachedName);
			}
			else chosen = stage.cachedName;
			Refresh();
		}

		private void Refresh()
		{
			for (var i = 0; i < stages.Length; i++)
			{
				// Ticks are decided by Matches rather than exact names, so saved base or localized
				// names still show as ticked.
				var ticked = blacklist ? bans.Any(n => ArenaStages.Matches(stages[i], n)) : ArenaStages.Matches(stages[i], chosen);
				var tickColor = blacklist ? "FF9C85" : "A5FF7C";
				// Example caption: "[X] <localized name>" in the tick colour, then the cachedName
				// in 12 pt on a second line.
				captions[i].text = (ticked ? "<color=#" + tickColor + ">[X] " : "[ ] ") + Language.GetString(stages[i].nameToken) + (ticked ? "</color>" : "") + "\n<size=12>" + stages[i].cachedName + "</size>";
			}
		}

		private void Update()
		{
			// Host status is rechecked every frame, so a host-only menu closes itself the moment
			// the condition fails.
			if (requireHost && (!NetworkServer.active || !ArenaLobby.Selected)) { Dismiss(); return; }
			if (Input.GetKeyDown(KeyCode.Escape)) { Dismiss(); return; }
			// stages stays null if Show failed before loading them.
			if (stages == null) return;
			for (var i = 0; i < stages.Length; i++)
			{
				// Art can arrive after a menu is open; refresh from the resolver without resetting metadata.
				var target = buttons[i].GetComponentInParent<ArenaOptionArt>();
				var art = ArenaArtwork.Map((int)stages[i].sceneDefIndex);
				// Replaces the sprite only when the resolver has art that differs, so missing art
				// never clears an existing image.
				if (art && target.Image.sprite != art) target.Set(art);
			}
			var selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
			// Scrolls only when the focused object lies inside the grid content, not for Back or
			// Apply.
			if (!selected || !gridScroll || !selected.transform.IsChildOf(gridScroll.content)) return;
			// A touch/keyboard focus change operates on the shared visual command's ScrollRect.
			var selectedBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(gridScroll.viewport, selected.transform);
			// Bounds are in viewport space. If the focused cell's bottom is at -340 and the
			// viewport bottom at -300, shift is +40, raising the content by 40 so the cell comes
			// fully into view; a cell above the top yields a negative shift.
			var shift = selectedBounds.min.y < gridScroll.viewport.rect.yMin ? gridScroll.viewport.rect.yMin - selectedBounds.min.y : selectedBounds.max.y > gridScroll.viewport.rect.yMax ? gridScroll.viewport.rect.yMax - selectedBounds.max.y : 0;
			var position = gridScroll.content.anchoredPosition;
			// Clamped between 0 (top row flush) and the excess height. For example, 648 px of
			// content in a 500 px viewport allows at most 148.
			position.y = Mathf.Clamp(position.y + shift, 0, Mathf.Max(0, gridScroll.content.rect.height - gridScroll.viewport.rect.height));
			gridScroll.content.anchoredPosition = position;
		}

		private void Dismiss()
		{
			LastClosedFrame = Time.frameCount;
			// Destroy takes effect only at frame end, so the canvas is hidden now to stop input
			// and drawing this frame.
			if (canvasObject) canvasObject.SetActive(false);
			// Update stops at once too: under the hidden canvas GetComponentInParent finds no art target,
			// so the next Update would throw.
			enabled = false;
			Destroy(gameObject);
		}

		private void OnDestroy()
		{
			if (eventSystem)
			{
				// A menu opened in our place owns the selection now and restores ours when it closes.
				if (instance == this) eventSystem.SetSelectedGameObject(previousSelection ? previousSelection : null);
				else if (instance) instance.previousSelection = previousSelection;
				// Math.Max keeps the counts from going below zero if something else already
				// lowered them.
				eventSystem.cursorOpenerCount = Math.Max(0, eventSystem.cursorOpenerCount - 1);
				eventSystem.cursorOpenerForGamepadCount = Math.Max(0, eventSystem.cursorOpenerForGamepadCount - 1);
			}
			// The static is cleared only while it still points here, so a menu opened in the
			// meantime stays registered.
			if (instance == this) instance = null;
		}

		/// <summary>
		/// Anchors the rect to the top edge across 3% to 97% of the parent width, with its top edge
		/// `top` px down and the given height.
		/// </summary>
		private static void Place(RectTransform rect, float top, float height)
		{
			rect.anchorMin = new Vector2(.03f, 1);
			rect.anchorMax = new Vector2(.97f, 1);
			rect.pivot = new Vector2(.5f, 1);
			rect.anchoredPosition = new Vector2(0, -top);
			rect.sizeDelta = new Vector2(0, height);
		}

		// Visible MP focus does not follow a hover-only button highlight; keep the selected path routed.
		private static MPButton ActionButton(Transform parent, TMP_FontAsset font, string text, float x, UnityEngine.Events.UnityAction action)
		{
			var go = new GameObject(text, typeof(RectTransform), typeof(Image));
			go.transform.SetParent(parent, false);
			go.AddComponent<MPButton>();
			var rect = go.GetComponent<RectTransform>();
			rect.anchorMax = rect.anchorMin = new Vector2(.5f, 0);
			rect.pivot = new Vector2(.5f, 0);
			// Anchored at the bottom centre: x is the horizontal offset, 22 px above the bottom
			// edge, 260x46 in size.
			rect.anchoredPosition = new Vector2(x, 22);
			rect.sizeDelta = new Vector2(260, 46);
			var image = go.GetComponent<Image>();
			image.color = new Color(.18f, .22f, .25f, .65f);
			ArenaStyle.Border(go, Color.white);
			var button = go.GetComponent<MPButton>();
			// Uses the button's own image as the target graphic, so it shows the button's state
			// tinting.
			button.targetGraphic = image;
			button.onClick.AddListener(action);
			var label = ArenaStyle.Label(go.transform, "Label", font, 23, TextAlignmentOptions.Center);
			ArenaStyle.Fill(label.rectTransform);
			label.text = text;
			return button;
		}
	}
}
