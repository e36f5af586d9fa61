using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

// Loads the plug-ins once, as BepInEx does: the mods PotatoRider looks for first, then PotatoRider,
// over a settings file in the earlier layout.
public sealed class Loaded
{
  public static readonly StringBuilder Log = new StringBuilder();
  public readonly string ConfigFile;

  public Loaded()
  {
    Paths.ConfigPath = Directory.CreateTempSubdirectory("potato").FullName;
    ConfigFile = Path.Combine(Paths.ConfigPath, "potato.rider.cfg");
    File.WriteAllText(ConfigFile, "[1 - Riding]\nSteer with the keys = true\n[1 - Steering]\nSteer with the keys = false\n"
      + "Turn speed percent = 150\n[3 - Bow]\nMargin inside the arc = 5\n[5 - Calling]\nCall key = K\nWhistle loudness = 10\n");
    var console = Console.Out;
    Console.SetOut(new StringWriter(Log));
    Chainloader.Load<BetterArchery.BetterArcheryPlugin>();
    Chainloader.Load<OdinHorse.OdinHorsePlugin>();
    Chainloader.Load<MountUpRestored.MountUpRestoredPlugin>();
    Chainloader.Load<PotatoRider.Plugin>();
  }
}

[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<Loaded> { }
