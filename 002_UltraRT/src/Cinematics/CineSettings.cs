namespace UltraRT
{
    /// <summary>
    /// What one offline render uses; a clone of the menu's settings, with the per-run fields set by
    /// the bench. Plain fields, so render.json and the bench results carry it as it was.
    /// </summary>
    public class CineRenderOptions
    {
        public CineRenderMode mode;                    // Pathtrace unless set
        public float fps = 30f;
        public int samples = 16;                       // accumulated frames per AA sample (spp)
        public int aa = 4;                             // AA / motion-blur samples per frame
        public int paths = 1;                          // pathtrace paths per pixel per frame
        public int bounces = 2;
        public bool cacheTail = true;                  // radiance cache after the last bounce
        public float outputScale = 1f;                 // below 1 the frames are box-filtered down
        public bool motionBlur;                        // AA samples spread over the shutter
        public float shutter = 0.5f;                   // fraction of a frame
        public CineExposure exposure;
        public float timeScale = 1f;                   // game speed during playback and render, 0 = frozen
        public bool png16;                             // 16-bit RGBA instead of 8-bit RGB
        public bool encode = true;                     // run ffmpeg after the frames when it is found
        public int crf = 18;

        // Per run, set by the bench only.
        public float renderStart;                      // seconds into the path where frame 0 is
        public float renderSeconds;                    // 0 or less: to the end of the path
        public int preroll = 10;                       // warm-up frames before frame 0 (at least 2 run)
        public string pairOffDir;                      // set: a trace-off copy of each frame goes there
        public float pairOnFrom;                       // traced frames from this path time on
        public float pairOffUntil = float.MaxValue;    // trace-off frames up to this path time

        /// <summary>An independent copy: every field is a value or a string.</summary>
        public CineRenderOptions Clone() => (CineRenderOptions)MemberwiseClone();
    }

    /// <summary>
    /// The cinematic settings of the menu ([Cinematics] in the config file): the render options
    /// plus the free camera's own.
    /// </summary>
    public sealed class CineSettings : CineRenderOptions
    {
        public float moveSpeed = 8f;                   // free camera, m/s (the wheel changes it)
        public float lookSpeed = 1f;                   // mouse sensitivity factor
        public bool protectPlayer = true;              // enemies blind and the player invincible while free
        public bool tracePlayer = true;                // V1 keeps its reflection and shadow while free
    }
}
