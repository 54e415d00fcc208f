// Stand-in for Unity's Graphics and GL (UnityEngine): command buffers run at once, blits and copies move the pixels the stand-in keeps, nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();

        // A material pass would draw with a shader, which the stand-in does not run: the destination is left without content.
        public static void Blit(Texture source, RenderTexture dest) => dest?.CopyFrom(source);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { if (dest) dest.pixels = null; }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => dest?.CopyFrom(source, scale, offset);

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (!src || !dst) return;
            if (src.width != dst.width || src.height != dst.height) { Debug.LogError($"Graphics.CopyTexture called with mismatching sizes ({src.width}x{src.height} to {dst.width}x{dst.height})"); return; }
            dst.pixels = (Color[])src.pixels?.Clone();
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { if (srcMip == 0 && dstMip == 0) CopyTexture(src, dst); }
    }

    public static class GL
    {
        // OpenGL-style projection to the device's: D3D depth range 0..1, reversed Z, Y flipped when rendering into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            for (int c = 0; c < 4; c++)
            {
                float z = proj[2, c], w = proj[3, c];
                proj[2, c] = SystemInfo.usesReversedZBuffer ? -0.5f * z + 0.5f * w : 0.5f * z + 0.5f * w;
                if (renderIntoTexture) proj[1, c] = -proj[1, c];
            }
            return proj;
        }
    }
}
