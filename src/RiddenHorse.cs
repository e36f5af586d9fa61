using HarmonyLib;
using UnityEngine;

namespace PotatoRider
{
    /// <summary>
    /// A ridden Odin Horse starts no attacks of its own. Players, unridden creatures and every
    /// other mount are left alone.
    /// </summary>
    internal static class RiddenHorse
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        internal static class HoldsBack
        {
            /// <summary>
            /// Returning false skips the original StartAttack, so the false put in __result is what
            /// the caller gets.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Players and creatures without a rider run the original method.
                if (__instance is Player || !__instance.HaveRider())
                    return true;
                // Only the Odin Horse, matched by its prefab name whatever the case.
                if (!Utils.GetPrefabName(__instance.gameObject).StartsWith("rae_OdinHorse", System.StringComparison.OrdinalIgnoreCase))
                    return true;

                // No attack starts.
                __result = false;
                return false;
            }
        }
    }
}
