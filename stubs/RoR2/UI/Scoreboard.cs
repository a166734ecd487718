// Stand-in for the game's scoreboard (RoR2.UI.ScoreboardController and ScoreboardStrip): one strip per player master.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class ScoreboardController : MonoBehaviour
    {
        public GameObject stripPrefab;
        public RectTransform container;
        MPEventSystem eventSystem;
        readonly List<ScoreboardStrip> strips = new List<ScoreboardStrip>();
        readonly List<CharacterMaster> shown = new List<CharacterMaster>();

        void Awake()
        {
            if (!container)
                container = (RectTransform)HUD.Child("Container", transform, typeof(VerticalLayoutGroup)).transform;
            if (!stripPrefab)
                stripPrefab = ScoreboardStrip.CreatePrefab();
        }

        void OnEnable()
        {
            eventSystem = MPEventSystemLocator.Locate(gameObject);
            Rebuild();
            SelectFirstScoreboardStrip();
        }

        // Rebuilds when the set of player masters changes.
        void Update()
        {
            if (!Players().SequenceEqual(shown))
                Rebuild();
        }

        static IEnumerable<CharacterMaster> Players()
        {
            return PlayerCharacterMasterController.instances.Where(p => p && p.master).Select(p => p.master);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Rebuild()
        {
            foreach (var strip in strips)
                if (strip)
                {
                    strip.gameObject.SetActive(false);
                    Destroy(strip.gameObject);
                }
            strips.Clear();
            shown.Clear();
            foreach (var master in Players())
            {
                var strip = Instantiate(stripPrefab, container, false).GetComponent<ScoreboardStrip>();
                strip.SetMaster(master);
                strips.Add(strip);
                shown.Add(master);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SelectFirstScoreboardStrip()
        {
            if (eventSystem && strips.Count > 0)
                eventSystem.SetSelectedObject(strips[0].gameObject);
        }
    }

    // One scoreboard row: the player's name and a summary of the master's inventory.
    public partial class ScoreboardStrip : MonoBehaviour
    {
        public CharacterMaster master;
        public RawImage userAvatar;
        public TextMeshProUGUI nameLabel;
        public TextMeshProUGUI itemsLabel;

        public void SetMaster(CharacterMaster newMaster)
        {
            master = newMaster;
            // In this stub, userAvatar is never set, whereas the game's scoreboard strip shows the
            // user's avatar.
            var player = master ? master.playerCharacterMasterController : null;
            var body = master ? master.GetBody() : null;
            if (nameLabel)
                nameLabel.text = player && player.networkUser ? player.networkUser.userName : body ? body.GetDisplayName() : master ? master.name : "";
            Update();
        }

        void Update()
        {
            var inventory = master ? master.inventory : null;
            if (itemsLabel)
                itemsLabel.text = inventory ? inventory.itemAcquisitionOrder.Sum(i => inventory.GetItemCountTotal(i)) + " items" : "";
        }

        // The row template the controller instantiates (an asset: it runs no scripts itself).
        internal static GameObject CreatePrefab()
        {
            var root = new GameObject("ScoreboardStrip", typeof(RectTransform));
            root.isAssetRoot = true;
            var strip = root.AddComponent<ScoreboardStrip>();
            strip.userAvatar = HUD.Child("Avatar", root.transform, typeof(RawImage)).GetComponent<RawImage>();
            strip.nameLabel = HUD.Child("Name", root.transform, typeof(HGTextMeshProUGUI)).GetComponent<HGTextMeshProUGUI>();
            strip.itemsLabel = HUD.Child("Items", root.transform, typeof(HGTextMeshProUGUI)).GetComponent<HGTextMeshProUGUI>();
            return root;
        }
    }
}
