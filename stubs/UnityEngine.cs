// Stand-in for UnityEngine: objects, components and their copies, and the frame loop that the
// engine runs. Nothing is rendered. The hierarchy, layout and input are in UnityEngine.Layout.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        /// <summary>
        /// A destroyed object still compares unequal to null here, unlike Unity, whose == operator
        /// treats destroyed objects as null.
        /// </summary>
        internal bool destroyed;

        static readonly MethodInfo shallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Copies the whole hierarchy of a GameObject, or of a component's GameObject, with every
        /// component. References that point inside the copied tree are pointed at the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, map);
            foreach (var c in map.Values.OfType<Component>().ToList())
                for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                    if (type != typeof(Transform))
                        CopyFields(c, type, map);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name, unlike Unity, which appends "(Clone)" to the name
            // of the copied root.
            var go = new GameObject(source.name) { active = source.active };
            go.components.Clear();
            map[source] = go;
            foreach (var c in source.components)
            {
                var clone = (Component)shallowCopy.Invoke(c, null);
                go.Attach(clone);
                map[c] = clone;
                if (clone is Transform t)
                {
                    t.parentTransform = null;
                    t.children = new List<Transform>();
                    go.transform = t;
                }
                // A copied MonoBehaviour joins the frame loop without running Awake, unlike Unity,
                // which runs Awake on a copy's behaviours when the copy is active.
                if (clone is MonoBehaviour m) MonoBehaviour.live.Add(m);
            }
            foreach (var child in source.transform.children)
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        static void CopyFields(object target, Type type, Dictionary<Object, Object> map)
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(target, CopyValue(f.GetValue(target), map));
        }

        // As the engine's serializer copies: references into the tree go to the copies, arrays and
        // plain classes are copied, and events start without listeners.
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string _: return value;
                case Delegate _: return value;
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
            }
            if (value.GetType().IsValueType) return value;
            var clone = shallowCopy.Invoke(value, null);
            for (var type = clone.GetType(); type != typeof(object); type = type.BaseType)
                CopyFields(clone, type, map);
            return clone;
        }

        /// <summary>
        /// Destroys at once; the engine waits for the end of the frame, which nothing here relies on.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyImmediate(c);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour m)
                {
                    MonoBehaviour.live.Remove(m);
                    m.Call("OnDestroy");
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; internal set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A MonoBehaviour's Awake runs as it is added.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (c is MonoBehaviour m)
            {
                MonoBehaviour.live.Add(m);
                // Awake runs even when the GameObject is inactive, unlike Unity, which delays it
                // until the object first becomes active.
                m.Call("Awake");
            }
            return c;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!active && !includeInactive) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// Awake runs when added, Update once a frame while enabled and active, OnDestroy when destroyed.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    /// <summary>The engine's frame loop, which the host drives.</summary>
    public static class Engine
    {
        /// <summary>Runs Update on every live MonoBehaviour, then ends the frame's key presses.</summary>
        public static void Frame()
        {
            // Start and OnEnable never run here, unlike Unity, which calls OnEnable when a
            // behaviour is enabled and Start before its first Update.
            foreach (var m in MonoBehaviour.live.ToList())
                if (!m.destroyed && m.enabled && m.gameObject.activeInHierarchy) m.Call("Update");
            Input.down.Clear();
        }
    }
}
