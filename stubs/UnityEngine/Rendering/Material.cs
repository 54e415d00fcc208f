// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (UnityEngine): properties, keywords, queues and shader globals are kept and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }

    // Stand-in only: a shader property given by name or by id, so each call takes one overload where Unity has two.
    public readonly struct ShaderPropertyRef
    {
        internal readonly int id;
        ShaderPropertyRef(int id) { this.id = id; }
        public static implicit operator ShaderPropertyRef(int nameID) => new(nameID);
        public static implicit operator ShaderPropertyRef(string name) => new(Shader.PropertyToID(name));
    }

    public readonly struct ShaderTagId
    {
        public ShaderTagId(string name) { this.name = name ?? ""; }
        public string name { get; }
    }
}

namespace UnityEngine
{
    // Property values by id, with the kind each was set as (a shader declares a property under that kind).
    sealed class PropertySheet
    {
        internal readonly Dictionary<int, (ShaderPropertyType kind, object value)> values = new();
        internal void Set(int id, ShaderPropertyType kind, object value) => values[id] = (kind, value);
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v.value is T t ? t : fallback;
        internal bool Has(int id, params ShaderPropertyType[] kinds) => values.TryGetValue(id, out var v) && kinds.Contains(v.kind);
        internal Vector4 Vector(int id) => values.TryGetValue(id, out var v) ? v.value switch { Vector4 x => x, Color c => c, float f => new Vector4(f, f, f, f), _ => default } : default;
        internal float Float(int id) => values.TryGetValue(id, out var v) ? v.value switch { float f => f, int i => i, _ => 0f } : 0f;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        static readonly List<string> Names = new();
        static readonly PropertySheet Globals = new();
        internal static readonly Dictionary<string, Shader> Known = new(); // by name: bundle shaders and the game's (Find)
        internal readonly Dictionary<int, ShaderPropertyType> declared = new(); // learned from the values its materials are given

        internal Shader(string name) { this.name = name; Known[name] = this; }

        // The game's shaders are part of its build, so an unknown name stands for one of them; bundle shaders are found by their names.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : Known.TryGetValue(name, out var s) && s ? s : new Shader(name);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { Names.Add(name); Ids[name] = id = Names.Count; }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= Names.Count ? Names[id - 1] : id.ToString();

        /// <summary>
        /// Always true in this stub, unlike Unity, which gives false when the shader cannot run on
        /// the current hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Always 2000 (Geometry) in this stub, while Unity gives the queue named by the shader's
        /// own Queue tag.
        /// </summary>
        public int renderQueue => (int)RenderQueue.Geometry;
        /// <summary>
        /// Fixed at one pass here, where Unity counts the passes of the shader's active subshader.
        /// </summary>
        public int passCount => 1;
        /// <summary>
        /// Gives an empty tag for any pass and tag name, while Unity gives the value the pass
        /// declares for that tag.
        /// </summary>
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => new("");
        /// <summary>
        /// Counts only properties learned from values set on materials that use this shader, while
        /// Unity lists every property the shader source declares, set or not.
        /// </summary>
        public int GetPropertyCount() => declared.Count;
        public string GetPropertyName(int propertyIndex) => NameOf(declared.Keys.ElementAt(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => declared.Values.ElementAt(propertyIndex);
        internal void Declare(int id, ShaderPropertyType kind) { if (!declared.ContainsKey(id)) declared[id] = kind; }

        public static void SetGlobalFloat(ShaderPropertyRef name, float value) => Globals.Set(name.id, ShaderPropertyType.Float, value);
        public static void SetGlobalInt(ShaderPropertyRef name, int value) => Globals.Set(name.id, ShaderPropertyType.Float, (float)value);
        public static void SetGlobalVector(ShaderPropertyRef name, Vector4 value) => Globals.Set(name.id, ShaderPropertyType.Vector, value);
        public static void SetGlobalColor(ShaderPropertyRef name, Color value) => Globals.Set(name.id, ShaderPropertyType.Color, value);
        public static void SetGlobalMatrix(ShaderPropertyRef name, Matrix4x4 value) => Globals.Set(name.id, ShaderPropertyType.Vector, value);
        public static void SetGlobalTexture(ShaderPropertyRef name, Texture value) => Globals.Set(name.id, ShaderPropertyType.Texture, value);
        public static void SetGlobalBuffer(ShaderPropertyRef name, ComputeBuffer value) => Globals.Set(name.id, ShaderPropertyType.Vector, value);
        public static void SetGlobalBuffer(ShaderPropertyRef name, GraphicsBuffer value) => Globals.Set(name.id, ShaderPropertyType.Vector, value);
        public static void SetGlobalVectorArray(ShaderPropertyRef name, Vector4[] values) => Globals.Set(name.id, ShaderPropertyType.Vector, (Vector4[])values.Clone());
        public static float GetGlobalFloat(ShaderPropertyRef name) => Globals.Float(name.id);
        public static int GetGlobalInt(ShaderPropertyRef name) => (int)Globals.Float(name.id);
        public static Vector4 GetGlobalVector(ShaderPropertyRef name) => Globals.Vector(name.id);
        public static Texture GetGlobalTexture(ShaderPropertyRef name) => Globals.Get<Texture>(name.id, null);
    }

    public class Material : Object
    {
        PropertySheet _props = new();
        List<string> _keywords = new();
        int _queue = -1;
        Shader _shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            _shader = source._shader; _queue = source._queue; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        internal override Object CloneCopy()
        {
            var copy = (Material)base.CloneCopy();
            copy._props = new PropertySheet(); copy._keywords = new List<string>();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }

        public Shader shader
        {
            get => _shader;
            set { _shader = value; foreach (var kv in _props.values) value?.Declare(kv.Key, kv.Value.kind); }
        }
        public int renderQueue { get => _queue >= 0 ? _queue : _shader ? _shader.renderQueue : (int)RenderQueue.Geometry; set => _queue = value; }

        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => defaultValue; // stand-in shaders declare no tags
        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = (value ?? Array.Empty<string>()).Distinct().ToList(); }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._props.values) Set(kv.Key, kv.Value.kind, kv.Value.value);
            _keywords = new List<string>(mat._keywords);
        }

