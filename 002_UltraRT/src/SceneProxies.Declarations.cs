/*
 * Holds the shared declarations of the partial class SceneProxies: public static tunables that
 * outside code can read and change, shader property IDs resolved once when the type is
 * initialised, static caches keyed by Material or Type, and nested record classes that carry
 * per-renderer proxy, slot, group and material-sync state between the class's methods.
 * ProxyTracker is the only type here with behaviour; Unity calls its enable and disable hooks,
 * which report its DynamicProxy entry back to the owning instance through MarkDirty. The static
 * helper ro formats a diagnostic string, and TracedNonAtlas narrows Traceable by shader name.
 * Everything static here is shared by every SceneProxies instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Logger = BepInEx.Logging.Logger;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ULTRAKILL.Portal;
using Object = UnityEngine.Object;
namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// The field is readonly, so the CausticSettings object itself can never be replaced, but
        /// its contents can still change at runtime. Because it is static, every SceneProxies
        /// instance reads the same settings.
        /// </summary>
        public static readonly CausticSettings Caustics = new CausticSettings();
        /// <summary>
        /// Shader.PropertyToID returns one int per property name for the whole session, so these
        /// IDs are computed once at type initialisation and can be compared or reused freely.
        /// Fields declared with the same string always hold the same value.
        /// </summary>
        static readonly int IdCaustics = Shader.PropertyToID("_Caustics");
        static readonly int IdCausticColor = Shader.PropertyToID("_CausticColor");
        static readonly int IdCausticDir = Shader.PropertyToID("_CausticDir");
        static readonly int IdCausticParams = Shader.PropertyToID("_CausticParams");
        static readonly int IdCausticBounds = Shader.PropertyToID("_CausticBounds");
        static readonly int IdCausticCells = Shader.PropertyToID("_CausticCells");
        static readonly int IdCausticPerlin = Shader.PropertyToID("_CausticPerlin");
        /// <summary>
        /// The field name differs from the property it resolves. It always maps to
        /// "_BoundsCenter_VolumeCount", so look it up by that string.
        /// </summary>
        static readonly int IdGameBounds = Shader.PropertyToID("_BoundsCenter_VolumeCount");
        static readonly int IdCausticVolumes = Shader.PropertyToID("_UltraRTCausticVolumes");
        static readonly int IdCausticGlobal = Shader.PropertyToID("_UltraRTCaustics");
        static readonly int IdWaterPlanes = Shader.PropertyToID("_UltraRTWaterPlanes");
        static readonly int IdRipple = Shader.PropertyToID("_UltraRTRipple");
        /// <summary>
        /// Reflection lookup for a non-public instance property on Renderer. GetProperty returns
        /// null when the running engine has no property with that name and flags, so any use has to
        /// handle a null PropertyInfo.
        /// </summary>
        static readonly PropertyInfo StaticBatchRoot = typeof(Renderer).GetProperty(
            "staticBatchRootTransform",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Record pairing a source renderer with a Variant material and a Vector4 of bounds. It has
        /// no logic of its own.
        /// </summary>
        sealed class CausticRenderer
        {
            public Renderer Source;
            public Material Variant;
            public Vector4 Bounds;
        }
        /// <summary>
        /// Public static switches like this are shared by all instances and can be changed from
        /// outside between frames.
        /// </summary>
        public static bool SkinnedTransformUpdates = true;
        public static bool VertexBlendTextures = true;
        /// <summary>
        /// Defaults to an empty array rather than null, so code can iterate it without a null check
        /// when no folders are configured.
        /// </summary>
        public static string[] MaterialOverrideFolders = new string[0];
        /// <summary>
        /// Static caches keyed by Material persist across instances and scenes. An entry stays
        /// until something removes it, even after its material is destroyed.
        /// </summary>
        static readonly Dictionary<Material, bool> VeilCache = new Dictionary<Material, bool>();
        static readonly List<string> VeilLog = new List<string>();
        static readonly Dictionary<Material, bool> BeamVeilCache = new Dictionary<Material, bool>();
        /// <summary>
        /// MonoBehaviour attached so that Unity's enable and disable callbacks on a source object
        /// mark the linked DynamicProxy dirty in the owner.
        /// </summary>
        sealed class ProxyTracker : MonoBehaviour
        {
            public SceneProxies Owner;
            public DynamicProxy Entry;
            void OnEnable()
            {
                // The null-conditional makes this a no-op while Owner is unset. AddComponent on an
                // active object runs OnEnable before it returns, so the first call happens before
                // fields can be assigned and is skipped.
                Owner?.MarkDirty(Entry);
            }
            void OnDisable()
            {
                Owner?.MarkDirty(Entry);
            }
        }
        /// <summary>
        /// Mutable per-renderer record for a dynamic proxy. It keeps references to the source
        /// renderer, transform and object alongside the proxy renderer, skinning data, matrices and
        /// the attached Displaced and SyncState records.
        /// </summary>
        sealed class DynamicProxy
        {
            /// <summary>
            /// Defaults to 1u, which has only bit 0 set.
            /// </summary>
            public uint Mask = 1u;
            public Renderer Source;
            public Transform SourceTransform;
            public GameObject SourceObject;
            public Renderer Proxy;
            /// <summary>
            /// Starts at -1 until a real skin base is assigned.
            /// </summary>
            public int SkinBase = -1;
            public SkinnedMeshRenderer SkinnedSource;
            public SkinnedMeshRenderer SkinnedProxy;
            public int BlendShapes;
            public RayTracingSubMeshFlags[] Flags;
            public uint Id;
            public bool TwoSided;
            public bool Visible;
            public int CreatedFrame;
            public bool EverAdded;
            public bool NewMesh;
            public bool Cutout;
            public uint ShadowMask;
            public int Slot;
            public Matrix4x4 CurM;
            public Matrix4x4 PrevM;
            public Matrix4x4 RootWorld;
            public bool Moved;
            public Transform Root;
            public Vector3 AddedRootPos;
            public int SkinVerts, SkinGen;
            public bool SkinPrevValid;
            public Bounds PoseBounds;
            public int PoseChangedFrame;
            public bool PoseSettling;
            public Displaced Disp;
            public SyncState Sync;
            public int MatGen;
        }
        /// <summary>
        /// Per-scan counters. Every field starts at zero with each new ScanStats.
        /// </summary>
        sealed class ScanStats
        {
            public int Batched, Dynamic, Skinned, LateStatic;
            public int SkippedLayer, SkippedMaterial, SkippedMesh, SkippedBackdrop;
        }
        public static bool ReAddNewMeshesOnly = true;
        public static bool OrbEmitters = true;
        sealed class CutEntry
        {
            public Mesh Mesh;
            public object Key;
            public bool Dynamic;
            public bool Seen;
        }
        /// <summary>
        /// Resolves the same ID as any other field declared with "_AlphaTest".
        /// </summary>
        static readonly int IdAlphaTestProp = Shader.PropertyToID("_AlphaTest");
        public static float CutoutRange = 150f;
        public static bool DisplacementBuild = true;
        public static bool DisplacementActive = true;
        public static float DisplacementRange = 40f;
        static readonly int IdRest = Shader.PropertyToID("_Rest");
        static readonly int IdParams = Shader.PropertyToID("_Params");
        static readonly int IdDst = Shader.PropertyToID("_Dst");
        static readonly int IdPrevPose = Shader.PropertyToID("_PrevPose");
        static readonly int IdNoiseTex = Shader.PropertyToID("_VertexNoiseTex");
        static readonly int IdO2W = Shader.PropertyToID("_ObjectToWorld");
        static readonly int IdGameTime = Shader.PropertyToID("_GameTime");
        static readonly int IdCameraPos = Shader.PropertyToID("_CameraPos");
        static readonly int IdMeta = Shader.PropertyToID("_Meta");
        static readonly int IdMeta2 = Shader.PropertyToID("_Meta2");
        static readonly int IdDEnabled = Shader.PropertyToID("_Enabled");
        static readonly int PFlow = Shader.PropertyToID("_FlowDirection");
        static readonly int PMode = Shader.PropertyToID("_VertexMode");
        static readonly int PReverse = Shader.PropertyToID("_ReverseFlow");
        static readonly int PNoiseScale = Shader.PropertyToID("_VertexNoiseScale");
        static readonly int PUvScale = Shader.PropertyToID("_UVNoiseScale");
        static readonly int PUvSpeed = Shader.PropertyToID("_UVNoiseSpeed");
        static readonly int PNoiseSpeed = Shader.PropertyToID("_VertexNoiseSpeed");
        static readonly int PAmplitude = Shader.PropertyToID("_VertexNoiseAmplitude");
        static readonly int PLocalOffset = Shader.PropertyToID("_LocalOffset");
        static readonly int PRecalc = Shader.PropertyToID("_RecalculateNormals");
        static readonly int PNormalOffset = Shader.PropertyToID("_NormalOffsetScale");
        static readonly int PPreventClip = Shader.PropertyToID("_PreventClipping");
        static readonly int PVColStrength = Shader.PropertyToID("_VColStrength");
        /// <summary>
        /// Declared with the same name as IdNoiseTex, so both fields hold an identical ID.
        /// </summary>
        static readonly int PNoiseTex = Shader.PropertyToID("_VertexNoiseTex");
        /// <summary>
        /// Record attached to a DynamicProxy through Disp. It holds the destination mesh and its
        /// GraphicsBuffer, compute buffers for rest data and parameters, and per-slot submesh
        /// indices.
        /// </summary>
        sealed class Displaced
        {
            public DynamicProxy Entry;
            public string Path;
            public Mesh Dst;
            public GraphicsBuffer DstVB;
            public ComputeBuffer Rest, Params;
            /// <summary>
            /// ParamData and ParamUploaded are separate arrays, so the last uploaded parameters can
            /// be kept apart from the current ones.
            /// </summary>
            public Vector4[] ParamData, ParamUploaded;
            public int[] SlotSubmesh;
            public int Vertices, Stride, PosOffset, NrmOffset;
            public Texture Tex;
            public DispState State;
            public Mesh Original;
            /// <summary>
            /// Starts at -10, below any non-negative frame number. Fresh starts true.
            /// </summary>
            public int LastFrame = -10;
            public bool Fresh = true;
            /// <summary>
            /// Each new record gets its own four-element Meta and Meta2 arrays, zero-filled, so
            /// they are never shared between records.
            /// </summary>
            public int[] Meta = new int[4];
            public int[] Meta2 = new int[4];
        }
        /// <summary>
        /// Public record describing one submesh: material, mesh and submesh index, the transforms
        /// for space and source, flags, a Visible callback, and optional raw vertex streams with
        /// their strides and a uint index list. Because it is nested in an internal class, it is
        /// reachable only inside the assembly.
        /// </summary>
        public sealed class TracedSubmesh
        {
            public Material Material;
            public Mesh Mesh;
            public int SubMesh;
            public Transform Space;
            public Transform Source;
            public object Owner;
            public bool Static, TwoSided, SkyWall;
            /// <summary>
            /// A delegate, so visibility is asked for each time it is invoked rather than stored.
            /// It may be null on any instance that never sets it.
            /// </summary>
            public Func<bool> Visible;
            public byte[][] Streams;
            public int[] Strides;
            public uint[] Indices;
        }
        public static readonly GlassSettings Glass = new GlassSettings();
        static readonly int IdTransmit = Shader.PropertyToID("_Transmit");
        public static readonly int IdGlobalGlass = Shader.PropertyToID("_UltraRTGlass");
        static readonly int IdTranslucent = Shader.PropertyToID("_Translucent");
        static readonly int IdEmissiveThreshold = Shader.PropertyToID("_EmissiveThreshold");
        public static bool PlayerHeldItem = true;
        public static Vector3 PlayerHeldOffset = Vector3.zero;
        public static float PlayerHeldSize = 0.35f;
        /// <summary>
        /// Per-item record. The readonly Parts list exists from construction, so entries can be
        /// added without a null check, but the list itself cannot be replaced.
        /// </summary>
        sealed class HeldMirror
        {
            public ItemIdentifier Item;
            public GameObject Root;
            /// <summary>
            /// Each tuple pairs a general Renderer with a MeshRenderer, named R and M.
            /// </summary>
            public readonly List<(Renderer R, MeshRenderer M)> Parts = new List<(Renderer, MeshRenderer)>();
            public Vector3 CentreLocal;
            public float SizeLocal;
        }
        sealed class LavaEntry
        {
            public Renderer Source;
            public DynamicProxy Proxy;
            public Material[] Materials;
        }
        /// <summary>
        /// Unlike Caustics and Glass, this field is not readonly, so the whole LavaSettings object
        /// can be swapped.
        /// </summary>
        public static LavaSettings Lava = new LavaSettings();
        static readonly HashSet<Material> LavaProxies = new HashSet<Material>();
        static readonly int ScrollOffsetId = Shader.PropertyToID("_ScrollOffset");
        static readonly int ScrollTimeId = Shader.PropertyToID("_ScrollTime");
        /// <summary>
        /// Same ID as IdEmIntensityG and IdEmissiveIntensity, since all three use
        /// "_EmissiveIntensity".
        /// </summary>
        static readonly int EmissiveIntensityId = Shader.PropertyToID("_EmissiveIntensity");
        public static int MaxMovers = 8;
        public static float MoverRange = 60f;
        public static float MoverMaxSize = 16f;
        public static int MoverHoldFrames = 3;
        public static float MoverEpsilon = 0.003f;
        public static bool MoverOthers = true;
        public static bool OrbHolders = true;
        public static bool OrbShells = true;
        public static float OrbShellGain = 0.35f;
        /// <summary>
        /// Anchored on both ends and requiring at least one digit. "Sphere_3" and "Sphere_12"
        /// match, while "Sphere_", "Sphere_3 (1)" and "MySphere_3" do not.
        /// </summary>
        static readonly Regex ShellName = new Regex(@"^Sphere_\d+$");
        sealed class OrbShell
        {
            public Renderer Renderer;
            public Material[] Original, Swapped;
            public Color Tint;
        }
        public static bool TracePlayerModel = true;
        public static bool PlayerAlwaysAnimate = true;
        public static bool PlayerModelLit = true;
        public static float PlayerModelUnlit = 0.2f;
        public static float PlayerBoxCamera = 1f;
        public static float PlayerBoxPadding = 0.3f;
        public static float PlayerEmissionGain = 2.5f;
        public static float PlayerWeaponGlow = 1f;
        public static float PlayerEyeGlow = 2.5f;
        static readonly int IdEmissiveTexG = Shader.PropertyToID("_EmissiveTex");
        static readonly int IdEmissiveMaskG = Shader.PropertyToID("_EmissiveMask");
        static readonly int IdAlbedoEmissiveG = Shader.PropertyToID("_UseAlbedoAsEmissive");
        static readonly int IdEmColorG = Shader.PropertyToID("_EmissiveColor");
        static readonly int IdEmIntensityG = Shader.PropertyToID("_EmissiveIntensity");
        static readonly int IdMainTexG = Shader.PropertyToID("_MainTex");
        static readonly int IdIdTexG = Shader.PropertyToID("_IDTex");
        static readonly int IdCustomColorsG = Shader.PropertyToID("_CustomColors");
        /// <summary>
        /// Three IDs in numeric order, so index 0 is _CustomColor1 and index 2 is _CustomColor3.
        /// </summary>
        static readonly int[] IdCustomG =
        {
            Shader.PropertyToID("_CustomColor1"),
            Shader.PropertyToID("_CustomColor2"),
            Shader.PropertyToID("_CustomColor3"),
        };
        /// <summary>
        /// Links a DynamicProxy to a renderer named Fp. It keeps per-slot arrays of the materials
        /// glow variants were made from, the glow materials, and the last colour and intensity
        /// seen.
        /// </summary>
        sealed class WeaponGlowLink
        {
            public DynamicProxy D;
            public Renderer Fp;
            public int[] FpSlot;
            public Material[] MadeFrom, Glow;
            public Color[] LastColor;
            public float[] LastIntensity;
        }
        public static bool TracePortalLayer = true;
        static readonly int IdPortalsPrev = Shader.PropertyToID("_UltraRTPortalsPrev");
        static readonly int IdPortalQuads = Shader.PropertyToID("_UltraRTPortalQuads");
        static readonly int IdPortalImageQuads = Shader.PropertyToID("_UltraRTPortalImageQuads");
        public static int PortalAddDelay = 2;
        static readonly int IdPortals = Shader.PropertyToID("_UltraRTPortals");
        static readonly int IdPortalHops = Shader.PropertyToID("_UltraRTPortalHops");
        static readonly int IdMirrors = Shader.PropertyToID("_UltraRTMirrors");
        public static int PortalHops = 3;
        public static int PortalInfiniteHops = 12;
        static readonly int IdPortalInfHops =
            Shader.PropertyToID("_UltraRTPortalInfHops");
        public static bool PortalRasterTrim = true;
        public static bool PortalRasterSkip = true;
        /// <summary>
        /// Scaling x and z by -1 is the same as a 180 degree turn about Y. The determinant is +1,
        /// so handedness and triangle winding are kept.
        /// </summary>
        static readonly Matrix4x4 PortalFlip = Matrix4x4.Scale(new Vector3(-1f, 1f, -1f));
        /// <summary>
        /// Scaling only z by -1 is a true reflection across the XY plane. The determinant is -1,
        /// which reverses triangle winding and handedness.
        /// </summary>
        static readonly Matrix4x4 MirrorFlip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
        /// <summary>
        /// Per-portal-side record holding the proxy renderer and material, acceleration-structure
        /// membership, pose and travel matrices, and frame stamps for creation and addition.
        /// </summary>
        sealed class PortalSide
        {
            public Portal Portal;
            public bool Exit;
            public int Index;
            public MeshRenderer Proxy;
            public Material Material;
            public bool InRtas;
            public Matrix4x4 Pose;
            public Matrix4x4 Travel;
            public bool Seen;
            public bool FakeMirror;
            public int CreatedFrame;
            public int AddedFrame;
            public bool Settled;
        }
        /// <summary>
        /// A single static block serves every instance. Its contents are whatever was last written
        /// into it.
        /// </summary>
        static readonly MaterialPropertyBlock ProbeBlock = new MaterialPropertyBlock();
        static readonly int RainId = Shader.PropertyToID("_Rain");
        /// <summary>
        /// Rain property names split by kind (floats, then colours, then textures), so each list
        /// can be read and written with the matching typed accessors.
        /// </summary>
        static readonly string[] RainFloats =
        {
            "_RainSpeed", "_RaindropsIntensity", "_RainScale",
            "_WarpDetail", "_LocalOffsetRain", "_RainCeilingToggle",
        };
        static readonly string[] RainColors = { "_RainDarkening", "_RainColor" };
        static readonly string[] RainTextures = { "_RainDrops", "_RainTrails" };
        public static bool RainEnabled = true;
        static readonly int IdScrolling = Shader.PropertyToID("_Scrolling");
        static readonly int IdScrollSpeed = Shader.PropertyToID("_ScrollSpeed");
        static readonly int IdScrollOffset = Shader.PropertyToID("_ScrollOffset");
        static readonly int IdScrollVelocity = Shader.PropertyToID("_ScrollVelocity");
        sealed class RainTarget
        {
            public Material Source;
            public bool On;
            /// <summary>
            /// Starts with capacity 2, so up to two proxy materials can be added without the list
            /// growing.
            /// </summary>
            public readonly List<Material> Proxies = new List<Material>(2);
        }
        public static bool MergeStaticDynamic = true;
        /// <summary>
        /// Plain CPU copies of mesh data: positions, normals, first UV set, 32-bit colours, and one
        /// index array per submesh.
        /// </summary>
        sealed class SdMeshData
        {
            public Vector3[] Pos;
            public Vector3[] Norm;
            public Vector2[] Uv0;
            public Color32[] Col;
            public int[][] SubIndices;
        }
        sealed class SdSlot
        {
            public int Index;
            public Vector3[] Pos, Norm;
            public Vector2[] Uv0;
            public Color32[] Col;
            public Material[] Mats;
            public int[][] Indices;
            public bool Visible;
            public bool SplitOut;
            public SdGroup Group;
        }
        /// <summary>
        /// Record for one static MeshRenderer. It holds its mesh, source materials, the SdSlot it
        /// maps to, a watched GameObject, and visibility and Dead flags.
        /// </summary>
        sealed class SdSource
        {
            public MeshRenderer Renderer;
            public Transform Transform;
            public GameObject Object;
            public Mesh Mesh;
            public Material[] SourceMats;
            public SdSlot Slot;
            public GameObject Watch;
            public bool Visible;
            public bool Dead;
            public bool SplitOut;
        }
        sealed class SdWatcher
        {
            public GameObject Object;
            public readonly List<SdSource> Sources = new List<SdSource>();
            public bool Active;
        }
        /// <summary>
        /// A merged group with one proxy renderer and filter. It keeps Full and Partial meshes with
        /// matching material arrays, per-slot flag arrays, and record counters.
        /// </summary>
        sealed class SdGroup
        {
            public string Name;
            public uint LayerId;
            public bool TwoSided, SkyWall;
            public MeshRenderer Proxy;
            public MeshFilter Filter;
            public Mesh Full, Partial;
            public Material[] FullMats, PartialMats;
            public bool[] PartialSet, Shown;
            public bool InRtas, Dirty;
            public int Records, FullRecords;
            public readonly List<SdSlot> Slots = new List<SdSlot>();
        }
        /// <summary>
        /// Fixed keyword list. Some entries are prefixes of others ("Pendul" and "Pendulum", "Move"
        /// and "RoomMove"), so any text containing the longer word also contains the shorter.
        /// </summary>
        static readonly string[] SdDynamicComponentSubstrings =
        {
            "Move", "Moving", "Rotate", "Spin", "Swing", "Pendulum", "Elevator",
            "Platform", "Piston", "Crush", "Destroy", "Destruct", "Break", "Door",
            "Gate", "Portal", "Bridge", "Fan", "Gear", "Wheel", "Saw", "Turret",
            "Mine", "Barrel", "Lever", "Button", "Switch", "Skull", "Torch", "Hook",
            "Flicker", "Fade", "Color", "Scroll", "Animate", "Track", "Follow",
            "Orbit", "Float", "Bob", "Shake", "Vibrate", "Sway", "Fall", "Drop",
            "Slide", "Train", "Tram", "Vehicle", "Car", "Boat", "Ship", "Boss",
            "Enemy", "Limb", "Gib", "Chunk", "Debris", "Altar", "Pedestal",
            "Terminal", "Shop", "Machine", "Trigger", "Activate", "Video",
            "Screen", "Hologram", "Pendul", "Conveyor", "Crane", "Lift", "Chain",
            "Rope", "Cloth", "Ragdoll", "Escher", "RoomMove", "Shuffle", "Shift",
            "Morph", "Teleport", "Warp",
        };
        /// <summary>
        /// Memoises one bool per Type, so a type is examined once for each cache lifetime. The
        /// cache is static and shared by all instances.
        /// </summary>
        static readonly Dictionary<Type, bool> SdTypeDynamicCache = new Dictionary<Type, bool>();
        public static bool MaterialSync = true;
        static readonly int IdColor = Shader.PropertyToID("_Color");
        static readonly int IdMainTex = Shader.PropertyToID("_MainTex");
        static readonly int IdEmissiveColor = Shader.PropertyToID("_EmissiveColor");
        static readonly int IdEmissiveIntensity = Shader.PropertyToID("_EmissiveIntensity");
        static readonly int IdFillAmount = Shader.PropertyToID("_FillAmount");
        static readonly int IdMeshScale = Shader.PropertyToID("_MeshScale");
        static readonly int IdBloodFill = Shader.PropertyToID("_BloodFill");
        static readonly int IdBloodScale = Shader.PropertyToID("_BloodScale");
        static readonly int IdHotDebris = Shader.PropertyToID("_HotDebris");
        public static TransparentSettings Transparents = new TransparentSettings();
        /// <summary>
        /// A single static array of eight Vector4s shared by all instances. Its contents carry over
        /// between uses.
        /// </summary>
        static readonly Vector4[] _boxH = new Vector4[8];
        public static readonly UnlitSettings Unlit = new UnlitSettings();
        static readonly int IdUnlit = Shader.PropertyToID("_Unlit");
        static readonly int IdLitOverride = Shader.PropertyToID("_LitOverride");
        static readonly int IdNoFog = Shader.PropertyToID("_NoFog");
        public static VeilSettings Veils = new VeilSettings();
        /// <summary>
        /// A single-entry flag array holding only Enabled. Without ClosestHitOnly, the submesh
        /// stays eligible for any-hit invocation.
        /// </summary>
        static readonly RayTracingSubMeshFlags[] VeilPortalFlags =
        {
            RayTracingSubMeshFlags.Enabled,
        };
        sealed class SyncedMaterial
        {
            public Material Src, Proxy;
            public bool HasColor, HasEmissive, HasMain;
            public UnityEngine.Color Color, Emissive;
            public float Intensity;
            public Texture Main;
            public Vector2 Scale, Offset;
        }
        /// <summary>
        /// Per-proxy material sync state. It pairs the source materials with shared and owned proxy
        /// materials, a per-slot BloodFill flag array, and a signature int.
        /// </summary>
        sealed class SyncState
        {
            public Material[] SrcMats;
            public Material[] Shared;
            public bool[] BloodFill;
            public Material[] Own;
            public bool Hot;
            public bool PerSlotBlocks;
            public bool HasUv2;
            public int Signature;
            public ScrollingTexture ScrollTex;
            public bool ScrollLooked;
            /// <summary>
            /// Starts at -1000 so that the stored frame is far below any non-negative frame number.
            /// LastEmitterRefresh likewise starts at -100 seconds.
            /// </summary>
            public int BlockCheckFrame = -1000;
            public float LastEmitterRefresh = -100f;
        }
        sealed class VeilEntry
        {
            public Renderer Source;
            public DynamicProxy Proxy;
            public Material[] Materials;
        }
        /// <summary>
        /// Reports where float n comes from: the shared ProbeBlock first, then the material m0, else "-",
        /// always followed by the global value. An example result is "mpb 0.5/global 1". ProbeBlock
        /// must already hold the renderer's block when this is called.
        /// </summary>
        static string ro(string n, Material m0) => (ProbeBlock.HasFloat(n) ? $"mpb {ProbeBlock.GetFloat(n):G4}" : m0 != null && m0.HasFloat(n) ? $"mat {m0.GetFloat(n):G4}" : "-") + $"/global {Shader.GetGlobalFloat(n):G4}";
        /// <summary>
        /// A material qualifies only when Traceable(m) is true and its shader name does not contain
        /// "Stationary". The check is case-sensitive ordinal matching, and a null shader passes the
        /// name test. For example, a shader named "A/Stationary" is rejected even if Traceable
        /// accepts it.
        /// </summary>
        internal static bool TracedNonAtlas(Material m) => Traceable(m) && (m.shader == null || !m.shader.name.Contains("Stationary"));
        /// <summary>
        /// Data for one combined mesh: name, root transform, id, slot table, submesh materials,
        /// bounds, vertex attribute layout, raw streams with strides and indices, and a long byte
        /// count.
        /// </summary>
        sealed class Combined
        {
            public Mesh Mesh;
            public string Name;
            public Transform Root;
            public uint Id;
            public Slot[] Slots;
            public Material[] SubMaterials;
            public bool FlagsMode;
            public Bounds Bounds;
            public VertexAttributeDescriptor[] Attributes;
            public byte[][] Streams;
            public int[] Strides;
            public uint[] Indices;
            public long CpuBytes;
        }
        /// <summary>
        /// One submesh range inside a Combined mesh. It records the index start and count, base
        /// vertex, vertex min and max, and the current and base materials, and back-references its
        /// source renderer, Group and owning StaticSource.
        /// </summary>
        sealed class Slot
        {
            public int Sub, IndexStart, IndexCount, BaseVertex, VMin, VMax;
            public Material Material;
            public Material BaseMaterial;
            public MeshRenderer Source;
            public int Part;
            public TransparentKind Kind;
            public Group Group;
            public StaticSource Owner;
            public int VisibleSources;
            public int MatGen;
            public Bounds LocalBounds;
            public bool HasBounds;
        }
        /// <summary>
        /// Record for one static source renderer. It holds three watched GameObjects (Watch,
        /// WatchDeep, WatchShallow), a Keys array, a slot lookup by material, and a SwapPhase int.
        /// </summary>
        sealed class StaticSource
        {
            public MeshRenderer Renderer;
            public GameObject Object;
            public Slot[] Slots;
            public GameObject Watch;
            public GameObject WatchDeep;
            public GameObject WatchShallow;
            public GameObject[] Keys;
            public bool Visible;
            public bool Dead;
            public Material[] Mats;
            public Slot[] SlotByMat;
            public int SwapPhase;
        }
        sealed class Watcher
        {
            public GameObject Object;
            public bool Active;
            public readonly List<StaticSource> Sources = new List<StaticSource>();
        }
        sealed class Group
        {
            public Combined Combined;
            public string Name;
            /// <summary>
            /// Creates eight list references that all start null. Each element has to be assigned
            /// before it is used.
            /// </summary>
            public readonly List<Slot>[] Slots = new List<Slot>[8];
            public bool Dirty;
            /// <summary>
            /// Sized by PartCount, and every element starts null until a GroupPart is stored.
            /// </summary>
            public readonly GroupPart[] Parts = new GroupPart[PartCount];
        }
        /// <summary>
        /// Per-part proxy data. It holds up to three mesh and material variants (Full, Partial,
        /// Partial2) with matching flag arrays, plus a Shown array and cutout bookkeeping.
        /// </summary>
        sealed class GroupPart
        {
            public bool Transparent;
            public MeshRenderer Proxy;
            public MeshFilter Filter;
            public Mesh Full;
            public Material[] FullMaterials;
            public Mesh Partial;
            public Material[] PartialMaterials;
            public bool[] PartialSet;
            public Mesh Partial2;
            public Material[] PartialMaterials2;
            public bool[] PartialSet2;
            public bool[] Shown;
            public bool InRtas;
            public int Records, FullRecords;
            public bool FullStale;
            public Material[] CutoutChecked;
            public bool HasCutout;
        }
        public static bool WarmHitGroups = true;
        public static readonly List<Shader> WarmHitShaders = new List<Shader>();
        public static int StaticRecordBudget = 384;
        public static int ForceGroupLevel = -1;
        public static bool StaticActivation = true;
        /// <summary>
        /// Five level labels in fixed index order, from 0 for "toggle point" to 4 for "combined
        /// mesh".
        /// </summary>
        static readonly string[] LevelNames =
            { "toggle point", "depth 2", "depth 1", "scene root", "combined mesh" };
        /// <summary>
        /// Three watch-mode labels in fixed index order.
        /// </summary>
        static readonly string[] WatchModeNames =
            { "deepest toggle point", "shallowest toggle point", "depth 2 only" };
        /// <summary>
        /// Memoises a FieldInfo array per Type, so reflection over a type's fields is done once for
        /// each cache lifetime.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> ToggleFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Uses OrdinalIgnoreCase, so lookups ignore case. Entries that differ only in case, such
        /// as "toDisactivate" and "toDisActivate", collapse into one key, and HashSet.Add simply
        /// returns false for the repeat rather than throwing.
        /// </summary>
        static readonly HashSet<string> ToggleFieldNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "toActivate", "toDisactivate", "toDisActivate", "toDeactivate",
                "toDeActivate", "toActivateObjects", "toDisActivateObjects",
                "activatedRooms", "deactivatedRooms", "rooms",
                "defaultRooms", "newRooms", "roomsToInherit",
                "toAppear", "toDisappear",
            };
        /// <summary>
        /// Pairs a CheckPoint with the last GameObject array recorded for it.
        /// </summary>
        sealed class CheckpointWatch
        {
            public CheckPoint Checkpoint;
            public GameObject[] Last;
        }
        public static bool LiftStaticDisplaced = true;
        public static bool LiftStaticOpaque = true;
        /// <summary>
        /// Record for one lifted mesh, holding its transparency kind, an Opaque flag, its material
        /// and a source string.
        /// </summary>
        sealed class LiftedSlot
        {
            public Mesh Mesh;
            public TransparentKind Kind;
            public bool Opaque;
            public Material Material;
            public string Source;
        }
    }
}
