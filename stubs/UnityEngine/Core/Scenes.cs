// Stand-in for Unity's scenes (UnityEngine.SceneManagement) and events (UnityEngine.Events): a scene is the set of root objects created while it was active.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int sceneHandle;
        internal Scene(int handle) { sceneHandle = handle; }
        public int handle => sceneHandle;
        public string name => SceneManager.Info(sceneHandle)?.name;
        public int buildIndex => SceneManager.Info(sceneHandle)?.buildIndex ?? -1;
        public bool IsValid() => SceneManager.Info(sceneHandle) is not null;
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (var o in Object.Live) if (o is GameObject g && !g.destroyed && g.transform.parent is null && g.sceneHandle == sceneHandle) list.Add(g);
            return list.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.sceneHandle == b.sceneHandle;
        public static bool operator !=(Scene a, Scene b) => a.sceneHandle != b.sceneHandle;
        public bool Equals(Scene other) => sceneHandle == other.sceneHandle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => sceneHandle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo { public string name; public int buildIndex; public bool loaded = true; }
        internal const int DontDestroyOnLoadHandle = -1;
        static readonly Dictionary<int, SceneInfo> scenes = new() { [DontDestroyOnLoadHandle] = new() { name = "DontDestroyOnLoad", buildIndex = -1 }, [1] = new() { name = "", buildIndex = 0 } };
        static readonly List<string> buildOrder = new() { "" };
        static int nextHandle = 2;
        internal static int ActiveHandle { get; private set; } = 1;
        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out var i) ? i : null;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new(ActiveHandle);
        // Loads at once: destroys every scene object that is not DontDestroyOnLoad, makes the new scene active,
        // lets the host build it (StandInHost.BuildScene), then fires sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            foreach (var (handle, info) in new Dictionary<int, SceneInfo>(scenes))
            {
                if (handle == DontDestroyOnLoadHandle || !info.loaded) continue;
                var old = new Scene(handle);
                foreach (var root in old.GetRootGameObjects()) Object.DestroyImmediate(root);
                info.loaded = false;
                sceneUnloaded?.Invoke(old);
            }
            // Any name is accepted and gets its build index from the order of first loads; Unity
            // logs an error and loads nothing for a scene missing from Build Settings.
            if (!buildOrder.Contains(sceneName)) buildOrder.Add(sceneName);
            var scene = new Scene(nextHandle);
            scenes[nextHandle++] = new SceneInfo { name = sceneName, buildIndex = buildOrder.IndexOf(sceneName) };
            var previous = GetActiveScene(); ActiveHandle = scene.handle;
            activeSceneChanged?.Invoke(previous, scene);
            Time.LevelLoadTime = Time.time;
            StandInHost.BuildScene?.Invoke(sceneName);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }
    // Listeners are wired in the editor; none are in the stand-in, so Invoke calls nothing.
    public class UnityEvent : UnityEventBase
    {
        public void Invoke() { }
    }
}
