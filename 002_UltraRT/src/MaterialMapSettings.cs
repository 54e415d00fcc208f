/*
 * Holds tuning values for surface detail maps as public fields with defaults, read and written
 * directly by other code. ToString renders most of them as one readable line for logs.
 */
namespace UltraRT
{
    // Surface detail map controls: source, normal and roughness map weights,
    // mip LOD shading, flesh subsurface and translucency.
    public sealed class MaterialMapSettings
    {
        public bool enabled = true;
        public string source = "ai";
        public float smooth = 1f;
        public float normalStrength = 1f;
        public float roughness = 1f;
        public bool lod = true;
        public float lodBias = 0f;
        public float lodAniso = 0.5f;
        public float toksvig = 1f;
        public float lodDiffuse = 0.3f;
        public bool albedoLod;
        public float fleshSss = 1f;
        public float fleshWrap = 0.45f;
        public float fleshRim;
        public float translucency = 0.04f;
        public float translucentShadow = 0.06f;

        public override string ToString()
        {
            // Booleans print as on/off, and the "0.##" format drops trailing zeros, so lodAniso
            // 0.5 prints "0.5" and lodBias 0 prints "0". The smooth field is not part of the line.
            return $"{(enabled ? "on" : "off")}, source {source}, normal x{normalStrength:0.##}, roughness x{roughness:0.##}, " +
                $"lod {(lod ? "on" : "off")} (bias {lodBias:0.##}, aniso {lodAniso:0.##}, toksvig {toksvig:0.##}, albedo {(albedoLod ? "on" : "off")}), " +
                $"flesh subsurface {fleshSss:0.##} (wrap {fleshWrap:0.##}, rim {fleshRim:0.##}), " +
                $"translucency {translucency:0.##} (shadow {translucentShadow:0.##})";
        }
    }
}
