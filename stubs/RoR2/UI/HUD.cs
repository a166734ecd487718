// Stand-in for the game's HUD (RoR2.UI.HUD) with its right info bar, objective panel and hold-Tab scoreboard; plus the
// pause screen (PauseScreenController) that Esc opens during a run.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public ScoreboardController scoreboardPanel;

        // A screen root: a rect transform, a canvas and the provider of the player's event system.
        internal static void MakeCanvas(GameObject root)
        {
            if (!(root.transform is RectTransform))
                root.AddComponent(typeof(RectTransform));
            if (!root.GetComponent<Canvas>())
                root.AddComponent<Canvas>();
            if (!root.GetComponent<MPEventSystemProvider>())
                root.AddComponent<MPEventSystemProvider>();
        }

        void Awake()
        {
            MakeCanvas(gameObject);
            mainContainer = Child("MainContainer", transform);
            var bar = Child("RightInfoBar", mainContainer.transform, typeof(VerticalLayoutGroup));
            var objectives = Child("ObjectivePanel", bar.transform, typeof(ObjectivePanelController));
            var title = Child("Label", objectives.transform, typeof(HGTextMeshProUGUI)).GetComponent<TMP_Text>();
            title.text = "Objective";
            var board = new GameObject("ScoreboardPanel", typeof(RectTransform));
            board.SetActive(false);
            board.transform.SetParent(mainContainer.transform, false);
            scoreboardPanel = board.AddComponent<ScoreboardController>();
        }

        // The scoreboard shows while the info key (Tab) is held; every character with a master gets a nameplate.
        void Update()
        {
            bool show = Input.GetKey(KeyCode.Tab);
            if (scoreboardPanel && scoreboardPanel.gameObject.activeSelf != show)
                scoreboardPanel.gameObject.SetActive(show);
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.master && !body.GetComponentInChildren<Nameplate>(true))
                {
                    var plate = new GameObject("Nameplate");
                    plate.transform.SetParent(body.transform, false);
                    plate.AddComponent<Nameplate>();
                }
        }

        internal static GameObject Child(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (var type in components)
                go.AddComponent(type);
            return go;
        }

        // A button with its image (on a new or an existing UI object).
        internal static MPButton Button(GameObject go)
        {
            go.AddComponent(typeof(RectTransform));
            go.AddComponent<Image>();
            var button = go.AddComponent<MPButton>();
            button.targetGraphic = go.GetComponent<Image>();
            return button;
        }

        // A text label in the game's font.
        internal static TMP_Text Label(Transform parent, string name, string text)
        {
            var label = Child(name, parent, typeof(HGTextMeshProUGUI)).GetComponent<HGTextMeshProUGUI>();
            label.font = HGTextMeshProUGUI.defaultLanguageFont;
            label.text = text;
            return label;
        }
    }

    public partial class ObjectivePanelController : MonoBehaviour
    {
    }

    // Esc during a run opens the pause screen, unless a menu holding the cursor takes that Esc (this runs before the
    // other Updates, while such a menu is still open); Esc again closes it.
    [DefaultExecutionOrder(-1000)]
    public partial class PauseManager : MonoBehaviour
    {
        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            var open = PauseScreenController.instancesList.FirstOrDefault();
            var user = LocalUserManager.GetFirstLocalUser();
            if (open) Destroy(open.gameObject);
            else if (Run.instance && user != null && user.eventSystem && user.eventSystem.cursorOpenerCount == 0)
                PauseScreenController.Create();
        }
    }

    public partial class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        public RectTransform mainPanel;

        // The pause screen with the game's own entries in its main panel; Quit to menu ends the run on the host (the
        // stand-in's menu is the lobby) and leaves the session on a client.
        internal static void Create()
        {
            var root = new GameObject("PauseScreen");
            HUD.MakeCanvas(root);
            var screen = root.AddComponent<PauseScreenController>();
            screen.mainPanel = (RectTransform)HUD.Child("MainPanel", root.transform, typeof(VerticalLayoutGroup)).transform;
            Entry(screen.mainPanel, "Resume", () => Destroy(root));
            Entry(screen.mainPanel, "Quit to menu", () =>
            {
                if (NetworkServer.active) NetworkSession.instance.EndRun();
                else foreach (var client in NetworkClient.allClients.ToArray()) client.Disconnect();
                Destroy(root);
            });
        }

        static void Entry(Transform panel, string text, UnityEngine.Events.UnityAction click)
        {
            var button = HUD.Button(HUD.Child(text, panel));
            button.onClick.AddListener(click);
            HUD.Label(button.transform, "Label", text);
        }

        void OnEnable()
        {
            instancesList.Add(this);
        }

        void OnDisable()
        {
            instancesList.Remove(this);
        }
    }
}
