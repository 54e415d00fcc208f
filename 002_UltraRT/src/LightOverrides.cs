/*
 * Loads a scene's light overrides from a shipped JSON file and a user JSON file and merges them.
 * The shipped file can come from an optional variant-layer subfolder. A user entry with the same
 * key replaces the shipped one, and the effective entries are indexed by normalised hierarchy path
 * and by name so `Find` can match a live light. `Load` resets all state, reads both files, reloads
 * the world-rule `Classes` from the same file objects, then calls `Rebuild`, which bumps `Version`
 * for consumers. Edit methods change the user dictionaries and call `Rebuild`. `SaveUser` writes
 * the user side back, `CheckReload` polls file times, and static helpers pack area and line
 * emitters into two `Vector4`s.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT
{
    public sealed class LightOverrides
    {
        // Path/pos tolerance in metres. Path is the main identity; position picks the nearest of the
        // lights that share a path.
        public const float PathTolerance = 2.0f;
        // Name fallback tolerance; tighter, because a name alone is a weaker claim than a position.
        public const float NameTolerance = 0.5f;

        /// <summary>
        /// Matches "(Clone)" with any whitespace before it, anywhere in the name, so "Lamp
        /// (Clone)(Clone)" becomes "Lamp".
        /// </summary>
        private static readonly Regex CloneRx = new Regex(@"\s*\(Clone\)", RegexOptions.Compiled);
        /// <summary>
        /// The index of each name equals its `ShapeCode`: point 0, sphere 1, rect 2, disc 3.
        /// </summary>
        public static readonly string[] ShapeNames = { "point", "sphere", "rect", "disc" };

        readonly ManualLogSource _log;
        public readonly string ShippedDir;
        public readonly string UserDir;

        public string Scene { get; private set; }
        public int Version { get; private set; }
        public string ShippedNote { get; private set; }
        // level-wide RT brightness from the two merged files (user overrides shipped); clamped to 0..1
        public float LevelRtBrightness {
            // The user value wins only when the user file's exposure block sets this field;
            // otherwise the shipped value is used, and 0 if neither sets it.
            get { float? v = _userExposure?.RtBrightness ?? _shippedExposure?.RtBrightness; return Mathf.Clamp01(v ?? 0); }
        }
        public float LevelFollowGame {
            get { float? v = _userExposure?.FollowGame ?? _shippedExposure?.FollowGame; return Mathf.Clamp01(v ?? 0); }
        }
        public float LevelFollowGameUp {
            get { float? v = _userExposure?.FollowGameUp ?? _shippedExposure?.FollowGameUp; return Mathf.Clamp01(v ?? 0); }
        }
        public float LevelWaterWaves {
            // Unset means 1, and the result is clamped to 0..2.
            get { float? v = _userExposure?.WaterWaves ?? _shippedExposure?.WaterWaves; return Mathf.Clamp(v ?? 1f, 0f, 2f); }
        }
        public float LevelConeGain {
            // Unset means 1, and the result is clamped to 0..4.
            get { float? v = _userExposure?.ConeGain ?? _shippedExposure?.ConeGain; return Mathf.Clamp(v ?? 1f, 0f, 4f); }
        }
        public float LevelConeCover {
            // Unset means 0, and the result is clamped to 0..8.
            get { float? v = _userExposure?.ConeCover ?? _shippedExposure?.ConeCover; return Mathf.Clamp(v ?? 0f, 0f, 8f); }
        }

        // variant layer (<shipped dir>/<layer>/<scene>.json); null = the base files.
        public string Layer { get; private set; }

        /// <summary>
        /// Empty and null count as the same "no layer". Returns false if nothing changed. Before
        /// any scene is loaded it only records the layer.
        /// </summary>
        public bool SetLayer(string layer)
        {
            if (string.IsNullOrEmpty(layer)) layer = null;
            if (layer == Layer) return false;
            Layer = layer;
            if (Scene != null) Load(Scene);  // holders rebuild on Version change
            return true;
        }

        /// <summary>
        /// The fallback is decided per file, so a layer folder may hold copies of only some scenes.
        /// </summary>
        string Layered(string file)
        {
            if (Layer != null)
            {
                string layered = Path.Combine(ShippedDir, Layer, file);
                if (File.Exists(layered)) return layered;
            }
            // no copy in the layer: the base file
            return Path.Combine(ShippedDir, file);
        }

        public string RulesPath => Path.Combine(ShippedDir, "_rules.json");
        /// <summary>
        /// Null when no layer is set. The existence of the file is not checked here.
        /// </summary>
        public string LayerRulesPath => Layer == null ? null : Path.Combine(ShippedDir, Layer, "_rules.json");

        public int ShippedCount => _shipped.Count;
        public int UserCount => _user.Count;
        public int EffectiveCount { get; private set; }

        /// <summary>
        /// The two override maps are keyed by each entry's `Key`, and the two added-light maps by
        /// `Id`. The user maps are what the edit methods change.
        /// </summary>
        readonly Dictionary<string, LightOverrideEntry> _shipped = new Dictionary<string, LightOverrideEntry>();
        readonly Dictionary<string, LightOverrideEntry> _user = new Dictionary<string, LightOverrideEntry>();
        readonly Dictionary<string, LightAddEntry> _shippedAdded = new Dictionary<string, LightAddEntry>();
        readonly Dictionary<string, LightAddEntry> _userAdded = new Dictionary<string, LightAddEntry>();

        /// <summary>
        /// Last-write UTC times taken at `Load` (and the user one again after `SaveUser`).
        /// `CheckReload` compares against them, and `DateTime.MinValue` means the file is absent.
        /// </summary>
        DateTime _shippedStamp, _userStamp;
        /// <summary>
        /// `realtimeSinceStartup` time before which `CheckReload` returns at once.
        /// </summary>
        float _nextCheck;

        LevelExposure _shippedExposure, _userExposure;
        /// <summary>
        /// Whole parsed files, kept so their world-rule sections reach `Classes.Load` and the user
        /// ones survive `SaveUser`.
        /// </summary>
        LightOverrideFile _shippedFile, _userFile;

        // Path index over effective entries, keyed on normalised path; plus a name index for the fallback.
        readonly Dictionary<string, List<LightOverrideEntry>> _byPath = new Dictionary<string, List<LightOverrideEntry>>();
        /// <summary>
        /// Keyed on normalised name. An entry with no `Name` is filed under the last segment of its
        /// path.
        /// </summary>
        readonly Dictionary<string, List<LightOverrideEntry>> _byName = new Dictionary<string, List<LightOverrideEntry>>();
        /// <summary>
        /// Shipped added lights not shadowed by a user light with the same `Id`, followed by all
        /// user added lights.
        /// </summary>
        public readonly List<LightAddEntry> Added = new List<LightAddEntry>();  // effective, for spawning into the scene

        public LightOverrides(ManualLogSource log, string shippedDir, string userDir)
        {
            _log = log;
            ShippedDir = shippedDir;
            UserDir = userDir;
            // Created once and reloaded by every `Load`.
            Classes = new LightClasses(log);
        }

        // World-rule layer, loaded alongside the lamp overrides so they share Version and the reload check.
        public readonly LightClasses Classes;


        public static string FileName(string scene) => scene + ".json";
        public string ShippedPath => Layered(FileName(Scene ?? ""));  // shipped files resolve through the layer, so Edit, Reset and Save all see it
        public string UserPath => Path.Combine(UserDir, FileName(Scene ?? ""));

        // ── keys & matching ──

        /// <summary>Normalised hierarchy path: "(Clone)" suffixes are stripped so a path survives
        /// scene re-instantiation.</summary>
        public static string NormalizedPath(Transform t)
        {
            // Built from the leaf upward by inserting each parent's cleaned name plus '/' at the
            // front. For example, root "Level" with child "Lamp (Clone)" gives "Level/Lamp", with
            // no leading slash.
            var sb = new StringBuilder(CloneRx.Replace(t.name, ""));
            for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, CloneRx.Replace(p.name, "") + "/");
            return sb.ToString();
        }

        public static string NormalizedName(string n) => CloneRx.Replace(n ?? "", "");
        public static string KeyOf(string path, Vector3 pos) =>
            FormattableString.Invariant($"{path}@{pos.x:F1},{pos.y:F1},{pos.z:F1}");

        /// <summary>
        /// Find the effective entry for a light: nearest path match, else nearest same-name within tolerance.
        /// </summary>
        public LightOverrideEntry Find(string path, string name, Vector3 originalPos)
        {
            // Compares squared distances. The path is looked up exactly as given, so it must be in
            // the normalised form the entries store. On equal distance the earlier candidate
            // stays, because the test is strict.
            LightOverrideEntry best = null;
            float bestD = float.MaxValue;
            if (_byPath.TryGetValue(path, out var candidates))
                foreach (var e in candidates)
                {
                    float d = (e.Position - originalPos).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = e; }
                }
            // The nearest path candidate counts only within 2 m (squared 4). For example, one at 3
            // m (9) is rejected and matching falls through to names.
            if (best != null && bestD <= PathTolerance * PathTolerance) return best;
            // Reset so a rejected path candidate cannot be returned by the name pass.
            best = null; bestD = float.MaxValue;
            if (_byName.TryGetValue(NormalizedName(name), out candidates))
                foreach (var e in candidates)
                {
                    float d = (e.Position - originalPos).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = e; }
                }
            // The name fallback needs 0.5 m (squared 0.25). For example, a same-name entry at 0.4
            // m (0.16) is returned.
            return best != null && bestD <= NameTolerance * NameTolerance ? best : null;
        }

        /// <summary>
        /// Each effective entry appears once, because `Rebuild` puts each one into exactly one path
        /// list. Identity entries are included.
        /// </summary>
        public IEnumerable<LightOverrideEntry> AllEffective() => _byPath.Values.SelectMany(l => l);

        /// <summary>For the ledger: the editable entry for a key, including one that does not apply to any light.</summary>
        public LightOverrideEntry UserEntry(string key) => _user.TryGetValue(key, out var e) ? e : null;
        public LightOverrideEntry ShippedEntry(string key) => _shipped.TryGetValue(key, out var e) ? e : null;

        public bool HasUserAdded(string id) => _userAdded.ContainsKey(id);

        // ── loading ──

        public void Load(string scene)
        {
            // Everything is cleared first, so a missing or unreadable file leaves its side empty
            // rather than holding the previous scene's data.
            Scene = scene;
            _shipped.Clear();
            _user.Clear();
            _shippedAdded.Clear();
            _userAdded.Clear();
            ShippedNote = null;
            _shippedExposure = _userExposure = null;
            _shippedFile = _userFile = null;
            // Stamps are taken before reading, so a write that happens during the read shows up as
            // a newer time and causes another reload.
            _shippedStamp = Stamp(ShippedPath);
            _userStamp = Stamp(UserPath);
            // Shipped is read before user. `ReadInto` fills `_shippedFile` and `_userFile`, which
            // `Classes.Load` needs, and `Classes` must load before the log reads
            // `ActiveRuleCount`.
            ReadInto(ShippedPath, "shipped", _shipped, _shippedAdded, shipped: true);
            ReadInto(UserPath, "user", _user, _userAdded, shipped: false);
            Classes.Load(RulesPath, LayerRulesPath, scene, new[] { _shippedFile, _userFile });
            Rebuild();
            // Silent when there is nothing to report: scenes with no levelData file and no overrides.
            if (_shipped.Count + _user.Count + _shippedAdded.Count + _userAdded.Count > 0 || LevelRtBrightness > 0 || Classes.ActiveRuleCount > 0)
                _log.LogInfo($"Light overrides '{scene}'{(Layer != null ? " (layer " + Layer + ")" : "")}: {_shipped.Count} shipped + {_shippedAdded.Count} added ({ShippedPath}), {_user.Count} user + {_userAdded.Count} added ({UserPath}); {EffectiveCount} effective; {Classes.ActiveRuleCount} rules ({RulesPath})"
                    + (LevelRtBrightness > 0 ? $"; level RT brightness {LevelRtBrightness:F2}" : ""));
        }

        /// <summary>Hot reload: cheap mtime check, debounced so half-written or temp files are not read.</summary>
        public bool CheckReload()
        {
            if (Scene == null) return false;
            // Throttles the file-time polling to at most once per real-time second.
            if (Time.realtimeSinceStartup < _nextCheck) return false;
            _nextCheck = Time.realtimeSinceStartup + 1.0f;
            var s = Stamp(ShippedPath);
            var u = Stamp(UserPath);
            // World-rule files are watched by the class store itself.
            bool classesChanged = Classes.Changed;
            if (s == _shippedStamp && u == _userStamp && !classesChanged) return false;
            // When the rules changed, settling is measured from the base rules file only;
            // otherwise from the newer of the two override files. A missing file's stamp is
            // `MinValue`, which reads as long settled.
            var newest = classesChanged ? LightClasses.Stamp(RulesPath) : s > u ? s : u;
            // A write less than 0.3 s old waits another 0.3 s. The stored stamps stay unchanged,
            // so the change is still seen on the retry.
            if ((DateTime.UtcNow - newest).TotalSeconds < 0.3)
            {
                _nextCheck = Time.realtimeSinceStartup + 0.3f;  // file still settling; retry soon
                return false;
            }
            // Names the rules file if the classes changed, else the shipped file if its stamp
            // differs, else the user file.
            _log.LogInfo($"Light overrides: {(classesChanged ? RulesPath : (s != _shippedStamp ? ShippedPath : UserPath))} changed, reloading");
            Load(Scene);
            return true;
        }

        /// <summary>
        /// A missing file or an `IOException` both give `MinValue`, so deleting a file counts as a
        /// change and triggers a reload.
        /// </summary>
        static DateTime Stamp(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch (IOException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Fills one side (shipped or user). A parse or read failure is logged and leaves that side
        /// empty, and the other side still loads.
        /// </summary>
        void ReadInto(string path, string origin, Dictionary<string, LightOverrideEntry> into,
                      Dictionary<string, LightAddEntry> added, bool shipped)
        {
            if (!File.Exists(path)) return;
            try
            {
                var f = JsonConvert.DeserializeObject<LightOverrideFile>(File.ReadAllText(path));
                // A file holding only JSON null is skipped without a message.
                if (f == null) return;
                if (shipped)
                {
                    // Only the shipped file supplies `ShippedNote`.
                    ShippedNote = f.Note;
                    _shippedExposure = f.Exposure;
                    _shippedFile = f;
                }
                else
                {
                    _userExposure = f.Exposure;
                    _userFile = f;
                }
                foreach (var e in f.Lights ?? new List<LightOverrideEntry>())
                {
                    // Entries with no path or fewer than three position values are dropped
                    // silently. `Origin` drives `Rebuild`'s replacement check and `EditEntry`.
                    if (string.IsNullOrEmpty(e.Path) || e.Pos == null || e.Pos.Length < 3) continue;
                    e.Origin = origin;
                    // Within one file, a later entry with the same `Key` replaces an earlier one.
                    into[e.Key] = e;  // user file overrides shipped for the same light
                }
                foreach (var a in f.Added ?? new List<LightAddEntry>())
                {
                    bool dir = string.Equals(a.Kind, "directional", StringComparison.OrdinalIgnoreCase);
                    // `&&` binds tighter than `||`, so an entry is skipped when it has no `Id`, or
                    // when it is not directional and its position is missing or short. Directional
                    // lights need no position.
                    if (string.IsNullOrEmpty(a.Id) || !dir && (a.Pos == null || a.Pos.Length < 3)) continue;
                    a.Origin = origin;
                    added[a.Id] = a;
                }
            }
            catch (Exception ex) { _log.LogError($"Light overrides: can't read {path}: {ex.Message}"); }
        }

        /// <summary>
        /// A shipped entry is skipped when the user map holds its key. Entries whose keys differ
        /// but share a path both stay in that path's list, and `Find` picks the nearer one.
        /// Identity entries are indexed but do not count toward `EffectiveCount`. `Version` rises
        /// on every call, so each edit signals consumers.
        /// </summary>
        void Rebuild()
        {
            _byPath.Clear();
            _byName.Clear();
            int effective = 0;
            foreach (var kv in _shipped.Concat(_user))
            {
                if (kv.Value.Origin == "shipped" && _user.ContainsKey(kv.Key)) continue;  // user replaces shipped
                var e = kv.Value;
                if (!e.IsIdentity) effective++;
                if (!_byPath.TryGetValue(e.Path, out var l)) _byPath[e.Path] = l = new List<LightOverrideEntry>(1);
                l.Add(e);
                // For example, path "Level/Room/Lamp (Clone)" with no `Name` is filed under
                // "Lamp".
                string n = NormalizedName(e.Name ?? e.Path.Substring(e.Path.LastIndexOf('/') + 1));
                if (!_byName.TryGetValue(n, out l)) _byName[n] = l = new List<LightOverrideEntry>(1);
                l.Add(e);
            }
            EffectiveCount = effective;
            Added.Clear();
            foreach (var a in _shippedAdded)
                if (!_userAdded.ContainsKey(a.Key)) Added.Add(a.Value);
            Added.AddRange(_userAdded.Values);
            Version++;
        }

        // ── editing ──

        /// <summary>Get (or create) the user entry for an original light; identity until edits land on it.</summary>
        public LightOverrideEntry EditEntry(string path, string name, Vector3 originalPos, string type)
        {
            // An exact user-key hit wins. Otherwise it inherits from the nearest match by path or
            // name, cloning a shipped entry or starting a fresh identity entry.
            string key = KeyOf(path, originalPos);
            if (_user.TryGetValue(key, out var existing)) return existing;
            var inherit = Find(path, name, originalPos);
            // A user entry kept under a shipped entry's key is this light's own: edit it in place.
            if (inherit?.Origin == "user") return inherit;
            var e = inherit != null ? inherit.Clone() : new LightOverrideEntry();
            e.Path = path;
            e.Name = name;
            // The position is rounded to millimetres before it is stored.
            e.Pos = new[] { Round(originalPos.x), Round(originalPos.y), Round(originalPos.z) };
            e.Type = type;
            e.Origin = "user";
            e.Source = "user";
            // An inherited shipped entry keeps its own position, so the user entry replaces it.
            if (inherit != null && inherit.Key != e.Key && inherit.Origin == "shipped") e.Pos = (float[])inherit.Pos.Clone();
            // Stored only after the position is final, then `Rebuild` runs so `Find` returns the
            // new entry immediately.
            _user[e.Key] = e;
            Rebuild();
            return e;
        }

        public bool ResetUser(string key)
        {
            // Removing a user entry lets a shipped entry with the same key take effect again.
            bool removed = _user.Remove(key);
            if (removed) Rebuild();
            return removed;
        }

        /// <summary>
        /// Clears every override field but keeps the entry. It still replaces any shipped entry
        /// with the same key, so the light falls back to the game's own values and the note records
        /// the reset.
        /// </summary>
        public void ResetToGame(LightOverrideEntry u)
        {
            u.Intensity = null; u.Color = null; u.Range = null; u.Shadows = null; u.Disabled = null;
            u.Shape = null; u.Size = null; u.Reach = null; u.Surfaces = null; u.Medium = null;
            u.Normal = null; u.Angle = null; u.Tangent = null; u.Offset = null;
            u.Class = null; u.Confidence = null;
            u.Note = "reset to the game's values";
            Rebuild();
        }

        /// <summary>
        /// For callers that change an entry's fields directly, so the indices, `EffectiveCount` and
        /// `Version` catch up.
        /// </summary>
        public void Touched() { Rebuild(); }

        /// <summary>
        /// Replaces any user added light with the same `Id` and hides a shipped one with that `Id`
        /// from `Added`. A `Source` already set is kept.
        /// </summary>
        public LightAddEntry AddUserLight(LightAddEntry a)
        {
            a.Origin = "user";
            a.Source = a.Source ?? "user";
            _userAdded[a.Id] = a;
            Rebuild();
            return a;
        }

        /// <summary>Copy a shipped added light into the user file so it can be edited and deleted.</summary>
        public LightAddEntry EditAdded(LightAddEntry a)
        {
            // An entry that is already a user entry is returned unchanged. A shipped one is cloned
            // under the same `Id`, so the copy hides the original in `Added`.
            if (a.Origin == "user") return a;
            var u = a.Clone();
            u.Origin = "user";
            u.Source = "user";
            _userAdded[u.Id] = u;
            Rebuild();
            return u;
        }

        public bool RemoveUserAdded(string id)
        {
            // Removing a user copy of a shipped added light brings the shipped one back.
            bool removed = _userAdded.Remove(id);
            if (removed) Rebuild();
            return removed;
        }

        /// <summary>Persist the user file; returns the path, or null on failure.</summary>
        public string SaveUser()
        {
            // Writes only the user side. The classes, rules and emitters sections are carried over
            // from the last user file read, and lights are sorted by path and added lights by `Id`
            // so the file's order stays stable.
            if (Scene == null) return null;
            try
            {
                Directory.CreateDirectory(UserDir);
                var f = new LightOverrideFile
                {
                    Scene = Scene,
                    Note = "UltraRT light overrides edited in game (docs/lighting-overrides.md). Entries here replace the shipped ones for the same light.",
                    Exposure = _userExposure,
                    Classes = _userFile?.Classes,
                    Rules = _userFile?.Rules,
                    Emitters = _userFile?.Emitters,
                    Lights = _user.Values.OrderBy(e => e.Path, StringComparer.Ordinal).ToList(),
                    Added = _userAdded.Values.OrderBy(a => a.Id, StringComparer.Ordinal).ToList(),
                };
                File.WriteAllText(UserPath, Serialize(f));
                // Records the new time of its own write so `CheckReload` does not reload it as an
                // outside change.
                _userStamp = Stamp(UserPath);
                return UserPath;
            }
            catch (Exception ex) { _log.LogError($"Light overrides: can't write {UserPath}: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in the written numbers.
        /// </summary>
        public static string Serialize(LightOverrideFile f) => JsonConvert.SerializeObject(f, Formatting.Indented,
            new JsonSerializerSettings { Culture = CultureInfo.InvariantCulture });

        /// <summary>
        /// For example, 1.23456 becomes 1.235.
        /// </summary>
        public static float Round(float v) => (float)Math.Round(v, 3);

        /// <summary>
        /// Case-insensitive, so "Rect" gives 2. Null or unknown names give 0, which is point.
        /// </summary>
        public static int ShapeCode(string shape) => (shape ?? "").ToLowerInvariant() switch
        {
            "sphere" => 1,
            "rect" => 2,
            "disc" => 3,
            _ => 0,
        };

        /// <summary>
        /// A missing or short array gives the fallback, and extra values are ignored.
        /// </summary>
        public static Vector3 Vec(float[] a, Vector3 fallback) =>
            a == null || a.Length < 3 ? fallback : new Vector3(a[0], a[1], a[2]);

        // ── area & line packing ──

        public static Vector3 DefaultTangent(Vector3 n) =>
            (Mathf.Abs(n.y) < 0.99f ? Vector3.Cross(Vector3.up, n) : Vector3.right).normalized;

        /// <summary>Pack an area emitter: normal and half width in l2; half height, shape and tangent code in l3.</summary>
        public static void PackArea(int shape, Vector3 normal, Vector3 tangent, float halfX, float halfY,
            float unshadowed, float w3, out Vector4 l2, out Vector4 l3)
        {
            // A zero normal becomes straight down.
            normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.down;
            // Removes the normal component so the tangent lies in the emitter plane. A tangent
            // parallel to the normal falls back to `DefaultTangent`.
            tangent -= normal * Vector3.Dot(tangent, normal);
            tangent = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : DefaultTangent(normal);
            // The low two bits hold the shape (0..3 from `ShapeCode`) and the next 20 bits hold
            // the octahedral tangent. 22 bits stay exactly representable in the float `l3.y`.
            uint code = (uint)shape | OctEncode10(tangent) << 2;
            l2 = new Vector4(normal.x, normal.y, normal.z, Mathf.Max(halfX, 0.005f));
            // `l3.x` is -2 minus the half height, so it is at most -2. `IsLine` tests that marker
            // against -1.5.
            l3 = new Vector4(-2f - Mathf.Max(halfY, 0f), code, unshadowed, w3);
        }

        /// <summary>Pack a line light from a to b: axis and half length in l2; radius and a non-zero tangent code in l3.</summary>
        public static void PackLine(Vector3 a, Vector3 b, float radius, float unshadowed, float w3,
            out Vector3 centre, out Vector4 l2, out Vector4 l3)
        {
            centre = (a + b) * 0.5f;
            var d = b - a;
            float len = d.magnitude;
            // A zero-length segment gets an up axis.
            var axis = len > 1e-5f ? d / len : Vector3.up;
            var tangent = DefaultTangent(axis);
            uint code = OctEncode10(tangent);
            // The tangent code is made non-zero so `l3.y` is not zero. Shifting it by two leaves
            // the shape bits zero.
            if (code == 0) code = OctEncode10(-tangent);
            l2 = new Vector4(axis.x, axis.y, axis.z, Mathf.Max(0.5f * len, 0.005f));
            // `l3.x` carries -2 minus the radius, using the same marker form as areas.
            l3 = new Vector4(-2f - Mathf.Max(radius, 0f), code << 2, unshadowed, w3);
        }

        /// <summary>
        /// Adds 0.5 and truncates to recover the integer code, then needs the low two bits to be
        /// zero. For example, a `PackLine` code gives true, and a `PackArea` rect (2) gives false.
        /// </summary>
        public static bool IsLine(Vector4 l3) =>
            l3.x < -1.5f && ((uint)(Mathf.Max(l3.y, 0f) + 0.5f) & 3u) == 0;

        public static Vector3 AreaTangent(uint code)
        {
            // Drops the shape bits. Each 10-bit index is decoded at its bin centre: index 512
            // gives 512.5·2/1024 − 1 ≈ 0.001.
            uint oct = code >> 2;
            float x = ((oct & 1023u) + 0.5f) * (2f / 1024f) - 1f;
            float y = ((oct >> 10 & 1023u) + 0.5f) * (2f / 1024f) - 1f;
            var v = new Vector3(x, y, 1f - Mathf.Abs(x) - Mathf.Abs(y));
            // A negative z marks a lower-hemisphere vector that the encoder folded, and this
            // unfolds it.
            if (v.z < 0f)
            {
                float fx = (1f - Mathf.Abs(v.y)) * (v.x >= 0f ? 1f : -1f);
                float fy = (1f - Mathf.Abs(v.x)) * (v.y >= 0f ? 1f : -1f);
                v.x = fx;
                v.y = fy;
            }
            return v.normalized;
        }

        // Octahedral encoding, 10 bits per axis.
        static uint OctEncode10(Vector3 v)
        {
            // Projects onto the octahedron |x|+|y|+|z| = 1. The lower half is folded outward.
            float sum = Mathf.Abs(v.x) + Mathf.Abs(v.y) + Mathf.Abs(v.z);
            float x = v.x / sum;
            float y = v.y / sum;
            if (v.z < 0f)
            {
                float fx = (1f - Mathf.Abs(y)) * (x >= 0f ? 1f : -1f);
                float fy = (1f - Mathf.Abs(x)) * (y >= 0f ? 1f : -1f);
                x = fx;
                y = fy;
            }
            // Maps -1..1 to 0..1023, with a clamp so x = 1 does not give 1024. For example,
            // (0,0,1) gives ix = iy = 512 and the code 512 | 512<<10 = 524800.
            int ix = Mathf.Clamp(Mathf.FloorToInt((x * 0.5f + 0.5f) * 1024f), 0, 1023);
            uint iy = (uint)Mathf.Clamp(Mathf.FloorToInt((y * 0.5f + 0.5f) * 1024f), 0, 1023);
            return (uint)ix | iy << 10;
        }
    }
}
