/*
 * Holds stained-glass options as public fields and turns them into two strings: BuildKey, a
 * pipe-joined key of the fields it names, and ToString, a readable summary of most of them.
 */
namespace UltraRT
{
    internal sealed class StainedGlassSettings
    {
        public float strength = 2f;
        public float tilt = 40f;
        public float reach = 80f;
        public float leadFloor = 0.12f;
        public float saturation = 1f;
        public float softness = 0.03f;
        public float maxSoftness = 1.5f;
        public float dayLuma = 0.45f;
        public float nightFloor = 0.12f;
        public float noSky = 0.6f;
        /// <summary>
        /// A negative value, as by default, makes ToString report daylight as taken from the sky;
        /// zero or more is reported as a fixed value.
        /// </summary>
        public float day = -1f;
        public int maxWindows = 16;
        public int resolution = 256;
        public string materials = "StainedGlass*,GothicWindow*";
        public float minChroma = 0.08f;
        public bool bake = true;
        public bool log = true;
        public bool water = true;
        public float waterBlur = 0.25f;
        public float waterShift = 3f;
        public float waterAbsorbScale = 2.5f;
        public bool noShadow;
        public bool dump;
        public int debug;

        /// <summary>
        /// Floats are cut to at most three decimals, so with the defaults the key reads
        /// 40|80|256|StainedGlass*,GothicWindow*|True; fields left out, such as strength, never
        /// change it.
        /// </summary>
        public string BuildKey => $"{tilt:0.###}|{reach:0.###}|{resolution}|{materials}|{bake}";

        public override string ToString()
        {
            var daylight = day >= 0f
                ? $"fixed {day:0.##}"
                : $"from the sky (full at luma {dayLuma:0.##}, night floor {nightFloor:0.##}, no sky {noSky:0.##})";
            var underWater = water
                ? $"under water: blur {waterBlur:0.###} m/m, shift x{waterShift:0.##}, absorption x{waterAbsorbScale:0.##}"
                : "under water: as dry";
            // The no-shadow note appears only when noShadow is set.
            return $"strength {strength:0.##}, tilt {tilt:0.#} deg, reach {reach:0} m, leading floor {leadFloor:0.##}, saturation {saturation:0.##}, " +
                   $"softness {softness:0.###} m/m (max {maxSoftness:0.#} m), daylight {daylight}, " +
                   $"max windows {maxWindows}, {resolution} px, materials '{materials}'{(noShadow ? ", no shadow (debug)" : "")}, " +
                   underWater;
        }
    }
}
