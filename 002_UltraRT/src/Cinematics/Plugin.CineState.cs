namespace UltraRT
{
    public partial class Plugin
    {
        /// <summary>
        /// The cinematic camera: Off (the default, only Home reacts), Free (flight and path
        /// editing), Play (the camera follows the path) and Render (an offline render runs).
        /// </summary>
        private enum CineState
        {
            Off,
            Free,
            Play,
            Render,
        }

        // The menu's P: stops a running playback, otherwise plays the path from the start (the
        // menu has no selected key). Only Play is toggled this way.
        private void CineToggle(CineState s)
        {
            if (_cineState == s)
                CineStopPlay();
            else
                CinePlayFromStart();
        }
    }
}
