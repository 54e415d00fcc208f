// Stand-in for the PluginConfigurator mod's fields, header and button (PluginConfig.API.Fields/.Decorators/.Functionals).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PluginConfig.API.Fields
{
    // Setting value from code changes it quietly; SetFromUi is a change made in the menu and fires postValueChangeEvent.
    public class BoolField : ConfigField
    {
        public bool value { get; set; }
        public event Action<bool> postValueChangeEvent;

        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue, bool saveToConfig)
            : base(parentPanel, displayName, guid, saveToConfig)
        {
            var saved = LoadSaved();
            value = saved != null ? bool.Parse(saved) : defaultValue;
        }

        public override void SetFromUi(string text)
        {
            value = text.Trim().ToLowerInvariant() switch
            {
                "true" or "on" or "1" or "yes" => true,
                "false" or "off" or "0" or "no" => false,
                _ => throw new FormatException("not a toggle value: '" + text + "'"),
            };
            SaveValue(value.ToString());
            postValueChangeEvent?.Invoke(value);
        }
    }

    // The slider keeps its value inside the bounds, rounded to roundDecimalPoints; the event also gets the slider's 0..1 position.
    public class FloatSliderField : ConfigField
    {
        private readonly Tuple<float, float> bounds;
        private readonly int roundDecimalPoints;
        public float value { get; set; }
        public event Action<float, float> postValueChangeEvent;

        public FloatSliderField(ConfigPanel parentPanel, string displayName, string guid, Tuple<float, float> bounds, float defaultValue,
            int roundDecimalPoints, bool saveToConfig) : base(parentPanel, displayName, guid, saveToConfig)
        {
            this.bounds = bounds;
            this.roundDecimalPoints = roundDecimalPoints;
            var saved = LoadSaved();
            value = saved != null ? float.Parse(saved, CultureInfo.InvariantCulture) : defaultValue;
        }

        public override void SetFromUi(string text)
        {
            var parsed = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            value = (float)Math.Round(Math.Clamp(parsed, bounds.Item1, bounds.Item2), roundDecimalPoints);
            SaveValue(value.ToString("R", CultureInfo.InvariantCulture));
            var span = bounds.Item2 - bounds.Item1;
            postValueChangeEvent?.Invoke(value, span > 0f ? (value - bounds.Item1) / span : 0f);
        }
    }

    // A drop-down of the enum's values, shown by their display names; SetFromUi takes a display name or a value name.
    public class EnumField<T> : ConfigField where T : struct, Enum
    {
        private readonly Dictionary<T, string> names = new Dictionary<T, string>();
        public T value { get; set; }
        public event Action<T> postValueChangeEvent;

        public EnumField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue, bool saveToConfig)
            : base(parentPanel, displayName, guid, saveToConfig)
        {
            var saved = LoadSaved();
            value = saved != null ? Enum.Parse<T>(saved) : defaultValue;
        }

        public void SetEnumDisplayName(T enumValue, string displayName) => names[enumValue] = displayName;

        public override void SetFromUi(string text)
        {
            var wanted = text.Trim();
            var named = names.Where(pair => string.Equals(pair.Value, wanted, StringComparison.OrdinalIgnoreCase)).Select(pair => (T?)pair.Key).FirstOrDefault();
            value = named ?? Enum.Parse<T>(wanted, true);
            SaveValue(value.ToString());
            postValueChangeEvent?.Invoke(value);
        }
    }
}

namespace PluginConfig.API.Decorators
{
    // A line of text on a page.
    public class ConfigHeader : ConfigField
    {
        public ConfigHeader(ConfigPanel parentPanel, string text, int textSize) : base(parentPanel, text, "", false) { }

        public override void SetFromUi(string text) => throw new InvalidOperationException("'" + displayName + "' is a header, it holds no value");
    }
}

namespace PluginConfig.API.Functionals
{
    public class ButtonField : ConfigField
    {
        public event Action onClick;

        public ButtonField(ConfigPanel parentPanel, string text, string guid) : base(parentPanel, text, guid, false) { }

        // A click; the text is not used.
        public override void SetFromUi(string text) => onClick?.Invoke();
    }
}
