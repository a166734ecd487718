// Stand-in for the engine's Instantiate: copies a GameObject hierarchy with its components and field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // A shallow copy, so reference fields such as arrays and lists stay shared with
                // the original; Unity's Instantiate gives the copy its own duplicate of the
                // serialized data.
                var copy = (Object)memberwiseClone.Invoke(original, null);
                copy.destroyed = false;
                copy.id = 0;
                copy.name = original.name + "(Clone)";
                copy.Reassign();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root;
            EngineLoop.suspended++;
            try
            {
                root = Build(sourceGo, null, map);
                foreach (var pair in map)
                    CopyFields(pair.Key, pair.Value, map);
                root.name = sourceGo.name + "(Clone)";
                var src = sourceGo.transform;
                if (parent)
                {
                    root.transform.SetParent(parent, false);
                    if (worldPositionStays)
                    {
                        root.transform.position = src.position;
                        root.transform.rotation = src.rotation;
                    }
                }
                else if (!position.HasValue)
                {
                    root.transform.localPosition = src.position;
                    root.transform.localRotation = src.rotation;
                }
                if (position.HasValue)
                    root.transform.position = position.Value;
                if (rotation.HasValue)
                    root.transform.rotation = rotation.Value;
            }
            finally
            {
                EngineLoop.suspended--;
            }
            EngineLoop.SyncTree(root.transform);
            return original is GameObject ? root : map[original];
        }

        static GameObject Build(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            map[source] = go;
            go.layer = source.layer;
            if (!source.activeSelf)
                go.SetActive(false);
            foreach (var c in source.components)
            {
                if (c.destroyed)
                    continue;
                var copy = go.AddComponent(c.GetType());
                map[c] = copy;
                if (c is Behaviour b)
                    ((Behaviour)copy).enabled = b.enabled;
            }
            var t = go.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            if (parent != null)
                t.AttachForClone(parent);
            foreach (var child in source.transform.children)
                Build(child.gameObject, t, map);
            return go;
        }

        // Fields declared below the engine base types; delegates, [NonSerialized] and plain non-serializable
        // references (dictionaries, sets...) keep the fresh component's own values.
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var found))
                return found;
            var list = new List<FieldInfo>();
            // Private fields without [SerializeField], auto-property backing fields and
            // interface-typed references are copied here too, while Unity copies only serialized
            // fields and leaves the rest at the values the new component starts with.
            for (var t = type; t != null && !engineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Copyable(f.FieldType))
                        list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        static bool Copyable(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t))
                return false;
            return t.IsValueType || t == typeof(string) || t.IsArray || typeof(Object).IsAssignableFrom(t) || t.IsInterface
                || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || PlainSerializable(t);
        }

        // A [Serializable] class of the game or plug-in (not a framework collection, which is shared state).
        static bool PlainSerializable(Type t)
        {
            return !t.IsValueType && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");
        }

        static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            if (source is GameObject)
                return;
            foreach (var f in Fields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, 0));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a [Serializable] class stays null in the clone, while Unity's
            // serializer gives the clone a new default instance.
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
                return value;
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (depth > 8 || value is Delegate)
                return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsPrimitive)
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (!PlainSerializable(type))
                return value;
            var clone = memberwiseClone.Invoke(value, null);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType && !f.IsInitOnly)
                        f.SetValue(clone, CopyValue(f.GetValue(clone), map, depth + 1));
            return clone;
        }
    }

    public partial class Object
    {
        internal void Reassign()
        {
            id = ++nextId;
            EngineLoop.Register(this);
        }
    }
}
