using System;
using BepInEx.Configuration;

namespace UltraRT
{
    /// One settings file entry: a typed value bound to the config file, or session-only and
    /// left out of the file entirely.
    internal abstract class Setting
    {
        /// <summary>
        /// Group, Section, Key, Label, Flags and Menu are filled in by SettingsMenu.Add when the
        /// setting is declared.
        /// </summary>
        public string Group, Section, Key, Label;

        public bool IsLegacy;
        public bool IsSessionOnly;
        public bool IsBasic;
        public SettingsMenu Menu;

        protected ConfigEntryBase Entry;

        /// Remember the current value as this session's default.
        public abstract void Capture();

        /// Bind the entry; with apply, the file's value is applied unless a command-line flag
        /// overrides it.
        public abstract void BindEntry(ConfigFile cfg, bool apply);

        /// True when the value changed outside the menu.
        public abstract bool Refresh();

        /// Back to the value captured at session start, and saved as that.
        public abstract void ResetToDefault();
        public abstract void Build(IMenuBuilder b);

        /// <summary>
        /// These markers return the same object so they can chain after a declaration.
        /// </summary>
        public Setting Legacy() { IsLegacy = true; return this; }
        public Setting SessionOnly() { IsSessionOnly = true; return this; }
        public Setting Basic() { IsBasic = true; return this; }

        /// <summary>
        /// Reads the process command line on every call. A flag ending in * matches any argument
        /// with that prefix, ignoring case; other flags must match the whole argument.
        /// </summary>
        protected bool FlagPresent()
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                foreach (string f in Flags)
                {
                    if (f.EndsWith("*") ? arg.StartsWith(f.Substring(0, f.Length - 1), StringComparison.OrdinalIgnoreCase)
                                       : arg.Equals(f, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Empty unless flags are given, so FlagPresent is then false.
        /// </summary>
        public string[] Flags = Array.Empty<string>();
    }
}
