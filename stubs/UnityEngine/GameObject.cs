// Stand-in for the Unity engine: GameObject with its components, active flags and the
// Awake/OnEnable/OnDisable messages that AddComponent and SetActive send.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cube, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;
        bool _active = true;

        public GameObject(string name) : this(name, true) { }
        GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>
        /// An object outside the scene (a prefab asset): never updated, sent no messages;
        /// Instantiate copies it into the scene.
        /// </summary>
        internal static GameObject CreatePrefabAsset(string name) => new GameObject(name, false);

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (inScene && was != activeInHierarchy) Propagate(!was);
        }

        /// <summary>
        /// Sends the messages of a change of activeInHierarchy over this object and the children that
        /// are active themselves: Awake on first activation, then OnEnable; OnDisable on deactivation.
        /// </summary>
        internal void Propagate(bool on)
        {
            foreach (var c in components.ToArray())
            {
                if (!(c is MonoBehaviour m) || m.destroyed) continue;
                if (on && !m.awoken) SceneRuntime.Wake(m);
                else if (m.awoken && m.enabled) SceneRuntime.Send(m, on ? "OnEnable" : "OnDisable");
            }
            foreach (var child in transform.children.ToArray()) if (child.gameObject._active) child.gameObject.Propagate(on);
        }

        void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is ParticleSystem) Attach(new ParticleSystemRenderer());
            if (inScene && c is MonoBehaviour m)
            {
                SceneRuntime.behaviours.Add(m);
                if (activeInHierarchy) SceneRuntime.Wake(m);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var found = GetComponentsInChildren<T>();
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>Depth first, this object first; inactive objects only when includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            foreach (var c in components) if (c is T t) list.Add(t);
            foreach (var child in transform.children)
                if (includeInactive || child.gameObject._active) child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>A GameObject with a MeshFilter, a MeshRenderer whose bounds fit the shape, and a Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0, 0, 0),
                type == PrimitiveType.Capsule ? new Vector3(1, 2, 1) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : new Vector3(1, 1, 1));
            go.AddComponent<Collider>();
            return go;
        }

        /// <summary>
        /// Copies this object and its children, out of the scene; map receives every original
        /// object, transform and component with its copy.
        /// </summary>
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false);
            copy._active = _active;
            var t = copy.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = t;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var k = (Component)c.Clone();
                if (k is MonoBehaviour m) m.awoken = false;
                copy.Attach(k);
                map[c] = k;
            }
            foreach (var child in transform.children) child.gameObject.CopyTree(map).transform.SetParent(t, false);
            return copy;
        }

        internal void EnterScene()
        {
            inScene = true;
            foreach (var c in components) if (c is MonoBehaviour m) SceneRuntime.behaviours.Add(m);
            foreach (var child in transform.children) child.gameObject.EnterScene();
        }
    }
}
