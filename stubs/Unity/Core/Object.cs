// Stand-in for UnityEngine.Object: identity, Unity's fake null, Destroy, Instantiate and object queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        internal int id;
        internal bool destroyed;
        string objectName = "";

        public Object()
        {
            id = ++nextId;
            EngineLoop.Register(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return id;
        }

        static bool IsNull(Object o)
        {
            return (object)o == null || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // Destroy takes effect at the end of the current (or next) frame, or after t seconds.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj)
                EngineLoop.QueueDestroy(obj, t);
        }

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, while Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj)
                EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
                go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null, false, position, rotation);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return Find(typeof(T), includeInactive, false).Cast<T>().ToArray();
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive, bool includeAssets)
        {
            foreach (var o in EngineLoop.LiveObjects())
            {
                if (o.destroyed || !type.IsInstanceOfType(o))
                    continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null)
                {
                    if (!includeAssets && go.IsAsset)
                        continue;
                    if (!includeInactive && !go.activeInHierarchy)
                        continue;
                }
                yield return o;
            }
        }
    }
}
