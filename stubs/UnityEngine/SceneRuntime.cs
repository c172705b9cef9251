// Stand-in for the Unity engine: the scene's bookkeeping that the player's frame loop drives —
// live behaviours, messages by name, coroutines, deferred Destroy, quitting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SceneRuntime
    {
        // MonoBehaviours of in-scene objects, in creation order, until destroyed.
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<Coroutine> nextFrame = new List<Coroutine>(), endOfFrame = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Enabled behaviours on active, live objects in the scene, in creation order.</summary>
        internal static List<MonoBehaviour> ActiveBehaviours() =>
            behaviours.FindAll(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy);

        /// <summary>Calls the parameterless instance method named message, if the behaviour has one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            if (b.destroyed) return;
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            b.awoken = true;
            Send(b, "Awake");
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // A coroutine runs to its first yield at once; `yield return null` resumes after the next
        // Update, WaitForEndOfFrame at the end of the frame. It ends with its object.
        internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine)
        {
            var co = new Coroutine(b, routine);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) return;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); return; }
            if (more) (co.routine.Current is WaitForEndOfFrame ? endOfFrame : nextFrame).Add(co);
        }

        internal static void ResumeCoroutines(bool endOfFrame)
        {
            var list = endOfFrame ? SceneRuntime.endOfFrame : nextFrame;
            var ready = list.ToArray();
            list.Clear();
            foreach (var co in ready) Step(co);
        }

        internal static void Defer(Object obj)
        {
            if (obj != null && !doomed.Contains(obj)) doomed.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            while (doomed.Count > 0)
            {
                var batch = doomed.ToArray();
                doomed.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj is Transform) return;   // Unity never destroys a Transform alone
            if (obj is GameObject go)
            {
                go.transform.parent?.children.Remove(go.transform);
                Kill(go);
            }
            else if (obj is Component c)
            {
                Drop(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Kill(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Drop(c);
            foreach (var child in go.transform.children.ToArray()) Kill(child.gameObject);
            go.destroyed = true;
        }

        static void Drop(Component c)
        {
            if (c is MonoBehaviour m && !m.destroyed)
            {
                if (m.awoken && m.enabled && m.gameObject.activeInHierarchy) Send(m, "OnDisable");
                if (m.awoken) Send(m, "OnDestroy");
                behaviours.Remove(m);
            }
            c.destroyed = true;
        }

        internal static void Quit()
        {
            foreach (var b in behaviours.ToArray()) Send(b, "OnApplicationQuit");
            foreach (var b in behaviours.ToArray()) Drop(b);
        }

        /// <summary>Forgets the whole scene (its objects read as destroyed) and the engine state a new start reads.</summary>
        internal static void Reset()
        {
            foreach (var b in behaviours) { b.destroyed = true; b.gameObject.destroyed = true; }
            behaviours.Clear();
            doomed.Clear();
            nextFrame.Clear();
            endOfFrame.Clear();
            UnityEngine.LowLevel.PlayerLoop.current = null;
            // engine-wide state a new start reads: settings from the (possibly re-pointed) data folder, the screen, input
            PlayerPrefs.Reload(); Time.Reset();
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Input.Held.Clear(); Input.Down.Clear(); Input.Events.Clear();
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
        }
    }
}
