/*
 * computes a per-cell volumetric lighting grid for particles on each Execute call. the grid size
 * comes from the settings, and each cell is lit into a raw volume, either by an external ray-query
 * dispatch or by a ray-tracing shader. a compute kernel then blends the raw volume with the
 * previous frame's accumulation. two accumulation volumes trade places every call, and the camera
 * pose stored at the end of one call is the reprojection source for the next. Reset drops the
 * history, RemapHistory moves the stored pose into another space, and Dispose frees all three
 * volumes.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

// particle volumetric lighting. per 3d-grid cell the ray-gen (or the ray-query path when it is
// available) evaluates candidate lights and writes scene-linear inscatter into a downsampled
// volume allocated here. a compute pass then accumulates it temporally into a second volume
// (ping-ponged), reprojecting through the previous camera pose.
internal sealed class ParticleLighting : IDisposable
{
	/// <summary>
	/// grid values are re-read on every Execute, so a changed size reallocates the volumes on the
	/// next call.
	/// </summary>
	public readonly ParticleLightSettings Settings;
	public RayTracingShader RtShader => _rt;
	/// <summary>
	/// after Execute this is the volume the temporal pass just wrote, because the swap happens
	/// before that dispatch.
	/// </summary>
	public RenderTexture Output => _out;  // accumulated history
	/// <summary>
	/// ViewProj and DepthParams hold the camera matrix and slice parameters of the last Execute, so
	/// a reader of Output can map positions into the same grid; Valid turns true in Execute and
	/// false in Reset or Dispose.
	/// </summary>
	public Matrix4x4 ViewProj { get; private set; }
	public Vector4 DepthParams { get; private set; }
	public bool Valid { get; private set; }

	private static readonly int IdScene = Shader.PropertyToID("_Scene");
	private static readonly int IdRaw = Shader.PropertyToID("_PLRaw");
	private static readonly int IdHistory = Shader.PropertyToID("_PLHistory");
	private static readonly int IdOut = Shader.PropertyToID("_PLOut");
	private static readonly int IdInvVP = Shader.PropertyToID("_PLInvViewProj");
	private static readonly int IdGrid = Shader.PropertyToID("_PLGrid");
	private static readonly int IdDepth = Shader.PropertyToID("_PLDepth");
	private static readonly int IdCamFwd = Shader.PropertyToID("_PLCamFwd");
	private static readonly int IdParams = Shader.PropertyToID("_PLParams");
	private static readonly int IdAmbient = Shader.PropertyToID("_PLAmbient");
	private static readonly int IdCamPos = Shader.PropertyToID("_CamPos");
	private static readonly int IdFrame = Shader.PropertyToID("_FrameIndex");
	private static readonly int IdLightScale = Shader.PropertyToID("_LightScale");
	private static readonly int IdEmissionScale = Shader.PropertyToID("_EmissionScale");
	private static readonly int IdIsoMask = Shader.PropertyToID("_LightIsoMask");
	private static readonly int IdCsCamPos = Shader.PropertyToID("_PLCamPos");
	private static readonly int IdPrevVP = Shader.PropertyToID("_PLPrevViewProj");
	private static readonly int IdPrevCam = Shader.PropertyToID("_PLPrevCamPos");
	private static readonly int IdPrevFwd = Shader.PropertyToID("_PLPrevCamFwd");
	private static readonly int IdTemporal = Shader.PropertyToID("_PLTemporal");

	/// <summary>
	/// the same bit mask is handed to both tracing paths.
	/// </summary>
	private const uint IsoLayerMask = 192956163u;
	private readonly RayTracingShader _rt;
	private readonly ComputeShader _cs;
	private readonly int _kTemporal;
	/// <summary>
	/// _raw is overwritten every frame, while _out and _history swap roles in Execute, so neither
	/// name stays tied to one texture.
	/// </summary>
	private RenderTexture _raw;   // this frame's evaluation volume
	private RenderTexture _out;   // accumulated history; last frame's is the temporal input
	private RenderTexture _history;

	// camera this history was rendered for; the temporal pass reprojects through it.
	private Matrix4x4 _prevVP;
	private Vector3 _prevCam;
	private Vector3 _prevFwd;
	/// <summary>
	/// false after Ensure reallocates or after Reset; the temporal pass is then told through its y
	/// parameter that there is no history.
	/// </summary>
	private bool _historyValid;
	// frames left of fast accumulation after a light-source change.
	private int _fast;

	public ParticleLighting(RayTracingShader rt, ComputeShader cs, ParticleLightSettings settings)
	{
		_rt = rt; _cs = cs; Settings = settings;
		// the kernel index is looked up once and reused for every dispatch.
		_kTemporal = cs.FindKernel("Temporal");
		rt.SetShaderPass("UltraRTHit");
	}

	/// <summary>
	/// the next Execute still runs, passing a zero history flag, and then re-establishes history.
	/// </summary>
	public void Reset() { _historyValid = false; Valid = false; }

	/// Moves the history's camera pose through a remap (e.g. a portal transition).
	public void RemapHistory(Matrix4x4 nowToOld, Matrix4x4 oldToNow)
	{
		// composing nowToOld on the right maps a current-space point into the old space before the
		// old view-projection; the position uses MultiplyPoint3x4, so translation applies, and the
		// forward vector uses MultiplyVector, so it does not.
		_prevVP = _prevVP * nowToOld;
		_prevCam = oldToNow.MultiplyPoint3x4(_prevCam);
		_prevFwd = oldToNow.MultiplyVector(_prevFwd);
	}

	private static RenderTexture Make3D(int x, int y, int z, string name)
	{
		// half-float RGBA with no depth buffer; enableRandomWrite lets the ray-gen and compute
		// passes write it, and bilinear clamp lets readers sample between cells without wrapping
		// at the edges.
		var rt = new RenderTexture(new RenderTextureDescriptor(x, y, RenderTextureFormat.ARGBHalf, 0)
		{
			dimension = TextureDimension.Tex3D, volumeDepth = z, enableRandomWrite = true, msaaSamples = 1,
		}) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
		rt.Create();
		return rt;
	}

	private void Ensure(int x, int y, int z)
	{
		// only a change in some dimension reallocates; an unchanged grid keeps all three volumes
		// and their history.
		if (_raw != null && _raw.width == x && _raw.height == y && _raw.volumeDepth == z) return;
		ReleaseTextures();
		_raw = Make3D(x, y, z, "UltraRT ParticleLight Raw");
		_out = Make3D(x, y, z, "UltraRT ParticleLight A");
		_history = Make3D(x, y, z, "UltraRT ParticleLight B");
		// fresh textures hold no accumulation, so the next temporal pass must not blend with them.
		_historyValid = false;
	}

	public void Execute(CommandBuffer cmd, ParticleLightFrame f)
	{
		var s = Settings;
		// x and y are kept in 4..256 and z in 4..128, e.g. gridZ 200 becomes 128.
		int gx = Mathf.Clamp(s.gridX, 4, 256), gy = Mathf.Clamp(s.gridY, 4, 256), gz = Mathf.Clamp(s.gridZ, 4, 128);
		Ensure(gx, gy, gz);
		Camera cam = f.camera;
		// world to clip; its inverse lets the shaders turn a grid cell back into a world position.
		Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
		Matrix4x4 inv = vp.inverse;
		Vector3 camPos = cam.transform.position, camFwd = cam.transform.forward;

		// depth range: exponential slice distribution between near and far.
		float near = Mathf.Max(0.05f, s.near), far = Mathf.Max(near * 2f, s.far);
		// near is at least 0.05 and far at least twice near, so far/near is at least 2, logScale
		// at least 1 and its reciprocal finite; e.g. near 0.5 and far 64 give a ratio of 128,
		// logScale 7 and 1/7, with w flagging f.linear.
		float logScale = Mathf.Log(far / near, 2f);
		Vector4 depth = new Vector4(near, logScale, 1f / logScale, f.linear ? 1f : 0f);

		// keeps the larger of the remaining count and fastFrames, so a repeated change never
		// shortens a running fast phase.
		if (f.lightsChanged) _fast = Mathf.Max(_fast, s.fastFrames);

		// ray-query path when available; the DXR trace is the fallback.
		if (s.rayQuery && f.rayQuery != null && f.rayQuery.Ready && f.rayQuery.HasTlas)
		{
			// each optional buffer or texture goes over as a native pointer, or IntPtr.Zero when
			// its source is null, and the matching counts fall back to 0.
			var ls = f.lightSampling;
			var em = f.emissive;
			var cache = f.cache;
			// the candidate count is clamped to 1..32, and the cache view count is capped at 16,
			// the same cap the copy loop below uses.
			var prf = new RayQueryBridge.PlRqFrame
			{
				lightsBuf = f.lights != null ? f.lights.GetNativeBufferPtr() : IntPtr.Zero,
				lightMasksBuf = f.lightMasks != null ? f.lightMasks.GetNativeBufferPtr() : IntPtr.Zero,
				lightAliasBuf = ls != null ? ls.AliasBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				fillLightsBuf = ls != null ? ls.FillBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				emTrisBuf = em != null ? em.TrisBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				emOwnersBuf = em != null ? em.OwnersBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				emAliasBuf = em != null ? em.AliasBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				emActiveBuf = em != null ? em.ActiveBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				cacheKeysBuf = cache != null ? cache.KeysBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				cacheResolvedBuf = cache != null ? cache.ResolvedBuffer.GetNativeBufferPtr() : IntPtr.Zero,
				skyTex = f.skyTex != null ? f.skyTex.GetNativeTexturePtr() : IntPtr.Zero,
				portalQuadsBuf = f.portalQuads != null ? f.portalQuads.GetNativeBufferPtr() : IntPtr.Zero,
				portalTravelsBuf = f.portalTravels != null ? f.portalTravels.GetNativeBufferPtr() : IntPtr.Zero,
				outTex = _raw.GetNativeTexturePtr(),
				gridX = gx, gridY = gy, gridZ = gz,
				invViewProj = inv,
				camPos = new Vector4(camPos.x, camPos.y, camPos.z, 0), grid = new Vector4(gx, gy, gz, 0),
				depth = depth,
				camFwd = new Vector4(camFwd.x, camFwd.y, camFwd.z, f.lightRadius),
				plParams = new Vector4(Mathf.Clamp(s.candidates, 1, 32), f.indirectScale, s.maxSample, s.indirect ? 1 : 0),
				ambient = new Vector4(f.ambient.r, f.ambient.g, f.ambient.b, f.fixtureShadows),
				relight = f.relight, skyLight = f.skyLight, skyColor = f.skyColor, skyTint = f.skyTint,
				skyParams = f.skyParams, emissiveParams = em != null ? em.BoundParams : Vector4.zero,
				cacheGrid = cache != null ? cache.GridParams : Vector4.zero,
				cacheQuery = cache != null ? cache.QueryParams : Vector4.zero,
				int0 = new RayQueryBridge.UInt4(f.frameIndex, (uint)Mathf.Max(0, f.lightCount),
					(uint)(ls != null ? ls.RisLightCount : 0), (uint)(ls != null ? ls.FillLightCount : 0)),
				int1 = new RayQueryBridge.UInt4(IsoLayerMask, (uint)(em != null ? em.BoundCount : 0),
					(uint)(em != null ? em.BoundTriCount : 0), (uint)(cache != null ? cache.ActiveModeValue : 0)),
				int2 = new RayQueryBridge.UInt4((uint)(cache != null ? cache.Capacity : 0),
					(uint)(f.cacheViews != null ? Mathf.Min(f.cacheViews.Count, 16) : 0),
					(uint)(f.portalImagesOn ? 1 : 0), 0),
			};
			// copies at most 16 views, matching the count written into int2.y.
			if (f.cacheViews != null)
				for (int vi = Mathf.Min(f.cacheViews.Count, 16), i = 0; i < vi; i++)
					prf.SetCacheView(i, f.cacheViews[i]);
			f.rayQuery.DispatchParticleLight(cmd, ref prf);
		}
		else
		{
		// binds the acceleration structure and raw volume, then launches one ray-gen invocation
		// per grid cell; light and emission scales are fixed at 1.
		cmd.SetRayTracingAccelerationStructure(_rt, IdScene, f.rtas);
		cmd.SetRayTracingTextureParam(_rt, IdRaw, _raw);
		cmd.SetRayTracingMatrixParam(_rt, IdInvVP, inv);
		cmd.SetRayTracingVectorParam(_rt, IdGrid, new Vector4(gx, gy, gz, 0));
		cmd.SetRayTracingVectorParam(_rt, IdDepth, depth);
		cmd.SetRayTracingVectorParam(_rt, IdCamFwd, camFwd);
		cmd.SetRayTracingVectorParam(_rt, IdCamPos, camPos);
		cmd.SetRayTracingIntParam(_rt, IdFrame, (int)f.frameIndex);
		cmd.SetRayTracingFloatParam(_rt, IdLightScale, 1f);
		cmd.SetRayTracingFloatParam(_rt, IdEmissionScale, 1f);
		// the unchecked cast keeps the mask's bit pattern in the signed int parameter.
		cmd.SetRayTracingIntParam(_rt, IdIsoMask, unchecked((int)IsoLayerMask));
		cmd.SetRayTracingVectorParam(_rt, IdParams, new Vector4(Mathf.Clamp(s.candidates, 1, 32), f.indirectScale, s.maxSample, s.indirect ? 1 : 0));
		cmd.SetRayTracingVectorParam(_rt, IdAmbient, new Vector4(f.ambient.r, f.ambient.g, f.ambient.b, 0));
		cmd.DispatchRays(_rt, "ParticleLightRayGen", (uint)gx, (uint)gy, (uint)gz);
		}

		// temporal reprojection: this frame's raw volume is blended with last frame's accumulated
		// output, reprojected through last frame's VP; the two accumulation volumes ping-pong.
		(_out, _history) = (_history, _out);   // _history is now last frame's output
		// these bindings rely on the swap above: _history now holds last frame's result and is
		// read, while the older texture, now _out, is overwritten.
		cmd.SetComputeTextureParam(_cs, _kTemporal, IdRaw, _raw);
		cmd.SetComputeTextureParam(_cs, _kTemporal, IdHistory, _history);
		cmd.SetComputeTextureParam(_cs, _kTemporal, IdOut, _out);
		cmd.SetComputeMatrixParam(_cs, IdInvVP, inv);
		cmd.SetComputeVectorParam(_cs, IdCsCamPos, camPos);
		cmd.SetComputeVectorParam(_cs, IdCamFwd, camFwd);
		cmd.SetComputeVectorParam(_cs, IdGrid, new Vector4(gx, gy, gz, 0));
		cmd.SetComputeVectorParam(_cs, IdDepth, depth);
		cmd.SetComputeMatrixParam(_cs, IdPrevVP, _prevVP);
		cmd.SetComputeVectorParam(_cs, IdPrevCam, _prevCam);
		cmd.SetComputeVectorParam(_cs, IdPrevFwd, _prevFwd);
		// during the fast phase the blend factor is at least fastAlpha; e.g. with fastFrames 8 and
		// lightsChanged set, this frame and the next 7 use it.
		float alpha = _fast > 0 ? Mathf.Max(s.alpha, s.fastAlpha) : s.alpha;
		if (_fast > 0) _fast--;
		// x is the blend factor in 0.01..1, y is 1 only after a completed Execute on the current
		// textures, and z is the spatial weight in 0..1.
		cmd.SetComputeVectorParam(_cs, IdTemporal, new Vector4(Mathf.Clamp(alpha, 0.01f, 1f), _historyValid ? 1 : 0f, Mathf.Clamp01(s.spatial), 0));
		// group counts divide by 4 rounding up, e.g. a grid of 10 gives 3 groups.
		cmd.DispatchCompute(_cs, _kTemporal, (gx + 3) / 4, (gy + 3) / 4, (gz + 3) / 4);

		// stored only after recording, so this frame's commands used the old pose while the next
		// call reprojects through this one.
		_prevVP = vp; _prevCam = camPos; _prevFwd = camFwd;
		_historyValid = true;
		ViewProj = vp; DepthParams = depth; Valid = true;
	}

	private void ReleaseTextures()
	{
		if (_raw != null) _raw.Release();
		if (_out != null) _out.Release();
		if (_history != null) _history.Release();
		// nulling the fields makes Ensure's null check reallocate on the next Execute.
		_raw = _out = null; _history = null;
	}

	public void Dispose() { ReleaseTextures(); Valid = false; }
}
