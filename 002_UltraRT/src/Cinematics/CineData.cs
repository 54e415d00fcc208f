using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT.Cinematics
{
    /// <summary>
    /// One camera pose. Serialised with plain arrays (a flat "position": [x,y,z] is
    /// also the form we want in a hand-edited file). The runtime Vector3 / Quaternion
    /// fields are JsonIgnore'd and rebuilt from the arrays by Resolve().
    /// </summary>
    public sealed class CineKey
    {
        public float[] Position;                       // world space, wins over Player
        public float[] Rotation;                       // unit quaternion [x,y,z,w], wins over euler
        public float[] Player;                         // position relative to the eye
        public float Yaw, Pitch, Roll;                 // fallback pose
        public float Fov;                              // 1 or less = game default
        public float Duration = 2.0f;                  // seconds to travel FROM this key to the next
        public string Ease = "linear";

        [JsonIgnore] public Vector3 Pos;
        [JsonIgnore] public Quaternion Rot = Quaternion.identity;
        [JsonIgnore] public CineEase EaseMode = CineEase.Linear;

        /// <summary>Capture path. Stores everything in every representation.</summary>
        public static CineKey From(Vector3 pos, Quaternion rot, float fov, float duration, CineEase ease)
        {
            var k = new CineKey { Pos = pos, Rot = rot, Fov = fov, Duration = duration, EaseMode = ease };
            k.Store();
            return k;
        }

        public void Store()
        {
            // Positions are rounded to 3 decimals and rotation components to 6, so a saved file
            // can differ slightly from the live pose, e.g. 1.23456 is written as 1.235.
            Position = new[] { R(Pos.x), R(Pos.y), R(Pos.z) };
            Rotation = new[] { R5(Rot.x), R5(Rot.y), R5(Rot.z), R5(Rot.w) };
            // Player is cleared because Position is always written here and takes precedence. With
            // NullValueHandling.Ignore, a null field is left out of the file entirely.
            Player = null;
            Vector3 e = Rot.eulerAngles;
            Yaw = R(e.y);
            // eulerAngles.x is in [0,360). DeltaAngle brings it to (-180,180] and the sign is
            // flipped to match Quaternion.Euler(-Pitch, ...) in Resolve. For example, x = 350
            // gives Pitch 10.
            Pitch = R(-Mathf.DeltaAngle(0f, e.x));
            Roll = R(Mathf.DeltaAngle(0f, e.z));
            Ease = EaseMode.ToString().ToLowerInvariant();
            Fov = R(Fov);
            Duration = (float)Math.Round(Duration, 3);
        }

        private static float R(float v) { return (float)Math.Round(v, 3); }
        private static float R5(float v) { return (float)Math.Round(v, 6); }

        /// <summary>
        /// Resolve the stored fields that drive the playhead (Position or Player,
        /// Rotation or the euler fallback, Ease) into runtime values. Null-safe: a file
        /// that carries neither Position nor Rotation keeps the current position and
        /// falls back to Yaw/Pitch/Roll rather than crashing. Call once after loading.
        /// </summary>
        public void Resolve(Vector3 eye)
        {
            // If neither Position nor Player holds 3 values, Pos is left unchanged.
            if (Position != null && Position.Length >= 3)
                Pos = new Vector3(Position[0], Position[1], Position[2]);
            else if (Player != null && Player.Length >= 3)
                Pos = new Vector3(Player[0], Player[1], Player[2]) + eye;

            Rot = (Rotation != null && Rotation.Length >= 4)
                ? Normalize(new Quaternion(Rotation[0], Rotation[1], Rotation[2], Rotation[3]))
                : Quaternion.Euler(-Pitch, Yaw, Roll);

            EaseMode = Enum.TryParse(Ease ?? "linear", true, out CineEase e) ? e : CineEase.Linear;
            // The 0.05 s floor matches the floor the spline applies, so a zero or negative
            // duration cannot stall the playhead.
            Duration = Mathf.Max(0.05f, Duration);
        }

        /// <summary>A copy with Store() applied: every pose array is real, independent data.</summary>
        public CineKey Clone()
        {
            // MemberwiseClone shares the arrays. Store then rebuilds them from Pos/Rot, so the
            // source key must already be resolved or the copy gets the runtime defaults.
            var k = (CineKey)MemberwiseClone();
            k.Store();
            return k;
        }

        internal static Quaternion Normalize(Quaternion q)
        {
            // A near-zero length, such as a rotation array of zeros in a file, becomes identity
            // instead of dividing by almost nothing.
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public sealed class CinePathFile
    {
        public int Version = 1;
        public string Name;
        public string Scene;
        public string Created;
        public List<CineKey> Keys = new List<CineKey>();

        // Optional provenance of the capture session.
        public string Approach;
        public string Areas;
        public string Checkpoint;
        public float[] EyeOffset;

        public static CinePathFile Load(string path)
        {
            // Replace makes a deserialised Keys list replace the empty default list rather than
            // being appended to it.
            return JsonConvert.DeserializeObject<CinePathFile>(File.ReadAllText(path), new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace
            });
        }

        public void Save(string path)
        {
            // Store runs first so the saved arrays reflect the current runtime Pos/Rot/EaseMode
            // rather than the values loaded earlier.
            foreach (var k in Keys) k.Store();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }
}
