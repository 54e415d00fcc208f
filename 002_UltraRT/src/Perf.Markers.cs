namespace UltraRT;

internal static partial class Perf
{
    // Player-loop system tags for the frame markers InstallFrameMarkers inserts; only their types
    // are used.
    private struct MarkFrameStart { }
    private struct MarkRenderStart { }
    private struct MarkRenderEnd { }
}
