// Stand-in for the game's body nameplate (RoR2.UI.Nameplate): name label and alive/dead/hurt markers over a body.
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public partial class Nameplate : MonoBehaviour
    {
        CharacterBody body;
        public TextMeshPro label;
        public SpriteRenderer criticallyHurtSpriteRenderer;
        public SpriteRenderer[] coloredSprites;
        public GameObject aliveObject;
        public GameObject deadObject;

        void Awake()
        {
            // This stub builds the label and markers itself in Awake, while the game's nameplate
            // gets them from its prefab.
            body = GetComponentInParent<CharacterBody>();
            label = new GameObject("Label").AddComponent<TextMeshPro>();
            label.transform.SetParent(transform, false);
            aliveObject = Marker("Alive");
            deadObject = Marker("Dead");
            criticallyHurtSpriteRenderer = Marker("CriticallyHurt").GetComponent<SpriteRenderer>();
            coloredSprites = new[] { aliveObject.GetComponent<SpriteRenderer>(), deadObject.GetComponent<SpriteRenderer>() };
        }

        GameObject Marker(string name)
        {
            var go = new GameObject(name, typeof(SpriteRenderer));
            go.transform.SetParent(transform, false);
            return go;
        }

        // Refreshes every frame: the name, which marker shows, and the critically-hurt warning.
        void LateUpdate()
        {
            if (!body)
                return;
            bool alive = body.healthComponent && body.healthComponent.alive;
            label.text = body.GetUserName();
            label.color = Color.white;
            aliveObject.SetActive(alive);
            deadObject.SetActive(!alive);
            criticallyHurtSpriteRenderer.enabled = alive && body.healthComponent.combinedHealthFraction < .3f;
            foreach (var sprite in coloredSprites)
                sprite.color = Color.white;
        }
    }
}
