// Stand-in for the PluginConfigurator mod's core API (PluginConfig.API): configurators, panels and the field base; values save as key=value lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        // Every configurator made so far, for the host to find menu fields in.
        public static readonly List<PluginConfigurator> Configurators = new List<PluginConfigurator>();

        private readonly string guid;
        public bool saveToFile = true;
        // The root page first, then each sub-page as it is made.
        public readonly List<ConfigPanel> panels = new List<ConfigPanel>();
        public ConfigPanel rootPanel { get; }
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        private PluginConfigurator(string displayName, string guid)
        {
            this.guid = guid;
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var eq = line.IndexOf('=');
                    if (eq > 0) saved[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            rootPanel = new ConfigPanel(this, displayName);
        }

        public static PluginConfigurator Create(string displayName, string guid)
        {
            var configurator = new PluginConfigurator(displayName, guid);
            Configurators.Add(configurator);
            return configurator;
        }

        // BepInEx/config beside the game's data folder.
        private string FilePath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Application.dataPath)), "BepInEx", "config", "PluginConfigurator", guid + ".config");

        internal string Load(string fieldGuid) => saveToFile && saved.TryGetValue(fieldGuid, out var text) ? text : null;

        internal void Save(string fieldGuid, string text)
        {
            saved[fieldGuid] = text;
            if (!saveToFile) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, saved.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    // An entry on a menu page, in the order it was added.
    public abstract class ConfigField
    {
        public readonly string displayName;
        private readonly string guid;
        private readonly ConfigPanel parentPanel;
        private readonly bool saveToConfig;

        protected ConfigField(ConfigPanel parentPanel, string displayName, string guid, bool saveToConfig)
        {
            this.parentPanel = parentPanel;
            this.displayName = displayName;
            this.guid = guid;
            this.saveToConfig = saveToConfig;
            parentPanel?.fields.Add(this);
        }

        // What a change in the menu does: parse the text, set the value and fire the field's events; a button is clicked.
        public abstract void SetFromUi(string text);

        internal virtual PluginConfigurator Configurator => parentPanel.Configurator;

        protected string LoadSaved() => saveToConfig ? Configurator.Load(guid) : null;

        protected void SaveValue(string text)
        {
            if (saveToConfig) Configurator.Save(guid, text);
        }
    }

    // A menu page: the root page of a configurator, or a sub-page opened from its parent page.
    public class ConfigPanel : ConfigField
    {
        public readonly List<ConfigField> fields = new List<ConfigField>();
        private readonly PluginConfigurator configurator;

        internal ConfigPanel(PluginConfigurator configurator, string displayName) : base(null, displayName, "", false)
        {
            this.configurator = configurator;
            configurator.panels.Add(this);
        }

        public ConfigPanel(ConfigPanel parentPanel, string displayName, string guid) : base(parentPanel, displayName, guid, false)
        {
            configurator = parentPanel.Configurator;
            configurator.panels.Add(this);
        }

        internal override PluginConfigurator Configurator => configurator;

        public override void SetFromUi(string text) => throw new InvalidOperationException("'" + displayName + "' is a page, it holds no value");
    }
}

namespace PluginConfig.API.Cards
{
    // The mod's Cards namespace: imported by the plug-in, nothing in it is used.
    public static class CardsNamespace { }
}
