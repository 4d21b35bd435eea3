// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool assetFlag;

        public GameObject(string name)
        {
            m_name = name;
            transform = new Transform();
            transform.go = this;
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.m_parent)
                    if (!t.go.activeSelfFlag) return false;
                return true;
            }
        }

        // Part of an asset (prefab) hierarchy: no messages, no valid scene.
        internal bool InAsset
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.m_parent)
                    if (t.go.assetFlag) return true;
                return false;
            }
        }

        // A live scene object that is active in the hierarchy: its behaviours get messages.
        internal bool IsLive => !destroyed && !dying && activeInHierarchy && !InAsset;

        public Scene scene => new Scene(!destroyed && !InAsset);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            StandIn.Refresh(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) StandIn.Refresh(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject go in Subtree(includeInactive))
                foreach (Component c in go.components)
                    if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            foreach (GameObject go in Subtree(includeInactive))
                foreach (Component c in go.components)
                    if (c is T t) result.Add(t);
            return result.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> result = new List<Component>();
            foreach (GameObject go in Subtree(includeInactive))
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) result.Add(c);
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; !(t is null); t = t.m_parent)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (Component c in t.go.components)
                    if (c is T found) return found;
            }
            return default;
        }

        // This object and its descendants in hierarchy order (pre-order).
        internal List<GameObject> Subtree(bool includeInactive)
        {
            List<GameObject> list = new List<GameObject>();
            Walk(this, includeInactive, list);
            return list;
        }

        private static void Walk(GameObject go, bool includeInactive, List<GameObject> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.Add(go);
            foreach (Transform child in go.transform.m_children) Walk(child.go, includeInactive, list);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        internal override string GetName() { return go is null ? m_name : go.m_name; }
        internal override void SetName(string value) { if (go is null) m_name = value; else go.m_name = value; }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return go.GetComponentInParent<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => m_parent is null ? lp : m_parent.TransformPoint(lp);
            set => lp = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? lr : m_parent.rotation * lr;
            set => lr = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.m_parent is null)) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) { return m_children[index]; }

        /// <summary>Local point to world point through this transform and its parents.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            for (Transform t = this; !(t is null); t = t.m_parent)
                point = t.lr * Vector3.Scale(t.ls, point) + t.lp;
            return point;
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            if (!(m_parent is null)) point = m_parent.InverseTransformPoint(point);
            point = Quaternion.Inverse(lr) * (point - lp);
            return new Vector3(Div(point.x, ls.x), Div(point.y, ls.y), Div(point.z, ls.z));
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        /// <summary>worldPositionStays keeps the world position and rotation; the local scale is left as is.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            for (Transform t = parent; !(t is null); t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot parent '" + name + "' under itself or its children.");
                    return;
                }
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            if (!(m_parent is null)) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (!(parent is null)) parent.m_children.Add(this);
            // Unity also adjusts localScale in this case so that the world scale stays the same.
            // This stub does not, so a child moved under a scaled parent changes its world size.
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
            }
            StandIn.Refresh(go);
        }

        /// <summary>Finds a descendant by a '/'-separated path of child names; each segment names a direct child.</summary>
        public Transform Find(string n)
        {
            string[] parts = n.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return FindPath(this, parts, 0);
        }

        private static Transform FindPath(Transform t, string[] parts, int index)
        {
            if (index == parts.Length) return t;
            foreach (Transform child in t.m_children)
            {
                if (child.go.m_name != parts[index]) continue;
                Transform found = FindPath(child, parts, index + 1);
                if (!(found is null)) return found;
            }
            return null;
        }

        /// <summary>Iterates over a snapshot of the children, so children may be destroyed during the loop.</summary>
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
    }
}
