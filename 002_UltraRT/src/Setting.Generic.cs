/*
 * Gives every typed setting one shared flow. Capture records the session default. BindEntry finds
 * or creates the config entry and may apply it. Refresh detects outside changes, and FromMenu and
 * ResetToDefault apply a value and write it back. The shown field holds the last value the menu
 * knows about, and every comparison goes through the subclass's Same.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace UltraRT
{
    internal abstract class Setting<T> : Setting
    {
        public Func<T> Get;
        public Action<T> Set;
        public T Default;
        protected T shown;
        public Action<T> Show;

        protected abstract bool Same(T a, T b);
        protected abstract ConfigEntryBase Bind(ConfigFile cfg);
        protected abstract object ToEntry(T v);
        protected abstract T FromEntry(object o);

        public override void Capture()
        {
            Default = Get();
            shown = Default;
        }

        public override bool Refresh()
        {
            T live = Get();
            // This compares against shown, not Default. Each outside change is therefore logged
            // once, and later calls that see the same live value return false.
            if (Same(live, shown))
            {
                return false;
            }
            shown = live;
            Show?.Invoke(live);
            Menu.Log("Settings: " + Section + "." + Key + " = " + ToEntry(live) + " (changed outside the menu)");
            return true;
        }

        public override void BindEntry(ConfigFile cfg, bool apply)
        {
            // Values set before binding (launch flags, entries bound elsewhere) are the start, not
            // changes outside the menu.
            shown = Get();
            // Session-only settings stop here with Entry left null, so Store never writes them to
            // the file.
            if (IsSessionOnly)
            {
                return;
            }
            if (IsLegacy)
            {
                // Look the entry up first; bind it only when it is absent.
                Entry = cfg.Keys.Where(k => k.Section == Section && k.Key == Key).Select(k => cfg[k]).FirstOrDefault();
                if (Entry == null)
                {
                    Entry = Bind(cfg);
                }
                return;
            }
            Entry = Bind(cfg);
            if (!apply)
            {
                return;
            }
            // A matching command-line flag wins: the file's value is not applied, though the entry
            // stays bound and is still saved from the menu.
            if (FlagPresent())
            {
                Menu.Log("Settings: " + Section + "." + Key + " follows the command line");
                return;
            }
            T desired = FromEntry(Entry.BoxedValue);
            if (!Same(desired, Get()))
            {
                Set(desired);
            }
            // The value is read again after Set, so shown holds what the setter actually kept,
            // which can differ from the file's value.
            shown = Get();
        }

        /// A menu control changed the value: apply it, and save (debounced).
        public void FromMenu(T v)
        {
            if (Same(v, shown))
            {
                return;
            }
            Set(v);
            shown = Get();
            // If the setter adjusted v, the control is pushed back to the value that was actually
            // kept.
            if (!Same(shown, v))
            {
                Show?.Invoke(shown);
            }
            Menu.Log("Settings: " + Section + "." + Key + " = " + ToEntry(shown) + " (menu)");
            Store();
        }

        public override void ResetToDefault()
        {
            Set(Default);
            shown = Get();
            Show?.Invoke(shown);
            Store();
        }

        private void Store()
        {
            if (Entry == null)
            {
                return;
            }
            Entry.BoxedValue = ToEntry(shown);
            Menu.MarkDirty();
        }
    }
}
