// Stand-in for UNET's NetworkManager: the scene-loading flag the game sets while a networked scene loads.
namespace UnityEngine.Networking
{
    public partial class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        /// <summary>True while the game's scene flow is loading a networked scene.</summary>
        public static bool IsSceneLoadingAsynchronously { get; set; }

        private void Awake() => singleton = this;

        private void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }
    }
}
