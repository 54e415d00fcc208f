using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using System.IO;

namespace UltraRT.Bench
{
    /// <summary>
    /// A captured camera route: poses at a fixed sample rate, JSON on disk.
    /// </summary>
    public sealed class Recording
    {
        /// <summary>Format version of the file</summary>
        public int Version = 1;
        /// <summary>
        /// Samples per second, 60 by default.
        /// </summary>
        public float SampleRate = 60;
        /// <summary>The scene it was recorded in</summary>
        public string Scene;
        /// <summary>
        /// Free text, never parsed.
        /// </summary>
        public string Created;
        /// <summary>[time, x, y, z, yaw, pitch] per sample, absolute world space</summary>
        public List<float[]> Samples = new List<float[]>();
        /// <summary>ArenaEvents on this route</summary>
        public List<ArenaEvent> Arenas = new List<ArenaEvent>();
        /// <summary>Checkpoints touched along the route, with the world position of each touch</summary>
        public List<ArenaEvent> Checkpoints = new List<ArenaEvent>();

        /// <summary>
        /// Also used for checkpoint touches.
        /// </summary>
        public sealed class ArenaEvent
        {
            public float Time;
            /// <summary>Non-null to id the event with the object it happened on.</summary>
            public string Path;
            /// <summary>World (x, y, z) where the event had a position</summary>
            public float[] Position;
        }

        /// <summary>
        /// Bounds are inclusive and times are rebased: start 10 turns a sample at 12.5 into 2.5.
        /// Sample order is kept.
        /// </summary>
        public CameraPath ToPath(float start = 0, float end = float.MaxValue)
        {
            return new CameraPath(Samples.Where(s => s[0] >= start && s[0] <= end)
                .Select(s => new PathKey { Time = s[0] - start, Pose = new CamPose(new Vector3(s[1], s[2], s[3]), s[4], s[5]) })
                .ToList());
        }

        /// <summary>
        /// File and JSON errors propagate to the caller.
        /// </summary>
        public static Recording Load(string path) => JsonConvert.DeserializeObject<Recording>(File.ReadAllText(path));

        /// <summary>
        /// Overwrites any existing file.
        /// </summary>
        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this));
    }
}
