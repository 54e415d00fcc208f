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

        public bool isSupported => true;
        public int renderQueue => (int)RenderQueue.Geometry;
        public int passCount => 1;
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => new("");
        public int GetPropertyCount() => declared.Count;
        public string GetPropertyName(int propertyIndex) => NameOf(declared.Keys.ElementAt(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => declared.Values.ElementAt(propertyIndex);
        internal void Declare(int id, ShaderPropertyType kind) { if (!declared.ContainsKey(id)) declared[id] = kind; }

        public static void SetGlobalFloat(int nameID, float value) => Globals.Set(nameID, ShaderPropertyType.Float, value);
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => Globals.Set(nameID, ShaderPropertyType.Float, (float)value);
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, ShaderPropertyType.Vector, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.Set(nameID, ShaderPropertyType.Color, value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Set(nameID, ShaderPropertyType.Vector, value);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, ShaderPropertyType.Texture, value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => Globals.Set(nameID, ShaderPropertyType.Vector, value);
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => Globals.Set(nameID, ShaderPropertyType.Vector, value);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.Set(nameID, ShaderPropertyType.Vector, (Vector4[])values.Clone());
        public static float GetGlobalFloat(int nameID) => Globals.Float(nameID);
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => (int)Globals.Float(nameID);
        public static int GetGlobalInt(string name) => GetGlobalInt(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Globals.Vector(nameID);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => Globals.Get<Texture>(nameID, null);
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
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

        public bool HasProperty(int nameID) => Declares(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Declares(nameID, ShaderPropertyType.Float, ShaderPropertyType.Range);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Declares(nameID, ShaderPropertyType.Color, ShaderPropertyType.Vector);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => HasColor(nameID);
        public bool HasVector(string name) => HasColor(name);
        public bool HasTexture(int nameID) => Declares(nameID, ShaderPropertyType.Texture);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => Set(nameID, ShaderPropertyType.Float, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(int nameID, Color value) => Set(nameID, ShaderPropertyType.Color, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, ShaderPropertyType.Vector, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, ShaderPropertyType.Texture, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Set(nameID, ShaderPropertyType.Vector, value);
        public void SetBuffer(int nameID, ComputeBuffer value) => _props.Set(nameID, ShaderPropertyType.Vector, value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => _props.Set(nameID, ShaderPropertyType.Vector, value);
        public void SetVectorArray(int nameID, Vector4[] values) => _props.Set(nameID, ShaderPropertyType.Vector, (Vector4[])values.Clone());

        public float GetFloat(int nameID) => _props.Float(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.Vector(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _props.Vector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _props.Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public string[] GetTexturePropertyNames() =>
            (_shader ? _shader.declared.Where(d => d.Value == ShaderPropertyType.Texture).Select(d => d.Key) : _props.values.Where(v => v.Value.kind == ShaderPropertyType.Texture).Select(v => v.Key))
            .Select(Shader.NameOf).ToArray();

        // Scale and offset live in the "<name>_ST" vector (xy scale, zw offset), as in Unity.
        Vector4 ST(string name) { int id = Shader.PropertyToID(name + "_ST"); return _props.values.ContainsKey(id) ? _props.Vector(id) : new Vector4(1, 1, 0, 0); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.NameOf(nameID));
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.NameOf(nameID));
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);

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

        public void SetFloat(int nameID, float value) => _props.Set(nameID, ShaderPropertyType.Float, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _props.Set(nameID, ShaderPropertyType.Color, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _props.Set(nameID, ShaderPropertyType.Vector, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _props.Set(nameID, ShaderPropertyType.Texture, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => _props.Set(nameID, ShaderPropertyType.Vector, value);

        public bool HasFloat(int nameID) => _props.Has(nameID, ShaderPropertyType.Float);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => _props.Has(nameID, ShaderPropertyType.Color, ShaderPropertyType.Vector);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => HasColor(nameID);
        public bool HasVector(string name) => HasColor(name);
        public bool HasTexture(int nameID) => _props.Has(nameID, ShaderPropertyType.Texture);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => _props.Float(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.Vector(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _props.Vector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _props.Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
