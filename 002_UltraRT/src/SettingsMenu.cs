/*
 * Collects every setting through Bool, Float and Choice, which fill in the shared fields and add
 * each one to All in declared order. Capture records the session defaults. Attach binds and
 * applies each entry with saving on set turned off, saves once, logs the two pages and builds the
 * PluginConfigurator page when that plugin is loaded. Update polls the settings for outside
 * changes and saves the file once a marked change has waited its delay. ResetAll returns the
 * settings to their captured defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT
{
    /// The in-game half of the settings system: every setting declared once, bound at attach,
    /// and presented over PluginConfigurator when it is installed.
    internal sealed class SettingsMenu
    {
        private readonly ManualLogSource _log;
        private readonly ConfigFile _cfg;

        /// <summary>
        /// Group is copied into each setting when it is added, so set it before declaring that
        /// group's settings.
        /// </summary>
        public string Group;
        public readonly List<Setting> All = new List<Setting>();
        public readonly List<(string label, Action run)> Actions = new List<(string, Action)>();
        public string[] Keybinds = Array.Empty<string>();

        public SettingsMenu(ManualLogSource log, ConfigFile cfg)
        {
            _log = log;
            _cfg = cfg;
        }

        private T Add<T>(T s, string section, string key, string label, string[] flags) where T : Setting
        {
            s.Group = Group;
            s.Section = section;
            s.Key = key;
            s.Label = label;
            s.Flags = flags;
            s.Menu = this;
            All.Add(s);
            return s;
        }

        public BoolSetting Bool(string section, string key, string label, Func<bool> get, Action<bool> set, params string[] flags)
            => Add(new BoolSetting { Get = get, Set = set }, section, key, label, flags);

        public FloatSetting Float(string section, string key, string label, float min, float max, int decimals,
            Func<float> get, Action<float> set, params string[] flags)
            => Add(new FloatSetting { Get = get, Set = set, Min = min, Max = max, Decimals = decimals }, section, key, label, flags);

        public ChoiceSetting<E> Choice<E>(string section, string key, string label, Func<E> get, Action<E> set, Func<E, string> keyOf, Func<E, string> labelOf, params string[] flags) where E : struct, Enum
            => Add(new ChoiceSetting<E> { Get = get, Set = set, KeyOf = keyOf, LabelOf = labelOf }, section, key, label, flags);

        public void Action(string label, Action run)
        {
            Actions.Add((label, run));
        }

        /// Capture every setting's session-start value - it is what a reset goes back to.
        public void Capture()
        {
            foreach (Setting s in All)
            {
                s.Capture();
            }
        }

        /// Bind every entry and apply the file's values in declared order, save the file, then
        /// build the menu over it.
        public void Attach()
        {
            // With saving on set turned off, binding and applying values in the loop do not write
            // the file each time. A single Save follows the loop.
            _cfg.SaveOnConfigSet = false;
            foreach (Setting s in All)
            {
                // A setting that throws is logged and skipped, so the remaining settings still
                // bind.
                try
                {
                    s.BindEntry(_cfg, true);
                }
                catch (Exception e)
                {
                    _log.LogWarning("Settings: " + s.Section + "." + s.Key + ": " + e.Message);
                }
            }
            _cfg.Save();
            LogPages();

            TryCreateMenu();
        }

        private void LogPages()
        {
            // The settings are split by IsBasic into the main page list and the advanced page
            // list.
            string List(bool basic) => string.Join(", ", All.Where(s => s.IsBasic == basic).Select(s => s.Section + "." + s.Key));
            _log.LogInfo("Settings menu: main page (" + All.Count(s => s.IsBasic) + "): " + List(true));
            _log.LogInfo("Settings menu: advanced page (" + All.Count(s => !s.IsBasic) + "): " + List(false));
        }

        public void Log(string line)
        {
            _log.LogInfo(line);
        }

        private bool _dirty;
        private float _saveAt;

        public void MarkDirty()
        {
            _dirty = true;
            // Each change moves the save 0.75 s later. A slider dragged through many values is
            // therefore saved once, 0.75 s after its last change.
            _saveAt = Time.realtimeSinceStartup + 0.75f;
        }

        /// Refreshes every setting each frame while the menu may be open, otherwise every quarter
        /// second, and saves pending changes once their delay has passed.
        private float _nextRefresh;

        public void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (MenuMayBeOpen() || now >= _nextRefresh)
            {
                // The next poll time is reset even on a pass made because the menu may be open.
                // After the menu closes, the next poll can wait up to 0.25 s.
                _nextRefresh = now + 0.25f;
                foreach (Setting s in All)
                {
                    s.Refresh();
                }
            }
            if (_dirty && now >= _saveAt)
            {
                // The flag is cleared before saving. A failed save is logged and not tried again
                // until another change marks the file dirty.
                _dirty = false;
                try { _cfg.Save(); }
                catch (Exception e) { _log.LogWarning("Settings: could not save the config: " + e.Message); }
            }
        }

        private static bool MenuMayBeOpen()
        {
            try
            {
                // A visible or unlocked cursor, or a paused time scale, counts as a possibly open
                // menu. A query that throws also counts as open, which keeps polling frequent.
                return Cursor.visible || Cursor.lockState != CursorLockMode.Locked || Time.timeScale == 0f;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// Every setting back to its captured default, except the Lights selection keys.
        public void ResetAll()
        {
            foreach (Setting s in All)
            {
                // The match is by prefix and case-sensitive. A Lights key starting with Sel is
                // kept, while one starting with sel is reset.
                if (s.Section == "Lights" && s.Key.StartsWith("Sel", StringComparison.Ordinal))
                {
                    continue;
                }
                s.ResetToDefault();
            }
        }

        private void TryCreateMenu()
        {
            // The check looks for the plugin's GUID in the loaded plugin list before any of its
            // types are touched.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.eternalUnion.pluginConfigurator"))
            {
                _log.LogInfo("Settings menu: PluginConfigurator is not installed, so there is no in-game menu (settings are in BepInEx/config/" + PluginInfo.Guid + ".cfg)");
                return;
            }
            try
            {
                // Any failure while building the page is logged as a warning. The settings stay
                // bound and keep working from the file.
                CreateUi();
            }
            catch (Exception e)
            {
                _log.LogWarning("Settings menu: could not create the PluginConfigurator page: " + e);
            }
        }

        /// The whole PluginConfigurator surface in one method, separate so the JIT only touches
        /// its types when it is installed.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateUi()
        {
            SettingsMenuUi.Create(this);
            _log.LogInfo("Settings menu: PluginConfigurator page created (" + All.Count + " settings: "
                + All.Count(s => s.IsBasic) + " main, " + All.Count(s => !s.IsBasic) + " advanced)");
        }
    }
}
