// Stand-in for the game's portal system (ULTRAKILL.Portal, .Native, .Geometry and PortalPhysicsV2; Assembly-CSharp).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Geometry;
using ULTRAKILL.Portal.Native;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Portal.Geometry
{
    public interface IPortalShape { }

    public class PlaneShape : IPortalShape
    {
        public float width = 2f, height = 3f;

        public bool IsValid => width > 0f && height > 0f;
    }
}

namespace ULTRAKILL.Portal.Native
{
    public enum PortalSide { Front, Back }

    public struct PortalHandle
    {
        public int instanceId;
        public PortalSide side;
    }

    public struct NativePortal
    {
        public PortalHandle handle;
    }

    public struct NativePortalScene
    {
        public bool valid;
        public NativeArray<NativePortal> renderPortals;
    }

    public struct PortalRenderData
    {
        public int handleIndex;
    }
}

namespace ULTRAKILL.Portal
{
    [Flags]
    public enum PortalSideFlags { None = 0, DisplayEnter = 1, DisplayExit = 2 }

    public class Portal : MonoBehaviour
    {
        public Transform entry, exit;
        public IPortalShape shape = new PlaneShape();
        public PortalSideFlags renderSettings = PortalSideFlags.DisplayEnter | PortalSideFlags.DisplayExit;
        public bool mirror, canSeePortalLayer, canSeeItself, supportInfiniteRecursion, updateLimboSkybox;
        public bool appearsInRecursions = true;
        public int maxRecursions = 3;
        public float disableRange;
        public int clippingMethod;
        public Material overrideSkyboxEnter, overrideSkyboxExit;
        public bool enableOverrideFog, useFogEnter, useFogExit;
        public Color overrideFogColorEnter, overrideFogColorExit;
        public float overrideFogStartEnter, overrideFogStartExit, overrideFogEndEnter, overrideFogEndExit;

        private void OnEnable()
        {
            var manager = MonoSingleton<PortalManagerV2>.Instance;
            if (manager != null && !manager.portalComponents.Contains(this)) manager.portalComponents.Add(this);
        }

        // What goes into one end along its forward axis comes out of the other end, turned half round about the up axis (the render's travel).
        internal static Quaternion Turn(Transform from, Transform to) => to.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(from.rotation);

        internal static Vector3 Travel(Transform from, Transform to, Vector3 point) => to.position + Turn(from, to) * (point - from.position);
    }

    public class PortalScene
    {
        public NativePortalScene nativeScene;
    }

    // Sets up the portal scene once everything woke up, then renders the portal views after every frame's updates.
    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public PortalRenderV2 render = new PortalRenderV2();
        public PortalScene Scene;
        public Camera mainCamera, portalCamera;
        private bool initialized;
        internal List<Portal> portalComponents = new List<Portal>();
        private readonly HashSet<(PortalAwareRenderer, Portal)> cloned = new HashSet<(PortalAwareRenderer, Portal)>();

        private void Start()
        {
            if (mainCamera == null && MonoSingleton<CameraController>.Instance != null) mainCamera = MonoSingleton<CameraController>.Instance.cam;
            foreach (var portal in FindObjectsOfType<Portal>())
                if (!portalComponents.Contains(portal)) portalComponents.Add(portal);
            // One render portal per displayed side.
            var sides = new List<NativePortal>();
            foreach (var portal in portalComponents)
            {
                if ((portal.renderSettings & PortalSideFlags.DisplayEnter) != 0)
                    sides.Add(new NativePortal { handle = new PortalHandle { instanceId = portal.GetInstanceID(), side = PortalSide.Front } });
                if (!portal.mirror && (portal.renderSettings & PortalSideFlags.DisplayExit) != 0)
                    sides.Add(new NativePortal { handle = new PortalHandle { instanceId = portal.GetInstanceID(), side = PortalSide.Back } });
            }
            Scene = new PortalScene
            {
                nativeScene = new NativePortalScene { valid = true, renderPortals = new NativeArray<NativePortal>(sides.ToArray(), Allocator.Persistent) },
            };
            render.Setup(Scene, mainCamera, portalCamera);
            initialized = true;
        }

