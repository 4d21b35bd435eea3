// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        private static int nextId;
        private readonly int id;
        internal string m_name = "";
        internal bool destroyed;
        internal bool dying;
        internal LinkedListNode<Object> node;

        public Object()
        {
            id = ++nextId;
            node = StandIn.objects.AddLast(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value; }

        public int GetInstanceID() { return id; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other is null && destroyed;
        }

        public override int GetHashCode() { return id; }

        public override string ToString() { return destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, false, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, true, position, rotation);
        }

        /// <summary>Destroys at once (the stand-in does not defer to the end of the frame).</summary>
        public static void Destroy(Object obj) { StandIn.DestroyObject(obj); }

        /// <summary>Refuses a part of an asset (prefab) unless allowDestroyingAssets is set.</summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.go;
            if (!allowDestroyingAssets && !(go is null) && go.InAsset) { Debug.LogError("Destroying assets is not permitted to avoid data loss."); return; }
            StandIn.DestroyObject(obj);
        }
    }

    /// <summary>Marks a private field as copied by Instantiate.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Instantiate's copy, in the manner of Unity serialization: the hierarchy is rebuilt, every component is a new
    /// instance (field initializers run) that gets the public and [SerializeField] fields of the original (all fields
    /// for the stand-in's own component types, minus [NonSerialized] ones). References into the copied hierarchy are
    /// remapped, lists and arrays are copied, [Serializable] plain classes are deep-copied, other references shared.
    /// </summary>
    internal sealed class Cloner
    {
        private readonly Dictionary<object, object> map = new Dictionary<object, object>(RefComparer.Instance);
        private readonly List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, bool place, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (parent == null) parent = null;
            Cloner cloner = new Cloner();
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).go;
                GameObject copy = cloner.CloneTree(source);
                copy.m_name = source.m_name + "(Clone)";
                foreach (KeyValuePair<Component, Component> pair in cloner.pairs) cloner.CopyFields(pair.Key, pair.Value);
                Transform t = copy.transform;
                if (!(parent is null))
                {
                    t.m_parent = parent;
                    parent.m_children.Add(t);
                }
                if (place)
                {
                    t.position = position;
                    t.rotation = rotation;
                }
                else if (parent is null || worldStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
                StandIn.Refresh(copy);
                return (Object)cloner.map[original];
            }
            Object clone;
            if (original is Material material) clone = new Material(material);
            else
            {
                clone = (Object)Activator.CreateInstance(original.GetType(), true);
                cloner.CopyFields(original, clone);
            }
            clone.m_name = original.m_name + "(Clone)";
            if (clone is ScriptableObject) StandIn.Send(clone, "Awake");
            return clone;
        }

        private GameObject CloneTree(GameObject source)
        {
            GameObject go = new GameObject(source.m_name);
            go.activeSelfFlag = source.activeSelfFlag;
            Transform st = source.transform, dt = go.transform;
            dt.lp = st.lp;
            dt.lr = st.lr;
            dt.ls = st.ls;
            map[source] = go;
            map[st] = dt;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component d = (Component)Activator.CreateInstance(c.GetType(), true);
                d.go = go;
                go.components.Add(d);
                if (c is Behaviour b) ((Behaviour)d).m_enabled = b.m_enabled;
                map[c] = d;
                pairs.Add(new KeyValuePair<Component, Component>(c, d));
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cg = CloneTree(child.go);
                cg.transform.m_parent = dt;
                dt.m_children.Add(cg.transform);
            }
            return go;
        }

        // The stand-in's bookkeeping classes; their state is copied by hand above.
        private static bool IsBookkeeping(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(GameObject);
        }

        private void CopyFields(object source, object target)
        {
            for (Type t = source.GetType(); t != null && !IsBookkeeping(t); t = t.BaseType)
            {
                bool own = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!own && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source)));
                }
            }
        }

        private object CopyValue(object value)
        {
            // A null field stays null in the copy, whereas Unity serialization fills a field of a
            // [Serializable] plain class with a new instance, so such a field is never null after
            // Instantiate.
            if (value is null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array && t.GetArrayRank() == 1)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i)), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item));
                return copy;
            }
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { copy = FormatterServices.GetUninitializedObject(t); }
                // Registering the copy in map before its fields are filled lets cycles and
                // repeated references resolve to one shared copy. Unity serializes plain classes
                // inline, so two fields that point at one object come out as two separate objects.
                map[value] = copy;
                CopyFields(value, copy);
                return copy;
            }
            // Values of any other reference type, such as a Dictionary or a multi-dimensional
            // array, are handed over by reference, so the original and the clone share them. Unity
            // does not serialize these, so its clone keeps the field's initial value.
            return value;
        }

        private sealed class RefComparer : IEqualityComparer<object>
        {
            internal static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
