// Stand-in for BepInEx, the mod loader, so PotatoRider runs here: plug-ins, their settings files,
// their logs, and loading a plug-in as the Chainloader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    /// <summary>
    /// Version is dropped here, while the BepInEx attribute keeps it as its Version property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
      this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInDependency : Attribute
  {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    /// <summary>
    /// Both arguments are ignored here, while BepInEx keeps the GUID and flags and uses them to
    /// order and check plug-ins.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
  }

  public static class Paths
  {
    public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
  }

  public class PluginInfo
  {
    public BaseUnityPlugin Instance { get; internal set; }
  }

  public class BaseUnityPlugin : MonoBehaviour
  {
    internal readonly BepInPlugin metadata;

    protected BaseUnityPlugin()
    {
      metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
      Logger = new ManualLogSource(metadata.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Bootstrap
{
  public static class Chainloader
  {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // As BepInEx loads a plug-in: on a GameObject of its own, so its Awake runs, then known by its GUID.
    public static T Load<T>() where T : BaseUnityPlugin, new()
    {
      var plugin = new GameObject(typeof(T).FullName).AddComponent<T>();
      PluginInfos[plugin.metadata.GUID] = new PluginInfo { Instance = plugin };
      return plugin;
    }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
  }
}

namespace BepInEx.Configuration
{
  public class ConfigDefinition
  {
    public ConfigDefinition(string section, string key)
    {
      Section = section;
      Key = key;
    }

    public string Section { get; }
    public string Key { get; }
    public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
    public override int GetHashCode() => (Section, Key).GetHashCode();
  }

  public class ConfigDescription
  {
    /// <summary>
    /// acceptableValues is dropped here, so bound values are never limited, while BepInEx keeps it
    /// and clamps values to it.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => Description = description;
    public string Description { get; }
  }

  public abstract class AcceptableValueBase { }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    /// <summary>
    /// The bounds are ignored here, while BepInEx stores them as MinValue and MaxValue and clamps
    /// values into that range.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { }
  }

  public abstract class ConfigEntryBase
  {
    protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
      Definition = definition;
      SettingType = settingType;
      Description = description;
    }

    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; set; }
  }

  public class ConfigEntry<T> : ConfigEntryBase
  {
    internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
      : base(definition, typeof(T), description) => Value = defaultValue;

    public T Value { get; set; }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
  }

  public class ConfigFile
  {
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

    // The file's rows that no Bind has taken.
    private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit)
    {
      ConfigFilePath = configPath;
      if (!File.Exists(configPath))
      {
        if (saveOnInit) Save();
        return;
      }
      var section = "";
      foreach (var row in File.ReadAllLines(configPath).Select(row => row.Trim()))
        if (row.StartsWith("[")) section = row.Trim('[', ']');
        else if (!row.StartsWith("#") && row.IndexOf('=') is var at && at > 0)
          OrphanedEntries[new ConfigDefinition(section, row.Substring(0, at).Trim())] = row.Substring(at + 1).Trim();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    // Takes the file's value for the row, if it has one, and saves.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var definition = new ConfigDefinition(section, key);
      if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
      var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
      if (OrphanedEntries.TryGetValue(definition, out var text))
      {
        entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T));
        OrphanedEntries.Remove(definition);
      }
      entries[definition] = entry;
      Save();
      return entry;
    }

    public ICollection<ConfigDefinition> Keys => entries.Keys;
    public ConfigEntryBase this[ConfigDefinition key] => entries[key];

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
    {
      entries.TryGetValue(new ConfigDefinition(section, key), out var found);
      entry = found as ConfigEntry<T>;
      return entry != null;
    }

    // Each section's rows, the orphans' too; each bound row under its description.
    public void Save()
    {
      var rows = entries.Values.Select(entry => (entry.Definition, Text: "## " + entry.Description.Description + "\n"
          + entry.Definition.Key + " = " + TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)))
        .Concat(OrphanedEntries.Select(orphan => (Definition: orphan.Key, Text: orphan.Key.Key + " = " + orphan.Value)));
      var file = new StringBuilder();
      foreach (var section in rows.GroupBy(row => row.Definition.Section).OrderBy(section => section.Key))
      {
        file.Append("[" + section.Key + "]\n\n");
        foreach (var row in section) file.Append(row.Text + "\n\n");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      File.WriteAllText(ConfigFilePath, file.ToString());
    }
  }

  public static class TomlTypeConverter
  {
    public static object ConvertToValue(string value, Type valueType) =>
      valueType.IsEnum ? Enum.Parse(valueType, value) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);

    public static string ConvertToString(object value, Type valueType) =>
      value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
  }
}
