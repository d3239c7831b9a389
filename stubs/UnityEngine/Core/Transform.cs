// Stand-in for Unity's UnityEngine.Transform and RectTransform (hierarchy, plain positions); not the real engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Place in the hierarchy. World position is the parent's world position plus the local one;
    /// rotation and scale are kept as set and do not compose with the parent's.</summary>
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform parentT;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent => parentT;

        public int childCount => Children.Count;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT == null ? value : value - parentT.position;
        }

        /// <summary>Same as localRotation here.</summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        /// <summary>True when this transform is p or one of p's descendants.</summary>
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.Find(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        /// <summary>Moves under p (or to the top when null). Scripts that become active or inactive
        /// in the hierarchy get Awake/OnEnable or OnDisable.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            if (was && p != null && !p.gameObject.activeInHierarchy)
            {
                Lifecycle.ForEachActive(gameObject, Lifecycle.Disable);
            }
            parentT?.Children.Remove(this);
            parentT = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            if (!was)
            {
                Lifecycle.ForEachActive(gameObject, Lifecycle.Wake);
            }
        }

        /// <summary>Makes child (a fresh copy) the last child of this one, without life-cycle calls.</summary>
        internal void Adopt(Transform child)
        {
            child.parentT = this;
            Children.Add(child);
        }

        internal void Detach()
        {
            parentT?.Children.Remove(this);
            parentT = null;
        }

        /// <summary>Puts t (a RectTransform being added) in this transform's place.</summary>
        internal void ReplaceBy(Transform t)
        {
            t.localPosition = localPosition;
            t.localRotation = localRotation;
            t.localScale = localScale;
            t.parentT = parentT;
            t.Children = Children;
            if (parentT != null)
            {
                parentT.Children[parentT.Children.IndexOf(this)] = t;
            }
            foreach (Transform c in Children)
            {
                c.parentT = t;
            }
            GameObject go = gameObject;
            go.Components[0] = t;
            t.gameObject = go;
            Dead = true;
            Live.Remove(this);
        }
    }

    /// <summary>The transform of a UI object; the rect is the size between the offsets (no layout).</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin { get; set; }

        public Vector2 offsetMax { get; set; }

        public Rect rect => new Rect(0, 0, offsetMax.x - offsetMin.x, offsetMax.y - offsetMin.y);
    }
}
