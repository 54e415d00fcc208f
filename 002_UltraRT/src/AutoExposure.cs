using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Relight auto exposure: the key, the EV limits, how far the RT image follows the game's own
    /// brightness and colour, and the per-level values from the light overrides.
    /// </summary>
    public sealed class AutoExposureSettings
    {
        public bool enabled = true;
        /// <summary>Also expose pt-dn (relight and pathtrace always are).</summary>
        public bool ptDn;
        /// <summary>Set every frame: the HDR10 output is live.</summary>
        public bool hdrActive;
        /// <summary>Target mean brightness of the metered image.</summary>
        public float key = 0.25f;
        public float minEv = -2f;
        public float maxEv = 1f;
        /// <summary>0 keeps the game's brightness, 1 uses the key alone.</summary>
        public float rtBrightness = 0.5f;
        /// <summary>Weights of the game match: brighten towards the game, darken towards it, match its colour.</summary>
        public float gameMatchUp = 0.5f;
        public float gameMatchDown = 1f;
        public float colorMatch = 0.5f;
        /// <summary>Per-level values from the light override files (0 = unset).</summary>
        public float levelBrightness;
        public float levelFollowGame;
        public float levelFollowGameUp;
        /// <summary>The level's override file values apply.</summary>
        public bool levelOverride = true;

        public void ParseArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Consumes the value, so it is never read as a switch. A bad value keeps the setting.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-relight-autoexposure":
                        string m = (Next() ?? "").ToLowerInvariant();
                        enabled = m != "off" && m != "0" && m != "false";
                        break;
                    case "-ultrart-rt-brightness": rtBrightness = Mathf.Clamp01(F(rtBrightness)); break;
                    case "-ultrart-ae-key": key = Mathf.Clamp(F(key), 0.01f, 1f); break;
                    case "-ultrart-ae-min": minEv = Mathf.Min(F(minEv), 0f); break;
                    case "-ultrart-ae-max": maxEv = Mathf.Max(F(maxEv), 0f); break;
                }
            }
        }

        public override string ToString() =>
            FormattableString.Invariant($"auto exposure {(enabled ? "on" : "off")} (key {key}, EV {minEv}..{maxEv}, RT brightness {rtBrightness}, ") +
            FormattableString.Invariant($"game match up {gameMatchUp} / down {gameMatchDown}, colour {colorMatch}{(ptDn ? ", also pt-dn" : "")})");
    }

    /// <summary>
    /// Meters the lit image (Exposure.compute "Meter" over a fixed 8x8 grid of tiles), adapts the
    /// exposure on the GPU ("Adapt") and reads the result back a few frames later. ExposureBuffer
    /// holds float4s: [0] multiplier, EV, log2 mean, target EV; [1] game match (game log2, RT log2,
    /// correction EV, near pixels); [2] colour-match gain; [3] metered pixels; [4..7] the light-fit
    /// means (box RT, game, display RT, display game).
    /// </summary>
    internal sealed class AutoExposure : IDisposable
    {
        private const int Tiles = 8;
        private const int Elements = 8;
        private const int TileFloat4 = 4;

        /// <summary>Instance-id G-buffer: pixels seen through portals are left out of the meter.</summary>
        public static RenderTexture PortalInstanceIds { get; set; }

        public ComputeBuffer ExposureBuffer { get; private set; }
        // Inputs of the next Execute.
        public RenderTexture GameColor;
        public Vector4 GameMap;
        public Vector4 GameFog;
        public Texture Haze;
        public Vector4 HazeParams;
        // Last values read back.
        public Vector4 Last = new Vector4(1f, 0f, 0f, 0f);
        public Vector4 LastMatch;
        public Vector3 LastBalance = Vector3.one;
        public float LastCount;
        /// <summary>When set, every read-back appends (exposure, match with the pixel count in w).</summary>
        public List<(Vector4 info, Vector4 ae)> Trace;
        /// <summary>When set, every read-back appends the four light-fit means.</summary>
        public List<Vector4[]> FitTrace;

        private readonly ComputeShader _cs;
        private readonly int _kMeter, _kAdapt;
        private readonly ComputeBuffer _tiles;
        private bool _reset = true;
        private bool _pending;

        private static readonly int IdLighting = Shader.PropertyToID("_AELighting");
        private static readonly int IdAlbedo = Shader.PropertyToID("_AEAlbedo");
        private static readonly int IdSpecular = Shader.PropertyToID("_AESpecular");
        private static readonly int IdNormalDepth = Shader.PropertyToID("_AENormalDepth");
        private static readonly int IdSurface = Shader.PropertyToID("_AESurface");
        private static readonly int IdInstance = Shader.PropertyToID("_AEInstanceId");
        private static readonly int IdGame = Shader.PropertyToID("_AEGameColor");
        private static readonly int IdHaze = Shader.PropertyToID("_AEHaze");
        private static readonly int IdTiles = Shader.PropertyToID("_AETiles");
        private static readonly int IdExposure = Shader.PropertyToID("_UltraRTExposure");
        private static readonly int IdLitWeight = Shader.PropertyToID("_UltraRTLitWeight");
        private static readonly int IdSize = Shader.PropertyToID("_AESize");
        private static readonly int IdKey = Shader.PropertyToID("_AEKey");
        private static readonly int IdMatch = Shader.PropertyToID("_AEMatch");
        private static readonly int IdLevel = Shader.PropertyToID("_AELevel");
        private static readonly int IdGameMap = Shader.PropertyToID("_AEGameMap");
        private static readonly int IdGameFog = Shader.PropertyToID("_AEGameFog");
        private static readonly int IdHazeParams = Shader.PropertyToID("_AEHazeParams");
        private static readonly int IdFlags = Shader.PropertyToID("_AEFlags");

        public AutoExposure(ComputeShader exposure)
        {
            _cs = exposure;
            _kMeter = exposure.FindKernel("Meter");
            _kAdapt = exposure.FindKernel("Adapt");
            _tiles = new ComputeBuffer(Tiles * Tiles * TileFloat4, 16) { name = "UltraRT AE tiles" };
            ExposureBuffer = new ComputeBuffer(Elements, 16) { name = "UltraRT Exposure" };
            Reset();
        }

        /// <summary>The next Execute starts adaptation over from exposure 1 instead of blending.</summary>
        public void Reset()
        {
            _reset = true;
            var init = new Vector4[Elements];
            init[0] = new Vector4(1f, 0f, 0f, 0f);
            init[2] = Vector4.one;
            ExposureBuffer.SetData(init);
        }

        /// <summary>Binds the exposure buffer and the lit-weight target on a kernel that applies the exposure.</summary>
        public static void BindComposite(CommandBuffer cmd, ComputeShader cs, int kernel, ComputeBuffer exposure, RenderTexture litWeight)
        {
            cmd.SetComputeBufferParam(cs, kernel, IdExposure, exposure);
            cmd.SetComputeTextureParam(cs, kernel, IdLitWeight, litWeight != null ? litWeight : (Texture)Texture2D.blackTexture);
        }

        /// <summary>
        /// Meters lighting × albedo (+ specular) over w × h and moves the exposure towards the
        /// target by dt; a dt of 0 holds it. The game copy, fog and haze inputs set before the
        /// call take part when present.
        /// </summary>
        public void Execute(CommandBuffer cmd, AutoExposureSettings s, RenderTexture lighting, RenderTexture albedo,
            RenderTexture specular, RenderTexture normalDepth, RenderTexture surface, int w, int h, float dt)
        {
            Texture black = Texture2D.blackTexture;
            int k = _kMeter;
            cmd.SetComputeTextureParam(_cs, k, IdLighting, lighting);
            cmd.SetComputeTextureParam(_cs, k, IdAlbedo, albedo);
            cmd.SetComputeTextureParam(_cs, k, IdSpecular, specular != null ? specular : black);
            cmd.SetComputeTextureParam(_cs, k, IdNormalDepth, normalDepth);
            cmd.SetComputeTextureParam(_cs, k, IdSurface, surface != null ? surface : black);
            cmd.SetComputeTextureParam(_cs, k, IdInstance, PortalInstanceIds != null ? PortalInstanceIds : black);
            cmd.SetComputeTextureParam(_cs, k, IdGame, GameColor != null ? GameColor : black);
            cmd.SetComputeTextureParam(_cs, k, IdHaze, Haze != null ? Haze : black);
            cmd.SetComputeBufferParam(_cs, k, IdTiles, _tiles);
            cmd.SetComputeVectorParam(_cs, IdSize, new Vector4(w, h, 1f / Mathf.Max(1, w), 1f / Mathf.Max(1, h)));
            cmd.SetComputeVectorParam(_cs, IdGameMap, GameColor != null ? GameMap : Vector4.zero);
            cmd.SetComputeVectorParam(_cs, IdGameFog, GameFog);
            cmd.SetComputeVectorParam(_cs, IdHazeParams, Haze != null ? HazeParams : Vector4.zero);
            cmd.DispatchCompute(_cs, k, Tiles, Tiles, 1);

            // The level's brightness replaces the global one when its file sets it.
            float bright = s.levelOverride && s.levelBrightness > 0f ? s.levelBrightness : s.rtBrightness;
            k = _kAdapt;
            cmd.SetComputeBufferParam(_cs, k, IdTiles, _tiles);
            cmd.SetComputeBufferParam(_cs, k, IdExposure, ExposureBuffer);
            cmd.SetComputeVectorParam(_cs, IdKey, new Vector4(s.key, s.minEv, Mathf.Max(s.maxEv, s.minEv), Mathf.Max(0f, dt)));
            cmd.SetComputeVectorParam(_cs, IdMatch, GameColor != null
                ? new Vector4(bright, s.gameMatchUp, s.gameMatchDown, s.colorMatch) : new Vector4(bright, 0f, 0f, 0f));
            cmd.SetComputeVectorParam(_cs, IdLevel, s.levelOverride
                ? new Vector4(s.levelFollowGame, s.levelFollowGameUp, 0f, 0f) : Vector4.zero);
            cmd.SetComputeVectorParam(_cs, IdFlags, new Vector4(_reset ? 1f : 0f, s.hdrActive ? 1f : 0f, Tiles * Tiles, 0f));
            cmd.DispatchCompute(_cs, k, 1, 1, 1);
            _reset = false;

            // One read-back in flight at a time; the values lag the GPU by a few frames.
            if (_pending) return;
            _pending = true;
            cmd.RequestAsyncReadback(ExposureBuffer, OnReadback);
        }

        private void OnReadback(AsyncGPUReadbackRequest r)
        {
            _pending = false;
            if (r.hasError) return;
            var d = r.GetData<Vector4>();
            if (d.Length < Elements) return;
            Last = d[0];
            LastMatch = d[1];
            LastBalance = d[2];
            LastCount = d[3].x;
            Trace?.Add((Last, new Vector4(LastMatch.x, LastMatch.y, LastMatch.z, LastCount)));
            FitTrace?.Add(new[] { d[4], d[5], d[6], d[7] });
        }

        public void Dispose()
        {
            _tiles.Release();
            ExposureBuffer?.Release();
            ExposureBuffer = null;
        }
    }
}
