/*
 * Builds and refreshes a text panel in the local player's HUD sidebar from a MatchView. Each Show
 * call finds the sidebar named RightInfoBar and creates the panel under it when the panel is
 * missing or the sidebar has changed. It then rewrites the standings text and resizes the panel to
 * fit. A hill display is added to the same object and fed the same view. Clear, also run on
 * destroy, removes the panel and forgets the cached HUD and sidebar, so the next Show rebuilds
 * them.
 */
using System.Linq;
using System.Text;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ArenaPvP {
    // The HUD panel gathers match facts in one place.
    internal sealed class ArenaHudPanel : MonoBehaviour {
        private GameObject root;
        private TMP_Text text;
        private LayoutElement layout;
        private ArenaHillDisplay hillDisplay;
        // Stable sidebar and HUD references preserve layout across frequent HUD rebuilds.
        private Transform cachedSidebar;
        private HUD cachedHud;

        internal void Clear() {
            if (root) {
                root.SetActive(false);
                Destroy(root);
            }
            root = null;
            if (hillDisplay) hillDisplay.Clear();
            cachedSidebar = null;
            cachedHud = null;
        }
        private void OnDestroy() { Clear(); }

        /// <summary>
        /// Clears the panel when Arena is inactive or the user has no local camera rig. A missing
        /// HUD instead leaves the current panel untouched.
        /// </summary>
        internal void Show(MatchView view, NetworkUser user) {
            if (!Plugin.Active || view == null || !user || user.localUser == null || !user.localUser.cameraRigController) { Clear(); return; }
            HUD hud = user.localUser.cameraRigController.hud;
            if (!hud) return;
            if (!hillDisplay) hillDisplay = gameObject.AddComponent<ArenaHillDisplay>();
            hillDisplay.Show(view, user);
            // The sidebar is searched again only when the HUD instance changes or the cached
            // transform was destroyed. The search includes inactive children.
            if (cachedHud != hud || !cachedSidebar) {
                cachedHud = hud;
                var sidebar = hud.GetComponentsInChildren<VerticalLayoutGroup>(true).FirstOrDefault(g => g.name == "RightInfoBar");
                cachedSidebar = sidebar ? sidebar.transform : null;
            }
            Transform parent = cachedSidebar;
            if (!parent) return;

            // The panel is built once per parent. If the sidebar was replaced, the old panel is
            // destroyed and a new one is created with a width of at least 140.
            if (!root || root.transform.parent != parent.transform) {
                if (root) Destroy(root);
                root = new GameObject("RiskOfArena Leaderboard", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                root.transform.SetParent(parent.transform, false);
                root.GetComponent<Image>().color = new Color(0.035f, 0.060f, 0.075f, 0.60f);
                root.GetComponent<Image>().raycastTarget = false;
                ArenaStyle.Border(root, new Color(0.65f, 0.90f, 0.60f, 0.45f), 1f);
                layout = root.GetComponent<LayoutElement>();
                layout.minHeight = 110f;
                layout.flexibleHeight = 0f;
                float width = Mathf.Max(140f, parent.transform.GetComponent<RectTransform>().rect.width);
                root.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                layout.preferredWidth = width;
                var textObject = new GameObject("Arena standings", typeof(RectTransform), typeof(HGTextMeshProUGUI));
                textObject.transform.SetParent(root.transform, false);
                text = textObject.GetComponent<HGTextMeshProUGUI>();
                text.fontSize = 12f;
                text.alignment = TextAlignmentOptions.TopLeft;
                text.color = Color.white;
                text.raycastTarget = false;
                ArenaStyle.Fill(text.rectTransform, 8f, 7f, 8f, 7f);
            }
            // Rebind the native language font whenever it differs from the current one.
            if (HGTextMeshProUGUI.defaultLanguageFont && text.font != HGTextMeshProUGUI.defaultLanguageFont)
                text.font = HGTextMeshProUGUI.defaultLanguageFont;
            root.SetActive(true);
            // Moving the panel to the last sibling places it after every other entry in the
            // sidebar's vertical layout.
            root.transform.SetAsLastSibling();

            // The local player's row, if present, supplies the side shown in the header and the
            // respawn line.
            var me = view.Players.FirstOrDefault(p => p.UserId == view.UserId);
            var builder = new StringBuilder("<b>RiskOfArena</b>\n");
            builder.Append((ArenaMode) view.Mode).Append(me != null && me.Side >= 0 ? " · " + (me.Side == 0 ? "RED" : "BLUE") : "").Append('\n');
            // Shows "Match complete" when finished, otherwise a warmup countdown while Warmup is
            // positive, otherwise elapsed time. KOTH then shows the hill charge target, and other
            // modes show the kill limit when it is above 0.
            builder.Append(view.Finished ? "Match complete" : view.Warmup > 0f ? "Warmup " + Clock(view.Warmup) : "Match " + Clock(view.Elapsed));
            if (view.Mode == (int)ArenaMode.KOTH && view.Hill != null)
                builder.Append(" · first to ").Append(view.Hill.Target).Append(" charges");
            else if (view.KillLimit > 0) builder.Append(" · first to ").Append(view.KillLimit);
            if (view.Mode == (int)ArenaMode.Teams)
                builder.Append($"\n<color=#E63847>Red {view.RedKills}</color> · <color=#3891F2>Blue {view.BlueKills}</color>");
            builder.Append("\nLevel cap ").Append(view.Cap);
            // Weighted is named explicitly. Any other value prints its ItemSelection name, or the
            // raw number if it is undefined.
            string selection = view.Selection == (int)ItemSelection.Weighted ? "Weighted" : ((ItemSelection)view.Selection).ToString();
            builder.Append("\n").Append(selection).Append(" · rewards ").Append(view.Pending);
            if (me != null && me.Dead)
                builder.Append("\n").Append(view.WaitingChoice ? "Choose a reward to respawn" : "Respawn " + Clock(view.Respawn));
            if (view.TimerEnabled && !view.Finished) builder.Append("\nNext reward ").Append(Clock(view.NextReward));
            builder.Append("\n\n<b>LEADERBOARD · K / D</b>");
            // Players are ranked by kills, then deaths, and names are sanitized for RoR2 markup.
            int rank = 0;
            // Players tied on both kills and deaths keep their order in view.Players, because LINQ
            // ordering is stable.
            foreach (var player in view.Players.OrderByDescending(p => p.Kills).ThenBy(p => p.Deaths)) {
                // Angle brackets become look-alike characters so names cannot open tags. Names
                // over 18 characters keep 17 plus an ellipsis, for 18 in total.
                string name = player.Name.Replace("<", "‹").Replace(">", "›");
                if (name.Length > 18) name = name.Substring(0, 17) + "…";
                // Team colour takes priority over the local-player highlight, so green marks the
                // local player only when they have no side.
                string prefix = player.Side == 0 ? "<color=#E63847>" : player.Side == 1 ? "<color=#3891F2>"
                    : player.UserId == view.UserId ? "<color=#A5FF7C>" : "";
                builder.Append("\n").Append(prefix).Append(++rank).Append(". ").Append(name)
                    .Append("  ").Append(player.Kills).Append(" / ").Append(player.Deaths)
                    .Append(prefix.Length > 0 ? "</color>" : "");
            }
            builder.Append("\n<size=10>").Append(Plugin.Settings.PickerKey.Value).Append(" rewards · ")
                .Append(Plugin.Settings.BoardKey.Value).Append(" full scores</size>");
            text.text = builder.ToString();
            // Size the panel to the text's preferred height so long names cannot clip.
            float innerWidth = Mathf.Max(120f, parent.transform.GetComponent<RectTransform>().rect.width - 16f);
            // Preferred height of the text at the inner width, plus 14 units of vertical padding.
            float height = text.GetPreferredValues(text.text, innerWidth, 0f).y + 14f;
            // Update only on meaningful changes to avoid continuous vertical-layout churn.
            if (Mathf.Abs(layout.preferredHeight - height) > 0.1f) layout.preferredHeight = height;
        }

        /// <summary>
        /// Rounds up and clamps at zero, so 61.2 seconds shows "01:02" and -3 shows "00:00".
        /// Minutes are not wrapped into hours, so 3725 gives "62:05".
        /// </summary>
        private static string Clock(float value) {
            int seconds = Mathf.CeilToInt(Mathf.Max(0f, value));
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
    }
}
