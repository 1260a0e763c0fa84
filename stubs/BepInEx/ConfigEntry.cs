// Stand-in for BepInEx.Configuration (ConfigDefinition, ConfigDescription, AcceptableValueBase/Range, ConfigEntryBase,
// ConfigEntry<T>): one bound setting, its description, its allowed range and its text form in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    // A dictionary key (orphaned entries, retired-setting lists), so equality is by value.
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section), false);
            Check(key, nameof(key), true);
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        // Characters that would make the line unreadable once written to the .cfg file.
        private static void Check(string value, string name, bool isKey)
        {
            // Stricter on keys than BepInEx, which accepts an empty key or one starting with '#',
            // but looser elsewhere: BepInEx also refuses tabs, backslashes and quote marks in both
            // names, and '=' in a section.
            if (value == null) throw new ArgumentNullException(name);
            if (isKey && value.Length == 0) throw new ArgumentException("Config key must not be empty.", name);
            if (value.Trim() != value) throw new ArgumentException("Config " + name + " must not start or end with whitespace: '" + value + "'.", name);
            if (isKey && value[0] == '#') throw new ArgumentException("Config key must not start with '#': '" + value + "'.", name);
            foreach (char c in value)
            {
                if (c == '\n' || c == '\r' || c == '[' || c == ']' || (isKey && c == '='))
                    throw new ArgumentException("Config " + name + " contains a character the file cannot hold: '" + value + "'.", name);
            }
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) &&
            string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (StringComparer.Ordinal.GetHashCode(Section) * 397) ^ StringComparer.Ordinal.GetHashCode(Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one in this stub, unlike BepInEx, which throws
            // ArgumentNullException.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        /// <summary>
        /// The line differs from BepInEx, which writes "# Acceptable value range: From ... to ...",
        /// so files written by this stub do not match real ones word for word.
        /// </summary>
        public override string ToDescriptionString() =>
            "# Acceptable values: from " + ConfigValueText.Write(MinValue, typeof(T)) + " to " + ConfigValueText.Write(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("Acceptable values of " + Description.AcceptableValues.ValueType.Name +
                    " do not fit setting " + definition + " of type " + settingType.Name + ".");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.Write(BoxedValue, SettingType);

        // A value the file holds in a form this type cannot read keeps the current value.
        public void SetSerializedValue(string value)
        {
            if (ConfigValueText.TryRead(value, SettingType, out object parsed))
                BoxedValue = parsed;
            else
                ConfigFile.Warn("Value '" + value + "' of " + Definition + " is not a valid " + SettingType.Name + "; keeping " + GetSerializedValue() + ".");
        }

        protected object ClampBoxed(object value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null || acceptable.IsValid(value) ? value : acceptable.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T initialValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampBoxed(initialValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampBoxed(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // Text form of setting values in the .cfg file, culture-independent so a file reads the same everywhere.
    internal static class ConfigValueText
    {
        /// <summary>
        /// Narrower than the BepInEx converter, which can also store Unity Color, Vector2, Vector3,
        /// Vector4 and Quaternion values; binding one of those throws here.
        /// </summary>
        internal static bool IsSupported(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(float) || type == typeof(double) ||
            type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
            type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);

        internal static string Write(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? string.Empty).Trim();
            try
            {
                if (type == typeof(string)) { value = Unescape(text); return true; }
                if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b)) return false;
                    value = b;
                    return true;
                }
                if (type.IsEnum) { value = Enum.Parse(type, text, true); return true; }
                NumberStyles styles = type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                    ? NumberStyles.Float | NumberStyles.AllowThousands
                    : NumberStyles.Integer;
                if (type == typeof(float)) { value = float.Parse(text, styles, CultureInfo.InvariantCulture); return true; }
                if (type == typeof(double)) { value = double.Parse(text, styles, CultureInfo.InvariantCulture); return true; }
                if (type == typeof(decimal)) { value = decimal.Parse(text, styles, CultureInfo.InvariantCulture); return true; }
                value = Convert.ChangeType(long.Parse(text, styles, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }

        // Line breaks and backslashes are escaped so a string value always stays on its one line.
        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char next = s[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
