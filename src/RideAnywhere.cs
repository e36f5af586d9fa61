/*
 * Holding the ride key while using a tamed, saddled animal sends the Use to the animal's saddle,
 * so the player gets on wherever the animal was aimed at. The hover text of that animal gets an
 * extra prompt line naming the key. Both patches share the Rideable check and back off while Mount
 * Up, Restored is in its adjust mode.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PotatoRider
{
    internal static class RideAnywhere
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyCode> Key;
        private static ConfigEntry<bool> mountUpAdjust;
        /// <summary>
        /// Makes the plugin lookup happen only on the first call; if the plugin or its entry is
        /// absent, mountUpAdjust stays null and the check reads false from then on.
        /// </summary>
        private static bool mountUpLooked;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("1 - Riding", "Ride from anywhere on the animal", true,
                "Hold the ride key and press Use anywhere on a tamed, saddled animal to get on, not just on the saddle. Helps with big animals whose body hides the saddle.");
            Key = config.Bind("1 - Riding", "Ride key", KeyCode.LeftAlt,
                "The key held with Use to get on from anywhere on the animal.");
        }

        // The saddle an animal you could ride carries, if any, and not somebody else's ride.
        private static Sadle Rideable(GameObject go)
        {
            Character character = go ? go.GetComponentInParent<Character>() : null;
            // GetComponentInParent lets a hit on a child collider count as the animal; players,
            // untamed and dead characters are rejected.
            if (!character || character.IsPlayer() || !character.IsTamed() || character.IsDead())
                return null;
            Tameable tameable = character.GetComponent<Tameable>();
            if (!tameable || !tameable.m_saddle || !HaveSaddle(tameable))
                return null;
            // An animal already ridden by a valid user is not offered.
            if (tameable.m_saddle.HaveValidUser())
                return null;
            return tameable.m_saddle;
        }

        // Mount Up, Restored's own custom-mount adjust mode: a held mount position would fight
        // the frames it is fitting into, so steer clear while it is adjusting.
        private static bool MountUpAdjusting()
        {
            if (!mountUpLooked)
            {
                mountUpLooked = true;
                if (Chainloader.PluginInfos.TryGetValue("meldurson.MountUpRestored", out PluginInfo info) && info.Instance)
                    info.Instance.Config.TryGetEntry("Custom Mounts", "Enable Adjust Custom Mounts", out mountUpAdjust);
            }
            return mountUpAdjust != null && mountUpAdjust.Value;
        }

        /// <summary>
        /// Left and right modifier keys collapse to one name, so LeftAlt and RightAlt both show as
        /// "Alt"; any other key shows its enum name, such as "F".
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// HaveSaddle is private on Tameable, so it is bound once into a delegate and called
        /// directly.
        /// </summary>
        private static readonly System.Func<Tameable, bool> HaveSaddle = AccessTools.MethodDelegate<System.Func<Tameable, bool>>(AccessTools.Method(typeof(Tameable), "HaveSaddle"));

        [HarmonyPatch(typeof(Player), "Interact")]
        internal static class Mount
        {
            private static bool Prefix(Player __instance, GameObject go, bool hold)
            {
                // A held Use, an already attached player, or a ride key that isn't down at that
                // moment falls through to the game's own Interact.
                if (!Enabled.Value || MountUpAdjusting() || hold || __instance != Player.m_localPlayer || __instance.IsAttached() || !Input.GetKey(Key.Value))
                    return true;
                Sadle saddle = Rideable(go);
                if (!saddle)
                    return true;
                // Get on as if the saddle itself had been used.
                saddle.Interact(__instance, false, false);
                // Returning false skips the original Interact, so the animal's own interaction
                // doesn't also run.
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        internal static class Prompt
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // Empty hover text means nothing is shown, so no prompt is appended to it.
                if (!Enabled.Value || MountUpAdjusting() || string.IsNullOrEmpty(__result) || !Rideable(__instance.gameObject))
                    return;
                // Localize fills in $KEY_Use with the bound Use key.
                __result += Localization.instance.Localize("\n[<color=yellow><b>" + KeyName(Key.Value) + " + $KEY_Use</b></color>] Ride");
            }
        }
    }
}
