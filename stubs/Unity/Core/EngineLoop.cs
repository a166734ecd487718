// Stand-in for the engine's player loop: object registry, lifecycle messages and the frame step (host control).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static readonly List<Object> objects = new List<Object>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, double due)> pendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int deadObjects;
        static int deadBehaviours;
        static double fixedAccumulator;
        static bool stepping;
        internal static int suspended;

        // host control: fired by Reset() after everything is destroyed, so other stand-ins can clear their statics.
        public static event Action onReset;

        // host control: one frame of deltaTime seconds.
        public static void Step(float deltaTime)
        {
            if (stepping)
                return;
            stepping = true;
            try
            {
                Time.Advance(deltaTime);
                Input.BeginFrame();
                RunStarts();
                fixedAccumulator += Time.deltaTime;
                float fixedStep = Time.fixedDeltaTime;
                // Unity caps the fixed updates per frame through Time.maximumDeltaTime; this loop
                // has no cap. For example, one Step of 1 second with fixedDeltaTime 0.02
                // broadcasts FixedUpdate 50 times.
                while (fixedStep > 0f && fixedAccumulator >= fixedStep - 1e-6)
                {
                    fixedAccumulator -= fixedStep;
                    Time.fixedTimeExact += fixedStep;
                    Time.inFixedStep = true;
                    try
                    {
                        Broadcast("FixedUpdate");
                    }
                    finally
                    {
                        Time.inFixedStep = false;
                    }
                }
                RunStarts();
                Broadcast("Update");
                Coroutine.Step();
                Broadcast("LateUpdate");
                FlushDestroyed();
            }
            finally
            {
                stepping = false;
            }
        }

        // host control: frames of Time.fixedDeltaTime until the given seconds have passed.
        public static void Run(float seconds)
        {
            float step = Time.fixedDeltaTime;
            int frames = seconds <= 0f ? 0 : Math.Max(1, (int)Math.Round(seconds / step));
            for (int i = 0; i < frames; i++)
                Step(step);
        }

        // host control: destroys every object and resets the scene, Time and Input (between tests).
        public static void Reset()
        {
            foreach (var o in objects.ToArray())
                if (o is GameObject g && g.transform.parent == null && !g.destroyed)
                    DestroyNow(g);
            foreach (var o in objects.ToArray())
                if (!o.destroyed)
                    DestroyNow(o);
            objects.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            deadObjects = deadBehaviours = 0;
            fixedAccumulator = 0;
            Coroutine.Clear();
            Time.Reset();
            Input.Reset();
            Random.InitState(0);
            SceneManagement.SceneManager.ResetScenes();
            AddressableAssets.Addressables.ResetCache();
            onReset?.Invoke();
        }

        internal static void Register(Object o)
        {
            objects.Add(o);
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            if (deadObjects > 0)
            {
                objects.RemoveAll(o => o.destroyed);
                deadObjects = 0;
            }
            return objects.ToArray();
        }

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            mb.executionOrder = order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].executionOrder > order)
                i--;
            behaviours.Insert(i, mb);
        }

        static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found))
                return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            messages[(type, name)] = found;
            return found;
        }

        static void Send(MonoBehaviour mb, string message)
        {
            var method = FindMessage(mb.GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("[Unity] Exception in " + mb.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        static bool Live(MonoBehaviour mb)
        {
            return !mb.destroyed && !mb.retired && mb.go != null && !mb.go.destroyed && suspended == 0 && mb.go.activeInHierarchy && !mb.go.IsAsset;
        }

        // Brings one component's Awake/OnEnable/OnDisable state in line with its object's activity.
        internal static void Sync(Component c)
        {
            if (!(c is MonoBehaviour mb) || suspended > 0)
                return;
            if (!mb.awoken && Live(mb))
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            bool want = mb.awoken && Live(mb) && mb.enabled;
            if (want && !mb.enableSent)
            {
                mb.enableSent = true;
                Send(mb, "OnEnable");
            }
            else if (!want && mb.enableSent)
            {
                mb.enableSent = false;
                Send(mb, "OnDisable");
            }
        }

        internal static void SyncTree(Transform t)
        {
            if (suspended > 0 || t == null)
                return;
            foreach (var c in t.gameObject.components.ToArray())
                Sync(c);
            foreach (var child in t.children.ToArray())
                SyncTree(child);
        }

        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.started && mb.enableSent && !mb.destroyed)
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
        }

        static void Broadcast(string message)
        {
            if (deadBehaviours > 0)
            {
                behaviours.RemoveAll(b => b.destroyed);
                deadBehaviours = 0;
            }
            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.enableSent && !mb.destroyed)
                    Send(mb, message);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            pendingDestroy.Add((obj, Time.timeExact + Math.Max(0f, t)));
        }

        static void FlushDestroyed()
        {
            var due = pendingDestroy.Where(p => p.due <= Time.timeExact).ToList();
            pendingDestroy.RemoveAll(p => p.due <= Time.timeExact);
            foreach (var p in due)
                if (p.obj)
                    DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Collect(go.transform, all);
                foreach (var g in all)
                    foreach (var c in g.components.ToArray())
                        Retire(c);
                go.transform.DetachForDestroy();
                foreach (var g in all)
                {
                    foreach (var c in g.components)
                        Kill(c);
                    Kill(g);
                }
            }
            else if (obj is Transform t)
            {
                Console.Error.WriteLine("[Unity] Destroying the transform component is not permitted; destroy the GameObject instead (" + t.name + ").");
            }
            else if (obj is Component c)
            {
                Retire(c);
                c.go?.components.Remove(c);
                Kill(c);
            }
            else
                Kill(obj);
        }

        static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var child in t.children.ToArray())
                Collect(child, all);
        }

        // OnDisable then OnDestroy, before the component turns into fake null.
        static void Retire(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.retired)
                return;
            mb.retired = true;
            if (mb.enableSent)
            {
                mb.enableSent = false;
                Send(mb, "OnDisable");
            }
            if (mb.awoken)
                Send(mb, "OnDestroy");
        }

        internal static void Kill(Object o)
        {
            if (o.destroyed)
                return;
            o.destroyed = true;
            deadObjects++;
            if (o is MonoBehaviour)
                deadBehaviours++;
        }
    }
}
