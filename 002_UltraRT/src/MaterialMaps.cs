/*
 * Loads offline-built detail maps (slopes in red and green, roughness in blue, slope spread in
 * alpha) and decodes each one only when first needed into a mipmapped linear texture. They are
 * then bound to per-material proxies or composed into one detail texture per atlas. The
 * constructor resolves a map folder through a process-wide cache and groups manifest entries by
 * texture name. Bind and AddAtlasSlot go through Find, which decodes through Load and
 * MakeDetailTexture. Atlas use needs AddAtlasSlot and AddAtlasMaterial calls before BuildAtlases,
 * which consumes and clears that state. Dispose destroys every texture this instance created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT
{
  // MATERIAL DETAIL MAPS. Per-texel normal slope and roughness detail, derived offline from the game's
  // diffuse textures. The maps come from a local cache (<root>/<source>/manifest.json) or from an
  // installed package carrying the "ultrart-detailmaps.json" marker; the newest package wins when
  // several are installed.
  //
  // Binding reads the source material's _MainTex and looks the texture up by name. An entry whose
  // recorded dimensions match the texture is preferred; a name with a single entry binds that entry.
  //
  // Compiled shaders get their maps through a per-material proxy that sets only _DetailTex and
  // _DetailParams; atlased geometry gets a once-per-atlas composed detail texture.
  internal sealed class MaterialMaps
  {
    private readonly ManualLogSource _log;
    /// <summary>
    /// Null when no local cache or package was found; Available then stays false and every lookup
    /// returns null.
    /// </summary>
    private readonly string _dir;

    /// <summary>
    /// Bound and Missing are counted by Bind, Loaded by Load; MainMipped and MainFlat record
    /// whether a bound source's _MainTex has a mip chain.
    /// </summary>
    public int Bound;
    public int Missing;
    public int Loaded;
    public double LoadMs;
    public int MainMipped;
    public int MainFlat;

    /// <summary>
    /// Static timing totals in milliseconds, summed across all instances and never reset here.
    /// </summary>
    public static double MsDecode;
    public static double MsRead;
    public static double MsMips;
    public static double MsUpload;

    public const string PackMarker = "ultrart-detailmaps.json";
    /// <summary>
    /// Package markers declaring a higher format than this are skipped by FindPacks.
    /// </summary>
    public const int PackFormat = 1;

    public bool Available { get; }

    /// <summary>
    /// One texture name can own several entries of different recorded sizes; Find uses the size to
    /// choose among them. Name matching is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> _byName = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
    /// <summary>
    /// Every texture created here, both per-entry and per-atlas, so Dispose can destroy them.
    /// </summary>
    private readonly List<Texture2D> _owned = new List<Texture2D>();
    /// <summary>
    /// Filled by AddAtlasSlot and AddAtlasMaterial, emptied by BuildAtlases.
    /// </summary>
    private readonly Dictionary<Texture, AtlasBuild> _atlases = new Dictionary<Texture, AtlasBuild>();

    /// <summary>
    /// Read when an instance is built (source) and on each Load (smooth), so changes affect later
    /// instances and later loads only.
    /// </summary>
    public static MaterialMapSettings Settings = new MaterialMapSettings();

    /// <summary>
    /// _DetailParams carries x = normal strength, y = roughness strength, w = 1 when a map is
    /// bound; it stays all zero otherwise.
    /// </summary>
    public static readonly int DetailTexId = Shader.PropertyToID("_DetailTex");
    public static readonly int DetailParamsId = Shader.PropertyToID("_DetailParams");
    public static readonly int GlobalId = Shader.PropertyToID("_UltraRTDetail");
    public static readonly int LodId = Shader.PropertyToID("_UltraRTTexLod");
    public static readonly int Lod2Id = Shader.PropertyToID("_UltraRTTexLod2");
    public static readonly int FleshSssId = Shader.PropertyToID("_UltraRTFleshSss");
    public static readonly int TranslucencyId = Shader.PropertyToID("_UltraRTTranslucency");

    // Resolved map folder per source name (null = none installed).
    private static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Byte -> signed slope in [-1, 1].
    private static readonly float[] SlopeLut = Enumerable.Range(0, 256).Select(i => i / 127.5f - 1f).ToArray();

    // Alpha byte -> slope variance (alpha = 255 - 85 * spread).
    private static readonly float[] VarLut = Enumerable.Range(0, 256).Select(i =>
    {
      // Worked values: alpha 255 gives spread 0 and variance 0; alpha 170 gives spread 1 and
      // variance 1; alpha 0 gives spread 3 and variance 9.
      float spread = (255 - i) / 85f;
      return spread * spread;
    }).ToArray();

    public MaterialMaps(ManualLogSource log, string root, string pluginsRoot)
    {
      _log = log;
      // The folder is looked up once per source name per process, so a second instance with other
      // roots still gets the first result.
      _dir = ResolveDir(log, root, pluginsRoot, Settings.source);
      if (_dir == null)
        return;

      string manifestPath = Path.Combine(_dir, "manifest.json");
      try
      {
        Dictionary<string, ManifestEntry> manifest =
          JsonConvert.DeserializeObject<Dictionary<string, ManifestEntry>>(File.ReadAllText(manifestPath));
        // Manifest keys are file stems (<key>_d.png); values carry the game texture name, its size
        // and a roughness mean.
        foreach (KeyValuePair<string, ManifestEntry> kv in manifest)
        {
          // Entries without a value or name are dropped, although the logged count below still
          // includes them.
          if (kv.Value?.name == null)
            continue;
          Entry entry = new Entry
          {
            Key = kv.Key,
            Name = kv.Value.name,
            W = kv.Value.w,
            H = kv.Value.h,
            RMean = kv.Value.rmean
          };
          List<Entry> list;
          if (!_byName.TryGetValue(entry.Name, out list))
            _byName[entry.Name] = list = new List<Entry>(1);
          list.Add(entry);
        }
        // Available needs at least one usable entry; a parse failure jumps to the catch and leaves
        // it false.
        Available = _byName.Count > 0;
        _log.LogInfo(string.Format("Material maps: {0} textures in {1}", manifest.Count, _dir));
      }
      catch (Exception ex)
      {
        _log.LogWarning("Material maps: " + manifestPath + " not loaded: " + ex.Message);
      }
    }

    private static string ResolveDir(ManualLogSource log, string localRoot, string pluginsRoot, string source)
    {
      string cached;
      // Null results are cached too, so a missing install is searched only once.
      if (Resolved.TryGetValue(source, out cached))
        return cached;

      string dir = null;
      string local = Path.Combine(localRoot, source);
      // A local cache with a manifest is preferred over any installed package.
      if (File.Exists(Path.Combine(local, "manifest.json")))
      {
        dir = local;
        log.LogInfo("Material maps (" + source + "): local cache " + local);
      }
      else
      {
        List<(string Dir, string Label, DateTime Time)> packs = FindPacks(log, pluginsRoot, source);
        if (packs.Count > 0)
        {
          // FindPacks returns newest first, so index 0 is the newest marker.
          dir = packs[0].Dir;
          log.LogInfo("Material maps (" + source + "): package " + packs[0].Label + " in " + dir);
          if (packs.Count > 1)
          {
            log.LogWarning(string.Format("Material maps: {0} detail-map packages have '{1}' ({2}): using the newest, {3}",
              packs.Count, source, string.Join(", ", packs.Select(p => p.Dir)), dir));
          }
        }
        else
        {
          log.LogInfo("Material maps (" + source + "): none installed (optional: the UltraRT_DetailMaps package, or tools/materials into " + localRoot + "): per-texel detail off");
        }
      }
      Resolved[source] = dir;
      return dir;
    }

    // Scans up to three folder levels below the plugins root for package markers; a folder carrying
    // a marker is not descended into. Newest marker first.
    private static List<(string Dir, string Label, DateTime Time)> FindPacks(ManualLogSource log, string pluginsRoot, string source)
    {
      // Empty when the plugins root is unset or absent.
      List<(string Dir, string Label, DateTime Time)> packs = new List<(string Dir, string Label, DateTime Time)>();
      if (string.IsNullOrEmpty(pluginsRoot) || !Directory.Exists(pluginsRoot))
        return packs;

      // Depth-first walk: the root is depth 0 and children are pushed while depth is below 3, so
      // markers are checked down to depth 3.
      Stack<(string Path, int Depth)> pending = new Stack<(string Path, int Depth)>();
      pending.Push((pluginsRoot, 0));
      while (pending.Count > 0)
      {
        (string folder, int depth) = pending.Pop();
        string marker = Path.Combine(folder, PackMarker);
        // A folder with a marker is never descended into, even when its marker is skipped or
        // unreadable.
        if (File.Exists(marker))
        {
          try
          {
            // An empty marker ("null") becomes a default PackInfo with format 0 and no name or
            // version.
            PackInfo info = JsonConvert.DeserializeObject<PackInfo>(File.ReadAllText(marker)) ?? new PackInfo();
            string mapsDir = Path.Combine(folder, source);
            if (info.format > PackFormat)
            {
              log.LogWarning(string.Format("Material maps: {0} has format {1}; this UltraRT reads format {2} (update UltraRT): skipped",
                marker, info.format, PackFormat));
            }
            else if (!File.Exists(Path.Combine(mapsDir, "manifest.json")))
            {
              log.LogInfo("Material maps: package " + folder + " has no '" + source + "' maps (" + source + "/manifest.json)");
            }
            else
            {
              // The label is the pack name, or the folder name, plus version, trimmed so a missing
              // version leaves no trailing space; the time is the marker's UTC write time.
              packs.Add((mapsDir, ((info.name ?? Path.GetFileName(folder)) + " " + info.version).Trim(), File.GetLastWriteTimeUtc(marker)));
            }
          }
          catch (Exception ex)
          {
            log.LogWarning("Material maps: " + marker + " not read: " + ex.Message);
          }
        }
        else if (depth < 3)
        {
          string[] children;
          try
          {
            children = Directory.GetDirectories(folder);
          }
          catch
          {
            // Folders that cannot be listed are skipped without a warning.
            continue;
          }
          foreach (string child in children)
            pending.Push((child, depth + 1));
        }
      }
      // Descending by marker time, so newer packages sort first.
      packs.Sort((a, b) => b.Time.CompareTo(a.Time));
      return packs;
    }

    public static float ClassNormal(SurfaceClass c)
    {
      // Default normal-detail strength per surface class; 0 turns normal detail off and unlisted
      // classes get full strength 1.
      switch (c)
      {
        case SurfaceClass.Glass:
        case SurfaceClass.Hologram:
        case SurfaceClass.Mirror:
          return 0f;
        case SurfaceClass.Wet:
          return 0.3f;
        case SurfaceClass.Carpet:
        case SurfaceClass.Snow:
          return 0.5f;
        case SurfaceClass.Marble:
          return 0.4f;
        case SurfaceClass.Flesh:
        case SurfaceClass.MetalHigh:
          return 0.6f;
        case SurfaceClass.MetalThin:
        case SurfaceClass.MetalLow:
          return 0.7f;
        case SurfaceClass.Grass:
        case SurfaceClass.MetalStumpy:
        case SurfaceClass.MetalGrill:
        case SurfaceClass.Sand:
        case SurfaceClass.Wood:
        case SurfaceClass.WoodThin:
          return 0.8f;
        default:
          return 1f;
      }
    }

    public static float ClassRoughness(SurfaceClass c)
    {
      // Hologram is absent here, so it keeps roughness 0.6 while its normal strength is 0; Glass
      // and Mirror get 0 for both, which makes Bind skip them.
      switch (c)
      {
        case SurfaceClass.Glass:
        case SurfaceClass.Mirror:
          return 0f;
        case SurfaceClass.Wet:
          return 0.3f;
        case SurfaceClass.MetalStumpy:
        case SurfaceClass.MetalGrill:
        case SurfaceClass.MetalThin:
        case SurfaceClass.MetalHigh:
        case SurfaceClass.MetalLow:
          return 0.8f;
        default:
          return 0.6f;
      }
    }

    // (normal strength, roughness strength); explicit per-material values win over the class defaults.
    public static (float, float) Strengths(MaterialParams p)
    {
      // These two sources get no detail even when explicit per-material strengths are set.
      if (p.Source == "unlit" || p.Source == "sky wall")
        return (0f, 0f);
      // Example: a Wood material with DetailRoughness 0.2 and no DetailNormal yields (0.8, 0.2).
      float normal = p.DetailNormal ?? ClassNormal(p.Class);
      float roughness = p.DetailRoughness ?? ClassRoughness(p.Class);
      return (normal, roughness);
    }

    private Entry Find(Texture tex)
    {
      List<Entry> candidates;
      // Looks up the entry by the texture's name.
      if (!Available || tex == null || !_byName.TryGetValue(tex.name, out candidates))
        return null;
      // An exact size match wins; otherwise a lone candidate binds whatever its size, and several
      // non-matching candidates bind nothing.
      Entry entry = candidates.FirstOrDefault(x => x.W == tex.width && x.H == tex.height)
                    ?? (candidates.Count == 1 ? candidates[0] : null);
      // Failed entries are never retried.
      if (entry == null || entry.Failed)
        return null;
      // Decoding happens lazily on first use; the second check catches a load that failed.
      if (entry.Tex == null)
        Load(entry);
      if (entry.Tex == null)
        return null;
      return entry;
    }

    // Separable 1-2-1 blur of the slope channels (wrapping at the edges), blended in by amount.
    private static void SmoothNormals(Color32[] px, int w, int h, float amount)
    {
      // Maps thinner than three texels on either side are left unchanged.
      if (w < 3 || h < 3)
        return;
      // Slopes are copied out first so both passes read unblurred values; blue and alpha are never
      // touched.
      float[] srcR = new float[px.Length];
      float[] srcG = new float[px.Length];
      for (int i = 0; i < px.Length; i++)
      {
        srcR[i] = px[i].r;
        srcG[i] = px[i].g;
      }
      float[] rowR = new float[px.Length];
      float[] rowG = new float[px.Length];
      // Horizontal pass. Example: neighbours 0, 255, 0 give 0.25*0 + 0.5*255 + 0.25*0 = 127.5 in
      // the middle.
      for (int y = 0; y < h; y++)
      {
        int row = y * w;
        for (int x = 0; x < w; x++)
        {
          int left = row + (x == 0 ? w - 1 : x - 1);
          int mid = row + x;
          int right = row + (x == w - 1 ? 0 : x + 1);
          rowR[mid] = 0.25f * srcR[left] + 0.5f * srcR[mid] + 0.25f * srcR[right];
          rowG[mid] = 0.25f * srcG[left] + 0.5f * srcG[mid] + 0.25f * srcG[right];
        }
      }
      // Vertical pass over the row results, completing a 3x3 kernel with weights 1, 2, 4 over 16.
      for (int y = 0; y < h; y++)
      {
        int up = (y == 0 ? h - 1 : y - 1) * w;
        int mid = y * w;
        int down = (y == h - 1 ? 0 : y + 1) * w;
        for (int x = 0; x < w; x++)
        {
          float r = 0.25f * rowR[up + x] + 0.5f * rowR[mid + x] + 0.25f * rowR[down + x];
          float g = 0.25f * rowG[up + x] + 0.5f * rowG[mid + x] + 0.25f * rowG[down + x];
          Color32 c = px[mid + x];
          // amount 0 keeps the original byte and amount 1 takes the full blur; intermediate values
          // blend linearly.
          c.r = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(srcR[mid + x], r, amount)), 0, 255);
          c.g = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(srcG[mid + x], g, amount)), 0, 255);
          px[mid + x] = c;
        }
      }
    }

    private void Load(Entry e)
    {
      Stopwatch watch = Stopwatch.StartNew();
      Texture2D decoded = null;
      try
      {
        // The 2x2 size is only a placeholder, since LoadImage resizes; linear is set so the bytes
        // are not treated as sRGB.
        decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
        {
          name = e.Key + " [UltraRT detail]",
          hideFlags = HideFlags.HideAndDontSave
        };
        long decodeStart = Stopwatch.GetTimestamp();
        // Load failures throw into the catch, which marks the entry failed.
        if (!ImageConversion.LoadImage(decoded, File.ReadAllBytes(Path.Combine(_dir, e.Key + "_d.png")), false))
          throw new Exception("bad image");
        long readStart = Stopwatch.GetTimestamp();
        MsDecode += (readStart - decodeStart) * 1000d / Stopwatch.Frequency;

        // The decoded pixels stay on the entry after upload, because BuildAtlases samples them
        // again when composing atlases.
        e.Pixels = decoded.GetPixels32();
        if (Settings.smooth > 0f)
          SmoothNormals(e.Pixels, decoded.width, decoded.height, Mathf.Clamp01(Settings.smooth));
        MsRead += (Stopwatch.GetTimestamp() - readStart) * 1000d / Stopwatch.Frequency;

        int w = decoded.width;
        int h = decoded.height;
        // The decode texture is only temporary; the bound texture is rebuilt by MakeDetailTexture
        // with a hand-made mip chain.
        UnityEngine.Object.Destroy(decoded);
        decoded = null;
        e.Tex = MakeDetailTexture(e.Pixels, w, h, e.Key + " [UltraRT detail]");
        _owned.Add(e.Tex);
        Loaded++;
      }
      catch (Exception ex)
      {
        // A failure here makes Find return null for this entry from then on.
        e.Failed = true;
        if (decoded != null)
          UnityEngine.Object.Destroy(decoded);
        // Warnings are emitted only while Bind's Missing counter is below 10; Load itself never
        // raises it.
        if (Missing < 10)
          _log.LogWarning("Material maps: " + e.Key + ": " + ex.Message);
      }
      finally
      {
        // LoadMs includes time spent on failed loads.
        LoadMs += watch.Elapsed.TotalMilliseconds;
      }
    }

    private static Color32[] PixelsOf(Entry e)
    {
      // Null when the entry was never loaded or after Dispose.
      return e.Pixels;
    }

    // Builds a point-filtered, repeating, linear RGBA32 texture with a hand-built mip chain: each
    // level averages the slopes of the covered texels (alpha > 127 only), keeps the slope spread in
    // alpha and averages roughness in blue; fully uncovered texels become flat with alpha 0.
    internal static Texture2D MakeDetailTexture(Color32[] px, int w, int h, string name)
    {
      long start = Stopwatch.GetTimestamp();
      // Mip chain on and linear on; the chain length comes from Unity through mipmapCount.
      Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, true) { name = name };
      tex.filterMode = FilterMode.Point;
      tex.wrapMode = TextureWrapMode.Repeat;
      tex.hideFlags = HideFlags.HideAndDontSave;

      int levels = tex.mipmapCount;
      int texels = 0;
      // Totals texels over all levels. Example: 4x2 has 3 levels, 8 + 2 + 1 = 11 texels, so a
      // 44-byte buffer.
      for (int level = 0, lw = w, lh = h; level < levels; level++)
      {
        texels += lw * lh;
        lw = Math.Max(1, lw / 2);
        lh = Math.Max(1, lh / 2);
      }

      byte[] buf = new byte[texels * 4];
      // Level 0 is copied unchanged; px must hold exactly w*h texels.
      for (int i = 0, o = 0; i < px.Length; i++, o += 4)
      {
        Color32 c = px[i];
        buf[o] = c.r;
        buf[o + 1] = c.g;
        buf[o + 2] = c.b;
        buf[o + 3] = c.a;
      }

      int srcOffset = 0;
      int srcW = w;
      int srcH = h;
      // Each level reads the previous one stored just before it in buf, giving the back-to-back
      // layout that LoadRawTextureData expects.
      for (int level = 1; level < levels; level++)
      {
        int nw = Math.Max(1, srcW / 2);
        int nh = Math.Max(1, srcH / 2);
        int dst = srcOffset + srcW * srcH * 4;
        int s0 = srcOffset;
        int w0 = srcW;
        int h0 = srcH;
        Action<int> row = y =>
        {
          // Each destination texel covers a 2x2 block; on odd sizes the last row or column also
          // takes the leftover texel. Example: width 5 to 2 gives source columns 0-1 and 2-4.
          int y0 = Math.Min(2 * y, h0 - 1);
          int y1 = y == nh - 1 ? h0 : Math.Min(2 * y + 2, h0);
          for (int x = 0; x < nw; x++)
          {
            int x0 = Math.Min(2 * x, w0 - 1);
            int x1 = x == nw - 1 ? w0 : Math.Min(2 * x + 2, w0);
            float sumX = 0f;
            float sumY = 0f;
            float sumSq = 0f;
            float sumRough = 0f;
            int count = 0;
            for (int sy = y0; sy < y1; sy++)
            {
              for (int sx = x0; sx < x1; sx++)
              {
                int si = s0 + (sy * w0 + sx) * 4;
                byte alpha = buf[si + 3];
                // Only texels with alpha above 127 count as covered.
                if (alpha > 127)
                {
                  float dx = SlopeLut[buf[si]];
                  float dy = SlopeLut[buf[si + 1]];
                  sumX += dx;
                  sumY += dy;
                  // Squared slope plus the stored variance gives the second moment, so spread
                  // compounds across levels instead of being lost.
                  sumSq += dx * dx + dy * dy + VarLut[alpha];
                  sumRough += buf[si + 2];
                  count++;
                }
              }
            }
            int di = dst + (y * nw + x) * 4;
            if (count == 0)
            {
              buf[di] = 128;
              buf[di + 1] = 128;
              buf[di + 2] = 128;
              buf[di + 3] = 0;
            }
            else
            {
              float inv = 1f / count;
              float meanX = sumX * inv;
              float meanY = sumY * inv;
              // Spread is the square root of the second moment minus the squared mean, floored at
              // zero against rounding.
              float spread = (float)Math.Sqrt(Math.Max(0f, sumSq * inv - meanX * meanX - meanY * meanY));
              // Re-encodes a slope as a byte: mean 0 gives (0 + 1) * 127.5 + 0.5 = 128.
              buf[di] = (byte)Mathf.Clamp((int)((meanX + 1f) * 127.5f + 0.5f), 0, 255);
              buf[di + 1] = (byte)Mathf.Clamp((int)((meanY + 1f) * 127.5f + 0.5f), 0, 255);
              buf[di + 2] = (byte)Mathf.Clamp((int)(sumRough * inv + 0.5f), 0, 255);
              // Spread 0.5 gives 255 - 42.5 + 0.5 = 213; the floor of 127 keeps covered texels
              // above the threshold used at the next level.
              buf[di + 3] = (byte)Mathf.Clamp((int)(255f - 85f * Math.Min(spread, 1.5f) + 0.5f), 127, 255);
            }
          }
        };
        // Rows write disjoint parts of the destination level and read only the finished level, so
        // large levels of at least 65536 texels (256x256) run in parallel.
        if (nw * nh >= 65536)
        {
          Parallel.For(0, nh, row);
        }
        else
        {
          for (int y = 0; y < nh; y++)
            row(y);
        }
        srcOffset = dst;
        srcW = nw;
        srcH = nh;
      }

      long uploadStart = Stopwatch.GetTimestamp();
      tex.LoadRawTextureData(buf);
      // Mipmap update is off so the hand-built levels are kept; the CPU copy is released
      // afterwards.
      tex.Apply(false, true);
      long end = Stopwatch.GetTimestamp();
      // MsMips spans texture creation and the mip build; MsUpload covers only the upload.
      MsMips += (uploadStart - start) * 1000d / Stopwatch.Frequency;
      MsUpload += (end - uploadStart) * 1000d / Stopwatch.Frequency;
      return tex;
    }

    public void Bind(Material proxy, Material src, MaterialParams p)
    {
      // Cleared first, so every early return leaves the proxy with zero parameters.
      proxy.SetVector(DetailParamsId, Vector4.zero);
      if (src == null || !src.HasProperty("_MainTex"))
        return;

      Texture main = src.GetTexture("_MainTex");
      if (main != null)
      {
        // Counted before the strength check, so skipped materials are included.
        if (main.mipmapCount > 1)
          MainMipped++;
        else
          MainFlat++;
      }

      (float normal, float roughness) = Strengths(p);
      // Materials with no strength are skipped without counting as Missing.
      if (normal <= 0f && roughness <= 0f)
        return;

      // A null _MainTex also reaches here, and Find returns null for it.
      Entry entry = Find(main);
      if (entry == null)
      {
        Missing++;
        return;
      }
      proxy.SetTexture(DetailTexId, entry.Tex);
      proxy.SetVector(DetailParamsId, new Vector4(normal, roughness, 0f, 1f));
      Bound++;
    }

    // Records the atlas rectangles (from uv1 = x0, y0, x1, y1) each span's source texture occupies.
    public void AddAtlasSlot(Texture atlas, VertexAttributeReader uv1, uint[] indices, List<AtlasSpan> spans)
    {
      // The atlas is recorded only when maps exist and uv1 is present.
      if (!Available || atlas == null || uv1 == null)
        return;

      AtlasBuild build;
      if (!_atlases.TryGetValue(atlas, out build))
        _atlases[atlas] = build = new AtlasBuild { Atlas = atlas };

      int aw = atlas.width;
      int ah = atlas.height;
      foreach (AtlasSpan span in spans)
      {
        (float normal, float roughness) = Strengths(span.Params);
        Entry entry = span.Original != null && span.Original.HasProperty("_MainTex")
          ? Find(span.Original.GetTexture("_MainTex"))
          : null;
        HashSet<(int, int, int, int)> seen = new HashSet<(int, int, int, int)>();
        // Reads only the first index of each triangle and decodes its uv1 into a texel rectangle.
        // Example: (0.25, 0.5, 0.5, 0.75) on 1024x512 gives (256, 256, 512, 384).
        for (int i = 0; i + 2 < span.IndexCount; i += 3)
        {
          int vertex = (int)indices[span.IndexStart + i] + span.BaseVertex;
          Vector4 uv = uv1.Read4(vertex);
          (int, int, int, int) rect = (Mathf.RoundToInt(uv.x * aw), Mathf.RoundToInt(uv.y * ah),
                                       Mathf.RoundToInt(uv.z * aw), Mathf.RoundToInt(uv.w * ah));
          // Empty or inverted rectangles are skipped, and so are repeats within this span.
          if (rect.Item3 <= rect.Item1 || rect.Item4 <= rect.Item2 || !seen.Add(rect))
            continue;

          if (entry == null)
          {
            // Counted once per span for each distinct unmapped rectangle that no span has claimed
            // yet.
            if (!build.Cells.ContainsKey(rect))
              build.Unmapped++;
            continue;
          }

          (Entry, float, float, int) cell;
          if (build.Cells.TryGetValue(rect, out cell))
          {
            // The same source adds a vote; a different source counts a conflict and the first
            // claim, including its strengths, is kept.
            if (cell.Item1 == entry)
              build.Cells[rect] = (entry, cell.Item2, cell.Item3, cell.Item4 + 1);
            else
              build.Conflicts++;
          }
          else
          {
            build.Cells[rect] = (entry, normal, roughness, 1);
          }
        }
      }
    }

    public void AddAtlasMaterial(Texture atlas, Material proxy)
    {
      // Proxies are recorded without duplicates so each one is bound once.
      if (!Available || atlas == null || proxy == null)
        return;

      AtlasBuild build;
      if (!_atlases.TryGetValue(atlas, out build))
        _atlases[atlas] = build = new AtlasBuild { Atlas = atlas };
      if (!build.Materials.Contains(proxy))
        build.Materials.Add(proxy);
    }

    // Composes one detail texture per atlas from the recorded cells (strengths baked in) and binds
    // it to every proxy material of that atlas.
    public void BuildAtlases()
    {
      foreach (AtlasBuild build in _atlases.Values)
      {
        Stopwatch watch = Stopwatch.StartNew();
        int aw = build.Atlas.width;
        int ah = build.Atlas.height;
        int filled = 0;
        // Cleared texels have alpha 0, which MakeDetailTexture treats as uncovered when building
        // mips.
        Color32[] pixels = new Color32[aw * ah];

        foreach (KeyValuePair<(int, int, int, int), (Entry, float, float, int)> kv in build.Cells)
        {
          (int x0, int y0, int x1, int y1) = kv.Key;
          (Entry entry, float normal, float roughness, int _) = kv.Value;
          // Skipped when the entry's texture is gone, for example after Dispose.
          if (entry?.Tex == null)
            continue;

          Color32[] src = PixelsOf(entry);
          // Rectangles are clamped to the atlas so writes stay inside pixels.
          x0 = Mathf.Clamp(x0, 0, aw);
          x1 = Mathf.Clamp(x1, 0, aw);
          y0 = Mathf.Clamp(y0, 0, ah);
          y1 = Mathf.Clamp(y1, 0, ah);
          int cw = x1 - x0;
          int ch = y1 - y0;
          int sw = entry.Tex.width;
          int sh = entry.Tex.height;
          for (int y = 0; y < ch; y++)
          {
            // Nearest sampling stretches the whole map across the cell. Example: a 64-wide map in
            // a 32-wide cell reads columns 1, 3 and so on up to 63.
            int sy = Mathf.Min(sh - 1, (int)((y + 0.5f) * sh / ch));
            for (int x = 0; x < cw; x++)
            {
              int sx = Mathf.Min(sw - 1, (int)((x + 0.5f) * sw / cw));
              Color32 s = src[sy * sw + sx];
              // Strengths are baked in around the neutral bytes; normal 0.5 turns red 255 into
              // 191. The source spread in alpha is dropped, and alpha becomes 255, or 0 when both
              // strengths are zero.
              pixels[(y0 + y) * aw + x0 + x] = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(127.5f + (s.r - 127.5f) * normal), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(127.5f + (s.g - 127.5f) * normal), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(128f + (s.b - 128f) * roughness), 0, 255),
                (byte)(normal > 0f || roughness > 0f ? 255 : 0));
            }
          }
          // Overlapping cells overwrite each other in dictionary order.
          filled++;
        }

        // Atlases without any written cell get no texture, and their materials are left as they
        // are.
        if (filled == 0)
          continue;

        Texture2D tex = MakeDetailTexture(pixels, aw, ah, build.Atlas.name + " [UltraRT detail atlas]");

        // How many cells stay texel-aligned at mip 1/2/3/5.
        int[] aligned = new int[4];
        foreach ((int, int, int, int) rect in build.Cells.Keys)
        {
          // OR-ing origin and size keeps the largest power of two dividing all four values.
          // Example: (256, 256, 512, 384) gives 384, which has 7 trailing zeros, so the cell is
          // aligned at every listed mip.
          int bits = rect.Item1 | rect.Item2 | rect.Item3 - rect.Item1 | rect.Item4 - rect.Item2;
          int zeros = bits == 0 ? 31 : TrailingZeros(bits);
          if (zeros >= 1)
            aligned[0]++;
          if (zeros >= 2)
            aligned[1]++;
          if (zeros >= 3)
            aligned[2]++;
          if (zeros >= 5)
            aligned[3]++;
        }

        _owned.Add(tex);
        foreach (Material material in build.Materials)
        {
          if (material == null)
            continue;
          material.SetTexture(DetailTexId, tex);
          // All ones, since the strengths are already in the texels.
          material.SetVector(DetailParamsId, new Vector4(1f, 1f, 1f, 1f));
        }

        _log.LogInfo(
          string.Format("Material maps: atlas '{0}' {1}x{2} (game atlas mips {3}): {4}/{5} cells with detail ",
            build.Atlas.name, aw, ah, build.Atlas.mipmapCount, filled, build.Cells.Count)
          + string.Format("({0} rects without a known source, {1} conflicting votes), {2} materials, ",
            build.Unmapped, build.Conflicts, build.Materials.Count)
          + string.Format("cells aligned for mip 1/2/3/5: {0}/{1}/{2}/{3}, {4:F1} ms",
            aligned[0], aligned[1], aligned[2], aligned[3], watch.Elapsed.TotalMilliseconds));
      }
      // Every build is dropped here, including those that got no texture.
      _atlases.Clear();
    }

    private static int TrailingZeros(int v)
    {
      int count = 0;
      // Example: 12 gives 2; 0 stops at the cap of 31.
      while ((v & 1) == 0 && count < 31)
      {
        v >>= 1;
        count++;
      }
      return count;
    }

    public void Dispose()
    {
      // Destroys both per-entry and atlas textures.
      foreach (Texture2D tex in _owned)
      {
        if (tex != null)
          UnityEngine.Object.Destroy(tex);
      }
      _owned.Clear();
      foreach (List<Entry> list in _byName.Values)
      {
        foreach (Entry e in list)
        {
          // With Tex cleared, a later Find decodes the entry again; Failed flags are kept.
          e.Tex = null;
          e.Pixels = null;
        }
      }
    }

    /// <summary>
    /// Field names must match the manifest's JSON keys.
    /// </summary>
    private sealed class ManifestEntry
    {
      public string name;
      public int w;
      public int h;
      public float rmean;
    }

    private sealed class PackInfo
    {
      /// <summary>
      /// Stays 0 when the marker does not set it, so such packs are accepted.
      /// </summary>
      public int format;
      public string name;
      public string version;
    }

    private sealed class Entry
    {
      /// <summary>
      /// Key is both the manifest key and the file stem of &lt;key&gt;_d.png; Name is the game
      /// texture name used for lookup.
      /// </summary>
      public string Key;
      public string Name;
      public int W;
      public int H;
      public float RMean;
      public Texture2D Tex;
      public Color32[] Pixels;
      public bool Failed;
    }

    private sealed class AtlasBuild
    {
      public Texture Atlas;
      public int Conflicts;
      public int Unmapped;
      /// <summary>
      /// Rectangle in atlas texels mapped to (entry, normal strength, roughness strength, vote
      /// count).
      /// </summary>
      public readonly Dictionary<(int, int, int, int), (Entry, float, float, int)> Cells =
        new Dictionary<(int, int, int, int), (Entry, float, float, int)>();
      public readonly List<Material> Materials = new List<Material>();
    }

    public struct AtlasSpan
    {
      public Material Original;
      public MaterialParams Params;
      /// <summary>
      /// IndexStart and IndexCount select this span's indices, and BaseVertex is added to each one
      /// before uv1 is read.
      /// </summary>
      public int IndexStart;
      public int IndexCount;
      public int BaseVertex;
    }
  }
}
