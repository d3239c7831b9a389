// Stand-in for the script life cycle of Unity's engine (calls by reflection); not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Finds and calls the message methods (Awake, OnEnable, Start ...) of scripts.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The parameterless instance method of that name, private or public, declared anywhere in the type's hierarchy.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            if (!Methods.TryGetValue((type, name), out MethodInfo found))
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                }
                Methods[(type, name)] = found;
            }
            return found;
        }

        /// <summary>Calls the method when asked to and it exists; an exception is logged, as the engine does, and the caller goes on.</summary>
        internal static void Call(Object target, string name, bool when)
        {
            MethodInfo method = when ? Find(target.GetType(), name) : null;
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Send(e.InnerException.ToString(), LogType.Exception);
            }
        }

        /// <summary>Awake once, then OnEnable when enabled (for a script on an object active in the hierarchy).</summary>
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour m || m.Dead)
            {
                return;
            }
            if (!m.Awoken)
            {
                m.Awoken = true;
                EngineLoop.Scripts.Add(m);
                Call(m, "Awake", true);
            }
            Call(m, "OnEnable", m.enabled && !m.Dead && m.gameObject.activeInHierarchy);
        }

        internal static void Disable(Component c)
        {
            Call(c, "OnDisable", c is MonoBehaviour m && m.Awoken && m.enabled);
        }

        /// <summary>Runs the action on each component of the object and its descendants that are active in the hierarchy.</summary>
        internal static void ForEachActive(GameObject go, Action<Component> action)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.Components.ToArray())
            {
                action(c);
            }
            foreach (Transform child in go.transform.Children.ToArray())
            {
                ForEachActive(child.gameObject, action);
            }
        }
    }
}
