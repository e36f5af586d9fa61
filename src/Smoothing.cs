/*
 * The local player's mount is switched to Rigidbody interpolation when riding starts and restored
 * when control stops. The On postfix records the previous setting in a shared map, and the Off
 * prefix puts every recorded setting back and empties the map.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PotatoRider
{
    /// <summary>
    /// While you are riding, the mount's Rigidbody interpolates instead of following the fixed
    /// update, so its motion renders smoothly between physics steps. The previous setting comes
    /// back when you get off.
    /// </summary>
    internal static class Smoothing
    {
        /// <summary>
        /// Holds each body this code changed and its earlier setting; only bodies that were at None
        /// are ever added.
        /// </summary>
        private static readonly Dictionary<Rigidbody, RigidbodyInterpolation> before = new Dictionary<Rigidbody, RigidbodyInterpolation>();

        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl), new System.Type[] {typeof(IDoodadController)})]
        internal static class On
        {
            private static void Postfix(Player __instance, IDoodadController shipControl)
            {
                if (__instance != Player.m_localPlayer || !(shipControl is Sadle saddle) || !saddle || !saddle.GetCharacter())
                    return;
                Rigidbody body = saddle.GetCharacter().GetComponent<Rigidbody>();
                // Bodies already interpolating or extrapolating are neither recorded nor changed,
                // so stopping leaves them as they were.
                if (!body || body.interpolation != RigidbodyInterpolation.None)
                    return;
                before[body] = body.interpolation;
                body.interpolation = RigidbodyInterpolation.Interpolate;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
        internal static class Off
        {
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || before.Count == 0)
                    return;
                // Bodies destroyed since getting on compare false and are skipped.
                foreach (KeyValuePair<Rigidbody, RigidbodyInterpolation> body in before)
                    if (body.Key)
                        body.Key.interpolation = body.Value;
                before.Clear();
            }
        }
    }
}
