/*
 * Binds a float setting limited to Min..Max, and treats two values as the same when they agree to
 * Decimals places.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace UltraRT
{
    internal sealed class FloatSetting : Setting<float>
    {
        public float Min, Max;
        public int Decimals;
        /// <summary>
        /// Example: Decimals 2 gives a tolerance of 0.005, so 1.503 and 1.506 (difference 0.003)
        /// count as the same.
        /// </summary>
        protected override bool Same(float a, float b) => Mathf.Abs(a - b) < Mathf.Pow(10f, -Decimals) * 0.5f;
        protected override ConfigEntryBase Bind(ConfigFile cfg) => cfg.Bind(Section, Key, Default,
            new ConfigDescription(Label, new AcceptableValueRange<float>(Min, Max)));
        protected override object ToEntry(float v) => v;
        protected override float FromEntry(object o) => (float)o;
        public override void Build(IMenuBuilder b) { b.Float(this); }
    }
}
