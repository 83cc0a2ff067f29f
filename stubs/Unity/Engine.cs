// Stand-in for what the Unity engine itself does: the scene's objects, their messages (Awake,
// OnEnable, Start, Update, OnDisable, OnDestroy, OnApplicationQuit), coroutines, frames, the
// main-thread SynchronizationContext and [RuntimeInitializeOnLoadMethod]. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static float time;
        static int frame;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            // The attribute's load type is not read, so every marked method runs here in
            // reflection order; Unity runs each at the load stage its attribute names.
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
            foreach (var m in methods)
                Guard(() => m.Invoke(null, null));
        }

        /// <summary>One frame: main-thread posts, Start, Update, coroutines, end of frame.</summary>
        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            frame++;
            var now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = frame == 1 ? Time.fixedDeltaTime : now - time;
            time = now;
            lock (pressed)
            {
                keysDown.UnionWith(pressed);
                pressed.Clear();
            }
            context.Drain();
            var behaviours = Behaviours().ToList();
            foreach (var m in behaviours.Where(m => !m.started))
            {
                m.started = true;
                Send(m, "Start");
            }
            foreach (var m in behaviours.Where(m => m.enabledNow))
                Send(m, "Update");
            foreach (var r in routines.ToArray())
                if (routines.Contains(r) && !r.endOfFrame && r.frame < frame && (r.until == null || r.until()))
                    Step(r);
            foreach (var r in routines.ToArray())
                if (routines.Contains(r) && r.endOfFrame)
                    Step(r);
            keysDown.Clear();
        }

        /// <summary>Runs frames for the given time, about sixty a second.</summary>
        public static void RunFor(float seconds)
        {
            var end = clock.Elapsed.TotalSeconds + seconds;
            do
            {
                RunFrame();
                Thread.Sleep(15);
            } while (clock.Elapsed.TotalSeconds < end);
        }

        /// <summary>Calls OnApplicationQuit, then destroys every object.</summary>
        public static void Quit()
        {
            foreach (var m in Behaviours().ToList())
                Send(m, "OnApplicationQuit");
            foreach (var go in objects.Where(g => g.transform.parent == null).ToList())
                Destroy(go);
            PlayerPrefs.Save();
        }

        /// <summary>The key counts as pressed down during the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            lock (pressed)
                pressed.Add(key);
        }

        public static IEnumerable<GameObject> Roots => objects.Where(g => g.transform.parent == null).ToList();
        public static IEnumerable<GameObject> Children(GameObject go) => go.transform.children.Select(t => t.gameObject).ToList();
        public static IEnumerable<Component> Components(GameObject go) => go.components.ToList();

        internal static void Post(Action action) => context.Post(_ => action(), null);

        static IEnumerable<MonoBehaviour> Behaviours() =>
            objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(m => m.enabledNow);

        internal static T Find<T>() where T : Object =>
            objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        internal static void ActivationChanged(GameObject go, bool was)
        {
            var now = go.activeInHierarchy;
            if (was != now)
                SetTreeActive(go, now);
        }

        static void SetTreeActive(GameObject go, bool active)
        {
            foreach (var m in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (active)
                    Enable(m);
                else
                    Disable(m);
            }
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.activeSelf)
                    SetTreeActive(child.gameObject, active);
        }

        internal static void Enable(MonoBehaviour m)
        {
            if (!m.awoken)
            {
                m.awoken = true;
                Send(m, "Awake");
            }
            if (!m.enabledNow && m.gameObject.activeInHierarchy)
            {
                m.enabledNow = true;
                Send(m, "OnEnable");
            }
        }

        static void Disable(MonoBehaviour m)
        {
            if (!m.enabledNow)
                return;
            m.enabledNow = false;
            routines.RemoveAll(r => r.owner == m);
            Send(m, "OnDisable");
        }

        /// <summary>
        /// Destruction happens at once here, like DestroyImmediate; Unity's Destroy defers it until
        /// the end of the current frame's update loop.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is Component c && !(obj is Transform))
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
                return;
            }
            // A Transform brings down its whole GameObject here, whereas Unity refuses to destroy
            // a Transform component and logs an error.
            var go = obj as GameObject ?? ((Component)obj).gameObject;
            if (go.activeInHierarchy)
                SetTreeActive(go, false);
            go.transform.parent?.children.Remove(go.transform);
            DestroyTree(go);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToList())
                DestroyTree(child.gameObject);
            foreach (var c in go.components.ToList())
                DestroyComponent(c);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour m)
            {
                Disable(m);
                if (m.awoken)
                    Send(m, "OnDestroy");
            }
            c.destroyed = true;
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method if the script has one; an IEnumerator result runs as a coroutine.</summary>
        static void Send(MonoBehaviour m, string message)
        {
            var key = (m.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = m.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method != null)
                Guard(() =>
                {
                    // Any message that returns an IEnumerator runs as a coroutine here; Unity
                    // accepts this for Start but not for Awake or Update.
                    if (method.Invoke(m, null) is IEnumerator e)
                        m.StartCoroutine(e);
                });
        }

        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public readonly Coroutine handle = new Coroutine();
            public Func<bool> until;
            public bool endOfFrame;
            public int frame;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var r = new Routine { owner = owner };
            r.stack.Push(routine);
            routines.Add(r);
            Step(r);
            return r.handle;
        }

        /// <summary>Runs the coroutine to its next yield; a nested IEnumerator runs in place.</summary>
        static void Step(Routine r)
        {
            r.until = null;
            r.endOfFrame = false;
            r.frame = frame;
            try
            {
                while (r.stack.Count > 0)
                {
                    var top = r.stack.Peek();
                    if (!top.MoveNext())
                    {
                        r.stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            r.stack.Push(nested);
                            continue;
                        case Coroutine c:
                            r.until = () => c.done;
                            break;
                        case WaitForSeconds w:
                            // The wait is measured on the wall clock behind the stopwatch; Unity's
                            // WaitForSeconds counts scaled game time, so it stretches with
                            // Time.timeScale.
                            var end = time + w.seconds;
                            r.until = () => time >= end;
                            break;
                        case AsyncOperation op:
                            r.until = () => op.isDone;
                            break;
                        case WaitForEndOfFrame _:
                            r.endOfFrame = true;
                            break;
                    }
                    // Other yielded values, null included, fall through and resume on the next
                    // frame; Unity gives types such as WaitForFixedUpdate their own timing.
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            r.handle.done = true;
            routines.Remove(r);
        }

        /// <summary>Posts run on the main thread at the start of the next frame, as in Unity.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try { d(s); }
                    finally { done.Set(); }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                for (var n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                    Guard(() => item.Item1(item.Item2));
            }
        }
    }
}
