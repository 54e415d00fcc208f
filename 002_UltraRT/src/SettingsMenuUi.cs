/*
 * Builds an in-game settings menu with PluginConfigurator from a SettingsMenu. Basic settings go
 * on the root page and the rest on an "Advanced settings" panel, followed by tool buttons, a reset
 * button, a read-only keybind list and credits. AddPage walks the settings and calls each
 * setting's Build with a SettingsMenuUi bound to the target panel, which calls back into Bool,
 * Float or Choice. Each of those creates one field, seeds it from the setting's Get, sends user
 * edits to FromMenu, and assigns the setting's Show so code outside the menu can update the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using PluginConfig.API.Functionals;

namespace UltraRT;

internal sealed class SettingsMenuUi : IMenuBuilder
{
    private readonly ConfigPanel _panel;

    private SettingsMenuUi(ConfigPanel panel) { _panel = panel; }

    public static void Create(SettingsMenu menu)
    {
        var cfg = PluginConfigurator.Create("UltraRT", PluginInfo.Guid);
        // The configurator writes nothing to disk, so the fields hold no stored values of their
        // own; values come from each setting's Get.
        cfg.saveToFile = false;

        new ConfigHeader(cfg.rootPanel, "UltraRT 0.3.0", 24);
        new ConfigHeader(cfg.rootPanel, "Changes apply and save at once. Hotkeys: session only.", 14);

        // Settings are passed in menu.All order, so settings that share a Group must be adjacent
        // there, or that group's header appears more than once.
        AddPage(cfg.rootPanel, menu.All.Where(s => s.IsBasic));

        var adv = new ConfigPanel(cfg.rootPanel, "Advanced settings", "advanced");
        new ConfigHeader(adv, "Tuning, internals and comparison switches. Saved like the main page.", 14);
        AddPage(adv, menu.All.Where(s => !s.IsBasic));

        new ConfigHeader(cfg.rootPanel, "Tools", 22);
        foreach (var (label, run) in menu.Actions)
            new ButtonField(cfg.rootPanel, label, "action." + label).onClick += () => run();
        new ButtonField(cfg.rootPanel, "Reset all UltraRT settings", "action.reset").onClick += menu.ResetAll;

        var keybinds = new ConfigPanel(cfg.rootPanel, "Keybinds", "keybinds");
        new ConfigHeader(keybinds, "Read only. These switch things for the session; save a choice in this menu.", 14);
        foreach (var row in menu.Keybinds)
        {
            // Each row must contain at least one '|', or reading p[1] throws; text after a second
            // '|' is dropped.
            var p = row.Split('|');
            new ConfigHeader(keybinds, p[0] + "  -  " + p[1], 16);
        }

        new ConfigHeader(cfg.rootPanel, "Credits", 22);
        new ConfigHeader(cfg.rootPanel,
            "Denoising and upscaling in pathtrace: NVIDIA DLSS Ray Reconstruction (NVIDIA DLSS SDK). NVIDIA and DLSS are trademarks of NVIDIA Corporation.", 14);
        new ConfigHeader(cfg.rootPanel,
            "Surface detail maps (optional package): made with PBRify Remix (CC0).", 14);
    }

    private static void AddPage(ConfigPanel panel, IEnumerable<Setting> settings)
    {
        var ui = new SettingsMenuUi(panel);
        // Starting from null gives the first setting a header unless its Group is itself null.
        string group = null;
        foreach (var s in settings)
        {
            if (s.Group != group)
            {
                group = s.Group;
                new ConfigHeader(panel, group, 22);
            }
            s.Build(ui);
        }
    }

    /// <summary>
    /// Field ids are "Section.Key", for example "Lighting.Enabled".
    /// </summary>
    private static string Guid(Setting s) => s.Section + "." + s.Key;

    public void Bool(BoolSetting s)
    {
        var field = new BoolField(_panel, s.Label, Guid(s), s.Default, false);
        field.value = s.Get();
        field.postValueChangeEvent += v => s.FromMenu(v);
        s.Show = v => field.value = v;
    }

    public void Float(FloatSetting s)
    {
        var field = new FloatSliderField(_panel, s.Label, Guid(s), new Tuple<float, float>(s.Min, s.Max), s.Default, s.Decimals, false);
        field.value = s.Get();
        field.postValueChangeEvent += (v, _) => s.FromMenu(v);
        s.Show = v => field.value = v;
    }

    public void Choice<E>(ChoiceSetting<E> s) where E : struct, Enum
    {
        var field = new EnumField<E>(_panel, s.Label, Guid(s), s.Default, false);
        // Every value listed in s.Values gets its display name from LabelOf before the current
        // value is set.
        foreach (var v in s.Values) field.SetEnumDisplayName(v, s.LabelOf(v));
        field.value = s.Get();
        field.postValueChangeEvent += v => s.FromMenu(v);
        s.Show = v => field.value = v;
    }
}
