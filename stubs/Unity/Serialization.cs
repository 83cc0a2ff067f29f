// Stand-in for Unity's serializer as the scripts meet it: JsonUtility's field rules, the filling of
// a new component's null serialized fields, and Object.Instantiate's cloning of a subtree.
// Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    /// <summary>Public and [SerializeField] fields only; no properties or dictionaries; a null string is written as "".</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : UnityStandIn.Serialization.Write(obj, obj.GetType()).ToString(prettyPrint ? Formatting.Indented : Formatting.None);

        public static T FromJson<T>(string json)
        {
            // Any type is created here, Components included; Unity's FromJson throws for
            // MonoBehaviour and ScriptableObject types, which only FromJsonOverwrite can fill.
            var obj = UnityStandIn.Serialization.Create(typeof(T));
            FromJsonOverwrite(json, obj);
            return (T)obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
            UnityStandIn.Serialization.Read(JObject.Load(reader), objectToOverwrite);
        }
    }
}

namespace UnityStandIn
{
    static class Serialization
    {
        /// <summary>The fields Unity serializes: public or [SerializeField], not static, not [NonSerialized].</summary>
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                        yield return f;
        }

        static bool IsList(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static bool IsPlainSerializable(Type t) =>
            (t.IsClass || (t.IsValueType && !t.IsPrimitive && !t.IsEnum)) && t.IsDefined(typeof(SerializableAttribute), false)
            && !typeof(Object).IsAssignableFrom(t) && !typeof(UnityEventBase).IsAssignableFrom(t) && !IsList(t) && t != typeof(string);

        internal static bool IsSupported(Type t) =>
            t == typeof(string) || t.IsPrimitive || t.IsEnum || IsPlainSerializable(t) || (IsList(t) && IsSupported(ElementType(t)));

        internal static object Create(Type t)
        {
            var obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            FillDefaults(obj, 0);
            return obj;
        }

        static object EmptyList(Type t) => t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t);

        /// <summary>Fills null serialized fields as Unity's serializer leaves them: "", empty lists, new events and classes.</summary>
        internal static void FillDefaults(object obj, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (f.GetValue(obj) != null)
                    continue;
                var t = f.FieldType;
                if (t == typeof(string))
                    f.SetValue(obj, "");
                else if (IsList(t))
                    f.SetValue(obj, EmptyList(t));
                else if (typeof(UnityEventBase).IsAssignableFrom(t) && !t.IsAbstract)
                    f.SetValue(obj, Activator.CreateInstance(t));
                else if (IsPlainSerializable(t) && depth < 7)
                {
                    var value = Activator.CreateInstance(t, true);
                    FillDefaults(value, depth + 1);
                    f.SetValue(obj, value);
                }
            }
        }

        internal static JToken Write(object value, Type type)
        {
            if (type == typeof(string))
                return new JValue((string)value ?? "");
            if (type.IsPrimitive)
                return new JValue(value);
            if (type.IsEnum)
                return new JValue(Convert.ToInt64(value));
            if (IsList(type))
                return new JArray(((IEnumerable)value ?? Array.Empty<object>()).Cast<object>().Select(v => Write(v, ElementType(type))));
            var obj = new JObject();
            value ??= Create(type);
            foreach (var f in Fields(type).Where(f => IsSupported(f.FieldType)))
                obj[f.Name] = Write(f.GetValue(value), f.FieldType);
            return obj;
        }

        internal static void Read(JObject json, object target)
        {
            foreach (var f in Fields(target.GetType()).Where(f => IsSupported(f.FieldType)))
            {
                var token = json.Property(f.Name, StringComparison.Ordinal)?.Value;
                if (token != null)
                    f.SetValue(target, ReadValue(token, f.FieldType));
            }
        }

        static object ReadValue(JToken token, Type type)
        {
            if (IsList(type))
            {
                var items = token is JArray a ? a.Select(t => ReadValue(t, ElementType(type))).ToList() : new List<object>();
                var list = type.IsArray ? Array.CreateInstance(ElementType(type), items.Count) : (IList)Activator.CreateInstance(type);
                for (var i = 0; i < items.Count; i++)
                {
                    if (type.IsArray)
                        list[i] = items[i];
                    else
                        list.Add(items[i]);
                }
                return list;
            }
            if (IsPlainSerializable(type))
            {
                var obj = Create(type);
                if (token is JObject o)
                    Read(o, obj);
                return obj;
            }
            return token.Type == JTokenType.Null && type == typeof(string) ? "" : token.ToObject(type);
        }
    }

    /// <summary>Object.Instantiate: clones the subtree, points references inside it at the clones, gives UnityEvents
    /// fresh instances that keep only the listeners on a component, as the scene's own listeners are kept.</summary>
    static class Cloner
    {
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, null, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform))
                    foreach (var f in Serialization.Fields(c.GetType()))
                        f.SetValue(pair.Value, CloneValue(f.GetValue(c), map));
            root.transform.SetParent(parent);
            root.SetActive(source.activeSelf);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, parent != null && source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetParent(parent);
            foreach (var c in source.components.Where(c => !(c is Transform)))
                map[c] = clone.AddComponent(c.GetType(), false);
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, clone.transform, map);
            return clone;
        }

        static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var clone) ? clone : o;
                case UnityEventBase e:
                    var events = (UnityEventBase)Activator.CreateInstance(e.GetType());
                    foreach (Delegate call in e.Listeners)
                        if (call.Target is Component target)
                            events.Listeners.Add(Delegate.CreateDelegate(call.GetType(), CloneValue(target, map), call.Method));
                    return events;
                case IList list when Serialization.IsSupported(list.GetType()) || list.GetType().IsGenericType:
                    var copy = list is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(list.GetType());
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (list is Array)
                            copy[i] = CloneValue(list[i], map);
                        else
                            copy.Add(CloneValue(list[i], map));
                    }
                    return copy;
                case string _:
                    return value;
            }
            var type = value.GetType();
            // A class without [Serializable] comes back as the same reference, so the original and
            // the clone share one instance; Unity's Instantiate copies only serialized data and
            // does not carry such a field over.
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false))
                return value;
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            foreach (var f in Serialization.Fields(type))
                f.SetValue(obj, CloneValue(f.GetValue(value), map));
            return obj;
        }
    }
}
