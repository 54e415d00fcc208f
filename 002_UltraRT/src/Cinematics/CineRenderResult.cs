namespace UltraRT
{
    /// <summary>
    /// The report of one offline render: filled in by CineRender, written next to the frames as
    /// render.json and carried in the bench results.
    /// </summary>
    public sealed class CineRenderResult
    {
        public string Scene;
        public string Dir;
        public string Path;                            // the path's name, null when unsaved
        public CineRenderOptions Settings;
        public string Mode;                            // the view mode rendered, "off", or "<mode> (live)"
        public int SamplesPerFrame;                    // AA samples per frame
        public int SubframesPerFrame;                  // AA samples x accumulated frames
        public int Frames;                             // planned
        public float Fps;
        public float PathSeconds;
        public float PrerollSeconds;
        public int Width, Height;
        public string PairedOffDir;
        public bool Cancelled;
        public float RenderSeconds;
        public float MsPerSubframe;
        public int Written;
        public int PairedOffWritten;
        public float SecondsPerFrame;
        public float WriterMsPerFrame;
        public string Error;
        public string EncodeCommand;
        public float EncodeSeconds;
        public string Video;                           // the encoded .mp4, null without one
    }
}
