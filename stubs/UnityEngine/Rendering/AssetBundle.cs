// Stand-in for Unity's AssetBundle (UnityEngine): reads the placeholder shader bundle (a text list) and hands out blank shader assets by those names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<Object> _assets;
        AssetBundle(List<Object> assets) { _assets = assets; }

        // The placeholder bundle (002_UltraRT/ultrart.shaders) is UTF-8 text with one asset a line:
        //     <Type> <name> [kernel1 kernel2 ...]
        // Type is Shader, ComputeShader or RayTracingShader; the name may contain '/' but no spaces. The words after a
        // ComputeShader's name are its kernels (FindKernel gives their position), after a RayTracingShader's its ray
        // generation shaders; a Shader takes none. Blank lines and lines starting with '#' are skipped. Any other line,
        // bytes that are not UTF-8 text, or a list without assets is not a bundle: LoadFromMemory returns null, as Unity does.
        static List<Object> Parse(byte[] binary)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary); }
            catch (ArgumentException) { return null; }
            var assets = new List<Object>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2) return null;
                var extra = words.Skip(2);
                switch (words[0])
                {
                    case "Shader" when words.Length == 2: assets.Add(new Shader(words[1])); break;
                    case "ComputeShader": assets.Add(new ComputeShader(words[1], extra)); break;
                    case "RayTracingShader": assets.Add(new RayTracingShader(words[1], extra)); break;
                    default: return null;
                }
            }
            return assets.Count > 0 ? assets : null;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var assets = binary == null ? null : Parse(binary);
            if (assets == null) Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
            return assets == null ? null : new AssetBundle(assets);
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.Where(a => a).OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) DestroyImmediate(a);
            DestroyImmediate(this);
        }
    }
}
