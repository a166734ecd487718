// Stand-in for UnityEngine.Component and Behaviour: a part attached to a GameObject.
namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        /// <summary>
        /// A Unity component always has a GameObject and shares its name. This stub keeps a
        /// separate name, and gives a null transform, while no GameObject is set.
        /// </summary>
        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set
            {
                if (go != null)
                    go.name = value;
                else
                    base.name = value;
            }
        }

        public T GetComponent<T>()
        {
            return go.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return go.GetComponents<T>();
        }

        public void GetComponents<T>(System.Collections.Generic.List<T> results)
        {
            go.GetComponents(results);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return go.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return go.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return go.GetComponentInParent<T>(includeInactive);
        }
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                EngineLoop.Sync(this);
            }
        }

        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy;
    }
}
