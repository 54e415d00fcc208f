/*
 * Stores an enum setting in the config file as the string key that KeyOf gives. Reading it back
 * searches every enum value for a key equal to the stored text, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace UltraRT
{
    internal sealed class ChoiceSetting<E> : Setting<E> where E : struct, Enum
    {
        public Func<E, string> KeyOf;
        public Func<E, string> LabelOf;
        public readonly E[] Values = (E[])Enum.GetValues(typeof(E));

        protected override bool Same(E a, E b) => EqualityComparer<E>.Default.Equals(a, b);

        /// The accepted values are every key of the enum, with the default's key first.
        protected override ConfigEntryBase Bind(ConfigFile cfg)
        {
            if (!IsLegacy)
            {
                // Example: with values A, B, C and default B, the list is B, A, C. The Where drops
                // the default's key so it appears only once.
                string[] set = new[] { KeyOf(Default) }
                    .Concat(Values.Select(KeyOf).Where(k => k != KeyOf(Default))).ToArray();
                return cfg.Bind(Section, Key, KeyOf(Default), new ConfigDescription(Label, new AcceptableValueList<string>(set), Array.Empty<object>()));
            }
            // Legacy entries bind with no accepted-value list, so any string can stay in the file.
            return cfg.Bind(Section, Key, KeyOf(Default), Label);
        }
        protected override object ToEntry(E v) => KeyOf(v);
        protected override E FromEntry(object o)
        {
            foreach (E v in Values)
            {
                if (string.Equals(KeyOf(v), o as string, StringComparison.OrdinalIgnoreCase))
                {
                    return v;
                }
            }
            // A stored string that matches no key in any letter case falls back to Default.
            return Default;
        }
        public override void Build(IMenuBuilder b) { b.Choice(this); }
    }
}
