/*
 * With Better Archery loaded, its LateUpdate postfix is skipped while riding, and its ordinary
 * nocked-arrow update runs in its place. Without Better Archery nothing is patched.
 */

using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PotatoRider
{
  internal static class MountedBowSpine
  {
    /// <summary>
    /// Set by Enable from Better Archery's NockedArrow.LateUpdate(Player), so it is ready before
    /// the prefix that calls it is patched in.
    /// </summary>
    private static Action<Player> nockedArrow;
    private const string BetterArcheryId = "ishid4.mods.betterarchery";

    internal static void Enable(Harmony harmony)
    {
      if (!Chainloader.PluginInfos.ContainsKey(BetterArcheryId)) return;

      var host = AccessTools.TypeByName("BetterArchery.Player_LateUpdate_Patch");
      var target = host == null ? null : AccessTools.Method(host, "Postfix");
      var bow = AccessTools.TypeByName("BetterArchery.NockedArrow");
      var normal = bow == null ? null : AccessTools.Method(bow, "LateUpdate", new[] { typeof(Player) });
      // Both methods are looked up by name; if either is missing, throwing here stops before the
      // prefix is patched in with no delegate to call.
      if (target == null || normal == null) throw new InvalidOperationException("Better Archery's body turn changed.");
      nockedArrow = AccessTools.MethodDelegate<Action<Player>>(normal);
      harmony.Patch(
        target,
        prefix: new HarmonyMethod(AccessTools.Method(typeof(MountedBowSpine), nameof(SkipWhileMounted))));
    }

    private static bool SkipWhileMounted(Player __0)
    {
      // __0 is the postfix's first argument. Returning true lets the postfix run as usual for
      // anyone other than the local player riding something that isn't a ship.
      if (!__0 || __0 != Player.m_localPlayer || !__0.IsAttached() || __0.IsAttachedToShip()) return true;
      nockedArrow(__0);
      // False skips the postfix, so only the ordinary nocked-arrow update runs while mounted.
      return false;
    }
  }
}
