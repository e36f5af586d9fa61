using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Loads the plug-ins once, as BepInEx does: the mods PotatoRider looks for first, then PotatoRider,
// over a settings file in the earlier layout. The console is the log.
public sealed class Loaded
{
  /// <summary>
  /// Shared by every test and never cleared, so a test counts matches before and after rather than
  /// expecting an empty log.
  /// </summary>
  public static readonly StringBuilder Log = new StringBuilder();
  public static readonly string ConfigFile;

  static Loaded()
  {
    // A fresh directory, so no settings file from an earlier run is read.
    Paths.ConfigPath = Directory.CreateTempSubdirectory("potato").FullName;
    ConfigFile = Path.Combine(Paths.ConfigPath, "potato.rider.cfg");
    // Every row here is checked in CompatibilityTests. "Steer with the keys" appears in both the
    // new and an old section with different values, and "soon" can't be parsed.
    File.WriteAllText(ConfigFile, "[1 - Riding]\nSteer with the keys = true\n[1 - Steering]\nSteer with the keys = false\n"
      + "Turn speed percent = 150\nSeconds to full trot = soon\n[3 - Bow]\nMargin inside the arc = 5\n[5 - Calling]\nCall key = K\nWhistle loudness = 10\n");
    // Redirected before any plug-in loads, so their first log lines are caught too.
    Console.SetOut(new StringWriter(Log));
    Chainloader.Load<BetterArchery.BetterArcheryPlugin>();
    Chainloader.Load<OdinHorse.OdinHorsePlugin>();
    Chainloader.Load<MountUpRestored.MountUpRestoredPlugin>();
    // PotatoRider loads last, so the mods it looks for are already registered.
    Chainloader.Load<PotatoRider.Plugin>();
  }
}

/// <summary>
/// One fixture for every test class; xUnit runs a collection's tests one at a time, so the shared
/// scene, keys and log aren't raced.
/// </summary>
[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<Loaded> { }

// Each test plays in a scene of its own; the settings it changes and the keys it holds are put back.
[Collection("Host")]
public abstract class Riding : IDisposable
{
  /// <summary>
  /// xUnit makes a new instance per test, so each test gets its own scene.
  /// </summary>
  protected readonly Player player = Host.Scene();
  private readonly List<Action> undo = new List<Action>();

  protected static ConfigFile Config(string guid = PotatoRider.Plugin.Id) => Chainloader.PluginInfos[guid].Instance.Config;

  /// <summary>
  /// Section and key must name an existing entry of type T.
  /// </summary>
  protected void Set<T>(string section, string key, T value, string guid = PotatoRider.Plugin.Id)
  {
    Config(guid).TryGetEntry<T>(section, key, out var entry);
    var old = entry.Value;
    entry.Value = value;
    // Inserted at the front so undos run newest first; setting one key twice ends with its first
    // old value.
    undo.Insert(0, () => entry.Value = old);
  }

  // Lets go of every key, then holds these.
  protected static void Keys(params KeyCode[] keys)
  {
    // Releasing everything first means keys held by an earlier call don't stay down.
    foreach (var key in Enum.GetValues<KeyCode>()) Input.Release(key);
    foreach (var key in keys) Input.Press(key);
  }

  protected static Sadle Saddle(Character mount) => mount.GetComponent<Tameable>().m_saddle;

  protected Humanoid Ride(string name = "Wolf(Clone)")
  {
    // "Wolf(Clone)" tames as "Wolf".
    var mount = Host.Tame(name, name.Split('(')[0]);
    player.StartDoodadControl(Saddle(mount));
    // No turn eased in from an earlier test's keys.
    Mod("Steering").Field("turnEased").SetValue(0f);
    return mount;
  }

  protected static void Frames(int count)
  {
    for (var i = 0; i < count; i++) Host.Frame();
  }

  protected static float Yaw(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

  protected static void Near(Vector3 expected, Vector3 actual) =>
    Assert.True((expected - actual).magnitude < 0.001f, expected + " != " + actual);

  // PotatoRider's own private state, where a test has to start it afresh.
  protected static Traverse Mod(string type) => Traverse.Create(AccessTools.TypeByName("PotatoRider." + type));

  public void Dispose()
  {
    undo.ForEach(action => action());
    // Settings are undone first, then every key is released, so the next test starts with none
    // held.
    Keys();
  }
}
