// Stand-in for the game's HUD (RoR2.UI.HUD) with its right info bar, objective panel and hold-Tab scoreboard; plus PauseScreenController.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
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
    }

    public partial class ObjectivePanelController : MonoBehaviour
    {
    }

    public partial class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        public RectTransform mainPanel;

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
