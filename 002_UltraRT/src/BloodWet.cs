/*
 * Tracks when each blood stain slot of a BloodsplatterManager was filled and, on each Render call,
 * draws the still-fresh stains into a single-channel wetness mask. Harmony postfixes on the
 * manager's create and load methods reach the shared Instance, which stamps Time.time into a
 * per-slot array and widens a dirty range. Render uploads only that range to a GPU buffer, counts
 * fresh stains by walking back from the newest slot, and issues one indirect instanced draw over
 * them. Adopting a manager, clearing stains or reloading them resets the array and marks every
 * slot dirty. Render ends with the camera's color, buffer A and normal targets rebound over the
 * main depth.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Wet overlay for fresh blood stains: records when each stain slot was
    /// created and renders a wetness mask of the stains that are still fresh.
    /// </summary>
    internal sealed class BloodWet : IDisposable
    {
        /// <summary>
        /// Static so the static Harmony postfixes can reach the live object; set by the constructor
        /// and cleared by Dispose only while it still points here.
        /// </summary>
        public static BloodWet Instance;

        private readonly ManualLogSource _log;
        private readonly Material _mat;
        private ComputeBuffer _birthBuffer;
        private ComputeBuffer _args;
        private RenderTexture _mask;
        private BloodsplatterManager _owner;
        /// <summary>
        /// Birth time per stain slot, sized to the owner's props length; -1e9 marks an unused or
        /// forgotten slot so its age exceeds any dry time.
        /// </summary>
        private float[] _birth = new float[0];
        private readonly uint[] _argData = new uint[5];
        /// <summary>
        /// Most recent stain slot, or -1 after Forget; Render starts its backward walk here.
        /// </summary>
        private int _newest = -1;
        /// <summary>
        /// Inclusive range of slots changed since the last upload; min greater than max means
        /// nothing to upload. Stains in slots 5 and 9 give 5..9, sent as one 5-element SetData.
        /// </summary>
        private int _dirtyMin = int.MaxValue, _dirtyMax = -1;
        private int _logged;
        /// <summary>
        /// Time of the latest stain, letting Render give up at once when even the newest stain has
        /// dried.
        /// </summary>
        private float _lastBirth = -1e9f;
        /// <summary>
        /// Reused so Render does not allocate an array when rebinding the camera targets.
        /// </summary>
        private readonly RenderTargetIdentifier[] _cameraTargets = new RenderTargetIdentifier[3];

        public static bool Hooked;
        public static string HookError;

        public BloodWet(ManualLogSource log, Shader shader)
        {
            _log = log;
            _mat = new Material(shader) { name = "UltraRT BloodWet", hideFlags = HideFlags.HideAndDontSave };
            Instance = this;
        }

        /// <summary>
        /// Only the create hook sets Hooked; a missing LoadBloodstains is tolerated, and any
        /// exception is stored in HookError instead of being thrown.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            try
            {
                var create = AccessTools.Method(typeof(BloodsplatterManager), "CreateBloodstain", new Type[]
                    { typeof(Vector3), typeof(Vector3), typeof(bool), typeof(BloodstainParent) });
                if (create == null) { HookError = "BloodsplatterManager.CreateBloodstain not found"; return; }
                harmony.Patch(create, postfix: new HarmonyMethod(typeof(BloodWet).GetMethod(nameof(CreatePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                Hooked = true;

                var load = AccessTools.Method(typeof(BloodsplatterManager), "LoadBloodstains");
                if (load != null)
                    harmony.Patch(load, postfix: new HarmonyMethod(typeof(BloodWet).GetMethod(nameof(LoadPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { HookError = ex.Message; }
        }

        public RenderTexture Mask => _mask;
        public ComputeBuffer BirthBuffer => _birthBuffer;
        public int FreshStains { get; private set; }

        // ---- stain birth ----
        private static void CreatePostfix(BloodsplatterManager __instance, int __result)
        {
            // __result is the slot index returned by the patched create method.
            Instance?.OnStain(__instance, __result);
        }

        private static void LoadPostfix()
        {
            Instance?.Forget();
        }

        private void OnStain(BloodsplatterManager bsm, int slot)
        {
            // A stain from another manager switches ownership first, which resizes the birth
            // array, so the bounds check below sees the new capacity.
            if (!ReferenceEquals(bsm, _owner)) Adopt(bsm);
            // The unsigned cast rejects negative and too-large slots in one comparison.
            if ((uint)slot >= (uint)_birth.Length) return;
            float now = Time.time;
            _birth[slot] = now;
            _newest = slot;
            _lastBirth = now;
            if (slot < _dirtyMin) _dirtyMin = slot;
            if (slot > _dirtyMax) _dirtyMax = slot;
        }

        private void Adopt(BloodsplatterManager bsm)
        {
            // Unsubscribing the previous owner keeps its clears from resetting the new owner's
            // state.
            if (_owner != null) _owner.StainsCleared -= Forget;
            _owner = bsm;
            int capacity = bsm != null && bsm.props.IsCreated ? bsm.props.Length : 0;
            _birth = new float[capacity];
            Forget();
            _birthBuffer?.Release();
            // No buffer is made for zero capacity, and Render returns false while it is null.
            _birthBuffer = capacity > 0 ? new ComputeBuffer(capacity, sizeof(float)) { name = "UltraRT Blood Birth" } : null;
            _birthBuffer?.SetData(_birth);
            if (bsm != null) bsm.StainsCleared += Forget;
        }

        public void Forget()
        {
            // Ending with the whole array marked dirty makes the next Render upload every reset
            // time to the GPU.
            for (int i = 0; i < _birth.Length; i++) _birth[i] = -1e9f;
            _newest = -1;
            _lastBirth = -1e9f;
            _dirtyMin = 0;
            _dirtyMax = _birth.Length - 1;
            FreshStains = 0;
        }

        // ---- draw ----
        private static readonly int IdInstance = Shader.PropertyToID("instanceBuffer");
        private static readonly int IdParent   = Shader.PropertyToID("parentBuffer");
        private static readonly int IdBirth    = Shader.PropertyToID("_BloodBirth");
        private static readonly int IdAtlas    = Shader.PropertyToID("_SplatterAtlas");
        private static readonly int IdDepth    = Shader.PropertyToID("_BloodDepth");
        private static readonly int IdNormal   = Shader.PropertyToID("_BloodNormal");
        private static readonly int IdVP       = Shader.PropertyToID("_BloodVP");
        private static readonly int IdInvVP    = Shader.PropertyToID("_BloodInvVP");
        private static readonly int IdParams   = Shader.PropertyToID("_BloodParams");  // x=ring origin, y=capacity, z=time, w=unused
        private static readonly int IdParams2  = Shader.PropertyToID("_BloodParams2"); // x=wetTime, y=dryTime, z=stain warping, w=texture warping
        private static readonly int IdScreen   = Shader.PropertyToID("_BloodScreen");  // x=1/mask.w, y=1/mask.h, z/w=mask/main display scale

        /// <summary>
        /// Records the mask pass, then restores the main camera color, buffer A
        /// and normal targets with the main depth buffer.
        /// </summary>
        public bool Render(CommandBuffer cmd, Camera cam, WetSettings s, int traceW = 0, int traceH = 0)
        {
            // Reset first so every early false return reports zero fresh stains.
            FreshStains = 0;
            var ppv2 = PostProcessV2_Handler.Instance;
            var bsm  = _owner;
            float now = Time.time;
            float dry = Mathf.Max(0.1f, s.bloodDryTime);
            // A birth more than half a second in the future, as when Time.time has moved backward,
            // counts as stale.
            if (bsm == null || ppv2 == null || _newest < 0 || now - _lastBirth > dry || _lastBirth > now + 0.5f) return false;
            if (!bsm.usedComputeShadersAtStart || bsm.instanceBuffer == null || bsm.parentBuffer == null
                || bsm.optimizedBloodMesh == null || bsm.stainMat == null || _birthBuffer == null) return false;

            RenderTexture mainTex = ppv2.mainTex, depth = ppv2.depthBuffer;
            if (mainTex == null || depth == null || ppv2.viewNormal == null || ppv2.reusableBufferA == null) return false;

            int capacity = _birth.Length;

            // Walk back from the newest slot while stains are still fresh.
            int count = 0;
            int start = 0;
            // At least 16 stains are allowed even if the setting is lower, but never more than
            // capacity.
            int max = Mathf.Min(capacity, Mathf.Max(16, s.bloodMaxStains));
            int slot = _newest;
            // Stops at the first dry or future slot, so only a run of consecutive fresh slots is
            // drawn. With newest 2, capacity 100, slots 2, 1, 0 and 99 fresh and 98 dry, count is
            // 4.
            while (count < max)
            {
                float age = now - _birth[slot];
                if (age > dry || age < -0.5f) break;
                count++;
                slot = slot == 0 ? capacity - 1 : slot - 1;
            }
            if (count == 0) return false;
            // For that example start is ((2 - 4 + 1) % 100 + 100) % 100 = 99; adding capacity
            // corrects C#'s negative remainder.
            FreshStains = count;
            // Oldest of the fresh set; the ring may already have wrapped.
            start = ((_newest - count + 1) % capacity + capacity) % capacity;

            // Upload changed births.
            if (_dirtyMax >= _dirtyMin)
            {
                int from = Mathf.Clamp(_dirtyMin, 0, capacity - 1);
                int to   = Mathf.Clamp(_dirtyMax, 0, capacity - 1);
                // Managed and GPU offsets are the same, so slot i stays at index i in the buffer.
                _birthBuffer.SetData(_birth, from, from, to - from + 1);
                _dirtyMin = int.MaxValue;
                _dirtyMax = -1;
            }

            // Mask resolution: trace resolution unless full resolution is requested.
            int w = !s.bloodFullRes && traceW > 0 ? Mathf.Clamp(traceW, 64, mainTex.width)  : mainTex.width;
            // The mask is clamped to between 64 pixels and the main texture's size on each axis.
            int h = !s.bloodFullRes && traceH > 0 ? Mathf.Clamp(traceH, 64, mainTex.height) : mainTex.height;
            // Recreated when the size changes or the texture has been lost.
            if (_mask == null || _mask.width != w || _mask.height != h || !_mask.IsCreated())
            {
                if (_mask != null) { _mask.Release(); UnityEngine.Object.Destroy(_mask); }
                _mask = new RenderTexture(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear)
                {
                    name = "UltraRT Blood Wetness",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _mask.Create();
            }

            Mesh mesh = bsm.optimizedBloodMesh;
            // Five uint indirect draw arguments.
            if (_args == null)
                _args = new ComputeBuffer(1, 5 * sizeof(uint), ComputeBufferType.IndirectArguments) { name = "UltraRT Blood Args" };
            // DrawMeshInstancedIndirect layout: index count, instance count (the fresh stains),
            // start index, base vertex, start instance; start and capacity go to the shader in
            // _BloodParams.
            _argData[0] = mesh.GetIndexCount(0);
            _argData[1] = (uint)count;
            _argData[2] = mesh.GetIndexStart(0);
            _argData[3] = mesh.GetBaseVertex(0);
            _argData[4] = 0;
            _args.SetData(_argData);

            // The true argument gives the projection for drawing into a render texture.
            Matrix4x4 vp = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true) * cam.worldToCameraMatrix;

            Material mat = _mat;
            mat.SetBuffer(IdInstance, bsm.instanceBuffer);
            mat.SetBuffer(IdParent,   bsm.parentBuffer);
            mat.SetBuffer(IdBirth,    _birthBuffer);
            Texture atlas = bsm.stainMat.HasProperty(IdAtlas) ? bsm.stainMat.GetTexture(IdAtlas) : null;
            // White stands in when the stain material has no atlas.
            mat.SetTexture(IdAtlas, atlas != null ? atlas : (Texture)Texture2D.whiteTexture);
            mat.SetMatrix(IdVP, vp);
            mat.SetMatrix(IdInvVP, vp.inverse);
            mat.SetVector(IdParams, new Vector4(start, capacity, now, 0f));
            mat.SetVector(IdParams2, new Vector4(Mathf.Max(0f, s.bloodWetTime), dry, Shader.GetGlobalFloat("_StainWarping"), Shader.GetGlobalFloat("_TextureWarping")));
            // A 1920x1080 main texture with a 960x540 mask gives z and w of 2.
            mat.SetVector(IdScreen, new Vector4(1f / w, 1f / h, (float)mainTex.width / w, (float)mainTex.height / h));

            cmd.SetGlobalTexture(IdDepth, depth, RenderTextureSubElement.Depth);
            cmd.SetGlobalTexture(IdNormal, ppv2.viewNormal);
            cmd.SetRenderTarget(_mask);
            // Only color is cleared, to zero; the mask has no depth of its own, and depth is read
            // from the global _BloodDepth.
            cmd.ClearRenderTarget(false, true, Color.clear);
            cmd.DrawMeshInstancedIndirect(mesh, 0, mat, 0, _args, 0);
            _cameraTargets[0] = mainTex;
            _cameraTargets[1] = ppv2.reusableBufferA;
            _cameraTargets[2] = ppv2.viewNormal;
            // Rebinds the three main targets with the main depth so passes recorded after this one
            // draw where they expect.
            cmd.SetRenderTarget(_cameraTargets, depth);

            // Logs at most six times, on every sixtieth frame.
            if (_logged < 6 && Time.frameCount % 60 == 0)
            {
                _logged++;
                _log.LogInfo($"Wet blood: {count} fresh stains (slots {start}..{_newest} of {capacity}), atlas {(atlas != null ? atlas.name : "MISSING")}, mesh '{mesh.name}' {mesh.GetIndexCount(0)} indices");
            }
            return true;
        }

        /// <summary>
        /// Safe to call twice; Instance is cleared only if it is this object, so a newer instance
        /// keeps its hooks.
        /// </summary>
        public void Dispose()
        {
            if (_owner != null) _owner.StainsCleared -= Forget;
            _owner = null;
            _birthBuffer?.Release();
            _args?.Release();
            if (_mask != null) { _mask.Release(); UnityEngine.Object.Destroy(_mask); _mask = null; }
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            if (Instance == this) Instance = null;
        }
    }
}
