/*
 * Binds a true/false setting as a plain config entry with no accepted-value limit, compares values
 * by equality and stores the value unconverted.
 */
using BepInEx.Configuration;

namespace UltraRT
{
    internal sealed class BoolSetting : Setting<bool>
    {
        protected override bool Same(bool a, bool b) => a == b;
        protected override ConfigEntryBase Bind(ConfigFile cfg) => cfg.Bind(Section, Key, Default, Label);
        protected override object ToEntry(bool v) => v;
        protected override bool FromEntry(object o) => (bool)o;
        public override void Build(IMenuBuilder b) { b.Bool(this); }
    }
}
