/*
 * Reads the surface detail map settings from the config file, lets launch switches override them,
 * and pushes them to shader globals each frame. ParseMaterialArgs writes into the shared
 * MaterialMaps.Settings object, and MaterialsUpdate reads that same object every frame. Launch
 * values and the Ctrl+F1 toggle therefore both change what the shaders get from the next frame on.
 * Most values are clamped only when sent to the shaders, not when stored.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace UltraRT
{
    public partial class Plugin
    {
        // Surface detail maps: config entries, then launch options over them.
        private void ParseMaterialArgs()
        {
            var s = MaterialMaps.Settings;
            // Each entry's default is the setting's current value, so a missing config entry keeps
            // the MaterialMaps default.
            s.enabled = Config.Bind("Materials", "Enabled", s.enabled,
                "Per-texel surface detail (normal slope and roughness) from an installed detail-map package or a local cache in BepInEx/ultrart/materials. Overridden by -ultrart-materials on|off; Ctrl+F1 toggles in game.").Value;
            s.normalStrength = Config.Bind("Materials", "NormalStrength", s.normalStrength,
                "Strength of the detail normals (relight, pt-dn). Overridden by -ultrart-materials-normal.").Value;
            s.roughness = Config.Bind("Materials", "Roughness", s.roughness,
                "Strength of the detail roughness variation. Overridden by -ultrart-materials-roughness.").Value;
            // Switches are read after the config is bound, so they win over it; a switch given
            // twice keeps its later value.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // A value that is not a number keeps the current setting; it is still consumed.
                float F(float fallback) => i + 1 < args.Length && float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
                // Switches match case-insensitively; any other argument is skipped, and a value
                // taken with ++i is never read as a switch.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-materials":
                        // The on/off word is optional; a following switch is left for the loop.
                        string m = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i].ToLowerInvariant() : "";
                        // Any word but off, 0 or false turns maps on, and so does no word:
                        // "-ultrart-materials -ultrart-materials-normal 2" enables maps and then
                        // sets the strength to 2.
                        s.enabled = m != "off" && m != "0" && m != "false";
                        break;
                    case "-ultrart-materials-normal": s.normalStrength = F(s.normalStrength); break;
                    case "-ultrart-materials-roughness": s.roughness = F(s.roughness); break;
                    // The source is taken as given, even when it starts with a dash.
                    case "-ultrart-materials-source": if (i + 1 < args.Length) s.source = args[++i]; break;
                    case "-ultrart-flesh-sss": s.fleshSss = Mathf.Max(0f, F(s.fleshSss)); break;
                }
            }
            Logger.LogInfo($"Material maps: {s}");
        }

        // Per frame: the Ctrl+F1 toggle and the detail-map globals the proxy shaders read.
        private void MaterialsUpdate()
        {
            var s = MaterialMaps.Settings;
            bool key = false;
            // Input can throw InvalidOperationException; the hotkey then stays off.
            try { key = _keysLive && Input.GetKeyDown(KeyCode.F1) && CtrlHeld(); }
            catch (InvalidOperationException) { }
            if (key)
            {
                s.enabled = !s.enabled;
                Logger.LogInfo("Material maps: " + (s.enabled ? "on" : "off"));
                Toast("Surface detail maps " + (s.enabled ? "on" : "off") + " (Ctrl+F1)");
            }
            // Without available maps in the scene the global is zeroed, so shaders see no detail
            // even with the setting on.
            bool on = s.enabled && _proxies != null && _proxies.Maps != null && _proxies.Maps.Available;
            // A zero w marks maps as off, since it is 1 whenever maps are on.
            Shader.SetGlobalVector(MaterialMaps.GlobalId, on
                ? new Vector4(Mathf.Max(0f, s.normalStrength), Mathf.Max(0f, s.roughness), 0f, 1f) : Vector4.zero);
            // The LOD, flesh and translucency vectors are sent whether or not maps are on.
            Shader.SetGlobalVector(MaterialMaps.LodId, new Vector4(s.lod ? 1f : 0f, s.lodBias, Mathf.Max(0f, s.lodAniso), Mathf.Max(0f, s.toksvig)));
            Shader.SetGlobalVector(MaterialMaps.Lod2Id, new Vector4(Mathf.Clamp01(s.lodDiffuse), s.albedoLod ? 1f : 0f, 0f, 0f));
            Shader.SetGlobalVector(MaterialMaps.FleshSssId, new Vector4(Mathf.Max(0f, s.fleshSss), Mathf.Clamp01(s.fleshWrap), Mathf.Max(0f, s.fleshRim), 0f));
            Shader.SetGlobalVector(MaterialMaps.TranslucencyId, new Vector4(Mathf.Max(0f, s.translucency), Mathf.Max(0f, s.translucentShadow), 0f, 0f));
        }
    }
}
