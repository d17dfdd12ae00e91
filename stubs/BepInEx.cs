// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, paths, logging, the .cfg config system,
// BasePlugin and a small chainloader that loads plug-in dlls from a folder. Written from what
// RunSaves calls, not from BepInEx's own source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in and gives its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>The folders the loader works in. The loader sets them with SetGamePath; until
    /// then they hang off the current directory.</summary>
    public static class Paths
    {
        static Paths()
        {
            SetGamePath(Directory.GetCurrentDirectory());
        }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Points every path at the given game folder.</summary>
        public static void SetGamePath(string gameRoot)
        {
            if (gameRoot == null) throw new ArgumentNullException(nameof(gameRoot));
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    /// <summary>What the loader knows about one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : $"{Metadata.Name} {Metadata.Version}";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    /// <summary>A named log that prints each message as one line on the console.</summary>
    public class ManualLogSource
    {
        // One lock for every source, so lines from different threads never interleave.
        private static readonly object consoleLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
        }

        public string SourceName { get; }

        /// <summary>Prints "[Level  :Source] message". A multi-line message is printed as is.</summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (consoleLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A setting's section and key. Two definitions with the same section and key are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                          && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() =>
            HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>The text written above a setting, and the values it may take.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Limits the values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Returns the nearest allowed value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written to the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Allows values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("minValue must not be larger than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) =>
            value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    /// <summary>Allows only the listed values. Anything else becomes the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) =>
            value is T v && AcceptableValues.Any(x => x != null && x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
    }

    /// <summary>Raised by ConfigFile when a bound setting's value changes.</summary>
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>One bound setting, without its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                           object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as it is written to the .cfg file.</summary>
        public string GetSerializedValue() => ConfigValueText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its .cfg text. Text that doesn't parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (ConfigValueText.TryRead(value, SettingType, out object parsed))
                BoxedValue = parsed;
        }

        /// <summary>Sets the value from .cfg text without raising SettingChanged or saving.</summary>
        internal abstract void LoadSerializedValue(string value);
    }

    /// <summary>One bound setting of type T.</summary>
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != typeof(T))
                throw new ArgumentException($"{definition}: acceptable values are of type {acceptable.ValueType.Name}, the setting is {typeof(T).Name}");
            current = ClampValue(defaultValue);
        }

        /// <summary>Setting a new value clamps it, raises SettingChanged and saves when SaveOnConfigSet is on.
        /// Setting the value it already has does nothing.</summary>
        public T Value
        {
            get => current;
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(current, clamped)) return;
                current = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void LoadSerializedValue(string text)
        {
            if (ConfigValueText.TryRead(text, typeof(T), out object parsed))
                current = ClampValue((T)parsed);
        }

        private T ClampValue(T v)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? v : (T)acceptable.Clamp(v);
        }
    }

    /// <summary>Turns setting values into .cfg text and back, for the types RunSaves binds:
    /// bool, int, float, string and enums.</summary>
    internal static class ConfigValueText
    {
        internal static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;

        internal static string Write(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type.IsEnum) return value.ToString();
            throw new NotSupportedException($"Settings of type {type.Name} are not supported");
        }

        internal static bool TryRead(string text, Type type, out object result)
        {
            result = null;
            if (text == null) return false;
            if (type == typeof(string))
            {
                result = Unescape(text);
                return true;
            }
            text = text.Trim();
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                result = b;
                return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                result = i;
                return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                result = f;
                return true;
            }
            if (type.IsEnum)
            {
                if (text.Length == 0 || !Enum.TryParse(type, text, true, out object e)) return false;
                result = e;
                return true;
            }
            return false;
        }

        // Backslashes and line breaks are escaped so a value always stays on its one line.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    if (next == '\\') { sb.Append('\\'); i++; continue; }
                    if (next == 'n') { sb.Append('\n'); i++; continue; }
                    if (next == 'r') { sb.Append('\r'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>A .cfg settings file and the settings bound to it.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin ownerMetadata;
        // Bound entries in bind order, and the same entries by definition.
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet, in file order.
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphaned = new List<KeyValuePair<ConfigDefinition, string>>();
        // True while Reload applies values, so those changes don't write the file again.
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When on, every changed value and every new bind writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Returns the entry for section/key, making it on the first call. A new entry takes
        /// the file's value when the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (byDefinition.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
            }
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported ({definition})");

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            int index = orphaned.FindIndex(o => o.Key.Equals(definition));
            if (index >= 0)
            {
                entry.LoadSerializedValue(orphaned[index].Value);
                orphaned.RemoveAt(index);
            }
            entries.Add(entry);
            byDefinition[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            if (key != null && byDefinition.TryGetValue(key, out ConfigEntryBase found) && found is ConfigEntry<T> typed)
            {
                entry = typed;
                return true;
            }
            entry = null;
            return false;
        }

        /// <summary>Reads the file again. Bound entries take the file's values; the rest are kept
        /// until something binds them.</summary>
        public void Reload()
        {
            string[] lines = File.ReadAllLines(ConfigFilePath);
            orphaned.Clear();
            reloading = true;
            try
            {
                string section = "";
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (byDefinition.TryGetValue(definition, out ConfigEntryBase entry))
                        entry.SetSerializedValue(value);
                    else
                    {
                        orphaned.RemoveAll(o => o.Key.Equals(definition));
                        orphaned.Add(new KeyValuePair<ConfigDefinition, string>(definition, value));
                    }
                }
            }
            finally { reloading = false; }
        }

        /// <summary>Writes every bound entry, and the values nothing has bound, to the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (ownerMetadata != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(ownerMetadata.Name)
                  .Append(" v").Append(ownerMetadata.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(ownerMetadata.GUID).Append('\n');
            }

            // Sections in the order they first appear: bound entries first, then leftovers.
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (KeyValuePair<ConfigDefinition, string> o in orphaned)
                if (!sections.Contains(o.Key.Section)) sections.Add(o.Key.Section);

            foreach (string section in sections)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Definition.Section != section) continue;
                    sb.Append('\n');
                    if (e.Description.Description.Length > 0)
                        foreach (string d in e.Description.Description.Replace("\r\n", "\n").Split('\n'))
                            sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigValueText.Write(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> o in orphaned)
                {
                    if (o.Key.Section != section) continue;
                    sb.Append('\n').Append(o.Key.Key).Append(" = ").Append(o.Value).Append('\n');
                }
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Called by an entry whose value has just changed.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        /// <summary>The bound entries in bind order.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            // A copy, so a handler that binds during the loop doesn't break it.
            foreach (ConfigEntryBase e in entries.ToArray())
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Finds plug-in classes of type TPlugin in the dlls of Paths.PluginPath and starts them.</summary>
    public abstract class BaseChainloader<TPlugin> where TPlugin : class
    {
        protected readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Sets the paths to the game folder and makes the config and plugins folders.</summary>
        public virtual void Initialize(string gameRoot)
        {
            Paths.SetGamePath(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
        }

        /// <summary>Loads every plug-in found in the dlls of Paths.PluginPath (and its subfolders).</summary>
        public virtual void Execute()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Assembly assembly;
                try { assembly = LoadAssembly(file); }
                catch (Exception e)
                {
                    Log.LogWarning($"Skipping {Path.GetFileName(file)}: {e.Message}");
                    continue;
                }
                foreach (Type type in PluginTypes(assembly))
                    LoadPluginType(type, file);
            }
        }

        /// <summary>Starts a newly made plug-in.</summary>
        protected abstract void LoadPlugin(TPlugin plugin);

        // An assembly already loaded under the same simple name is used as it is, so its types
        // (and their statics) aren't loaded a second time from the file.
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(loaded.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    return loaded;
            return Assembly.LoadFrom(file);
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(TPlugin).IsAssignableFrom(t)
                                    && t.GetCustomAttribute<BepInPlugin>(false) != null);
        }

        private void LoadPluginType(Type type, string file)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false);
            if (Plugins.ContainsKey(metadata.GUID))
            {
                Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                return;
            }
            Log.LogMessage($"Loading [{metadata.Name} {metadata.Version}]");
            TPlugin plugin;
            try { plugin = (TPlugin)Activator.CreateInstance(type); }
            catch (TargetInvocationException e)
            {
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e.InnerException ?? e}");
                return;
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}");
                return;
            }
            Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin, Location = file };
            try { LoadPlugin(plugin); }
            catch (Exception e)
            {
                // The plug-in stays in Plugins, as it was made.
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}");
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base class of an IL2CPP plug-in.</summary>
    public abstract class BasePlugin
    {
        /// <summary>Sets up Log and Config from the class's own [BepInPlugin].</summary>
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();


        /// <summary>Adds a component of type T to the loader's hidden manager object.</summary>
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase =>
            (T)IL2CPPChainloader.AddUnityComponent(typeof(T));
    }

    /// <summary>The IL2CPP loader: loads BasePlugin classes and keeps the manager object.</summary>
    public class IL2CPPChainloader : BaseChainloader<BasePlugin>
    {
        private static IL2CPPChainloader instance;
        private static UnityEngine.GameObject manager;

        /// <summary>The one loader, made on first use.</summary>
        public static IL2CPPChainloader Instance => instance ??= new IL2CPPChainloader();

        protected override void LoadPlugin(BasePlugin plugin) => plugin.Load();

        /// <summary>Registers t with Il2Cpp and adds it to the hidden "BepInEx_Manager" object,
        /// which is made once and kept across scene loads.</summary>
        public static Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase AddUnityComponent(Type t)
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp(t);
            if (manager == null)
            {
                manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent(t);
        }
    }
}