        void Set(int id, ShaderPropertyType kind, object value) { _props.Set(id, kind, value); _shader?.Declare(id, kind); }
        bool Declares(int id, params ShaderPropertyType[] kinds) =>
            _shader != null && _shader.declared.TryGetValue(id, out var k) ? kinds.Length == 0 || kinds.Contains(k) : kinds.Length == 0 ? _props.values.ContainsKey(id) : _props.Has(id, kinds);

        public bool HasProperty(ShaderPropertyRef name) => Declares(name.id);
        public bool HasFloat(ShaderPropertyRef name) => Declares(name.id, ShaderPropertyType.Float, ShaderPropertyType.Range);
        public bool HasColor(ShaderPropertyRef name) => Declares(name.id, ShaderPropertyType.Color, ShaderPropertyType.Vector);
        public bool HasVector(ShaderPropertyRef name) => HasColor(name);
        public bool HasTexture(ShaderPropertyRef name) => Declares(name.id, ShaderPropertyType.Texture);

        public void SetFloat(ShaderPropertyRef name, float value) => Set(name.id, ShaderPropertyType.Float, value);
        public void SetInt(ShaderPropertyRef name, int value) => SetFloat(name, value);
        public void SetColor(ShaderPropertyRef name, Color value) => Set(name.id, ShaderPropertyType.Color, value);
        public void SetVector(ShaderPropertyRef name, Vector4 value) => Set(name.id, ShaderPropertyType.Vector, value);
        public void SetTexture(ShaderPropertyRef name, Texture value) => Set(name.id, ShaderPropertyType.Texture, value);
        public void SetMatrix(ShaderPropertyRef name, Matrix4x4 value) => Set(name.id, ShaderPropertyType.Vector, value);
        public void SetBuffer(ShaderPropertyRef name, ComputeBuffer value) => _props.Set(name.id, ShaderPropertyType.Vector, value);
        public void SetVectorArray(ShaderPropertyRef name, Vector4[] values) => _props.Set(name.id, ShaderPropertyType.Vector, (Vector4[])values.Clone());

        public float GetFloat(ShaderPropertyRef name) => _props.Float(name.id);
        public Color GetColor(ShaderPropertyRef name) => _props.Vector(name.id);
        public Vector4 GetVector(ShaderPropertyRef name) => _props.Vector(name.id);
        public Texture GetTexture(ShaderPropertyRef name) => _props.Get<Texture>(name.id, null);
        public string[] GetTexturePropertyNames() =>
            (_shader ? _shader.declared.Where(d => d.Value == ShaderPropertyType.Texture).Select(d => d.Key) : _props.values.Where(v => v.Value.kind == ShaderPropertyType.Texture).Select(v => v.Key))
            .Select(Shader.NameOf).ToArray();

        // Scale and offset live in the "<name>_ST" vector (xy scale, zw offset), as in Unity.
        Vector4 ST(ShaderPropertyRef name) { int id = Shader.PropertyToID(Shader.NameOf(name.id) + "_ST"); return _props.values.ContainsKey(id) ? _props.Vector(id) : new Vector4(1, 1, 0, 0); }
        void SetST(ShaderPropertyRef name, Vector4 st) => SetVector(Shader.NameOf(name.id) + "_ST", st);
        public Vector2 GetTextureScale(ShaderPropertyRef name) { var st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(ShaderPropertyRef name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(ShaderPropertyRef name, Vector2 value) { var st = ST(name); SetST(name, new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(ShaderPropertyRef name, Vector2 value) { var st = ST(name); SetST(name, new Vector4(st.x, st.y, value.x, value.y)); }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertySheet _props = new();
        public bool isEmpty => _props.values.Count == 0;
        public void Clear() => _props.values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { Clear(); foreach (var kv in other._props.values) _props.values[kv.Key] = kv.Value; }

        public void SetFloat(ShaderPropertyRef name, float value) => _props.Set(name.id, ShaderPropertyType.Float, value);
        public void SetColor(ShaderPropertyRef name, Color value) => _props.Set(name.id, ShaderPropertyType.Color, value);
        public void SetVector(ShaderPropertyRef name, Vector4 value) => _props.Set(name.id, ShaderPropertyType.Vector, value);
        public void SetTexture(ShaderPropertyRef name, Texture value) => _props.Set(name.id, ShaderPropertyType.Texture, value);
        public void SetMatrix(ShaderPropertyRef name, Matrix4x4 value) => _props.Set(name.id, ShaderPropertyType.Vector, value);

        public bool HasFloat(ShaderPropertyRef name) => _props.Has(name.id, ShaderPropertyType.Float);
        public bool HasColor(ShaderPropertyRef name) => _props.Has(name.id, ShaderPropertyType.Color, ShaderPropertyType.Vector);
        public bool HasVector(ShaderPropertyRef name) => HasColor(name);
        public bool HasTexture(ShaderPropertyRef name) => _props.Has(name.id, ShaderPropertyType.Texture);

        public float GetFloat(ShaderPropertyRef name) => _props.Float(name.id);
        public Color GetColor(ShaderPropertyRef name) => _props.Vector(name.id);
        public Vector4 GetVector(ShaderPropertyRef name) => _props.Vector(name.id);
        public Texture GetTexture(ShaderPropertyRef name) => _props.Get<Texture>(name.id, null);
    }
}
