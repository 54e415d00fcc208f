// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer (UnityEngine): module settings are kept; particles are counted from the time played, not simulated.

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }

        // Unity's modules are views on the system; here each is one object per system, so changes through any copy stick.
        public sealed class MainModule
        {
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startSize3D { get; set; }
            public float startSizeXMultiplier { get; set; } = 1f;
            public float startSizeYMultiplier { get; set; } = 1f;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        // Plays from when it is made or copied, as Unity plays a system on awake; Clear drops the particles emitted until then.
        float playedAt = Time.time, clearedAt = float.NegativeInfinity;

        internal override Object CloneCopy()
        {
            var copy = (ParticleSystem)base.CloneCopy();
            copy.playedAt = Time.time;
            return copy;
        }

        // Emitted at rateOverTime since played (for its duration, unless it loops) and not cleared, each alive for startLifetime; at most maxParticles.
        public int particleCount
        {
            get
            {
                if (!gameObject.activeInHierarchy) return 0;
                float now = Time.time, until = main.loop ? now : Mathf.Min(now, playedAt + main.duration);
                float since = Mathf.Max(playedAt, clearedAt, now - main.startLifetime.constant);
                // Only the constant value, which is constantMax, of rateOverTime and startLifetime
                // is read, whatever their mode. Unity instead evaluates curves and picks a random
                // value between the two constants for each particle.
                return Mathf.Clamp((int)(emission.rateOverTime.constant * (until - since)), 0, main.maxParticles);
            }
        }
        public void Clear(bool withChildren = true) { foreach (var ps in Systems(withChildren)) ps.clearedAt = Time.time; }
        // Starts again once it has stopped emitting.
        public void Play(bool withChildren = true) { foreach (var ps in Systems(withChildren)) if (!ps.main.loop && Time.time >= ps.playedAt + ps.main.duration) ps.playedAt = Time.time; }
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }

        // Particles have no positions in the stand-in, so there is no geometry to bake.
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) => mesh.Clear(false);
    }
}
