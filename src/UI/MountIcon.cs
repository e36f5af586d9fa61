/*
 * The small portrait next to your health: the beast you're sitting on, rendered from its own
 * model, through Jotunn's RenderManager.
 *
 * Valheim uses the Lox's saddle icon for any beast whose saddle has none of its own. Only that
 * generic one gets replaced; a saddle with an icon of its own keeps it.
 */

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace PotatoRider
{
  internal static class MountIcon
  {
    /// <summary>
    /// A failed render is cached as null too.
    /// </summary>
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
    private static Sprite loxIcon;
    private static bool loxLooked;

    private static Sprite LoxIcon()
    {
      // This looks once, when the scene exists. If the Lox has no saddle icon, any saddle icon
      // counts as its own.
      if (!loxLooked && ZNetScene.instance)
      {
        loxLooked = true;
        var prefab = ZNetScene.instance.GetPrefab("Lox");
        var saddle = prefab ? prefab.GetComponent<Tameable>()?.m_saddle : null;
        loxIcon = saddle ? saddle.m_mountIcon : null;
      }
      return loxIcon;
    }

    private static Sprite IconFor(Character mount)
    {
      var key = Utils.GetPrefabName(mount.gameObject);
      if (icons.TryGetValue(key, out var cached)) return cached;

      Sprite sprite = null;
      try
      {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(key) : null;
        // The same three-quarter view everywhere, which isn't a front-on head-and-shoulders.
        if (prefab) sprite = Jotunn.Managers.RenderManager.Instance.Render(prefab,
          Quaternion.Euler(10f, 0f, 0f) * Quaternion.Euler(0f, 55f, 0f));
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Mount icon for " + key + " couldn't be rendered: " + e.GetBaseException().Message);
      }

      // Remembered even when it can't be rendered, so that's tried once and not on every open.
      return icons[key] = sprite;
    }

    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class OwnIcon
    {
      private static readonly AccessTools.FieldRef<Hud, Image> Icon = AccessTools.FieldRefAccess<Hud, Image>("m_mountIcon");

      private static void Postfix(Hud __instance, Player player)
      {
        if (!player || player.GetDoodadController() is not Sadle { } saddle || !saddle) return;

        // A saddle with an icon of its own keeps it.
        if (saddle.m_mountIcon && saddle.m_mountIcon != LoxIcon()) return;

        var mount = saddle.GetCharacter();
        // The Lox keeps its vanilla icon.
        if (!mount || Utils.GetPrefabName(mount.gameObject) == "Lox") return;

        var sprite = IconFor(mount);
        // The override leaves the saddle's sprite underneath, so a failed render shows the vanilla
        // one.
        if (sprite) Icon(__instance).overrideSprite = sprite;
      }
    }
  }
}
