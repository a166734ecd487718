// Stand-in for UnityEngine.ScriptableObject and Resources.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public static partial class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Find(typeof(T), true, true).Cast<T>().ToArray();
        }
    }
}
