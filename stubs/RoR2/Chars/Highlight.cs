// Stand-in for the game's (RoR2) outline highlight and the authority helper of its Util class.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Highlight : MonoBehaviour
    {
        public enum HighlightColor
        {
            interactive,
            teleporter,
            pickup,
            custom,
            unavailable
        }

        public HighlightColor highlightColor;
        public Color CustomColor;
        public bool isOn;
        private List<Renderer> targetRenderers;

        public void SetTargetRendererList(List<Renderer> renderers)
        {
            targetRenderers = renderers == null ? new List<Renderer>() : new List<Renderer>(renderers);
        }
    }

    public static partial class Util
    {
        // The server has authority over objects no client owns; a client over the objects it owns.
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            return networkIdentity && networkIdentity.hasAuthority;
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        }
    }
}
