using System.Collections.Generic;

namespace UltraRT.Bench
{
    /// <summary>
    /// A scenario's "Cinematic" object in the suite JSON: the path to fly (File, or the scenario's
    /// recorded route when empty), what to do with it (Play, Render, Modes, Takes), the overrides of
    /// the render settings (null keeps the menu's) and the timed extras of the clip.
    /// </summary>
    public sealed class CinematicSpec
    {
        public string File;                            // CinePathFile, rooted or relative to the suite
        public string Mode;                            // CineRenderMode name
        public float? Fps;
        public int? Samples, Aa, Paths, Bounces, Crf, Preroll;
        public bool? CacheTail, MotionBlur, Png16, Encode;
        public float? OutputScale, Shutter, TimeScale;
        public float? Seconds, Start;                  // the rendered window of the path
        public string Exposure;                        // CineExposure name
        public bool? TracePlayer, ShowPlayer, ShopScreensOff, ShowWeapon;
        public string Player;                          // "camera" (rides the path) or a CinePathFile the body walks
        public List<float> Shots;                      // times of the camera shots
        public List<string> ShotKinds;                 // effect kinds of a shot, "revolver" when empty
        public List<FlickerHold> Flickers;
        public List<CineCall> Calls;
        public float? FreezeAt;                        // path time from which the world stands still
        public List<float> Probes;                     // times of CineProbe
        public string ProbeFilter;
        public bool Play = true;                       // measure live playback
        public bool Render;                            // render offline
        public List<string> Modes;                     // one render per CineRenderMode name; empty: Mode
        public bool Paired;                            // also a trace-off copy of the frames
        public float? OnFrom, OffUntil;
        public List<CineTake> Takes;
    }

    /// <summary>A named partial render of the path, with its own view and quality.</summary>
    public sealed class CineTake
    {
        public string Name;                            // folder suffix; default "<view>_<mode>"
        public string Mode;                            // CineRenderMode name
        public string View;                            // bench view mode; default the scenario's live one
        public int? Aa, Samples, Bounces;
        public float? Start, Seconds;
    }

    /// <summary>Lamps whose hierarchy path ends with Light held on or off from From to To (path time).</summary>
    public sealed class FlickerHold
    {
        public string Light;
        public bool On;
        public float From;
        public float To = float.MaxValue;
    }

    /// <summary>
    /// A parameterless method of the active components of type Type (runtime name), called at path
    /// time At; Index N calls only the Nth nearest to the camera, a negative one all of them.
    /// </summary>
    public sealed class CineCall
    {
        public float At;
        public string Type;
        public string Method;
        public int Index = -1;
    }
}
