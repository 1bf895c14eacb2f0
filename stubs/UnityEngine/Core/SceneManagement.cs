// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes load empty, at the end of the
// frame (LoadScene) or over the next frame (LoadSceneAsync); objects not kept by DontDestroyOnLoad go.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// This stub's AsyncOperation offers only isDone; Unity's also has progress,
    /// allowSceneActivation, priority and a completed event, so a load here can be neither held
    /// back nor reported as part done.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
        internal void Complete() { done = true; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroy = -1;
        readonly int h;
        internal Scene(int handle) { h = handle; }
        public int handle => h;
        public string name => Scenes.Find(h)?.Name ?? (h == DontDestroy ? "DontDestroyOnLoad" : null);
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Only sceneLoaded exists here; Unity also raises sceneUnloaded and activeSceneChanged,
        /// which no load in this stub signals.
        /// </summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCount => Scenes.Loaded.Count;
        public static Scene GetActiveScene() => new Scene(Scenes.Active);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Scenes.Request(sceneName, mode, null);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            if (!Scenes.Request(sceneName, mode, op)) return null;
            return op;
        }

        internal static void RaiseLoaded(Scene s, LoadSceneMode m)
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> d in sceneLoaded.GetInvocationList())
                try { d(s, m); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static class Scenes
    {
        internal sealed class Data { public int Handle; public string Name; }
        /// <summary>
        /// A fixed scene list stands in for the build settings that Unity reads its scenes from.
        /// </summary>
        internal static string[] Build = { "Boot", "MainMenu", "Marnivka" };
        internal static readonly List<Data> Loaded = new List<Data>();
        internal static int Active;
        static int nextHandle = 1;
        sealed class Pending { public string Name; public LoadSceneMode Mode; public AsyncOperation Op; public int Frames; }
        static readonly List<Pending> pending = new List<Pending>();

        internal static Data Find(int h) => Loaded.FirstOrDefault(d => d.Handle == h);

        internal static bool Request(string name, LoadSceneMode mode, AsyncOperation op)
        {
            int index = Array.IndexOf(Build, name);
            if (index < 0)
            {
                Debug.LogError($"There is no scene '{name}' in this build; nothing is loaded.");
                return false;
            }
            pending.Add(new Pending { Name = name, Mode = mode, Op = op, Frames = op != null ? 1 : 0 });
            return true;
        }

        // The first scene: opened before BeforeSceneLoad so that what those methods make lands in it.
        internal static void OpenFirst(string name)
        {
            var d = new Data { Handle = nextHandle++, Name = name };
            Loaded.Add(d);
            Active = d.Handle;
        }
        internal static void FirstLoaded() => SceneManager.RaiseLoaded(new Scene(Active), LoadSceneMode.Single);

        // Async loads count their frames down during the frame.
        internal static void RunAsync()
        {
            // An async load here always finishes after one counted frame, while in Unity it lasts
            // as long as the loading takes.
            foreach (var p in pending) if (p.Op != null && p.Frames > 0) p.Frames--;
        }

        internal static void LoadPending()
        {
            while (pending.Count > 0)
            {
                var p = pending[0];
                if (p.Op != null && p.Frames > 0) return;
                pending.RemoveAt(0);
                Load(p.Name, p.Mode);
                p.Op?.Complete();
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var d in Loaded.ToArray())
                {
                    foreach (var g in Engine.Roots(d.Handle).ToArray()) g.DestroyNow();
                    Loaded.Remove(d);
                }
            }
            var n = new Data { Handle = nextHandle++, Name = name };
            Loaded.Add(n);
            if (mode == LoadSceneMode.Single)
            {
                Active = n.Handle;
                Time.levelLoadTime = Time.time;
            }
            SceneManager.RaiseLoaded(new Scene(n.Handle), mode);
        }
    }
}
