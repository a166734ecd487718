// Stand-in for UnityEngine.SceneManagement: scenes, LoadScene and the scene events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene : IEquatable<Scene>
    {
        readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        internal int Handle => handle;
        public string name => SceneManager.Info(handle)?.name;
        /// <summary>
        /// Uses the same test as IsValid, so a valid scene is always loaded here, whereas in Unity
        /// a valid scene can still be unloaded or loading.
        /// </summary>
        public bool isLoaded => SceneManager.Info(handle) != null;

        public bool IsValid()
        {
            return SceneManager.Info(handle) != null;
        }

        /// <summary>
        /// Gives whatever roots match even for an unloaded scene, where Unity throws an
        /// ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.Find(typeof(GameObject), true, false).Cast<GameObject>()
                .Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string name;
            public int buildIndex;
        }

        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        static readonly Dictionary<string, int> buildIndexes = new Dictionary<string, int>();
        static int nextHandle;
        static int active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // host control: fired when a loaded scene has become active, before activeSceneChanged and
        // sceneLoaded, so the game stand-in can fill the scene's content first.
        public static event Action<Scene> sceneBuilding;

        static SceneManager()
        {
            ResetScenes();
        }

        internal static int ActiveHandle => active;

        internal static SceneInfo Info(int handle)
        {
            if (handle == DontDestroyHandle)
                return new SceneInfo { name = "DontDestroyOnLoad", buildIndex = -1 };
            return scenes.TryGetValue(handle, out var info) ? info : null;
        }

        internal static void ResetScenes()
        {
            scenes.Clear();
            buildIndexes.Clear();
            nextHandle = 0;
            active = Create("Startup");
        }

        static int Create(string name)
        {
            if (!buildIndexes.TryGetValue(name, out int index))
                buildIndexes[name] = index = buildIndexes.Count;
            scenes[++nextHandle] = new SceneInfo { name = name, buildIndex = index };
            return nextHandle;
        }

        public static Scene GetActiveScene()
        {
            return new Scene(active);
        }

        // Loads at once: Single unloads every scene (objects not kept by DontDestroyOnLoad are destroyed).
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var o in Object.Find(typeof(GameObject), true, false).Cast<GameObject>().ToArray())
                    if (o && o.transform.parent == null && o.sceneHandle != DontDestroyHandle)
                        EngineLoop.DestroyNow(o);
                scenes.Clear();
            }
            // Any name works and gets a build index by first use, while Unity rejects scenes
            // missing from Build Settings and finishes a Single load on the next frame.
            var scene = new Scene(Create(sceneName));
            if (mode == LoadSceneMode.Single)
                active = scene.Handle;
            sceneBuilding?.Invoke(scene);
            if (mode == LoadSceneMode.Single)
                activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
