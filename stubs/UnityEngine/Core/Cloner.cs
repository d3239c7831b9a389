// Stand-in for the copy Unity's Object.Instantiate makes (serialization-like, by reflection); not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Copies an object as Unity's serialization would: a GameObject with its whole hierarchy; fields
    /// pointing into the copied hierarchy point at the copies; [Serializable] classes, lists and arrays are copied;
    /// other references stay shared.</summary>
    internal static class Cloner
    {
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type[] EngineTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                Object copy = (Object)Memberwise.Invoke(original, null);
                copy.Register();
                map[original] = copy;
                FixFields(copy, map);
                copy.name = original.name + "(Clone)";
                Lifecycle.Call(copy, "Awake", copy is ScriptableObject);
                Lifecycle.Call(copy, "OnEnable", copy is ScriptableObject);
                return copy;
            }
            GameObject root = CopyTree(go, map);
            foreach (object c in new List<object>(map.Values))
            {
                if (c is Component)
                {
                    FixFields(c, map);
                }
            }
            root.name = go.name + "(Clone)";
            root.transform.localPosition = worldPositionStays ? go.transform.position : go.transform.localPosition;
            root.transform.SetParent(parent, worldPositionStays);
            root.SetActive(go.activeSelf);
            return (Object)map[original];
        }

        /// <summary>Copies g and its descendants, all inactive at the top, without life-cycle calls.</summary>
        private static GameObject CopyTree(GameObject g, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(g.name, g.layer);
            map[g] = copy;
            foreach (Component c in g.Components)
            {
                Component cc = (Component)Memberwise.Invoke(c, null);
                cc.Register();
                if (cc is MonoBehaviour m)
                {
                    m.Awoken = m.Started = false;
                }
                if (cc is Transform t)
                {
                    t.Children = new List<Transform>();
                    t.Detach();
                }
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in g.transform.Children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.Active = child.gameObject.Active;
                copy.transform.Adopt(cc.transform);
            }
            return copy;
        }

        /// <summary>
        /// Unity's Instantiate copies only serialized fields and leaves the rest as a newly created
        /// object has them. This stub starts from MemberwiseClone, so private non-serialized fields
        /// keep their values, and dictionaries and objects of non-[Serializable] classes stay
        /// shared with the original rather than being reset.
        /// </summary>
        private static void FixFields(object o, Dictionary<object, object> map)
        {
            for (Type t = o.GetType(); t != null && Array.IndexOf(EngineTypes, t) < 0; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(o);
                    // Delegates are not serialized, so a copy starts without them.
                    object nv = v == null || v is Delegate ? null : CopyValue(v, map);
                    if (!ReferenceEquals(v, nv))
                    {
                        f.SetValue(o, nv);
                    }
                }
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (map.TryGetValue(v, out object done))
            {
                return done;
            }
            Type t = v.GetType();
            bool isList = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
            if (v is Object || v is Delegate || t.IsValueType || t.Assembly == typeof(object).Assembly && !t.IsArray && !isList)
            {
                return v;
            }
            if (v is Array { Rank: 1 } array)
            {
                Array a = (Array)array.Clone();
                map[v] = a;
                for (int i = 0; !t.GetElementType().IsValueType && i < a.Length; i++)
                {
                    a.SetValue(a.GetValue(i) == null ? null : CopyValue(a.GetValue(i), map), i);
                }
                return a;
            }
            if (isList)
            {
                IList l = (IList)Activator.CreateInstance(t, v);
                map[v] = l;
                for (int i = 0; !t.GetGenericArguments()[0].IsValueType && i < l.Count; i++)
                {
                    l[i] = l[i] == null ? null : CopyValue(l[i], map);
                }
                return l;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false))
            {
                return v;
            }
            object copy = Memberwise.Invoke(v, null);
            map[v] = copy;
            FixFields(copy, map);
            return copy;
        }
    }
}
