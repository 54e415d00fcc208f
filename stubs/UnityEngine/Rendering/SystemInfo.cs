// Stand-in for Unity's device and settings queries (UnityEngine): SystemInfo (a ray-tracing DX12 device unless the host says otherwise), QualitySettings, HDROutputSettings, RenderSettings, Skybox.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    [System.Flags] public enum HDRDisplaySupportFlags { None = 0, Supported = 1, RuntimeSwitchable = 2, AutomaticTonemapping = 4 }
    public enum ColorGamut { sRGB, Rec709, Rec2020, DisplayP3, HDR10, DolbyHDR, P3D65G22 }

    public static class SystemInfo
    {
        public static bool supportsRayTracing => StandInHost.SupportsRayTracing;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D12;
        public static string graphicsDeviceName => supportsRayTracing ? "NVIDIA GeForce RTX 4070" : "NVIDIA GeForce GTX 1060 6GB"; // a card without DXR when the host says so
        public static string graphicsDeviceVendor => "NVIDIA";
        public static string graphicsDeviceVersion => "Direct3D 12 [level 12.1]";
        public static bool usesReversedZBuffer => true;
        public static bool graphicsUVStartsAtTop => true;
        public static bool supportsAsyncGPUReadback => true;
        public static HDRDisplaySupportFlags hdrDisplaySupportFlags => HDRDisplaySupportFlags.None; // the host has no HDR display
        /// <summary>
        /// Every format counts as supported here. Unity answers for each format according to the
        /// actual graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static GraphicsFormat GetGraphicsFormat(DefaultFormat format) => format == DefaultFormat.HDR ? GraphicsFormat.B10G11R11_UFloatPack32 : GraphicsFormat.R8G8B8A8_SRGB;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// This is fixed to Linear. Unity reports the colour space chosen in the project's player
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public sealed class HDROutputSettings
    {
        public static HDROutputSettings main { get; } = new();
        public static HDROutputSettings[] displays { get; } = { main };
        public bool available => false; // no HDR display on the host
        public bool active => false;
        public ColorGamut displayColorGamut => ColorGamut.sRGB;
        public GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public float paperWhiteNits => 160f;
        public int maxToneMapLuminance => 80;
        public int maxFullFrameToneMapLuminance => 80;
        public int minToneMapLuminance => 0;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientEquatorColor { get; set; } = new(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new(0.047f, 0.043f, 0.035f, 1f);
        public static Material skybox { get; set; }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }
}
