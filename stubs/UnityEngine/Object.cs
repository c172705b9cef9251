// Stand-in for the Unity engine: Object with Unity's "== null" after Destroy, deferred Destroy and
// Instantiate of a whole object tree; Component, Behaviour, MonoBehaviour and coroutine types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // As in Unity, a destroyed object compares equal to null and reads as false.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        internal Object Clone() { var copy = (Object)MemberwiseClone(); copy.destroyed = false; return copy; }

        // Destroy takes effect at the end of the frame (SceneRuntime.FlushDestroyed).
        public static void Destroy(Object obj) => SceneRuntime.Defer(obj);
        public static void DestroyImmediate(Object obj) => SceneRuntime.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// Copies the object tree of a GameObject (or of a component's GameObject) into the scene:
        /// children, components with their fields copied shallowly, and references to objects of
        /// the original tree pointed at their copies. Awake/OnEnable run on the active copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var clone = original.Clone(); clone.name = original.name + "(Clone)"; return (T)clone; }
            var map = new Dictionary<Object, Object>();
            var copy = source.CopyTree(map);
            foreach (var o in map.Values) if (o is Component c && !(c is Transform)) Repoint(c, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.EnterScene();
            if (copy.activeInHierarchy) copy.Propagate(true);
            return (T)map[original];
        }

        static void Repoint(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && m.awoken && go.activeInHierarchy) SceneRuntime.Send(m, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        public Coroutine StartCoroutine(IEnumerator routine) => SceneRuntime.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    public enum RuntimeInitializeLoadType { AfterSceneLoad }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
