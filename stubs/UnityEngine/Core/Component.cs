// Stand-in for Unity's UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject; not the real engine.
using System;

namespace UnityEngine
{
    /// <summary>A part of a GameObject; its name is the GameObject's name.</summary>
    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }

        public Transform transform => owner.transform;

        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Dead || this is Transform)
            {
                return;
            }
            if (owner.activeInHierarchy)
            {
                Lifecycle.Disable(this);
            }
            Lifecycle.Call(this, "OnDestroy", this is MonoBehaviour m && m.Awoken);
            owner.Components.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool on = true;

        /// <summary>Switching a woken MonoBehaviour on an active object runs OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => on;
            set
            {
                if (value == on)
                {
                    return;
                }
                bool live = this is MonoBehaviour m && m.Awoken && !Dead && gameObject.activeInHierarchy;
                if (!value && live)
                {
                    Lifecycle.Disable(this);
                }
                on = value;
                if (value && live)
                {
                    Lifecycle.Call(this, "OnEnable", true);
                }
            }
        }
    }

    /// <summary>A script; the engine calls its Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
    }

    /// <summary>A data asset not tied to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Makes the object, then runs its Awake and OnEnable.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T o = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.Call(o, "Awake", true);
            Lifecycle.Call(o, "OnEnable", true);
            return o;
        }
    }
}
