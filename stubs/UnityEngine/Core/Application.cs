// Stand-in for Unity's application services (UnityEngine): Application, Debug, Screen, Cursor, Resources, and the player loop (UnityEngine.LowLevel/PlayerLoop).
using System;
using System.IO;
using UnityEngine.Events;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Application
    {
        public static event UnityAction onBeforeRender;
        internal static void BeforeRender() => onBeforeRender?.Invoke();
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Settable here so the data folder can be moved; in Unity dataPath is read-only and set by
        /// the player or editor.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Data");
        /// <summary>
        /// Only sets the host's quit flag and returns, unlike Unity, where Quit shuts the player
        /// down.
        /// </summary>
        public static void Quit() => StandInHost.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at a fixed 1920 by 1080, unlike Unity, which reports the real
        /// screen or window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Resources
    {
        // Every loaded object of the type, inactive and non-scene ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(typeof(T), true, true).ToArray();
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem current = DefaultLoop();
        // The phases the stand-in's frame runs (Unity has more).
        static PlayerLoopSystem DefaultLoop()
        {
            static PlayerLoopSystem S(Type t, params Type[] subs) => new() { type = t, subSystemList = Array.ConvertAll(subs, s => new PlayerLoopSystem { type = s }) };
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    S(typeof(UnityEngine.PlayerLoop.Initialization)),
                    S(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering))
                }
            };
        }
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        // Runs the delegates of one phase in order; builtIn does the engine's own work of a built-in subsystem.
        internal static void Run(Type phase, Action<Type> builtIn = null)
        {
            foreach (var top in current.subSystemList ?? Array.Empty<PlayerLoopSystem>())
                if (top.type == phase) RunSystem(top, builtIn);
        }
        static void RunSystem(PlayerLoopSystem system, Action<Type> builtIn)
        {
            if (system.updateDelegate is not null) { try { system.updateDelegate(); } catch (Exception e) { Debug.LogException(e); } }
            else if (system.type is not null) builtIn?.Invoke(system.type);
            foreach (var sub in system.subSystemList ?? Array.Empty<PlayerLoopSystem>()) RunSystem(sub, builtIn);
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}

namespace UnityEngine.Scripting.APIUpdating
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
    public sealed class MovedFromAttribute : Attribute { public MovedFromAttribute(string sourceNamespace) { } }
}
