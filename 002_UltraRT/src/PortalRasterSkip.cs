using System;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Native;
using UnityEngine;

namespace UltraRT
{
    // When every portal view rendered this frame is traced, the vanilla raster in PortalRenderV2.Render
    // is redundant. The prefix then sets the camera, runs UpdatePortalLights, clears the temporary and
    // portal light lists so no stale lights leak into a later frame, and skips the rest of Render.
    internal static class PortalRasterSkip
    {
        /// <summary>
        /// Volatile so a change made on another thread is seen by the next prefix call.
        /// </summary>
        public static volatile bool Active;
        public static SceneProxies Proxies;
        public static int Skipped, RanVanilla, Failed;
        public static bool Hooked;
        public static string Error;

        private static MethodInfo _updatePortalLights;
        private static FieldInfo _tempLights, _portalLights, _mainCam;

        public static void Patch(Harmony harmony)
        {
            try
            {
                var t = typeof(PortalRenderV2);
                var render = AccessTools.Method(t, "Render",
                    new[] { typeof(UnityEngine.Camera) });
                _updatePortalLights = AccessTools.Method(t, "UpdatePortalLights");
                _tempLights = AccessTools.Field(t, "tempPortalLights");
                _portalLights = AccessTools.Field(t, "portalLights");
                _mainCam = AccessTools.Field(t, "mainCam");
                // mainCam is optional. Without it the prefix skips setting the camera and still
                // runs.
                if (render == null || _updatePortalLights == null || _tempLights == null || _portalLights == null)
                {
                    Error = "PortalRenderV2.Render / UpdatePortalLights / light lists not found";
                    return;
                }
                harmony.Patch(render, prefix: new HarmonyMethod(
                    typeof(PortalRasterSkip).GetMethod(nameof(RenderPrefix),
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                Hooked = true;
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }

        private static bool RenderPrefix(PortalRenderV2 __instance, UnityEngine.Camera cam)
        {
            // With no proxies nothing can be judged traced, so Render runs as vanilla.
            if (!Active || Proxies == null)
                return true;
            try
            {
                if (!AllViewsTraced(__instance))
                {
                    RanVanilla++;
                    return true;
                }
                // The camera is set before UpdatePortalLights runs.
                _mainCam?.SetValue(__instance, cam);
                _updatePortalLights.Invoke(__instance, null);
                (_tempLights.GetValue(__instance) as System.Collections.IList)?.Clear();
                (_portalLights.GetValue(__instance) as System.Collections.IList)?.Clear();
                Skipped++;
                return false;
            }
            catch (Exception)
            {
                // Vanilla Render still runs, but any camera or light changes made before the throw
                // remain.
                Failed++;
                return true;
            }
        }

        // A missing or invalid portal scene counts as traced; any render data whose portal side is out of
        // range or not traced sends the frame to vanilla.
        private static bool AllViewsTraced(PortalRenderV2 r)
        {
            var scene = r.scene;
            if (scene == null || !scene.nativeScene.valid)
                return true;
            // Without created render portals there is nothing to check, so the frame counts as
            // traced.
            if (!scene.nativeScene.renderPortals.IsCreated)
                return true;
            var portals = scene.nativeScene.renderPortals;
            var rd = r.renderDatas;
            // No created render data means no views were rendered, so the frame counts as traced.
            if (!rd.IsCreated)
                return true;
            var count = portals.Length;
            for (var k = 0; k < rd.Length; k++)
            {
                var handleIndex = rd[k].handleIndex;
                // A handle index outside renderPortals cannot be checked, so vanilla runs.
                if (handleIndex < 0 || handleIndex >= count)
                    return false;
                var h = portals[handleIndex].handle;
                // Each portal side is judged on its own. A traced front does not cover the back.
                if (!Proxies.IsPortalSideTraced(h.instanceId, h.side == PortalSide.Back))
                    return false;
            }
            return true;
        }
    }
}
