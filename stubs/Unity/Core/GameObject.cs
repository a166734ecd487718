// Stand-in for UnityEngine.GameObject: components, activation and lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        internal bool isAssetRoot;
        bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            var t = new Transform();
            t.go = this;
            components.Add(t);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components)
                AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        internal bool IsAsset => transform.root.gameObject.isAssetRoot;

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            EngineLoop.SyncTree(transform);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return transform.ReplaceWith(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            EngineLoop.Sync(c);
            return c;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        }

        // Skips objects switched off themselves; an inactive parent above the start does not hide them.
        IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
                yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Walk(includeInactive))
                    yield return g;
        }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    yield return t.gameObject;
        }
    }
}
