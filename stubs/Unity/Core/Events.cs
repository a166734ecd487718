// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        // Not readonly: an instantiated copy gets its own list, so its listeners stay apart from the original's.
        internal List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
                listener();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
                listener(arg0);
        }
    }
}
