using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UltraRT;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UltraRT
{
    /// <summary>Every transparent rendering category.</summary>
    internal enum TransparentKind
    {
        /// <summary>Not a renderable transparent/translucent surface.</summary>
        None,

        /// <summary>Transparent glass and ice.</summary>
        Glass,

        /// <summary>Translucent water (the PSX/Water shader and Master water bodies).</summary>
        Water,

        /// <summary>Blood and Mulch liquids.</summary>
        Blood,
    }

    /// <summary>
    /// Classification of transparent/translucent materials: glass, ice, blood/Mulch liquids
    /// (PSX/Water shader or ULTRAKILL/Master) and transparent water. Shader, keyword and name based.
    /// </summary>
    internal static class TransparentClassifier
    {
        /// <summary>The PSX/Water shader name.</summary>
        public const string PsxWater = "psx/water";

        /// <summary>
        /// IgnoreCase also applies to the [A-Z] lookahead, so any following letter rejects the
        /// match: "Sea_Floor" and "Water2" match, while "Seaweed", "Waterfall" and "DeepWater"
        /// don't.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WaterName =
            new System.Text.RegularExpressions.Regex(@"(^|[\s_])(Water|Sea)(?![A-Z])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Mulch counts as blood liquid; splats, sprays, drops, decals and stains don't.
        private static readonly System.Text.RegularExpressions.Regex BloodLiquidName =
            new System.Text.RegularExpressions.Regex("^Mulch|Blood(?!Splat|Spray|Drop|Decal|Stain)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Shields, ghost fx, succulents, splash effects and emissive lights.
        private static readonly System.Text.RegularExpressions.Regex Excluded =
            new System.Text.RegularExpressions.Regex("ForceField|Ghost|Succulent|Splash|Metal Light",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static readonly System.Collections.Generic.Dictionary<Material, TransparentKind> Cache =
            new System.Collections.Generic.Dictionary<Material, TransparentKind>();

        /// <summary>The transparent rendering category of a material (cached per material).</summary>
        public static TransparentKind Of(Material m)
        {
            if (m == null)
                return TransparentKind.None;
            // The first result is kept for the material's lifetime, so later keyword or property
            // changes on that material don't reclassify it.
            if (Cache.TryGetValue(m, out TransparentKind kind)) return kind;
            // The whole cache is dropped at once to bound its size; every material is then
            // classified again on its next lookup.
            if (Cache.Count > 20000) Cache.Clear();
            return Cache[m] = Classify(m);
        }

        private static TransparentKind Classify(Material m)
        {
            if (m.shader == null)
                return TransparentKind.None;
            // Exact, case-sensitive name; this path skips the transparency and blend checks that
            // Master materials get.
            if (m.shader.name == PsxWater)
            {
                string psxName = MaterialClassifier.CleanName(m);
                if (Excluded.IsMatch(psxName))
                    return TransparentKind.None;
                return BloodLiquidName.IsMatch(psxName) ? TransparentKind.Blood : TransparentKind.Water;
            }
            if (m.shader.name != "ULTRAKILL/Master")
                return TransparentKind.None;
            if (!m.IsKeywordEnabled("TRANSPARENCY"))
                return TransparentKind.None;
            // Materials without _BlendMode pass; with it, only blend mode 2 is kept. Rounding
            // absorbs float error such as 1.9999.
            if (m.HasProperty("_BlendMode") && Mathf.RoundToInt(m.GetFloat("_BlendMode")) != 2)
                return TransparentKind.None;
            if (m.IsKeywordEnabled("DISTANCE_FADE") || m.IsKeywordEnabled("LIMBO_WALLS") || m.IsKeywordEnabled("ENEMY"))
                return TransparentKind.None;
            string name = MaterialClassifier.CleanName(m);
            if (Excluded.IsMatch(name))
                return TransparentKind.None;
            // -1 when the property is missing, which never equals 13 or 3.
            int surfaceType = m.HasProperty("_SurfaceType") ? Mathf.RoundToInt(m.GetFloat("_SurfaceType")) : -1;
            // Water: the name must match, and either surface type 13 or the plain name "Water".
            if (WaterName.IsMatch(name) && (surfaceType == 13 || name.Equals("Water", System.StringComparison.OrdinalIgnoreCase)))
                return TransparentKind.Water;
            // Order matters: water is tested first, so a type 13 "Blood Water" is Water, and blood
            // before glass, so "Blood Glass" is Blood.
            if (BloodLiquidName.IsMatch(name))
                return TransparentKind.Blood;
            if (name.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return TransparentKind.Glass;
            return (surfaceType == 3 && name.StartsWith("Ice", System.StringComparison.OrdinalIgnoreCase))
                ? TransparentKind.Glass : TransparentKind.None;
        }

        /// <summary>
        /// True for ice glass (surface type 3, name starting with "Ice"); kept separate from Of
        /// because frost only changes the overlay weight, it is not a kind of its own.
        /// </summary>
        public static bool Frosted(Material m)
        {
            // Requires Of to be Glass, so an ice-named material classified as water isn't frosted.
            return Of(m) == TransparentKind.Glass
                && m.HasProperty("_SurfaceType") && Mathf.RoundToInt(m.GetFloat("_SurfaceType")) == 3
                && MaterialClassifier.CleanName(m).StartsWith("Ice", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The material parameters of a transparent kind: water is a wet surface, blood and glass
        /// are glass surfaces, each with its configured F0.
        /// </summary>
        public static MaterialParams Params(TransparentKind kind, TransparentSettings s)
        {
            switch (kind)
            {
                case TransparentKind.Blood:
                    return MaterialParams.Spec(SurfaceClass.Glass, 0f, 0f, s.bloodF0, 1f, "transparent blood");
                case TransparentKind.Water:
                    return MaterialParams.Spec(SurfaceClass.Wet, 0f, 0f, s.waterF0, 1f, "transparent water");
                default:
                    return MaterialParams.Spec(SurfaceClass.Glass, 0f, 0f, s.glassF0, 1f, "transparent glass");
            }
        }
    }

    /// <summary>
    /// Transparent surface overlays. For every renderer whose last material is transparent, one
    /// shared overlay material per source material is appended as an extra material slot, set up
    /// with the surface's kind, F0, weight, culling, displacement and limbo fade.
    ///
    /// SetFlatFade pins the dither textures of the attached renderers' fading materials to one
    /// constant texture (on) and restores the saved originals (off).
    /// </summary>
    internal sealed class TransparentOverlays : System.IDisposable
    {
        private readonly Shader _shader;
        private readonly TransparentSettings _settings;

        /// <summary>Overlay material per source material, shared by all its renderers.</summary>
        private readonly System.Collections.Generic.Dictionary<Material, Material> _materials =
            new System.Collections.Generic.Dictionary<Material, Material>();

        /// <summary>Renderers that received an overlay, with their original materials.</summary>
        private readonly System.Collections.Generic.List<(Renderer r, Material[] original, Material overlay)> _attached =
            new System.Collections.Generic.List<(Renderer, Material[], Material)>();

        public TransparentOverlays(Shader shader, TransparentSettings settings)
        {
            _shader = shader;
            _settings = settings;
        }

        public int Count => _attached.Count;
        /// <summary>
        /// When false, Attach adds nothing.
        /// </summary>
        public bool Available => _shader != null && _shader.isSupported;
        public int FadeCount => _fades.Count;

        // Dither value of the flat texture (scaled by 1/sqrt(2) when written).
        public const float FlatFadeN = 1000f;

        // Constant 4x4 texture that replaces the pinned dither textures.
        private static Texture2D _flatDither;

        private static Texture2D FlatDither()
        {
            if (_flatDither != null) return _flatDither;
            // 1000 / sqrt(2) is about 707.1, which half precision stores as 707.0 (its step
            // between 512 and 1024 is 0.5).
            float value = FlatFadeN / Mathf.Sqrt(2f);
            // Linear, without mips; the flag keeps it from being unloaded as unused. It is static
            // and shared by all instances, and Dispose never destroys it.
            _flatDither = new Texture2D(4, 4, TextureFormat.RGBAHalf, false, true)
            { name = "UltraRT no fade dither", filterMode = FilterMode.Point, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(value, value, 0f, 1f);
            _flatDither.SetPixels(px);
            // The CPU copy is released, so SetPixels can't be called on this texture again; a
            // destroyed texture is rebuilt through the null check above.
            _flatDither.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _flatDither;
        }

        // Pinned materials: dither property name and original texture.
        private bool _flatFade;
        private readonly System.Collections.Generic.Dictionary<Material, (string label, Texture tex)> _fades =
            new System.Collections.Generic.Dictionary<Material, (string, Texture)>();
        // Throttle: the pin sweep re-scans every attached renderer, too costly per frame.
        private int _fadeScanFrame = -1000;

        /// <summary>
        /// On: pin the dither textures of the attached renderers' materials (overlays with limbo
        /// fade and limbo-water-fade surfaces) to the flat texture, re-sweeping at most every 30
        /// frames. Off: restore the saved textures.
        /// </summary>
        public void SetFlatFade(bool on)
        {
            if (!on)
            {
                // Restoring only when on leaves _fades untouched by repeated off calls.
                if (_flatFade) RestoreFades();
                _flatFade = false;
                return;
            }
            // While on, calls within 30 frames of the last sweep return early, so renderers
            // attached in between are pinned on a later sweep.
            if (_flatFade && Time.frameCount - _fadeScanFrame < 30) return;
            _flatFade = true;
            _fadeScanFrame = Time.frameCount;
            var dither = FlatDither();
            foreach (var (r, _, _) in _attached)
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Overlays are pinned through _FadeDither only when _LimboFade is set; source
                    // materials are pinned through _DitherTexture only with LIMBO_WATER_FADE.
                    string dp = IsOverlay(m)
                        ? (m.HasProperty("_LimboFade") && m.GetFloat("_LimboFade") > 0.5f ? "_FadeDither" : null)
                        : m.IsKeywordEnabled("LIMBO_WATER_FADE") && m.HasProperty("_DitherTexture") ? "_DitherTexture" : null;
                    if (dp == null) continue;
                    var tex = m.GetTexture(dp);
                    // Skipping an already pinned texture keeps the saved original intact;
                    // overwriting it with the flat texture would make RestoreFades put the flat
                    // texture back.
                    if (tex == dither) continue;
                    _fades[m] = (dp, tex);
                    // These are shared materials, so the pin shows on every renderer using them,
                    // attached or not.
                    m.SetTexture(dp, dither);
                }
            }
        }

        private void RestoreFades()
        {
            // Destroyed materials are skipped by Unity's null check; Clear drops their entries.
            foreach (var kv in _fades)
                if (kv.Key != null) kv.Key.SetTexture(kv.Value.label, kv.Value.tex);
            _fades.Clear();
        }

        /// <summary>Attach an overlay for a renderer's last transparent material, if any.</summary>
        public bool Attach(Renderer r)
        {
            if (!Available || r == null) return false;
            var mats = r.sharedMaterials;
            if (mats.Length == 0) return false;
            var last = mats[mats.Length - 1];
            // Already carries an overlay: track it again if the slot below it is transparent.
            if (IsOverlay(last))
            {
                // The overlay slot is left out of the saved original so Dispose can restore the
                // array without it. This overlay is not added to _materials, so Dispose never
                // destroys it.
                if (mats.Length < 2 || TransparentClassifier.Of(mats[mats.Length - 2]) == TransparentKind.None)
                    return false;
                var orig = new Material[mats.Length - 1];
                System.Array.Copy(mats, orig, orig.Length);
                _attached.Add((r, orig, last));
                return true;
            }
            var m = mats[mats.Length - 1];
            var kind = TransparentClassifier.Of(m);
            if (kind == TransparentKind.None)
                return false;
            var mr = r as MeshRenderer;
            var mf = r.GetComponent<MeshFilter>();
            // More submeshes than materials: the extra slot would draw another submesh, not the
            // transparent one.
            if (mr != null && !r.isPartOfStaticBatch && mf != null && mf.sharedMesh != null
                && mf.sharedMesh.subMeshCount > mats.Length)
                return false;
            // Overlays are built once per source material, so values read here, including
            // settings, are fixed for later renderers that share it.
            if (!_materials.TryGetValue(m, out var overlay))
            {
                overlay = new Material(_shader)
                { name = m.name + " [UltraRT overlay]", renderQueue = m.renderQueue };
                if (m.HasProperty("_MainTex"))
                {
                    var tex = m.GetTexture("_MainTex");
                    // Only 2D textures are copied; scale and offset are copied regardless.
                    if (tex != null && tex.dimension == UnityEngine.Rendering.TextureDimension.Tex2D)
                        overlay.SetTexture("_MainTex", tex);
                    overlay.SetTextureScale("_MainTex", m.GetTextureScale("_MainTex"));
                    overlay.SetTextureOffset("_MainTex", m.GetTextureOffset("_MainTex"));
                }
                if (m.HasProperty("_Color"))
                    overlay.SetColor("_Color", m.GetColor("_Color"));
                overlay.SetFloat("_Opacity", m.HasProperty("_Opacity") ? m.GetFloat("_Opacity")
                    : m.HasProperty("_OpacScale") ? m.GetFloat("_OpacScale") : 1f);
                // Kind encoding: 0 glass, 1 water, 2 blood.
                overlay.SetFloat("_Kind", kind == TransparentKind.Blood ? 2f : kind == TransparentKind.Water ? 1f : 0f);
                overlay.SetFloat("_F0", kind == TransparentKind.Blood ? _settings.bloodF0
                    : kind == TransparentKind.Water ? _settings.waterF0 : _settings.glassF0);
                // Water and non-frosted glass keep full weight.
                overlay.SetFloat("_Weight", kind == TransparentKind.Blood ? _settings.bloodWeight
                    : TransparentClassifier.Frosted(m) ? _settings.frostedWeight : 1f);
                // Fallback is Back culling (2).
                overlay.SetFloat("_CullMode", m.HasProperty("_CullMode") ? m.GetFloat("_CullMode") : (float)CullMode.Back);
                overlay.SetFloat("_Absorb", kind == TransparentKind.Blood ? _settings.bloodAbsorb : 0f);
                // Vertex displacement is copied when the source material displaces.
                CopyDisplacement(m, overlay);
                if (m.IsKeywordEnabled("LIMBO_WATER_FADE"))
                {
                    // Limbo water fade: the overlay fades with the source's clip range and dither texture.
                    overlay.SetFloat("_LimboFade", 1f);
                    overlay.SetFloat("_NearClip", m.HasProperty("_NearClip") ? m.GetFloat("_NearClip") : 0f);
                    overlay.SetFloat("_FarClip", m.HasProperty("_FarClip") ? m.GetFloat("_FarClip") : 1f);
                    var dither = m.HasProperty("_DitherTexture") ? m.GetTexture("_DitherTexture") : null;
                    if (dither != null && dither.dimension == UnityEngine.Rendering.TextureDimension.Tex2D)
                        overlay.SetTexture("_FadeDither", dither);
                }
                _materials[m] = overlay;
            }
            // Append the overlay as an extra material slot.
            var grown = new Material[mats.Length + 1];
            // sharedMaterials returns a copy, so the grown array has to be assigned back; mats
            // stays the unmodified original for Dispose.
            System.Array.Copy(mats, grown, mats.Length);
            grown[mats.Length] = overlay;
            r.sharedMaterials = grown;
            _attached.Add((r, mats, overlay));
            return true;
        }

        // Vertex displacement properties copied from a displacing source material.
        private static readonly string[] DisplaceFloats =
        {
            "_VertexMode", "_ReverseFlow", "_VertexNoiseScale", "_VColStrength",
            "_VertexNoiseSpeed", "_VertexNoiseAmplitude", "_LocalOffset", "_RecalculateNormals",
            "_NormalOffsetScale", "_PreventClipping",
        };
        private static readonly string[] DisplaceVectors = { "_FlowDirection", "_UVNoiseScale", "_UVNoiseSpeed" };

        private static void CopyDisplacement(Material src, Material overlay)
        {
            bool on = SceneProxies.HasDisplacement(src);
            overlay.SetFloat("_UltraRTDisplace", on ? 1f : 0f);
            if (!on) return;
            foreach (var n in DisplaceFloats)
                if (src.HasProperty(n)) overlay.SetFloat(n, src.GetFloat(n));
            foreach (var n in DisplaceVectors)
                if (src.HasProperty(n)) overlay.SetVector(n, src.GetVector(n));
            var noiseTex = src.HasProperty("_VertexNoiseTex") ? src.GetTexture("_VertexNoiseTex") : null;
            if (noiseTex != null && noiseTex.dimension == UnityEngine.Rendering.TextureDimension.Tex2D)
                overlay.SetTexture("_VertexNoiseTex", noiseTex);
        }

        /// <summary>True if a material is one of our overlays.</summary>
        public static bool IsOverlay(Material m) => m != null && m.shader != null && m.shader.name == "UltraRT/TransparentOverlay";

        /// <summary>Detach all overlays again (restores the original arrays) and forget them.</summary>
        public void Dispose()
        {
            foreach (var (r, original, overlay) in _attached)
            {
                if (r == null) continue;
                var now = r.sharedMaterials;
                // An exact restore is possible only when the array still ends in this overlay and
                // has grown by exactly one slot; otherwise every material using the overlay shader
                // is stripped.
                if (now.Length == original.Length + 1 && now[now.Length - 1] == overlay)
                    r.sharedMaterials = original; // ours last: exact restore
                else if (now.Any(IsOverlay))
                    r.sharedMaterials = now.Where(m => !IsOverlay(m)).ToArray(); // our overlays only, keep the rest
            }
            _attached.Clear();
            // Fades are restored before the overlay materials are destroyed, because pinned
            // overlays hold the flat texture in _FadeDither and are restored through the same
            // entries.
            RestoreFades();
            _flatFade = false;
            foreach (var m in _materials.Values)
                if (m != null) Object.Destroy(m);
            _materials.Clear();
        }
    }

    /// <summary>
    /// On Direct3D 12, loads the mod's native library and runs its BLAS scratch patch export.
    /// </summary>
    internal static class UnityBlasPatch
    {
        /// <summary>-ultrart-noblaspatch switches the native half off.</summary>
        public static bool Enabled = true;

        /// <summary>Loads the native dll and runs its patch export; never throws; returns a status line.</summary>
        public static string Apply(string nativeDllPath)
        {
            if (!Enabled) return "off (-ultrart-noblaspatch)";
            try
            {
                if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D12)
                    return $"not needed ({UnityEngine.SystemInfo.graphicsDeviceType})";
                if (!System.IO.File.Exists(nativeDllPath))
                    return "not applied: " + nativeDllPath + " not found";
                // A full path makes LoadLibrary load this file rather than one found through the
                // DLL search order. Nothing here frees the module, so the function pointers stay
                // valid.
                var module = LoadLibraryW(System.IO.Path.GetFullPath(nativeDllPath));
                if (module == System.IntPtr.Zero)
                    return $"not applied: LoadLibrary failed ({Marshal.GetLastWin32Error()})";
                var fnPtr = GetProcAddress(module, "UltraRT_PatchBlasScratch");
                var statusPtr = GetProcAddress(module, "UltraRT_PatchBlasScratchStatus");
                if (fnPtr == System.IntPtr.Zero || statusPtr == System.IntPtr.Zero)
                    return "not applied: UltraRT.Native.dll has no patch export (older build)";
                int hooks = Marshal.GetDelegateForFunctionPointer<IntFn>(fnPtr)();
                // The status text is copied into a managed string; a null pointer yields "".
                string detail = Marshal.PtrToStringAnsi(Marshal.GetDelegateForFunctionPointer<PtrFn>(statusPtr)()) ?? "";
                // A zero hook count marks the status line as failed.
                return (hooks != 0 ? "" : "NOT APPLIED: ") + detail;
            }
            catch (System.Exception e)
            {
                // Any failure becomes a status line so plugin startup continues.
                return "not applied: " + e.GetType().Name + ": " + e.Message;
            }
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern System.IntPtr LoadLibraryW(string path);
        /// <summary>
        /// GetProcAddress exists only in an ANSI form, hence ExactSpelling with Ansi names.
        /// </summary>
        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern System.IntPtr GetProcAddress(System.IntPtr module, string name);
        /// <summary>
        /// Cdecl must match the native exports' calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IntFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate System.IntPtr PtrFn();
    }

    /// <summary>Fullscreen/post effect settings and the command line flags that drive them.</summary>
    public sealed class VfxSettings
    {
        // Command-line strengths are multipliers over these defaults.
        public const float HeatAmplitudeDefault = 0.004f;
        public const float ShockAmplitudeDefault = 0.3f;

        public int debugView = 0;

        /// <summary>Reads the -ultrart-* effect flags from the command line.</summary>
        public void ParseArgs()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = 0;
            // Next consumes the value token so it isn't read as a flag again; at the end of args
            // it returns null and leaves i unchanged.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // Invariant culture: "1.5" parses, "1,5" doesn't. An unparsable value still consumes
            // its token and yields the fallback.
            float F(float fallback) => float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;
            bool On()
            {
                // A missing value counts as on, and the next token is taken as the value even when
                // it is another flag: "-ultrart-bloom -ultrart-vfx" enables bloom and skips
                // -ultrart-vfx.
                string v = (Next() ?? "").ToLowerInvariant();
                return v != "off" && v != "0" && v != "false";
            }
            for (; i < args.Length; i++)
            {
                // Flags are matched case-insensitively; unknown tokens, including the executable
                // path, are ignored.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-vfx": enabled = On(); break;
                    case "-ultrart-bloom": bloom = On(); break;
                    // Unlike the haze and shockwave strengths, this is absolute; a bad value keeps
                    // the current strength.
                    case "-ultrart-bloom-strength": bloomStrength = F(bloomStrength); break;
                    case "-ultrart-heathaze": heatHaze = On(); break;
                    // A multiplier: 2 gives 0.008, and an unparsable value gives 1, the default
                    // 0.004.
                    case "-ultrart-heathaze-strength": heatAmplitude = HeatAmplitudeDefault * F(1f); break;
                    case "-ultrart-shockwaves": shockwaves = On(); break;
                    case "-ultrart-shockwave-strength": shockAmplitude = ShockAmplitudeDefault * F(1f); break;
                    case "-ultrart-underwater": underwater = On(); break;
                    case "-ultrart-debris-glow": debrisGlow = On(); break;
                }
            }
        }

        public override string ToString()
        {
            // Invariant formatting keeps '.' as the decimal separator regardless of system locale.
            return System.FormattableString.Invariant(
                $"{(enabled ? "on" : "off")}: bloom {(bloom ? "on" : "off")} x{bloomStrength}, heat haze {(heatHaze ? "on" : "off")}, shockwaves {(shockwaves ? "on" : "off")}, underwater {(underwater ? "on" : "off")}");
        }

        public bool enabled = true;

        public bool bloom = true;

        public float bloomStrength = 0.5f;

        public float bloomExcess = 0.35f;

        public float bloomEmission = 0.35f;

        public float bloomEmissionLo = 0.55f;
        public float bloomEmissionHi = 1f;

        public float bloomEffects = 0.6f;
        public float bloomEffectsLo = 0.6f;
        public float bloomEffectsHi = 0.95f;

        public float bloomClamp = 6f;

        public float bloomMaxAdd = 0.25f;
        public float bloomProtect = 0.8f;

        public int bloomMips = 6;
        public float bloomSpread = 0.55f;

        public bool heatHaze = true;

        public float heatAmplitude = 0.004f;

        public float heatFrequency = 0.14f;
        public float heatRise = 1.2f;

        public float heatHeight = 8f;

        public float heatRange = 80f;
        public float fireRadiusScale = 2.2f;

        public float fireRadiusMax = 3f;

        public float heatMaxOffset = 0.006f;

        public bool shockwaves = true;

        public float shockAmplitude = 0.3f;

        public float shockThickness = 0.03f;
        public float shockRadius = 1.7f;
        public float shockLife = 0.6f;

        public bool debrisGlow = true;

        public float debrisIntensity = 3f;

        public float debrisCoolTime = 0.7f;

        // Underwater look while the camera is submerged.
        public bool underwater = true;
        public float waterWobble = 0.0012f;
        public float waterFog = 0.012f;
        public float waterDarken = 0.03f;
        public float waterFogLight = 0.6f;
        public float waterDeepFloor = 0.5f;
        public float waterShafts = 0.6f;
        public float waterCaustics = 0.5f;
        public float waterPatternSize = 9f;
        public float waterShaftDistance = 24f;
    }
}
