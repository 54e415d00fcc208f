// Stand-in for the game's blood, gore, gasoline and water classes (Assembly-CSharp).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

public enum GoreType { Head, Limb, Body, Small }

// Blood stains live in a ring of slots: one instance (8 floats: position, parent index bits, normal, clip bits) per slot.
public class BloodsplatterManager : MonoSingleton<BloodsplatterManager>
{
    public struct StainInstance
    {
        public Vector3 position;
        public float parent;
        public Vector3 normal;
        public float clip;
    }

    private const int StainSlots = 1024, ParentSlots = 64;

    public Material stainMat, bloodCompositeMaterial;
    public bool usedComputeShadersAtStart = true;
    public ComputeBuffer instanceBuffer, parentBuffer;
    public Mesh optimizedBloodMesh;
    public NativeArray<StainInstance> props;
    public event Action StainsCleared;
    private readonly List<BloodstainParent> parents = new List<BloodstainParent>();
    private int nextSlot;

    protected override void Awake()
    {
        base.Awake();
        props = new NativeArray<StainInstance>(StainSlots, Allocator.Persistent);
        instanceBuffer = new ComputeBuffer(StainSlots, 32) { name = "Bloodstain Instances" };
        parentBuffer = new ComputeBuffer(ParentSlots, 64) { name = "Bloodstain Parents" };
        if (optimizedBloodMesh == null)
        {
            optimizedBloodMesh = new Mesh
            {
                name = "Bloodstain Quad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            optimizedBloodMesh.RecalculateBounds();
        }
    }

    private void OnDestroy()
    {
        instanceBuffer?.Release();
        parentBuffer?.Release();
    }

    // A pooled gore effect, inactive until the caller places it.
    public GameObject GetGore(GoreType type, bool isUnderwater)
    {
        var gore = new GameObject(type + " Gore");
        gore.SetActive(false);
        return gore;
    }

    // Writes the stain into the next slot of the ring and returns that slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CreateBloodstain(Vector3 pos, Vector3 norm, bool clipToSurface, BloodstainParent parent)
    {
        var parentIndex = parent != null ? parents.IndexOf(parent) : -1;
        if (parent != null && parentIndex < 0 && parents.Count < ParentSlots)
        {
            parentIndex = parents.Count;
            parents.Add(parent);
            parentBuffer.SetData(new[] { parent.transform.localToWorldMatrix }, 0, parentIndex, 1);
        }
        var slot = nextSlot;
        nextSlot = (nextSlot + 1) % StainSlots;
        var stain = new StainInstance
        {
            position = pos,
            parent = BitConverter.Int32BitsToSingle(parentIndex),
            normal = norm.normalized,
            clip = BitConverter.Int32BitsToSingle(clipToSurface ? 1 : 0),
        };
        props[slot] = stain;
        instanceBuffer.SetData(new[] { stain }, 0, slot, 1);
        return slot;
    }

    // Back to the stains of the last checkpoint: none are kept in the stand-in, so the ring empties.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadBloodstains()
    {
        for (var i = 0; i < props.Length; i++) props[i] = default;
        instanceBuffer.SetData(new StainInstance[StainSlots]);
        nextSlot = 0;
        StainsCleared?.Invoke();
    }
}

public class BloodstainParent : MonoBehaviour
{
    public void CreateChild(Vector3 pos, Vector3 normal, bool clipToSurface, bool fromStep)
    {
        var manager = MonoSingleton<BloodsplatterManager>.Instance;
        if (manager != null) manager.CreateBloodstain(pos, normal, clipToSurface, this);
    }
}

public class GoreZone : MonoBehaviour
{
    public BloodstainParent stains;
}

// The gasoline stains on the level; IgniteAll sets them alight with fires from the pool.
public class StainVoxelManager : MonoSingleton<StainVoxelManager>
{
    public Material gasStainMat, gasolineCompositeMaterial;
    private readonly List<Vector3> stains = new List<Vector3>();

    public void AddStain(Vector3 position) => stains.Add(position);

    public void IgniteAll()
    {
        foreach (var stain in stains) MonoSingleton<FireObjectPool>.Instance.GetFire(false).transform.position = stain;
        stains.Clear();
    }
}

// A drop of gasoline: flies with its body's velocity until it meets level geometry, where it leaves a stain.
public class GasolineProjectile : MonoBehaviour
{
    private void Update()
    {
        var step = GetComponent<Rigidbody>().velocity * Time.deltaTime;
        if (Physics.Raycast(transform.position, step, out var hit, step.magnitude, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
        {
            MonoSingleton<StainVoxelManager>.Instance.AddStain(hit.point);
            Destroy(gameObject);
        }
        else transform.position += step;
    }
}

public class WaterObject
{
    public bool IsUWC, IsPlayer, IsEnemy;
    public Rigidbody Rb;
    public int Layer;
    public Collider Col;
}

public class Water : MonoBehaviour
{
    public Color clr = new Color(0.2f, 0.45f, 0.55f);
    public GameObject splash, continuousSplash;
    private readonly Dictionary<WaterObject, GameObject> wakes = new Dictionary<WaterObject, GameObject>();

    private float SurfaceHeight()
    {
        var col = GetComponent<Collider>();
        return col != null ? col.bounds.max.y : transform.position.y;
    }

    // A splash where the body meets the surface.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawnSplash(WaterObject wObj)
    {
        if (wObj?.Rb == null) return;
        var p = wObj.Rb.position;
        var at = new Vector3(p.x, SurfaceHeight(), p.z);
        if (splash != null) Instantiate(splash, at, Quaternion.identity);
        else new GameObject("Splash").transform.position = at;
    }

    // The wake that follows a body along the surface while it is not under it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContinuousSplash(WaterObject wObj, Vector3 surfacePoint, bool isSubmerged)
    {
        wakes.TryGetValue(wObj, out var wake);
        if (isSubmerged)
        {
            if (wake != null) Destroy(wake);
            wakes.Remove(wObj);
            return;
        }
        if (wake == null)
            wakes[wObj] = wake = continuousSplash != null ? Instantiate(continuousSplash) : new GameObject("Continuous Splash");
        wake.transform.position = surfacePoint;
    }
}

public class UnderwaterController : MonoSingleton<UnderwaterController>
{
    public bool inWater;
    private HashSet<Water> touchingWaters = new HashSet<Water>();
}