        private void LateUpdate()
        {
            if (!initialized) return;
            // A portal-aware renderer that comes within 2 m of an entry gets its clone at the exit, once.
            foreach (var aware in FindObjectsOfType<PortalAwareRenderer>())
                foreach (var portal in portalComponents)
                    if (portal.isActiveAndEnabled && aware.GetComponent<Renderer>().bounds.SqrDistance(portal.entry.position) < 4f && cloned.Add((aware, portal)))
                        aware.CreateClone(portal);
            if (mainCamera != null) render.Render(mainCamera);
        }
    }

    public class PortalRenderV2
    {
        public PortalScene scene;
        public NativeArray<PortalRenderData> renderDatas;
        private Camera mainCam, portalCamera;
        private readonly List<Light> tempPortalLights = new List<Light>(), portalLights = new List<Light>();

        public void Setup(PortalScene scene, Camera mainCamera, Camera portalCamera)
        {
            this.scene = scene;
            mainCam = mainCamera;
            this.portalCamera = portalCamera;
        }

        // One view per render portal of the scene, seen from cam.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(Camera cam)
        {
            mainCam = cam;
            UpdatePortalLights();
            var count = scene != null && scene.nativeScene.valid ? scene.nativeScene.renderPortals.Length : 0;
            var datas = new PortalRenderData[count];
            for (var i = 0; i < count; i++) datas[i].handleIndex = i;
            renderDatas = new NativeArray<PortalRenderData>(datas, Allocator.Persistent);
        }

        // The lights that reach a portal end shine through it.
        private void UpdatePortalLights()
        {
            tempPortalLights.Clear();
            var manager = MonoSingleton<PortalManagerV2>.Instance;
            if (manager != null)
                foreach (var light in Object.FindObjectsOfType<Light>())
                    foreach (var portal in manager.portalComponents)
                        if (portal != null && portal.entry != null && portal.exit != null
                            && (Vector3.Distance(light.transform.position, portal.entry.position) < light.range
                                || Vector3.Distance(light.transform.position, portal.exit.position) < light.range))
                        {
                            tempPortalLights.Add(light);
                            break;
                        }
            portalLights.Clear();
            portalLights.AddRange(tempPortalLights);
        }
    }

    public class PortalRendererClone
    {
        public GameObject GameObject;
    }

    // A renderer that is drawn again on the far side of a portal: its clone, on the portal layer, is seen through the portal.
    public class PortalAwareRenderer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PortalRendererClone CreateClone(Portal portal)
        {
            var clone = new GameObject(name + " (portal clone)") { layer = 30 };
            clone.transform.SetPositionAndRotation(Portal.Travel(portal.entry, portal.exit, transform.position), Portal.Turn(portal.entry, portal.exit) * transform.rotation);
            clone.transform.localScale = transform.lossyScale;
            var filter = GetComponent<MeshFilter>();
            var source = GetComponent<MeshRenderer>();
            if (filter != null) clone.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            if (source != null) clone.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
            return new PortalRendererClone { GameObject = clone };
        }
    }
}

public struct PortalTraversal
{
    public Vector3 exitDirection;
}

public static class PortalPhysicsV2
{
    // A raycast that goes on through the portals: a ray into an end's quad (each end the render settings show) carries on
    // from the matching point at the other end, turned as the portal turns it, for the distance left; each crossing is reported.
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit,
        out PortalTraversal[] portals, out Vector3 endPoint, QueryTriggerInteraction triggerInteraction)
    {
        var crossed = new List<PortalTraversal>();
        var manager = MonoSingleton<PortalManagerV2>.Instance;
        direction = direction.normalized;
        while (true)
        {
            var any = Physics.Raycast(origin, direction, out hit, maxDistance, layerMask, triggerInteraction);
            var reach = any ? hit.distance : maxDistance;
            Transform from = null, to = null;
            if (manager != null)
                foreach (var portal in manager.portalComponents)
                {
                    if (!portal.isActiveAndEnabled || !(portal.shape is PlaneShape plane)) continue;
                    if ((portal.renderSettings & PortalSideFlags.DisplayEnter) != 0 && Through(portal.entry, plane, origin, direction, ref reach)) (from, to) = (portal.entry, portal.exit);
                    if ((portal.renderSettings & PortalSideFlags.DisplayExit) != 0 && Through(portal.exit, plane, origin, direction, ref reach)) (from, to) = (portal.exit, portal.entry);
                }
            if (from == null)
            {
                portals = crossed.ToArray();
                endPoint = any ? hit.point : origin + direction * maxDistance;
                return any;
            }
            origin = Portal.Travel(from, to, origin + direction * reach);
            direction = Portal.Turn(from, to) * direction;
            maxDistance -= reach;
            crossed.Add(new PortalTraversal { exitDirection = direction });
        }
    }

    // Whether the ray goes into the end's quad along its forward axis before reach; reach becomes the distance to it.
    private static bool Through(Transform end, PlaneShape plane, Vector3 origin, Vector3 direction, ref float reach)
    {
        var facing = Vector3.Dot(direction, end.forward);
        if (facing <= 0f) return false;
        var t = Vector3.Dot(end.position - origin, end.forward) / facing;
        var local = end.InverseTransformPoint(origin + direction * t);
        if (t <= 0f || t >= reach || Mathf.Abs(local.x) > plane.width / 2f || Mathf.Abs(local.y) > plane.height / 2f) return false;
        reach = t;
        return true;
    }
}
