using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraRT;

/// <summary>
/// Representative color of a texture: scaled to at most 256x256 on the GPU, read back and averaged
/// once, then cached (the cache is cleared once it holds more than 256 entries).
/// </summary>
internal static class TextureMean
{
    private static readonly Dictionary<Texture, Color> Cache = new();

    public static Color Of(Texture tex)
    {
        // Null is not cached.
        if (tex == null) return Color.white;
        if (Cache.TryGetValue(tex, out var c)) return c;
        // The whole cache is dropped at once, so it can hold 257 entries before clearing.
        if (Cache.Count > 256) Cache.Clear();
        // 1024x512 becomes 256x256; the minimum of 1 keeps the target valid.
        int w = Mathf.Clamp(tex.width, 1, 256), h = Mathf.Clamp(tex.height, 1, 256);
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var prev = RenderTexture.active;
        Texture2D readback = null;
        try
        {
            // Blit scales the texture into the small target.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            // A linear texture, so the bytes read back are not converted.
            readback = new Texture2D(w, h, TextureFormat.RGBA32, false, true); // linear
            readback.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            var px = readback.GetPixels32();
            double r = 0, g = 0, b = 0, a = 0;
            foreach (var px32 in px) { r += px32.r; g += px32.g; b += px32.b; a += px32.a; }
            // Byte sums are divided by pixel count times 255 to give 0..1. A 256x256 target
            // divides by 65536 × 255.
            double n = px.Length * 255.0;
            c = new Color((float)(r / n), (float)(g / n), (float)(b / n), (float)(a / n));
        }
        catch (Exception) { c = Color.white; } // not readable / unsupported: neutral
        finally
        {
            // The previously active target is restored even when reading fails.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            if (readback != null) UnityEngine.Object.Destroy(readback);
        }
        Cache[tex] = c;
        return c;
    }
}
