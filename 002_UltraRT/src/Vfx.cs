/*
 * Screen-space post effects are recorded into a CommandBuffer from settings and per-frame input.
 * Heat boxes, heat points and shocks are queued on the CPU between frames. Heat stays until
 * ClearHeat or Reset. Shocks stay until Execute finds them past shockLife. Wanted decides whether
 * a frame needs any work. Execute first snapshots the target into _scene, then uploads camera,
 * heat, shock, water and bloom constants to the material. If bloom is on, it runs a prefilter,
 * downsample and upsample chain over _mips. Finally it draws one composite pass (3, 4 or 5) back
 * into the target. The Ensure methods allocate or reuse textures matched to a size or target, and
 * Dispose releases them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// Screen-space post effects: bloom, distortion heat haze, underwater,
    /// shockwaves (and the debug visualizations for each).
    internal sealed class Vfx : IDisposable
    {
        /// <summary>
        /// Execute and Wanted read this field on every call, so a swapped instance takes effect on
        /// the next frame.
        /// </summary>
        public VfxSettings Settings;

        /// <summary>
        /// Property IDs are hashed once per type, and the strings must match the names declared in
        /// the shader.
        /// </summary>
        private static readonly int IdScene = Shader.PropertyToID("_VfxScene");
        private static readonly int IdPre = Shader.PropertyToID("_VfxPre");
        private static readonly int IdLate = Shader.PropertyToID("_VfxLate");
        private static readonly int IdHdr = Shader.PropertyToID("_VfxHdr");
        private static readonly int IdSrc = Shader.PropertyToID("_VfxSrc");
        private static readonly int IdBloom = Shader.PropertyToID("_VfxBloom");
        private static readonly int IdNoise = Shader.PropertyToID("_VfxNoise");
        private static readonly int IdSrcTexel = Shader.PropertyToID("_VfxSrcTexel");
        private static readonly int IdBloomParams = Shader.PropertyToID("_VfxBloomParams");
        private static readonly int IdBloomParams2 = Shader.PropertyToID("_VfxBloomParams2");
        private static readonly int IdHdrScale = Shader.PropertyToID("_VfxHdrScale");
        private static readonly int IdCamPos = Shader.PropertyToID("_VfxCamPos");
        private static readonly int IdRayX = Shader.PropertyToID("_VfxRayX");
        private static readonly int IdRayY = Shader.PropertyToID("_VfxRayY");
        private static readonly int IdRayZ = Shader.PropertyToID("_VfxRayZ");
        private static readonly int IdViewProj = Shader.PropertyToID("_VfxViewProj");
        private static readonly int IdProj = Shader.PropertyToID("_VfxProj");
        private static readonly int IdCounts = Shader.PropertyToID("_VfxCounts");
        private static readonly int IdBoxMin = Shader.PropertyToID("_VfxHeatBoxMin");
        private static readonly int IdBoxMax = Shader.PropertyToID("_VfxHeatBoxMax");
        private static readonly int IdPoints = Shader.PropertyToID("_VfxHeatPoints");
        private static readonly int IdHeat = Shader.PropertyToID("_VfxHeat");
        private static readonly int IdShock = Shader.PropertyToID("_VfxShock");
        private static readonly int IdShockP = Shader.PropertyToID("_VfxShockP");
        private static readonly int IdWater = Shader.PropertyToID("_VfxWater");
        private static readonly int IdWaterColor = Shader.PropertyToID("_VfxWaterColor");
        private static readonly int IdWaterLight = Shader.PropertyToID("_VfxWaterLight");
        private static readonly int IdWaterParams = Shader.PropertyToID("_VfxWaterParams");
        private static readonly int IdWaterFog = Shader.PropertyToID("_VfxWaterFog");
        private static readonly int IdDebug = Shader.PropertyToID("_VfxDebug");
        private static readonly int IdHdrFx = Shader.PropertyToID("_VfxHdrFx");
        private static readonly int IdHdrTop = Shader.PropertyToID("_VfxHdrTop");

        private readonly Material _mat;
        /// <summary>
        /// Bloom chain. Level 0 is half the target size, and each further level halves again.
        /// </summary>
        private readonly System.Collections.Generic.List<RenderTexture> _mips = new List<RenderTexture>();
        private RenderTexture _scene;   // snapshot of the frame ("backbuffer"), read during composite
        private RenderTexture _pre;     // pre-alpha scene snapshot
        private RenderTexture _hdr;     // HDR bloom source
        /// <summary>
        /// Allocated by EnsureHdrGain and released in Dispose. Execute binds whatever texture
        /// arrives in f.hdrGain, not this field.
        /// </summary>
        private RenderTexture _hdrGain;
        private Texture2D _noise;       // small tiling value-noise for heat-haze displacement
        /// <summary>
        /// Only the first _boxCount and _pointCount entries of the arrays below are meaningful.
        /// Later slots keep stale data, and Execute sends the counts alongside the arrays.
        /// </summary>
        private int _boxCount, _pointCount;
        /// <summary>
        /// These arrays are fixed at their maximum size because Unity fixes a material vector
        /// array's length at the first SetVectorArray call. The constructor makes that first call
        /// at full size.
        /// </summary>
        private readonly Vector4[] _boxMin = new Vector4[Vfx.MaxBoxes];
        private readonly Vector4[] _boxMax = new Vector4[Vfx.MaxBoxes];
        private readonly Vector4[] _points = new Vector4[Vfx.MaxPoints];
        /// <summary>
        /// These hold packed per-frame shock data that Execute rebuilds from _shocks: position plus
        /// radius, and amplitude plus thickness.
        /// </summary>
        private readonly Vector4[] _shock = new Vector4[Vfx.MaxShocks];
        private readonly Vector4[] _shockP = new Vector4[Vfx.MaxShocks];

        /// Cap on the heat boxes.
        public const int MaxBoxes = 8;
        /// <summary>
        /// Heat points past this cap are dropped without notice.
        /// </summary>
        public const int MaxPoints = 16;
        /// <summary>
        /// When this many shocks are queued, AddShock evicts the oldest one to make room.
        /// </summary>
        public const int MaxShocks = 8;

        public int HeatBoxes => _boxCount;
        public int HeatPoints => _pointCount;
        public int ActiveShocks => _shocks.Count;
        /// <summary>
        /// Set by each Execute. It is true when at least one heat box, heat point or shock was
        /// handed to the shader that frame.
        /// </summary>
        public bool WarpActive { get; private set; }
        /// <summary>
        /// Kept in insertion order with the oldest first, which is what lets AddShock evict with
        /// RemoveAt(0).
        /// </summary>
        private readonly List<Shock> _shocks = new List<Shock>();
        private struct Shock { public Vector3 Pos; public float Start, Size; }

        public Vfx(Shader shader, VfxSettings settings)
        {
            Settings = settings;
            _mat = new Material(shader) { name = "UltraRT Vfx", hideFlags = HideFlags.HideAndDontSave };
            _noise = MakeNoise(128);
            // Uploading the full-length arrays up front fixes the shader array sizes before any
            // frame sends partial counts.
            _mat.SetVectorArray(IdBoxMin, _boxMin);
            _mat.SetVectorArray(IdBoxMax, _boxMax);
            _mat.SetVectorArray(IdPoints, _points);
            _mat.SetVectorArray(IdShock, _shock);
            _mat.SetVectorArray(IdShockP, _shockP);
        }

        /// <summary>
        /// Each pixel blends a 16x16 random lattice for two independent channels, R and G. Because
        /// the lattice indices wrap, the texture tiles seamlessly. The fixed seed gives the same
        /// noise on every run.
        /// </summary>
        private static Texture2D MakeNoise(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGHalf, mipChain: true, linear: true)
            {
                name = "UltraRT Vfx Noise",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            // two channels of smooth value noise on a 16x16 lattice (exactly
            // periodic so the texture tiles), generated CPU-side
            System.Random rng = new System.Random(12345);
            // Indexed as [channel, x, y].
            float[,,] grid = new float[2, 16, 16];
            for (int c = 0; c < 2; c++)
            {
                for (int gy = 0; gy < 16; gy++)
                {
                    for (int gx = 0; gx < 16; gx++)
                    {
                        grid[c, gx, gy] = (float)rng.NextDouble();
                    }
                }
            }

            Color[] pixels = new Color[n * n];
            for (int py = 0; py < n; py++)
            {
                for (int px = 0; px < n; px++)
                {
                    // For example, with n = 128 and px = 100, fx = 12.5, so x0 = 12, x1 = 13 and
                    // tx = 0.5. With px = 127, fx = 15.875, so x0 = 15 and x1 wraps to 0.
                    float fx = (float)px / n * 16;
                    float fy = (float)py / n * 16;
                    int x0 = (int)fx, y0 = (int)fy;
                    int x1 = (x0 + 1) % 16, y1 = (y0 + 1) % 16;
                    float tx = fx - x0, ty = fy - y0;
                    // Smoothstep 3t² − 2t³ has zero slope at lattice points, which avoids visible
                    // creases along the grid lines.
                    tx = tx * tx * (3f - 2f * tx);
                    ty = ty * ty * (3f - 2f * ty);
                    float a = Mathf.Lerp(Mathf.Lerp(grid[0, x0, y0], grid[0, x1, y0], tx), Mathf.Lerp(grid[0, x0, y1], grid[0, x1, y1], tx), ty);
                    float b = Mathf.Lerp(Mathf.Lerp(grid[1, x0, y0], grid[1, x1, y0], tx), Mathf.Lerp(grid[1, x0, y1], grid[1, x1, y1], tx), ty);
                    pixels[py * n + px] = new Color(a, b, 0f, 1f);
                }
            }

            t.SetPixels(pixels);
            // This generates the mip chain for minified sampling and frees the CPU-side pixel
            // copy. After this the texture cannot be written with SetPixels again.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>
        /// Only the counts are reset and the arrays keep their old contents. Heat disappears until
        /// it is added again.
        /// </summary>
        public void ClearHeat()
        {
            _boxCount = 0;
            _pointCount = 0;
        }

        public void AddHeatBox(Bounds b, float strength)
        {
            if (_boxCount >= Vfx.MaxBoxes)
            {
                return;
            }

            // Boxes are raised from the box top to full column height here:
            // from `max.y - 0.1` up by `heatHeight`, min.w = volume strength.
            float floor = b.max.y;
            // For example, a box with max.y = 2 and heatHeight = 3 gives a column from y = 1.9 up
            // to y = 5. A heatHeight of 0.2 is raised to the 0.5 minimum, giving a top at 2.5.
            _boxMin[_boxCount] = new Vector4(b.min.x, floor - 0.1f, b.min.z, strength);
            // The w component is left unused at 0, and strength travels in min.w only.
            _boxMax[_boxCount] = new Vector4(b.max.x, floor + Mathf.Max(0.5f, Settings.heatHeight), b.max.z, 0f);
            _boxCount++;
        }

        public void AddHeatPoint(Vector3 centre, float radius)
        {
            if (_pointCount >= Vfx.MaxPoints)
            {
                return;
            }

            // For example, with radius 1, fireRadiusScale 2 and fireRadiusMax 3, size is 2 and the
            // centre is raised by 1.2. A radius of 0.1 with the same scale gives 0.2, which clamps
            // up to 0.4.
            float size = Mathf.Clamp(radius * Settings.fireRadiusScale, 0.4f, Settings.fireRadiusMax);
            // centre raised so the sphere covers the flame above its origin
            _points[_pointCount++] = new Vector4(centre.x, centre.y + 0.6f * size, centre.z, size);
        }

        /// <summary>
        /// The time argument must come from the same clock as VfxFrame.time, because Execute
        /// compares the two to age and expire shocks.
        /// </summary>
        public void AddShock(Vector3 pos, float size, float time)
        {
            // When shockwaves are off, the shock is discarded outright, not queued for later.
            if (!Settings.shockwaves)
            {
                return;
            }

            if (_shocks.Count >= Vfx.MaxShocks)
            {
                _shocks.RemoveAt(0);
            }

            // Size is clamped to 1–30. Execute scales it into the shock's radius and its
            // amplitude.
            _shocks.Add(new Shock { Pos = pos, Start = time, Size = Mathf.Clamp(size, 1f, 30f) });
        }

        /// <summary>
        /// Drops all queued shocks and heat in one call.
        /// </summary>
        public void Reset()
        {
            _shocks.Clear();
            ClearHeat();
        }

        public RenderTexture EnsureHdr(int w, int h)
        {
            // Reuses the texture only while its size still matches and it is still created.
            // Anything else frees and reallocates it.
            if (_hdr != null && _hdr.width == w && _hdr.height == h && _hdr.IsCreated())
            {
                return _hdr;
            }

            Release(ref _hdr);
            _hdr = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = "UltraRT Bloom Source",
                enableRandomWrite = true,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            _hdr.Create();
            return _hdr;
        }

        /// <summary>
        /// Returns a colour copy matched to the target's size and, when the target is a render
        /// texture, its format.
        /// </summary>
        public RenderTexture EnsurePre(Texture target)
        {
            EnsureCopy(ref _pre, target, "UltraRT Vfx PreAlpha");
            return _pre;
        }

        /// Allocates `rt` to match `target`'s size and (for render textures)
        /// format, so the target can be copied into it.
        private static void EnsureCopy(ref RenderTexture rt, Texture target, string name)
        {
            RenderTexture rtTarget = target as RenderTexture;
            // Format is compared only when the target is a RenderTexture. For other textures the
            // copy uses ARGB32, so only width and height decide reuse.
            if (rt != null && rt.width == target.width && rt.height == target.height
                && (rtTarget == null || rt.format == rtTarget.format) && rt.IsCreated())
            {
                return;
            }

            Release(ref rt);
            // copies must match the target's format, so take the whole descriptor
            var desc = rtTarget != null ? rtTarget.descriptor
                                        : new RenderTextureDescriptor(target.width, target.height, RenderTextureFormat.ARGB32, 0);
            // The copy keeps colour only: no depth, single-sample, no mips and no random write,
            // whatever the target's descriptor holds.
            desc.depthBufferBits = 0;
            desc.msaaSamples = 1;
            desc.enableRandomWrite = false;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;
            rt = new RenderTexture(desc)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            rt.Create();
        }

        private void EnsureMips(int w, int h, int count)
        {
            // Count is limited to 2–8 levels. For example, a 1920x1080 target with 8 levels gives
            // 960x540, 480x270, 240x135, 120x67, 60x33, 30x16, 15x8 and 7x4.
            count = Mathf.Clamp(count, 2, 8);
            int mw = Mathf.Max(1, w / 2), mh = Mathf.Max(1, h / 2);
            if (_mips.Count == count && _mips[0] != null && _mips[0].width == mw && _mips[0].height == mh && _mips[0].IsCreated())
            {
                return;
            }

            // The loop variable is copied to a local because a foreach variable cannot be passed
            // by ref.
            foreach (RenderTexture mip in _mips)
            {
                RenderTexture old = mip;
                Release(ref old);
            }

            _mips.Clear();
            // The 11-11-10 float format is used when supported because it is smaller and needs no
            // alpha. Otherwise the chain falls back to half-float RGBA.
            RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float) ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGBHalf;
            for (int i = 0; i < count; i++)
            {
                var rt = new RenderTexture(mw, mh, 0, fmt, RenderTextureReadWrite.Linear)
                {
                    name = $"UltraRT Bloom {i}",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                rt.Create();
                _mips.Add(rt);
                // The chain stops once either axis is 2 or less, so small targets end up with
                // fewer levels than requested.
                if (mw <= 2 || mh <= 2)
                {
                    break;
                }

                mw = Mathf.Max(1, mw / 2);
                mh = Mathf.Max(1, mh / 2);
            }
        }

        /// <summary>
        /// Frees the GPU memory, destroys the object and nulls the caller's field. The Ensure
        /// methods then see null and reallocate.
        /// </summary>
        private static void Release(ref RenderTexture rt)
        {
            if (rt == null)
            {
                return;
            }

            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        /// <summary>
        /// Returns true as soon as any effect has work this frame. Heat and shock checks use the
        /// queued counts, before Execute has filtered them.
        /// </summary>
        public bool Wanted(in VfxFrame f)
        {
            VfxSettings s = Settings;
            if (!s.enabled)
            {
                return false;
            }

            // the HDR late-copy and native paths run regardless of the
            // optional bloom/wet effects
            if (f.hdrGain != null)
            {
                return true;
            }

            if (f.native && f.hdrFx.x > 0f)
            {
                return true;
            }

            if (s.bloom && s.bloomStrength > 0f)
            {
                return true;
            }

            if (s.underwater && f.underwater)
            {
                return true;
            }

            if (s.heatHaze && (_boxCount > 0 || _pointCount > 0))
            {
                return true;
            }

            return s.shockwaves && _shocks.Count > 0;
        }

        public void Execute(CommandBuffer cmd, in VfxFrame f)
        {
            VfxSettings s = Settings;
            Camera cam = f.camera;
            Texture target = f.target;
            // The snapshot must match the target's size and format before the CopyTexture recorded
            // below.
            EnsureCopy(ref _scene, target, "UltraRT Vfx Scene");
            // Bloom additionally needs the pre-alpha image. Without f.pre, bloom stays off even
            // when it is enabled in settings.
            bool wantBloom = s.bloom && s.bloomStrength > 0f && f.pre != null;

            // expire shocks
            for (int i = _shocks.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps indices valid across RemoveAt. A shock whose start lies
                // after f.time is also dropped, so a clock that restarts does not leave it stuck.
                if (f.time - _shocks[i].Start > s.shockLife || f.time < _shocks[i].Start)
                {
                    _shocks.RemoveAt(i);
                }
            }

            // The w component carries the current time alongside the camera position.
            _mat.SetVector(IdCamPos, new Vector4(cam.transform.position.x, cam.transform.position.y, cam.transform.position.z, f.time));
            // Dividing the right and up axes by the projection scale means forward + ndc.x·RayX +
            // ndc.y·RayY is the world-space view ray through that screen point.
            _mat.SetVector(IdRayX, cam.transform.right / cam.projectionMatrix.m00);
            _mat.SetVector(IdRayY, cam.transform.up / cam.projectionMatrix.m11);
            _mat.SetVector(IdRayZ, cam.transform.forward);
            _mat.SetMatrix(IdViewProj, cam.projectionMatrix * cam.worldToCameraMatrix);
            // The z component is 2 / (m11 · height), the world size of one pixel at unit distance.
            // For example, a 60° vertical field of view (m11 ≈ 1.732) at 1080 pixels gives about
            // 0.00107. The max with 1 guards against a zero height.
            _mat.SetVector(IdProj, new Vector4(cam.projectionMatrix.m00, cam.projectionMatrix.m11, 2f / (cam.projectionMatrix.m11 * Mathf.Max(1, target.height)), 0f));
            _mat.SetTexture(IdNoise, _noise);
            _mat.SetFloat(IdDebug, s.debugView);

            // heat volumes
            int boxCount = s.heatHaze ? _boxCount : 0, pt = s.heatHaze ? _pointCount : 0;
            int shockCount = 0;
            if (s.shockwaves)
            {
                foreach (Shock sh in _shocks)
                {
                    // Age runs from 0 to 1 over shockLife. The 0.05 floor prevents division by
                    // zero when shockLife is 0.
                    float age = Mathf.Clamp01((f.time - sh.Start) / Mathf.Max(0.05f, s.shockLife));
                    // distance expands fast then slows; amplitude fades with age
                    float dist = sh.Size * s.shockRadius * (1f - Mathf.Pow(1f - age, 1.5f));
                    // For example, at age 0.5 the radius is about 0.65 of its final size and the
                    // amplitude is 0.25 × shockAmplitude × sqrt(Size/5). The last factor fades the
                    // shock in during the first 1/12 of its life.
                    float amp = s.shockAmplitude * Mathf.Sqrt(sh.Size / 5f) * (1f - age) * (1f - age) * Mathf.Clamp01(age * 12f);
                    _shock[shockCount] = new Vector4(sh.Pos.x, sh.Pos.y, sh.Pos.z, dist);
                    // Ring thickness starts at 0.25 and widens as the ring travels outward.
                    _shockP[shockCount] = new Vector4(amp, 0.25f + dist * s.shockThickness, 0f, 0f);
                    shockCount++;
                }
            }

            WarpActive = boxCount + pt + shockCount > 0;
            _mat.SetVector(IdCounts, new Vector4(boxCount, pt, shockCount, WarpActive ? 1f : 0f));
            // Arrays are re-uploaded only when something is active. Otherwise the old data
            // remains, but the count sent is 0.
            if (boxCount > 0)
            {
                _mat.SetVectorArray(IdBoxMin, _boxMin);
                _mat.SetVectorArray(IdBoxMax, _boxMax);
            }

            if (pt > 0)
            {
                _mat.SetVectorArray(IdPoints, _points);
            }

            if (shockCount > 0)
            {
                _mat.SetVectorArray(IdShock, _shock);
                _mat.SetVectorArray(IdShockP, _shockP);
            }

            _mat.SetVector(IdHeat, new Vector4(s.heatAmplitude, s.heatFrequency, s.heatRise, s.heatMaxOffset));

            bool underwaterOn = s.underwater && f.underwater;
            _mat.SetVector(IdWater, new Vector4(underwaterOn ? 1f : 0f, f.waterSurface, s.waterWobble, s.waterFog));
            _mat.SetVector(IdWaterColor, new Vector4(f.waterColor.r, f.waterColor.g, f.waterColor.b, s.waterDarken));
            // Falls back to straight up when the light direction is near zero, so a zero vector is
            // never normalized.
            Vector3 light = f.waterLightDir.sqrMagnitude > 1e-4f ? f.waterLightDir.normalized : Vector3.up;
            _mat.SetVector(IdWaterLight, new Vector4(light.x, light.y, light.z, s.waterShafts));
            // The z component is the reciprocal of the pattern size. The 0.5 floor caps it at 2.
            _mat.SetVector(IdWaterParams, new Vector4(s.waterCaustics, s.waterShaftDistance, 1f / Mathf.Max(0.5f, s.waterPatternSize), 0f));
            _mat.SetVector(IdWaterFog, new Vector4(Mathf.Max(0f, s.waterFogLight), Mathf.Clamp01(s.waterDeepFloor), 0f, 0f));
            // The copy is recorded before any pass, so the passes that write the target can still
            // read the unmodified frame through _VfxScene.
            cmd.CopyTexture(target, _scene);
            cmd.SetGlobalTexture(IdScene, _scene);
            // The x component is 0 whenever bloom is off. The w component is forced at least 0.001
            // above z, so the high bound is always strictly greater than the low one.
            _mat.SetVector(IdBloomParams, new Vector4(
                wantBloom ? Mathf.Max(0f, s.bloomStrength) : 0f,
                Mathf.Max(0f, s.bloomEffects), s.bloomEffectsLo, Mathf.Max(s.bloomEffectsHi, s.bloomEffectsLo + 0.001f)));
            _mat.SetVector(IdBloomParams2, new Vector4(
                f.hdr != null ? 1f : 0f, Mathf.Max(0.1f, s.bloomClamp),
                Mathf.Max(0f, s.bloomMaxAdd), Mathf.Clamp01(s.bloomProtect)));
            _mat.SetVector(IdHdrScale, new Vector4(f.hdrScale.x, f.hdrScale.y, 0f, 0f));

            // When both apply, the native path takes priority over the late-copy path in the
            // composite below.
            bool lateCopy = f.hdrGain != null && f.pre != null;
            bool nativeCopy = f.native && f.pre != null;
            if (wantBloom || lateCopy || nativeCopy)
            {
                cmd.SetGlobalTexture(IdPre, f.pre);
                // the late backbuffer: the pre-haze image when present,
                // else the frame snapshot
                cmd.SetGlobalTexture(IdLate, f.preHaze != null ? (Texture)f.preHaze : _scene);
            }

            if (wantBloom)
            {
                // The chain must exist at the right size before level 0 is bound as a render
                // target.
                EnsureMips(target.width, target.height, s.bloomMips);
                // bloom source: HDR capture, or black if unavailable
                cmd.SetGlobalTexture(IdHdr, f.hdr != null ? (Texture)f.hdr : Texture2D.blackTexture);
                // prefilter into mip0
                cmd.SetRenderTarget(_mips[0]);
                // Each pass draws a single procedural fullscreen triangle of 3 vertices, with no
                // mesh.
                cmd.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3);
                // downsample chain
                for (int i = 1; i < _mips.Count; i++)
                {
                    // Each level reads the previous one, passing that level's texel size in xy.
                    cmd.SetGlobalTexture(IdSrc, _mips[i - 1]);
                    cmd.SetGlobalVector(IdSrcTexel, new Vector4(1f / _mips[i - 1].width, 1f / _mips[i - 1].height, 0f, 0f));
                    cmd.SetRenderTarget(_mips[i]);
                    cmd.DrawProcedural(Matrix4x4.identity, _mat, 1, MeshTopology.Triangles, 3);
                }

                // upsample + accumulate
                for (int i = _mips.Count - 2; i >= 0; i--)
                {
                    cmd.SetGlobalTexture(IdSrc, _mips[i + 1]);
                    cmd.SetGlobalVector(IdSrcTexel, new Vector4(1f / _mips[i + 1].width, 1f / _mips[i + 1].height, Mathf.Clamp(s.bloomSpread, 0f, 1f), 0f));
                    cmd.SetRenderTarget(_mips[i]);
                    cmd.DrawProcedural(Matrix4x4.identity, _mat, 2, MeshTopology.Triangles, 3);
                }

                cmd.SetGlobalTexture(IdBloom, _mips[0]);
            }
            else
            {
                // Binding black keeps _VfxBloom assigned even when bloom is skipped.
                cmd.SetGlobalTexture(IdBloom, Texture2D.blackTexture);
            }

            // The final composite writes back into the frame target that was snapshotted above.
            cmd.SetRenderTarget(new RenderTargetIdentifier(target));
            if (nativeCopy)
            {
                _mat.SetVector(IdHdrFx, f.hdrFx);
                _mat.SetVector(IdHdrTop, f.hdrTop);
                cmd.DrawProcedural(Matrix4x4.identity, _mat, 5, MeshTopology.Triangles, 3);
            }
            else if (lateCopy)
            {
                _mat.SetVector(IdHdrFx, f.hdrFx);
                _mat.SetVector(IdHdrTop, f.hdrTop);
                // UAV slot 1 receives the gain texture for pass 4 only. It is cleared right after,
                // so later draws do not inherit it.
                cmd.SetRandomWriteTarget(1, f.hdrGain);
                cmd.DrawProcedural(Matrix4x4.identity, _mat, 4, MeshTopology.Triangles, 3);
                cmd.ClearRandomWriteTargets();
            }
            else
            {
                // This plain composite is used when neither the native nor the late-copy path
                // applies.
                cmd.DrawProcedural(Matrix4x4.identity, _mat, 3, MeshTopology.Triangles, 3);
            }
        }

        public RenderTexture EnsureHdrGain(Texture target)
        {
            // The texture is reallocated when its size differs from the target or it is no longer
            // created. Point filtering keeps it texel-exact.
            if (_hdrGain == null || _hdrGain.width != target.width || _hdrGain.height != target.height || !_hdrGain.IsCreated())
            {
                Release(ref _hdrGain);
                _hdrGain = new RenderTexture(target.width, target.height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                {
                    name = "UltraRT HDR Late Gain",
                    enableRandomWrite = true,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _hdrGain.Create();
            }
            return _hdrGain;
        }

        /// <summary>
        /// Frees every render texture, the bloom chain, the noise texture and the material.
        /// </summary>
        public void Dispose()
        {
            Release(ref _scene);
            Release(ref _pre);
            Release(ref _hdr);
            Release(ref _hdrGain);
            foreach (RenderTexture mip in _mips)
            {
                RenderTexture rt = mip;
                Release(ref rt);
            }

            _mips.Clear();
            if (_noise != null)
            {
                UnityEngine.Object.Destroy(_noise);
                _noise = null;
            }

            if (_mat != null)
            {
                UnityEngine.Object.Destroy(_mat);
            }
        }
    }
}
