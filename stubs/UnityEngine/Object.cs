// Stand-in for Unity (UnityEngine): Object lifetime, Destroy, Instantiate, FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal static readonly SortedDictionary<int, Object> Live = new();
        int id;
        string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public Object() => Register();
        void Register() { id = ++nextId; Live[id] = this; }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj) Engine.pendingDestroy.Add((obj, Time.time + Math.Max(0, t)));
        }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() => MarkDead();
        internal void MarkDead() { destroyed = true; Live.Remove(id); }

        /// <summary>
        /// Marks the root of the object's hierarchy instead, whereas Unity's DontDestroyOnLoad only
        /// works on root objects and warns for others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live.Values) if (o is T t && Findable(o, includeInactive)) list.Add(t);
            return list.ToArray();
        }
        static bool Findable(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) return true;
            return !go.InAsset && (includeInactive || go.activeInHierarchy);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // This is a shallow memberwise copy, so arrays and other references inside the
                // clone stay shared with the original. Unity makes an independent copy of an asset
                // such as a Mesh.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
            root.name = source.name + "(Clone)";
            if (parent) root.transform.SetParentRaw(parent);
            foreach (var o in map.Values) if (o is GameObject g) g.asset = false;
            Engine.Sync(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { asset = true, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.selfActive = src.selfActive;
            map[src] = go;
            Transform s = src.transform, t = go.transform;
            map[s] = t;
            t.localPos = s.localPos; t.localRot = s.localRot; t.localScl = s.localScl;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in s.children.ToArray()) CopyTree(child.gameObject, map).transform.SetParentRaw(t);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        /// <summary>
        /// Copies every instance field, including private and non-serialized ones. Any reference
        /// that is not an Object, or an array or List of Objects, stays shared with the source.
        /// Unity's Instantiate copies only serialized fields and gives the clone its own copies of
        /// serialized lists and classes.
        /// </summary>
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (!fieldCache.TryGetValue(src.GetType(), out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = src.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[src.GetType()] = fields = list.ToArray();
            }
            foreach (var f in fields) f.SetValue(dst, Remap(f.GetValue(src), map));
            if (src is Behaviour b) ((Behaviour)dst).enabledField = b.enabledField;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                  && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Remap(e, map));
                    return list;
                default: return v;
            }
        }
    }
}
