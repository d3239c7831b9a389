// Stand-in for Unity's UnityEngine.Object (a live set, no native side); not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextId;
        private int id;
        private string objName = "";
        internal bool Dead;

        public Object() => Register();

        internal void Register()
        {
            id = ++nextId;
            Dead = false;
            Live.Add(this);
        }

        public virtual string name { get => objName; set => objName = value; }

        public int GetInstanceID() => id;

        public override string ToString() => this == null ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Dead, bNull = b is null || b.Dead;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => exists != null;

        /// <summary>Destroys at the end of the current frame (OnDisable/OnDestroy then).</summary>
        public static void Destroy(Object o)
        {
            if (o != null)
            {
                EngineLoop.PendingDestroy.Add(o);
            }
        }

        /// <summary>Destroys at once, with the children and components of a GameObject.</summary>
        public static void DestroyImmediate(Object o)
        {
            if (o != null)
            {
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            Dead = true;
            Live.Remove(this);
        }

        /// <summary>No scenes are loaded or unloaded here, so this has nothing to do.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
        }

        /// <summary>Components of type T on GameObjects active in the hierarchy, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object
        {
            return Live.OfType<T>().Where(o => (o as Component)?.gameObject.activeInHierarchy ?? (o as GameObject)?.activeInHierarchy ?? false).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays);
        }
    }

    public enum FindObjectsSortMode
    {
        None
    }
}
