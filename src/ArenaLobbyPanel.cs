/*
 * While the arena lobby is selected, this code hides the pregame Artifacts and Karma rule
 * categories and puts a custom map and mode panel in the Artifacts slot. A Harmony postfix on
 * RuleCategoryController.SetData passes each category to the single ArenaLobbyPanel instance,
 * which keeps only those two headers. LateUpdate also rescans loaded scenes once a second while
 * fewer than two are known. Each CategoryView hides its category every frame, and the Artifacts
 * view refreshes its section from ArenaUI's current ballot every 0.2 seconds. When arena selection
 * ends, an exception occurs, or the panel is destroyed, the categories are restored and the built
 * sections are destroyed.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ArenaPvP {
  /// <summary>
  /// Runs after the game fills a category. It does nothing unless arena is selected and a panel
  /// exists, and it catches failures so they never escape into SetData.
  /// </summary>
  [HarmonyPatch(typeof(RuleCategoryController), nameof(RuleCategoryController.SetData))]
  static class ArenaLobbyCategoryData {
    static void Postfix(RuleCategoryController __instance, RuleCategoryDef categoryDef) {
      if (!ArenaLobby.Selected || !ArenaLobbyPanel.Instance) return;
      try {
        ArenaLobbyPanel.Instance.Observe(__instance, categoryDef);
      } catch (Exception exception) {
        Plugin.Warn("RiskOfArena category registration failed: " + exception);
      }
    }
  }

  /// <summary>
  /// The patch reaches this component through Instance, which Awake sets and OnDestroy clears.
  /// </summary>
  sealed class ArenaLobbyPanel : MonoBehaviour {
    internal static ArenaLobbyPanel Instance;
    /// <summary>
    /// The category definition is read by reflection. If the field is not found this is null, and
    /// the rescan in LateUpdate then registers nothing.
    /// </summary>
    static readonly System.Reflection.FieldInfo currentCategory = HarmonyLib.AccessTools.Field(typeof(RuleCategoryController), "currentCategory");
    readonly Dictionary<RuleCategoryController, CategoryView> categories = new Dictionary<RuleCategoryController, CategoryView>();
    /// <summary>
    /// reportedError limits the failure warning to one per arena session. nextDiscovery holds the
    /// unscaled time of the next rescan.
    /// </summary>
    bool reportedError; float nextDiscovery;
    void Awake() { Instance = this; }

    /// <summary>
    /// Ignores destroyed or null controllers, null definitions and controllers already registered.
    /// The Karma flag produces a view that only hides its category.
    /// </summary>
    internal void Observe(RuleCategoryController category, RuleCategoryDef definition) {
      if (!category || definition == null || categories.ContainsKey(category)) return;
      if (definition.displayToken != "RULE_HEADER_ARTIFACTS" && definition.displayToken != "RULE_HEADER_KARMA") return;
      categories.Add(category, new CategoryView(category, definition.displayToken == "RULE_HEADER_KARMA"));
      Plugin.Log("RiskOfArena lobby registered " + definition.displayToken + " on " + category.name + ".");
    }

    void LateUpdate() {
      // Leaving arena mode undoes every change and re-arms the warning for the next session.
      if (!ArenaLobby.Selected) { Restore(); reportedError = false; return; }
      // While character switching is not allowed, neither discovery nor Apply runs that frame.
      if (!RoR2.PreGameController.instance.IsCharacterSwitchingCurrentlyAllowed()) return;
      try {
        if (Time.unscaledTime >= nextDiscovery) {
          nextDiscovery = Time.unscaledTime + 1f;
          // Destroyed controllers compare false in Unity and are dropped. The keys are copied
          // first so the dictionary is not changed while it is being enumerated.
          foreach (RuleCategoryController category in categories.Keys.Where(k => !k).ToArray()) categories.Remove(category);
          // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene checks
          // keep only controllers in loaded scenes.
          if (categories.Count < 2)
            foreach (RuleCategoryController category in Resources.FindObjectsOfTypeAll<RuleCategoryController>())
              if (category && category.gameObject.scene.IsValid() && category.gameObject.scene.isLoaded && !categories.ContainsKey(category) && currentCategory != null)
                Observe(category, currentCategory.GetValue(category) as RuleCategoryDef);
        }
        foreach (CategoryView view in categories.Values) view.Apply();
      } catch (Exception exception) {
        // Restore clears the registrations and resets nextDiscovery, so the next frame rescans and
        // rebuilds from scratch.
        Restore();
        if (!reportedError) { Plugin.Warn("RiskOfArena lobby panel could not be applied: " + exception); reportedError = true; }
      }
    }

    void OnDestroy() { Restore(); Instance = null; }
    /// <summary>
    /// Resetting nextDiscovery to 0 makes the next active frame rediscover both categories at once.
    /// </summary>
    void Restore() { foreach (CategoryView view in categories.Values) view.Restore(); categories.Clear(); nextDiscovery = 0; }

    /// <summary>
    /// Wraps one hidden category. For Artifacts it also owns the generated section, whose widgets
    /// are cached for refreshing.
    /// </summary>
    sealed class CategoryView {
      readonly RuleCategoryController category; readonly bool karma; GameObject section; Image cover; TMP_Text mapName, status, modeStatus;
      readonly MPButton[] modeButtons = new MPButton[3]; readonly TMP_Text[] modeLabels = new TMP_Text[3]; float nextInfoUpdate;
      internal CategoryView(RuleCategoryController category, bool karma) { this.category = category; this.karma = karma; if (!karma) CreateSection(); }
      /// <summary>
      /// Called every frame. Hiding and placement run each time, while the ballot text is
      /// throttled.
      /// </summary>
      internal void Apply() {
        if (!category) return;
        if (category.gameObject.activeSelf) category.gameObject.SetActive(false);
        if (karma) return;
        if (!section) CreateSection(); if (!section.activeSelf) section.SetActive(true);
        // Keeps the section directly after its category. For example, if the category is at
        // sibling index 4, the section goes to index 5.
        int desired = category.transform.GetSiblingIndex() + 1; if (section.transform.GetSiblingIndex() != desired) section.transform.SetSiblingIndex(desired);
        if (Time.unscaledTime < nextInfoUpdate) return;
        nextInfoUpdate = Time.unscaledTime + .2f; ArenaUI ui = ArenaUI.Instance; LobbyView ballot = ui ? ui.CurrentBallot : null;
        // Each mode button shows its vote count; with no ballot every count reads 0.
        for (int index = 0; index < 3; index++) if (modeButtons[index]) {
          int votes = ballot == null ? 0 : ballot.ModeVotes[index];
          // For example, if mode 1 has the local vote and one vote, the label reads "[X] " plus
          // the mode name, a newline, then "1 vote".
          modeLabels[index].text = (ballot != null && ballot.VotedMode == index ? "[X] " : "") + ((ArenaMode)index).ToString() + "\n" + votes + " vote" + (votes == 1 ? "" : "s");
          // The selected mode is drawn at 0.65 alpha and the others at 0.25.
          modeButtons[index].GetComponent<Image>().color = ModeColor(index, ballot != null && ballot.SelectedMode == index ? .65f : .25f);
        }
        if (modeStatus) modeStatus.text = "Mode vote · " + (ballot == null ? "Waiting for host" : ((ArenaMode)ballot.SelectedMode).ToString());
        MapView selected = ballot == null ? null : ballot.Maps.FirstOrDefault(m => m.Index == ballot.SelectedMap);
        // With no ballot the panel waits for the host. With a ballot but no matching map, it asks
        // for the blacklist to be changed.
        if (selected == null) { cover.enabled = false; mapName.text = ballot == null ? "Waiting for host..." : "No allowed maps"; status.text = ballot == null ? "" : "Change the host's map blacklist"; return; }
        // ui is non-null here because a ballot came from it. A missing preview keeps the previous
        // sprite, and the cover shows only when some sprite is set.
        Sprite preview = ui.MapPreview(selected.Index); if (preview) cover.sprite = preview; cover.enabled = cover.sprite; mapName.text = selected.Name;
        status.text = selected.Votes == 0 ? "Host default map" : "Most voted: " + selected.Votes + " vote" + (selected.Votes == 1 ? "" : "s");
      }
      /// <summary>
      /// Builds a fixed 496-unit-tall section. Place offsets from the top are: header 4–56, cover
      /// 63–228, name 232–259, status 261–282, map vote 290–339, settings 346–395, mode status
      /// 400–423, mode buttons 428–486.
      /// </summary>
      void CreateSection() {
        section = new GameObject("RiskOfArena Map Section", typeof(RectTransform), typeof(LayoutElement), typeof(Image));
        section.transform.SetParent(category.transform.parent, false); section.transform.SetSiblingIndex(category.transform.GetSiblingIndex() + 1);
        LayoutElement layout = section.GetComponent<LayoutElement>(); layout.minHeight = layout.preferredHeight = 496; layout.flexibleHeight = 0;
        RectTransform source = (RectTransform)category.transform, target = section.GetComponent<RectTransform>(); target.anchorMin = source.anchorMin; target.anchorMax = source.anchorMax; target.pivot = source.pivot; target.sizeDelta = new Vector2(source.sizeDelta.x, 496); target.localScale = source.localScale; layout.preferredWidth = Mathf.Max(180, source.rect.width);
        section.GetComponent<Image>().color = new Color(.035f, .035f, .055f, .55f); ArenaStyle.Border(section, new Color(.55f, .55f, .6f, .65f));
        // Borrows the font of the category's header text and falls back to the TextMeshPro
        // default.
        TMP_Text prototype = category.categoryHeaderLanguageController ? category.categoryHeaderLanguageController.GetComponentInChildren<TMP_Text>(true) : null;
        TMP_FontAsset font = prototype ? prototype.font : TMP_Settings.defaultFontAsset;
        GameObject header = new GameObject("Map Header", typeof(RectTransform), typeof(Image)); header.transform.SetParent(section.transform, false); Place(header.GetComponent<RectTransform>(), 4, 52);
        header.GetComponent<Image>().color = new Color(.38f, .23f, .66f, .75f); ArenaStyle.Border(header, new Color(.8f, .75f, 1));
        TMP_Text title = ArenaStyle.Label(header.transform, "Map", font, 24, TextAlignmentOptions.Center); ArenaStyle.Fill(title.rectTransform); title.text = "Map";
        GameObject coverObject = new GameObject("Selected Map Cover", typeof(RectTransform), typeof(Image)); coverObject.transform.SetParent(section.transform, false); Place(coverObject.GetComponent<RectTransform>(), 63, 165);
        cover = coverObject.GetComponent<Image>(); cover.preserveAspect = true; cover.raycastTarget = false;
        mapName = ArenaStyle.Label(section.transform, "Selected map name", font, 20, TextAlignmentOptions.Center); Place(mapName.rectTransform, 232, 27);
        status = ArenaStyle.Label(section.transform, "Vote status", font, 15, TextAlignmentOptions.Center); Place(status.rectTransform, 261, 21);
        GameObject voteObject = new GameObject("Map Vote", typeof(RectTransform), typeof(Image)); voteObject.transform.SetParent(section.transform, false); Place(voteObject.GetComponent<RectTransform>(), 290, 49);
        Image image = voteObject.GetComponent<Image>(); image.color = new Color(.15f,.17f,.22f,.5f); ArenaStyle.Border(voteObject, new Color(1,1,1,.8f));
        MPButton button = voteObject.AddComponent<MPButton>(); button.targetGraphic = image;
        // Copies color transitions from any existing button whose text reads "Back" or "Load".
        // Without one, the button keeps its default colors.
        MPButton menuButton = UnityEngine.Object.FindObjectsOfType<MPButton>(true).FirstOrDefault(b => b && b.image && b.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == "Back" || t.text == "Load"));
        if (menuButton) button.colors = menuButton.colors;
        // Selection and ArenaUI are checked again at click time, because the section can outlive
        // arena mode until Restore runs.
        button.onClick.AddListener(delegate { if (ArenaLobby.Selected && ArenaUI.Instance) ArenaUI.Instance.OpenMapVote(); });
        TMP_Text label = ArenaStyle.Label(voteObject.transform, "Vote label", font, 23, TextAlignmentOptions.Center); ArenaStyle.Fill(label.rectTransform); label.text = "Map Vote";

        GameObject optionsObject = new GameObject("Match settings", typeof(RectTransform), typeof(Image)); optionsObject.transform.SetParent(section.transform, false); Place(optionsObject.GetComponent<RectTransform>(), 346, 49);
        Image optionsImage = optionsObject.GetComponent<Image>(); optionsImage.color = image.color; optionsImage.sprite = image.sprite; optionsImage.type = image.type; ArenaStyle.Border(optionsObject, new Color(1, 1, 1, .8f));
        MPButton settings = optionsObject.AddComponent<MPButton>(); settings.targetGraphic = optionsImage; settings.colors = button.colors;
        settings.onClick.AddListener(delegate { ArenaLobbyOptions.Open(settings); });
        TMP_Text optionsLabel = ArenaStyle.Label(optionsObject.transform, "Match settings label", font, 23, TextAlignmentOptions.Center); ArenaStyle.Fill(optionsLabel.rectTransform); optionsLabel.text = "Match settings";
        // Explicit controller navigation runs from the map vote down to settings, then down to the
        // first mode button.
        Navigation navigation = button.navigation; navigation.mode = Navigation.Mode.Explicit; navigation.selectOnDown = settings; button.navigation = navigation;
        navigation = settings.navigation; navigation.mode = Navigation.Mode.Explicit; navigation.selectOnUp = button; settings.navigation = navigation;

        modeStatus = ArenaStyle.Label(section.transform, "Arena mode vote", font, 16, TextAlignmentOptions.Center); Place(modeStatus.rectTransform, 400, 23);
        for (int index = 0; index < 3; index++) {
          // Copies the loop index so each click handler captures its own mode value.
          int mode = index;
          GameObject option = new GameObject("Vote " + ((ArenaMode)index).ToString(), typeof(RectTransform), typeof(Image)); option.transform.SetParent(section.transform, false);
          // Splits the row into three equal columns with 6-unit insets. Each column spans from 428
          // to 486 below the top.
          RectTransform rect = option.GetComponent<RectTransform>(); rect.anchorMin = new Vector2(index / 3f, 1); rect.anchorMax = new Vector2((index + 1) / 3f, 1); rect.offsetMin = new Vector2(6, -486); rect.offsetMax = new Vector2(-6, -428);
          Image optionImage = option.GetComponent<Image>(); optionImage.color = ModeColor(index, .25f); ArenaStyle.Border(option, ModeColor(index, 1));
          MPButton optionButton = option.AddComponent<MPButton>(); optionButton.targetGraphic = optionImage; optionButton.colors = button.colors; modeButtons[index] = optionButton;
          // Submits the vote for the first network user that has a local user, if any.
          optionButton.onClick.AddListener(delegate { NetworkUser local = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.localUser != null); if (local) ArenaLobby.Submit(local, mode, true); });
          modeLabels[index] = ArenaStyle.Label(option.transform, "Mode ballot", font, 17, TextAlignmentOptions.Center); ArenaStyle.Fill(modeLabels[index].rectTransform);
          ArenaDescriptions.BindText(optionButton, ((ArenaMode)index).ToString(), index == 1 ? "Red versus Blue. Balanced teams, shared kill score and no friendly fire." : index == 0 ? "Free-for-all. Individual kills; existing Arena rules." : "King of the Hill. Red versus Blue; charge and follow a relocating Void Focus. Host controls the capture goal.", ModeColor(index, 1));
          navigation = optionButton.navigation; navigation.mode = Navigation.Mode.Explicit; navigation.selectOnUp = settings; optionButton.navigation = navigation;
        }
        // Left and right wrap around: button 0 goes left to 2, and button 2 goes right to 0.
        for (int index = 0; index < 3; index++) { navigation = modeButtons[index].navigation; navigation.selectOnLeft = modeButtons[(index + 2) % 3]; navigation.selectOnRight = modeButtons[(index + 1) % 3]; modeButtons[index].navigation = navigation; }
        navigation = settings.navigation; navigation.selectOnDown = modeButtons[0]; settings.navigation = navigation;
        // Asks the parent layout to rebuild so the inserted section takes space right away.
        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)section.transform.parent);
      }
      /// <summary>
      /// Modes 0 and 1 use the team side colors and mode 2 uses green, each with the given alpha.
      /// </summary>
      static Color ModeColor(int mode, float alpha) { Color color = mode < 2 ? ArenaTeams.SideColor(mode) : new Color(.25f,.9f,.5f); color.a = alpha; return color; }
      /// <summary>
      /// The section is deactivated first because Destroy takes effect later in the frame. The
      /// category returns to visible unless its own shouldHide is set.
      /// </summary>
      internal void Restore() { if (section) { section.SetActive(false); UnityEngine.Object.Destroy(section); } if (!category) return; category.gameObject.SetActive(!category.shouldHide); LayoutRebuilder.MarkLayoutForRebuild((RectTransform)category.transform.parent); }
      /// <summary>
      /// Stretches across the parent width with 6-unit margins on each side (sizeDelta -12), pinned
      /// at top units below the parent's top edge with a fixed height.
      /// </summary>
      static void Place(RectTransform rect, float top, float height) { rect.anchorMin = new Vector2(0,1); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f,1); rect.anchoredPosition = new Vector2(0,-top); rect.sizeDelta = new Vector2(-12,height); }
    }
  }
}
