// Stand-in for the Unity engine (UnityEngine): the copy behind Object.Instantiate. A GameObject is cloned
// with its children and all components, field by field (every instance field up the class chain); fields
// that refer into the original hierarchy are pointed at the clone's counterparts (also inside arrays, lists,
// hash sets, dictionaries and [Serializable] classes, which are copied); other references stay. Awake runs on the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_StructHasRefs = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var rootOrig = original as GameObject ?? (original as Component)?.m_GameObject;
            if ((object)rootOrig == null)
            {
                var copy = original is Material m ? new Material(m) : (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                if (!(original is Material))
                {
                    CopyFields(original, copy, map);
                    copy.Register();
                }
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var pairs = new List<(Object, Object)>();
            Shell(rootOrig, map, pairs);
            foreach (var (o, c) in pairs) CopyFields(o, c, map);
            foreach (var (o, c) in pairs)
            {
                c.Register();
                if (c is MonoBehaviour mb)
                {
                    mb.m_Awoken = mb.m_Started = false;
                    MonoBehaviour.s_Behaviours.Add(mb);
                }
            }

            var root = (GameObject)map[rootOrig];
            root.m_Name = rootOrig.m_Name + "(Clone)";
            root.hideFlags = HideFlags.None;
            root.m_Transform.m_Parent = null;
            root.m_Transform.Attach(parent);
            if (place)
            {
                root.m_Transform.position = position;
                root.m_Transform.rotation = rotation;
            }
            if (root.activeInHierarchy) root.Propagate(true);
            return (Object)map[original];
        }

        private static void Shell(GameObject o, Dictionary<object, object> map, List<(Object, Object)> pairs)
        {
            var c = (GameObject)RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
            map[o] = c;
            pairs.Add((o, c));
            foreach (var comp in o.m_Components)
            {
                var cc = (Component)RuntimeHelpers.GetUninitializedObject(comp.GetType());
                map[comp] = cc;
                pairs.Add((comp, cc));
            }
            foreach (var child in o.m_Transform.m_Children) Shell(child.m_GameObject, map, pairs);
        }

        private static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] fields;
            if (!s_Fields.TryGetValue(type, out fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                s_Fields[type] = fields = list.ToArray();
            }
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied here, private and non-serialized ones included.
            // Unity's Instantiate goes through serialization, so in Unity a private field without
            // [SerializeField] starts at its default in the clone rather than holding the
            // original's value.
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static bool StructHasRefs(Type t)
        {
            bool has;
            if (!s_StructHasRefs.TryGetValue(t, out has))
            {
                s_StructHasRefs[t] = false;
                foreach (var f in Fields(t))
                {
                    var ft = f.FieldType;
                    if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && StructHasRefs(ft))) { has = true; break; }
                }
                s_StructHasRefs[t] = has;
            }
            return has;
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            object mapped;
            if (map.TryGetValue(v, out mapped)) return mapped;
            var t = v.GetType();
            // Delegates are handed over unchanged, so a clone's callback still points at the
            // original's targets until its Awake reassigns it. Unity does not serialize delegate
            // fields, so in Unity such a field is not carried over at all.
            if (v is Object || v is string || v is Delegate || v is MemberInfo || t.IsPrimitive || t.IsEnum) return v;
            if (t.IsValueType)
            {
                // v is a fresh box, so its fields can be set in place.
                if (StructHasRefs(t)) CopyFields(v, v, map);
                return v;
            }
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (a.Rank == 1 && !t.GetElementType().IsPrimitive)
                    for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(Remap(e, map));
                return nl;
            }
            // Dictionaries and hash sets are copied here with their comparers and remapped
            // entries. Unity does not serialize either type, so in Unity their contents do not
            // carry over to the clone.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var nd = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = nd;
                foreach (DictionaryEntry e in (IDictionary)v) nd[Remap(e.Key, map)] = Remap(e.Value, map);
                return nd;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                var ns = Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                var add = t.GetMethod("Add");
                map[v] = ns;
                foreach (var e in (IEnumerable)v) add.Invoke(ns, new[] { Remap(e, map) });
                return ns;
            }
            if (v is UnityEventBase ev)
            {
                // As Unity does: the persistent calls are copied, runtime listeners are not.
                var ne = (UnityEventBase)Activator.CreateInstance(t, true);
                ne.CopyPersistentFrom(ev);
                map[v] = ne;
                return ne;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly)
            {
                var copy = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }
    }
}
