// Stand-in only (no Unity counterpart): the host program's handle on the engine stand-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInHost
    {
        public static bool SupportsRayTracing = true;            // SystemInfo.supportsRayTracing reads this
        public static readonly HashSet<KeyCode> HeldKeys = new(); // keys the host holds down this frame
        public static Action<string> BuildScene;                  // fills the level in SceneManager.LoadScene, after the new scene is active and before sceneLoaded
        public static readonly List<string> ScreenText = new();   // text that GUI/GUILayout drew during the last OnGUI pass
        public static bool QuitRequested;                         // set by Application.Quit
        public static readonly Dictionary<string, int> LayerNames = new(); // the game's layer names (project settings) for LayerMask.NameToLayer/GetMask

        // Makes a root object and its children an asset (a prefab): in no scene, so FindObjectsOfType passes over it and scene loads keep it.
        public static void MakeAsset(GameObject root) => root.sceneHandle = 0;
        // One frame: Time, Input, Start/Update, Invokes, coroutines, LateUpdate, camera renders, end-of-frame coroutines, OnGUI, pending Destroys.
        public static void Frame(float deltaTime = 1f / 60f) => Runtime.Frame(deltaTime);
        // Application quit: OnApplicationQuit, then OnDisable/OnDestroy on every live behaviour.
        public static void Quit() => Runtime.Quit();
    }
}
