// Stand-in for UnityEngine.JsonUtility over System.Text.Json: public fields only, null arrays and strings written empty.
using System;
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false);
        static readonly JsonSerializerOptions pretty = Options(true);

        static JsonSerializerOptions Options(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indented,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = resolver
            };
        }

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var property = info.Properties[i];
                // Private fields marked [SerializeField], which Unity writes, are dropped here,
                // while dictionary fields and fields of classes lacking [Serializable], which
                // Unity skips, are kept and written.
                if (!(property.AttributeProvider is FieldInfo field) || field.IsDefined(typeof(NonSerializedAttribute), false))
                {
                    info.Properties.RemoveAt(i);
                    continue;
                }
                var type = property.PropertyType;
                var get = property.Get;
                if (get == null)
                    continue;
                if (type == typeof(string))
                    property.Get = o => get(o) ?? "";
                else if (type.IsArray)
                    property.Get = o => get(o) ?? Array.CreateInstance(type.GetElementType(), 0);
                else if (typeof(IList).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                    property.Get = o => get(o) ?? Activator.CreateInstance(type);
            }
        }

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            return JsonSerializer.Deserialize(json, type, compact);
        }
    }
}
