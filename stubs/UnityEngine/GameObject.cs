// Stand-in for Unity (UnityEngine): GameObject, Component, Behaviour and component lookup.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool selfActive = true, asset, keepOnLoad;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeSelf => selfActive;
        internal bool ActiveChain => selfActive && (transform.parentT is null || transform.parentT.gameObject.ActiveChain);
        internal bool InAsset { get { for (var t = transform; t is not null; t = t.parentT) if (t.gameObject.asset) return true; return false; } }
        public bool activeInHierarchy => ActiveChain && !InAsset && !destroyed;
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Engine.Sync(this);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// A type that is not a concrete Component throws here, from Activator.CreateInstance or
        /// the cast; Unity logs an error and returns null.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because it already has one.");
                return null;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Sync(mb);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (go.destroyed || !includeInactive && !go.ActiveChain) return;
            foreach (var c in go.components) if (!c.destroyed && c is T t) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            var all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t is not null; t = t.parentT)
                if (includeInactive || t.gameObject.ActiveChain)
                    foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) list.Add(x);
            return list.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var all = new List<GameObject>();
            void Walk(GameObject g) { all.Add(g); foreach (var c in g.transform.children) Walk(c.gameObject); }
            Walk(this);
            foreach (var g in all)
                foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb) Engine.Disable(mb);
            foreach (var g in all)
                foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Engine.Call(mb, Callback.OnDestroy);
            transform.SetParentRaw(null);
            foreach (var g in all)
            {
                foreach (var c in g.components) c.MarkDead();
                g.MarkDead();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        /// <summary>
        /// Only compares the strings, so an unknown tag just gives false; Unity reports an error
        /// when asked about a tag that is not defined in the project.
        /// </summary>
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (this is MonoBehaviour mb)
            {
                Engine.Disable(mb);
                if (mb.awoken) Engine.Call(mb, Callback.OnDestroy);
            }
            gameObject.components.Remove(this);
            MarkDead();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour mb) Engine.Sync(mb);
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && gameObject.activeInHierarchy;
    }
}
