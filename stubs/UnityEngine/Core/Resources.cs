// Stand-in for Unity's UnityEngine.Resources (search over the live objects); not the real engine.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of type t, active or not, assets too, in creation order.</summary>
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.Live.Where(t.IsInstanceOfType).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
