/*
 * Plain data holder with public, mutable fields giving default caustic strength, shadow toggle and
 * ripple parameters.
 */
namespace UltraRT
{
    /// <summary>
    /// 焦散效果的参数。
    /// </summary>
    internal sealed class CausticSettings
    {
        public float strength = 2.0f;
        public bool shadows = true;
        public float ripple = 1.0f;
        public float rippleGain = 4.0f;
        public float rippleDepth = 6.0f;
        public int ripplePlanes = 16;
    }
}
