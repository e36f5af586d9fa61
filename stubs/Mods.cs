// Stand-ins for the mods PotatoRider looks for (Better Archery, Odin Horse, Mount Up Restored), so
// PotatoRider runs here: each loads as a plug-in, with the settings and methods PotatoRider reads.
using System.Runtime.CompilerServices;
using BepInEx;

namespace BetterArchery
{
  [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
  public class BetterArcheryPlugin : BaseUnityPlugin { }

  // Its body turn for a drawn bow; it counts its runs for the host.
  public static class Player_LateUpdate_Patch
  {
    public static int Runs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Postfix(Player __instance) => Runs++;
  }

  // Its nocked arrow update; it counts its runs for the host.
  public static class NockedArrow
  {
    public static int Runs;
    public static void LateUpdate(Player player) => Runs++;
  }
}

namespace OdinHorse
{
  [BepInPlugin("Raelaziel.OdinHorse", "Odin Horse", "1.0.0")]
  public class OdinHorsePlugin : BaseUnityPlugin
  {
    private void Awake()
    {
      Config.Bind("Mounted Combat", "Bow Turn Left", 60f, "Degrees the bow turns left of the horse.");
      Config.Bind("Mounted Combat", "Bow Turn Right", 90f, "Degrees the bow turns right of the horse.");
      Config.Bind("Mounted Combat", "Bow Aim Up Down", 30f, "Degrees the bow aims up or down.");
    }
  }
}

namespace MountUpRestored
{
  [BepInPlugin("meldurson.MountUpRestored", "Mount Up Restored", "1.0.0")]
  public class MountUpRestoredPlugin : BaseUnityPlugin
  {
    private void Awake() => Config.Bind("Custom Mounts", "Enable Adjust Custom Mounts", false, "Adjust the custom mounts' positions.");
  }
}
