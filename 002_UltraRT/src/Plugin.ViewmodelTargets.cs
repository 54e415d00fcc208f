using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Fields;
using UnityEngine;
using UnityEngine.Rendering;
using System.IO;
using Newtonsoft.Json;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    // --- Viewmodel block ---

    /// <summary>
    /// Screen rect in full res pixels covering the viewmodel's draws with an 8 pixel margin,
    /// tightened by the bounds the GPU measured on a recent frame.
    /// </summary>
    Rect ViewmodelRect(Camera hud, int w, int h)
    {
        if (_vmFullScreen) return new Rect(0, 0, w, h);
        var view = hud.worldToCameraMatrix;
        var proj = hud.projectionMatrix;
        var near = hud.nearClipPlane;
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        Renderer last = null;
        for (int di = 0; di < _vmDraws.Count; di++)
        {
            var dr = _vmDraws[di];
            if (dr.r == last) continue;
            last = dr.r;               // consecutive submeshes of one renderer share its bounds
            var b = dr.r.bounds;
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                    (i & 2) == 0 ? b.min.y : b.max.y,
                                    (i & 4) == 0 ? b.min.z : b.max.z);
                var v = view.MultiplyPoint3x4(p);
                // A corner behind the near plane is pulled onto it so that w stays positive;
                // otherwise the divide would mirror that point across the screen.
                if (-v.z < near) v.z = -near;
                var c = proj * new Vector4(v.x, v.y, v.z, 1);
                float sx = (c.x / c.w * 0.5f + 0.5f) * w;
                float sy = (c.y / c.w * 0.5f + 0.5f) * h;
                x0 = Mathf.Min(x0, sx); x1 = Mathf.Max(x1, sx);
                y0 = Mathf.Min(y0, sy); y1 = Mathf.Max(y1, sy);
            }
        }
        x0 = Mathf.Clamp(Mathf.Floor(x0 - 8), 0, w); x1 = Mathf.Clamp(Mathf.Ceil(x1 + 8), 0, w);
        y0 = Mathf.Clamp(Mathf.Floor(y0 - 8), 0, h); y1 = Mathf.Clamp(Mathf.Ceil(y1 + 8), 0, h);

        // Intersect with the half res bounds measured on the GPU within the last 8 frames,
        // padded more on a side that touched the dispatch edge without reaching the screen edge.
        if (_vmGpuBoundsValid && _vmFrame - _vmGpuBoundsFrame <= 8 && _vmGpuBounds.width > 0)
        {
            var r = _vmGpuBounds;            // received-space bounds, half res receiver
            var d = _vmGpuDispatch;
            // Rounded up to match the half res targets, so w = 1921 gives 961.
            int hw = (w + 1) / 2, hh = (h + 1) / 2;
            // A measured edge within one pixel of an inner dispatch edge may have been cut off by
            // the dispatch, so that side gets the wider pad.
            float padL = r.xMin <= d.xMin + 1 && d.xMin > 0 ? 160 : 64;
            float padT = r.yMin <= d.yMin + 1 && d.yMin > 0 ? 160 : 64;
            float padR = r.xMax >= d.xMax - 1 && d.xMax < hw ? 160 : 64;
            float padB = r.yMax >= d.yMax - 1 && d.yMax < hh ? 160 : 64;
            // Half res bounds are doubled into full res pixels. The result can only shrink the
            // projected rect, never grow it.
            x0 = Mathf.Max(x0, r.xMin * 2f - padL);
            x1 = Mathf.Min(x1, r.xMax * 2f + padR);
            y0 = Mathf.Max(y0, r.yMin * 2f - padT);
            y1 = Mathf.Min(y1, r.yMax * 2f + padB);
            x0 = Mathf.Clamp(Mathf.Floor(x0), 0, w); x1 = Mathf.Clamp(Mathf.Ceil(x1), 0, w);
            y0 = Mathf.Clamp(Mathf.Floor(y0), 0, h); y1 = Mathf.Clamp(Mathf.Ceil(y1), 0, h);
        }
        // The origin is rounded down to an even pixel so it falls on a half res pixel edge. For
        // example, x0 = 37 becomes 36, which is half res pixel 18.
        x0 -= x0 % 2; y0 -= y0 % 2;
        // With no draws, x0 clamps to w and x1 to 0, so the rect comes out empty. The negated test
        // also turns NaN bounds into an empty rect.
        if (!(x1 > x0) || !(y1 > y0)) return new Rect(0, 0, 0, 0);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Layers the viewmodel's light rays may hit: layer 13 plus the layer of the ground under the camera.
    /// </summary>
    int ViewmodelLightMask(Camera hud)
    {
        // A nonzero _vmLightMask overrides the raycast.
        if (_vmLightMask != 0) return _vmLightMask;
        // The ground under the player, with layers 7 and 6 remapped to 8 and 24.
        if (Physics.Raycast(hud.transform.position, Vector3.down, out var gh, 6f, ~(8192 | 4),
                QueryTriggerInteraction.Ignore))
            _vmGroundLayer = gh.collider.gameObject.layer switch { 7 => 8, 6 => 24, var l => l };
        // 8192 is 1 << 13. If the ray hits nothing within 6 units, the ground layer from an
        // earlier call is kept.
        return 8192 | (1 << _vmGroundLayer);
    }

    static void VmTex(ref RenderTexture rt, int w, int h, RenderTextureFormat f, string name, bool uav)
    {
        // A texture is reused only when width, height and format all match.
        if (rt != null && rt.width == w && rt.height == h && rt.format == f) return;
        if (rt != null) rt.Release();
        rt = new RenderTexture(w, h, 0, f, RenderTextureReadWrite.Linear)
        { enableRandomWrite = uav, filterMode = FilterMode.Point, name = name };
        rt.Create();
    }

    void EnsureViewmodelTargets(RenderTexture gameDepth)
    {
        int w = gameDepth.width, h = gameDepth.height;
        // A resized or new G buffer starts without contents or valid history.
        bool fresh = _vmGB0 == null || _vmGB0.width != w || _vmGB0.height != h;
        VmTex(ref _vmGB0, w, h, RenderTextureFormat.ARGB32, "UltraRT VM albedo", false);
        VmTex(ref _vmGB1, w, h, RenderTextureFormat.ARGBHalf, "UltraRT VM normal", false);
        VmTex(ref _vmGB2, w, h, RenderTextureFormat.ARGBHalf, "UltraRT VM position", false);
        VmTex(ref _vmGB3, w, h, RenderTextureFormat.RGB111110Float, "UltraRT VM emission", false);
        VmTex(ref _vmGB4, w, h, RenderTextureFormat.ARGBHalf, "UltraRT VM motion", false);

        // Depth buffer for the viewmodel pass, sized like the game's depth.
        if (_vmDepth == null || _vmDepth.width != w || _vmDepth.height != h)
        {
            if (_vmDepth != null) _vmDepth.Release();
            _vmDepth = new RenderTexture(w, h, 24, RenderTextureFormat.Depth) { name = "UltraRT VM depth" };
            _vmDepth.Create();
        }

        int hw = (w + 1) / 2, hh = (h + 1) / 2;
        VmTex(ref _vmRawLight, hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM light", true);
        VmTex(ref _vmRawDirect, hw, hh, RenderTextureFormat.RGHalf, "UltraRT VM direct", true);
        VmTex(ref _vmRawRefl, hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM reflection", true);
        VmTex(ref _vmRawGeo, hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM geo", true);
        for (int i = 0; i < 2; i++)
        {
            VmTex(ref _vmHLight[i], hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM light history", true);
            VmTex(ref _vmHDirect[i], hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM direct history", true);
            VmTex(ref _vmHRefl[i], hw, hh, RenderTextureFormat.ARGBHalf, "UltraRT VM reflection history", true);
            VmTex(ref _vmHGeo[i], hw, hh, RenderTextureFormat.RGHalf, "UltraRT VM geo history", true);
        }

        if (fresh) { _vmNeedsClear = true; _vmHistValid = false; }

        // Slots 0 to 4 follow G buffers 0 to 4. They are refilled on every call because VmTex may
        // have replaced a texture.
        _vmMrt[0] = _vmGB0; _vmMrt[1] = _vmGB1; _vmMrt[2] = _vmGB2; _vmMrt[3] = _vmGB3; _vmMrt[4] = _vmGB4;
    }
}
