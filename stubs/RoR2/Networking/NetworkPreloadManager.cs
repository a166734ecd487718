// Stand-in for the game's (RoR2) scene preload manager: background warm-up of a scene, tracked per scene name.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Networking
{
    public partial class NetworkPreloadManager : MonoBehaviour
    {
        public sealed class Setting
        {
            public bool value = true;
        }

        /// <summary>A scene being warmed in the background; loading assets does nothing visible here.</summary>
        public sealed class ScenePreloadData
        {
            public string sceneName;
            public bool isDone;
            public bool isDisposed;
            internal Coroutine coroutine;

            public void StopCoroutine()
            {
                if (coroutine != null && Instance) Instance.StopCoroutine(coroutine);
                coroutine = null;
            }

            public void Dispose()
            {
                StopCoroutine();
                isDisposed = true;
            }
        }

        public static NetworkPreloadManager Instance { get; private set; }
        public static readonly Setting cvUsePreloading = new Setting();
        public static readonly Dictionary<string, ScenePreloadData> scenePreloadRequestDictionary = new Dictionary<string, ScenePreloadData>();

        public static void StartNewScenePreload(SceneDef sceneDef, bool background)
        {
            if (!Instance || !sceneDef || scenePreloadRequestDictionary.ContainsKey(sceneDef.cachedName)) return;
            var data = new ScenePreloadData { sceneName = sceneDef.cachedName };
            scenePreloadRequestDictionary[data.sceneName] = data;
            data.coroutine = Instance.StartCoroutine(Preload(data));
        }

        private static IEnumerator Preload(ScenePreloadData data)
        {
            // In this stub, the request is marked done one frame after it starts, whereas the
            // game's preload loads the scene's assets over time.
            yield return null;
            data.isDone = true;
            data.coroutine = null;
        }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
