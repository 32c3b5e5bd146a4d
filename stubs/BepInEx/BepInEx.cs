// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// attribute and base class, the settings kept in memory, the log written to the console. The loader
// can't run here; the host adds the plug-in to a GameObject as the loader does.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; } = new ConfigFile();
    /// <summary>
    /// A class without the BepInPlugin attribute gets a log named after its type here, where
    /// BepInEx throws when such a plug-in is constructed.
    /// </summary>
    protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
  }
}

namespace BepInEx.Configuration
{
  public class ConfigFile
  {
    readonly Dictionary<(string, string), ConfigEntryBase> entrees = new Dictionary<(string, string), ConfigEntryBase>();
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    // Binding the same section and key again returns the entry already bound.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
      if (!entrees.TryGetValue((section, key), out ConfigEntryBase e))
        entrees[(section, key)] = e = new ConfigEntry<T>(this, defaultValue, configDescription);
      return (ConfigEntry<T>)e;
    }

    internal void Changer(ConfigEntryBase e) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
  }

  public abstract class ConfigEntryBase
  {
    public ConfigFile ConfigFile { get; protected set; }
    public ConfigDescription Description { get; protected set; }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    T valeur;

    internal ConfigEntry(ConfigFile fichier, T defaut, ConfigDescription description)
    {
      ConfigFile = fichier;
      Description = description;
      valeur = Borner(defaut);
    }

    T Borner(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

    public T Value
    {
      get => valeur;
      set
      {
        T v = Borner(value);
        if (EqualityComparer<T>.Default.Equals(v, valeur)) return;
        valeur = v;
        ConfigFile.Changer(this);
      }
    }
  }

  public class ConfigDescription
  {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public T MinValue { get; }
    public T MaxValue { get; }
    /// <summary>
    /// Any pair of bounds is accepted here; BepInEx throws an ArgumentException unless minValue is
    /// lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  }

  public sealed class SettingChangedEventArgs : EventArgs
  {
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void LogInfo(object data) => Console.WriteLine("[Info   :{0}] {1}", SourceName, data);
    public void LogWarning(object data) => Console.WriteLine("[Warning:{0}] {1}", SourceName, data);
  }
}
