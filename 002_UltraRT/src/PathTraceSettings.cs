/*
 * Holds path-tracing options as mutable public fields with their default values; the class has no
 * methods, so it does no range or consistency checking of its own.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Fields;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UltraRT.Native;

namespace UltraRT
{
    public sealed class PathTraceSettings
    {
        public int paths = 1;
        public int bounces = 2;
        public bool cacheTail = true;
        public float footprint = 1f;
        public float roulette = 0.2f;
        public float maxRadiance = 12f;
        public bool specularLobes = true;
        public bool skyAtVertices = false;
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value.
        /// </summary>
        public PathTraceDenoiser denoiser;
        public bool transparents = true;
        public float transparentTint = 0.8f;
        public bool singleLobe = false;

        /// <summary>
        /// scaleRR and scale share the same 0.3333 default but are separate fields, so changing one
        /// leaves the other as is.
        /// </summary>
        public float scaleRR = 0.3333f;
        public float scale = 0.3333f;
        public int pathsOwn = 1;

        public bool remodulate = true;
        public bool remodExactGrid = true;
        public float remodSharpness = 1f;
        public float remodMaxWeight = 6f;

        public int lightsRR = 1;
        public int candidatesRR = 16;
        public int directSamplesRR = 1;
        public bool prewarm = true;
    }
}
