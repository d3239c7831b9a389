// Stand-in for Unity's UnityEngine.GameObject (components and hierarchy, no scene); not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>An empty, inactive object for Instantiate to fill.</summary>
        internal GameObject(string name, int layer)
        {
            this.name = name;
            this.layer = layer;
            Active = false;
        }

        public Transform transform => (Transform)Components[0];

        public int layer { get; set; }

        public bool activeSelf => Active;

        public bool activeInHierarchy => Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Makes the component; Awake and OnEnable run at once when the object is active in the hierarchy.
        /// Adding a RectTransform replaces the Transform.</summary>
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform t)
            {
                transform.ReplaceBy(t);
                return t;
            }
            Attach(c);
            if (activeInHierarchy)
            {
                Lifecycle.Wake(c);
            }
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        internal bool TryGetComponent<T>(out T c)
        {
            c = GetComponent<T>();
            return c != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object and its descendants, depth first; inactive ones are skipped unless asked for.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        /// <summary>Sets activeSelf; behaviours that become active or inactive in the hierarchy get Awake/OnEnable or OnDisable.</summary>
        public void SetActive(bool v)
        {
            if (v == Active)
            {
                return;
            }
            if (!v)
            {
                Lifecycle.ForEachActive(this, Lifecycle.Disable);
            }
            Active = v;
            if (v)
            {
                Lifecycle.ForEachActive(this, Lifecycle.Wake);
            }
        }

        /// <summary>OnDisable for the scripts active in the hierarchy, then OnDestroy for each script that woke,
        /// children included; then all of it is dead.</summary>
        internal override void DestroyNow()
        {
            if (Dead)
            {
                return;
            }
            Lifecycle.ForEachActive(this, Lifecycle.Disable);
            transform.Detach();
            DestroyTree();
        }

        private void DestroyTree()
        {
            foreach (Component c in Components.ToArray())
            {
                Lifecycle.Call(c, "OnDestroy", c is MonoBehaviour m && m.Awoken);
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in Components)
            {
                c.Dead = true;
                Live.Remove(c);
            }
            base.DestroyNow();
        }
    }
}
