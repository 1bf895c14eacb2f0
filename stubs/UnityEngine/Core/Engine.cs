// Stand-in for the Unity engine's player loop: the registry of objects, the messages found by
// reflection and the frame in Unity's order. Internal; the player (stubs/Player) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly HashSet<GameObject> objectSet = new HashSet<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly List<Behaviour> startQueue = new List<Behaviour>();
        static long enableSeq;
        static readonly Dictionary<Behaviour, long> seqOf = new Dictionary<Behaviour, long>();


        internal static GameObject CreatePrimitive(PrimitiveType t) => Primitives.Create(t);

        internal static void Register(GameObject g) { if (objectSet.Add(g)) objects.Add(g); }
        internal static void Unregister(GameObject g) { if (objectSet.Remove(g)) objects.Remove(g); }
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed) yield return g;
        }
        internal static IEnumerable<GameObject> Roots(int sceneHandle)
            => AllGameObjects().Where(g => g.sceneHandle == sceneHandle && g.transform.parent == null);

        // ---------- messages ----------
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;
        }
        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (methodCache.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
            {
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name);
                if (m != null) break;
            }
            methodCache[(t, name)] = m;
            return m;
        }
        internal static Messages MessagesOf(Type t)
        {
            if (messageCache.TryGetValue(t, out var ms)) return ms;
            ms = new Messages();
            if (typeof(MonoBehaviour).IsAssignableFrom(t))
            {
                MethodInfo F(string n) { var m = FindMethod(t, n); return m != null && m.GetParameters().Length == 0 ? m : null; }
                ms.Awake = F("Awake"); ms.OnEnable = F("OnEnable"); ms.Start = F("Start"); ms.Update = F("Update");
                ms.FixedUpdate = F("FixedUpdate"); ms.LateUpdate = F("LateUpdate"); ms.OnGUI = F("OnGUI");
                ms.OnDisable = F("OnDisable"); ms.OnDestroy = F("OnDestroy");
            }
            var attr = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            ms.Order = attr?.order ?? 0;
            messageCache[t] = ms;
            return ms;
        }

        internal static object Call(Object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return null;
        }
        // SendMessage-style call of a message by name, with or without its argument.
        internal static void SendMessage(Object target, string name, params object[] args)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return;
            int n = m.GetParameters().Length;
            if (n != 0 && n != args.Length) return;
            Call(target, m, args);
        }
        internal static void Broadcast(string name, params object[] args)
        {
            foreach (var b in live.ToArray()) if (b is MonoBehaviour && !b.destroyed) SendMessage(b, name, args);
        }

        // ---------- lifecycle ----------
        internal static Component NewComponent(Type type, GameObject g)
        {
            if (type.IsAbstract) throw new ArgumentException($"Cannot add component of abstract type {type.Name}");
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = g;
            c.name = g.name;
            return c;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy)
            {
                Awake(b);
                if (b.enabled && !b.destroyed) Enable(b);
            }
        }

        static void Awake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            if (b is MonoBehaviour) Call(b, MessagesOf(b.GetType()).Awake);
        }
        static void Enable(Behaviour b)
        {
            if (b.onEnableCalled || b.destroyed) return;
            b.onEnableCalled = true;
            seqOf[b] = enableSeq++;
            Insert(b);
            if (!b.started) startQueue.Add(b);
            if (b is MonoBehaviour) Call(b, MessagesOf(b.GetType()).OnEnable);
            (b as IEngineBehaviour)?.OnEngineEnable();
        }
        static void Disable(Behaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            live.Remove(b);
            if (b is MonoBehaviour) Call(b, MessagesOf(b.GetType()).OnDisable);
            (b as IEngineBehaviour)?.OnEngineDisable();
        }
        static void Insert(Behaviour b)
        {
            int order = MessagesOf(b.GetType()).Order;
            long seq = seqOf[b];
            int i = live.Count;
            while (i > 0)
            {
                var o = live[i - 1];
                int oo = MessagesOf(o.GetType()).Order;
                if (oo < order || (oo == order && seqOf[o] <= seq)) break;
                i--;
            }
            live.Insert(i, b);
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (value) { Awake(b); Enable(b); } else Disable(b);
        }

        internal static void HierarchyActiveChanged(GameObject g, bool active)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed) continue;
                if (active) { Awake(b); if (b.enabled && g.activeInHierarchy) Enable(b); }
                else { Disable(b); if (b is MonoBehaviour mb) { Coroutines.StopAll(mb); } }
            }
            foreach (var child in g.transform.children.ToArray())
                if (child.go.activeSelf) HierarchyActiveChanged(child.go, active);
        }

        internal static void ComponentRemoved(Component c)
        {
            if (c is Behaviour b)
            {
                Disable(b);
                startQueue.Remove(b);
                seqOf.Remove(b);
                if (b is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                    CancelInvoke(mb, null);
                    if (b.awoken) Call(b, MessagesOf(b.GetType()).OnDestroy);
                }
                (b as IEngineBehaviour)?.OnEngineDestroy();
            }
            else (c as IEngineBehaviour)?.OnEngineDestroy();
        }

        static void FlushStarts()
        {
            while (startQueue.Count > 0)
            {
                var list = startQueue.ToArray();
                startQueue.Clear();
                foreach (var b in list)
                {
                    if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    if (!(b is MonoBehaviour mb)) continue;
                    var r = Call(b, MessagesOf(b.GetType()).Start);
                    if (r is IEnumerator e && !b.destroyed && b.isActiveAndEnabled) mb.StartCoroutine(e);
                }
            }
        }
        static void Run(Func<Messages, MethodInfo> pick)
        {
            foreach (var b in live.ToArray())
            {
                if (!b.started || b.destroyed || !b.onEnableCalled) continue;
                var m = pick(MessagesOf(b.GetType()));
                if (m != null) Call(b, m);
            }
        }
        internal static IEnumerable<MonoBehaviour> WithOnGUI()
        {
            foreach (var b in live.ToArray())
                if (b is MonoBehaviour mb && b.started && !b.destroyed && b.onEnableCalled && MessagesOf(b.GetType()).OnGUI != null) yield return mb;
        }
        internal static void CallOnGUI(MonoBehaviour mb) => Call(mb, MessagesOf(mb.GetType()).OnGUI);

        // ---------- timers: Invoke and delayed Destroy ----------
        sealed class Timer { public MonoBehaviour Owner; public string Method; public Action Act; public float At, Repeat; public bool Dead; }
        static readonly List<Timer> timers = new List<Timer>();
        internal static void Later(float t, Action a) => timers.Add(new Timer { Act = a, At = Time.time + t, Repeat = -1f });
        internal static void Invoke(MonoBehaviour mb, string method, float t, float repeat)
            => timers.Add(new Timer { Owner = mb, Method = method, At = Time.time + t, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            foreach (var t in timers) if (t.Owner == (object)mb && (method == null || t.Method == method)) t.Dead = true;
        }
        static void RunTimers()
        {
            foreach (var t in timers.ToArray())
            {
                if (t.Dead || Time.time < t.At) continue;
                if (t.Owner != null)
                {
                    if (t.Owner.destroyed) { t.Dead = true; continue; }
                    if (t.Owner.gameObject.activeInHierarchy) SendMessage(t.Owner, t.Method);
                }
                else t.Act();
                if (t.Repeat > 0f) t.At += t.Repeat; else t.Dead = true;
            }
            timers.RemoveAll(t => t.Dead);
        }

        // ---------- the frame ----------
        internal static bool Quitting;
        internal static Action QuitHook;

        internal static void Frame()
        {
            Time.BeginFrame();
            // Fixed steps.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixed();
                FlushStarts();
                Run(m => m.FixedUpdate);
                PhysicsRunner.Step();
                Time.EndFixed();
            }
            InputState.BeginFrame();
            FlushStarts();
            Run(m => m.Update);
            RunTimers();
            Coroutines.Resume(Coroutines.Phase.Update);
            FlushStarts();
            Run(m => m.LateUpdate);
            Scenes.RunAsync();
            MediaRunner.Frame();
            RenderRunner.Frame();
            ScreenRecord.BeginFrame();
            GUIRunner.Frame();
            UIRunner.Frame();
            ScreenRecord.EndFrame();
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            InputState.EndFrame();
            DestroyPending();
            Scenes.LoadPending();
        }

        internal static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in list) if (!o.destroyed) o.DestroyNow();
            }
        }

        internal static void Quit()
        {
            if (Quitting) return;
            Quitting = true;
            Broadcast("OnApplicationQuit");
            PlayerPrefs.Save();
            QuitHook?.Invoke();
        }

        // ---------- start, as the Unity player ----------
        internal static Assembly Game;
        internal static void Boot(Assembly game, string firstScene)
        {
            Game = game;
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            void RunAt(RuntimeInitializeLoadType when)
            {
                foreach (var (m, a) in methods)
                    if (a.loadType == when)
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            RunAt(RuntimeInitializeLoadType.SubsystemRegistration);
            RunAt(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunAt(RuntimeInitializeLoadType.BeforeSplashScreen);
            Scenes.OpenFirst(firstScene);
            RunAt(RuntimeInitializeLoadType.BeforeSceneLoad);
            Scenes.FirstLoaded();
            RunAt(RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }

    // Engine components that need to know when they are enabled or destroyed (physics, cameras...).
    internal interface IEngineBehaviour
    {
        void OnEngineEnable();
        void OnEngineDisable();
        void OnEngineDestroy();
    }
}
