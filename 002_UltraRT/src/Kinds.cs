using System;
using BepInEx;
using UnityEngine;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The pipeline a view mode runs through. Debug shares Standard's value: debug views trace
        /// with the DebugView shader, and everything that is not Standard is path traced.
        /// </summary>
        private enum Kind
        {
            Standard = 0,
            Debug = Standard,
            Denoised,
            PathTrace,
            Reflection,
        }

        /// <summary>
        /// One member per Modes entry, in table order: the mode text split on '-' with each part
        /// capitalised, so "pt-dn" is PtDn.
        /// </summary>
        private enum ViewModeChoice
        {
            PtDn, Relight, Pathtrace, DnLighting, DnVariance, DnHistory, Pt, PtDirect, PtIndirect, Lit, Albedo,
            Normals, Depth, Instance, Uv, Emission, Primitive, Refl, ReflRaw, ReflSpec, ReflHistory, Materials,
            SpecParams, Cache, CacheCells, DnBoost, Motion,
        }

        /// <summary>Trace resolution outside full path tracing: 1x, 0.67x and 0.5x.</summary>
        private enum TraceQuality
        {
            Quality,
            Balanced,
            Performance,
        }

        /// <summary>Path-trace render scale: 0.67, 1/2 and 1/3.</summary>
        private enum PathTraceScale
        {
            Balanced,
            Performance,
            UltraPerformance,
        }

        /// <summary>
        /// A viewmodel draw: one submesh of a renderer with the material it is drawn with (src is the
        /// game's own) and the first vertex of the submesh.
        /// </summary>
        private struct VmDraw
        {
            public Renderer r;
            public int sub;
            public Material mat;
            public Material src;
            public Transform t;
            public bool custom;
            public int baseVertex;
        }

        /// <summary>A water ripple ring: centre (X, Z) on the surface at height Y, birth time, amplitude, speed, wavelength and decay time.</summary>
        private struct WaterRing
        {
            public float X, Z, Y, Born, Amp, Speed, Lambda, Decay;
        }
    }

    /// <summary>
    /// Shader ids of the radiance cache's _CacheMode: the three RadianceCacheMode values, plus Energy,
    /// which only the compute consumer asks for.
    /// </summary>
    internal enum CacheMode
    {
        Off = 0,
        Bounce = 1,
        Primary = 2,
        Energy = 3,
    }

    internal static class PluginInfo
    {
        /// <summary>The GUID of [BepInPlugin], which also names the config file.</summary>
        public const string Guid = "ooo.pelnolor.ultrart";
    }

    /// <summary>Left from the path-tracing module that Plugin.PathTrace.cs replaced; its fields still name these.</summary>
    internal sealed class PathTracer { }

    internal sealed class RTTargetPool { }
}
