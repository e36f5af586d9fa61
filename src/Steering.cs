using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PotatoRider
{
    internal static class Steering
    {
        internal static ConfigEntry<bool> Keys;
        internal static ConfigEntry<bool> CameraFollows;
        internal static ConfigEntry<bool> BowLock;
        internal static ConfigEntry<int> TurnPercent;
        internal static ConfigEntry<float> EdgeMargin;
        internal static ConfigEntry<float> TrotSeconds;

        // The mount steered from the keyboard, and its turn input.
        private static Sadle steered;
        private static float turnInput;
        private static float turnEased;
        // Seconds from standing to walking pace for mounts other than the Odin Horse.
        private const float QuickSeconds = 0.3f;
        // Mounts other than the Odin Horse walk at least this share of their run speed.
        private const float TrotShareOfGallop = 1.0f / 3.0f;

        private static Sadle cameraFor;

        // The mount's course since the last frame, banked until the camera has taken it.
        private static float lastFacing;
        private static float owed;
        private const float CameraEase = 0.06f;  // seconds to take the owed yaw
        // Odin Horse's bow arc, in degrees: read from its own settings when it is there.
        private static ConfigEntry<float> arcLeft;
        private static ConfigEntry<float> arcRight;
        private static ConfigEntry<float> arcPitch;
        private static bool arcLooked;

        internal static void Bind(ConfigFile config)
        {
            Keys = config.Bind("1 - Riding", "Steer with the keys", true,
                "Every saddled mount: A and D turn it, hold W to walk and Shift to gallop, let go to stop. The mouse only moves the camera. Off: the base game's way, the mount goes where the camera looks.");
            TurnPercent = config.Bind("1 - Riding", "Turn speed percent", 100,
                new ConfigDescription("How fast A and D turn the mount, as a percent of its own turn speed (the Odin Horse's Turn Speed and Running Turn Speed are 75 and 120 degrees a second by default).",
                    new AcceptableValueRange<int>(25, 300)));
            TrotSeconds = config.Bind("1 - Riding", "Seconds to full trot", 0.75f,
                new ConfigDescription("Odin Horse, holding W: how long it takes to build up from standing to a trot, and slowing down takes half as long. Other mounts keep their own pace (a wolf or boar is quick off the mark). Shift gallops with the mount's own quick build-up. 0 keeps the mount's own build-up for W too.",
                    new AcceptableValueRange<float>(0.0f, 5.0f)));
            CameraFollows = config.Bind("2 - Camera", "Camera turns with the mount", true,
                "The camera turns when the mount turns, so you keep your view. Off: the camera holds its direction while the mount turns under you.");
            BowLock = config.Bind("2 - Camera", "Camera stops at the bow arc", true,
                "While a bow is drawn on a mount (the Odin Horse, or any tame its mounted combat covers), the camera stops at the edges of Odin Horse's bow arc, so the crosshair stays where arrows can go.");
            EdgeMargin = config.Bind("2 - Camera", "Camera margin inside the bow arc", 0.0f,
                new ConfigDescription("Degrees the camera stops short of the arc's edges. 0 stops it right at the edge, where arrows still leave along the crosshair.",
                    new AcceptableValueRange<float>(0.0f, 20.0f)));
        }

        // The saddle the player rides, if it carries a mount.
        private static Sadle Ridden(Player player)
        {
            if (!player || !player.IsAttached() || !(player.GetDoodadController() is Sadle saddle) || !saddle)
                return null;
            return saddle.GetCharacter() ? saddle : null;
        }

        // The yaw of a direction on the horizontal plane, degrees.
        private static float Yaw(Vector3 v)
        {
            return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        }

        private enum Speed { Stop, Walk, Run, Turn, NoChange }

        private static readonly AccessTools.FieldRef<Player, Transform> AttachPoint = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
        private static readonly AccessTools.FieldRef<Player, Quaternion> LookYaw = AccessTools.FieldRefAccess<Player, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir = AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDir = AccessTools.FieldRefAccess<Sadle, Vector3>("m_controlDir");
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        private static Speed SpeedOf(Sadle saddle)
        {
            // m_speed is the saddle's own private enum: read it by its number.
            return (Speed)System.Convert.ToInt32(SpeedField.GetValue(saddle));
        }

        // Forward on the ground, the direction the mount's own turn uses.
        private static Vector3 Ahead(Character mount)
        {
            Vector3 ahead = mount.transform.forward;
            ahead.y = 0.0f;
            return ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
        internal static class Keyboard
        {
            // High: rewrites the keys before lower-priority prefixes read them.
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, bool run, ref bool block)
            {
                if (!Keys.Value || Ridden(Player.m_localPlayer) != __instance)
                {
                    if (steered == __instance)
                        steered = null;
                    return;
                }
                steered = __instance;
                turnInput = Mathf.Clamp(moveDir.x, -1f, 1f);
                bool forward = moveDir.z > 0.5f;
                lookDir = Ahead(__instance.GetCharacter());

                if (forward)
                {
                    moveDir = new Vector3(0.0f, 0.0f, 1.0f);
                    return;
                }

                // Turning without W: a walking or running mount slows down, otherwise it stays
                // where it is while the keys turn it.
                if (turnInput != 0.0f && !run)
                {
                    Speed speed = SpeedOf(__instance);
                    if (speed == Speed.Walk || speed == Speed.Run)
                    {
                        moveDir = new Vector3(0.0f, 0.0f, -1.0f);
                        return;
                    }

                    moveDir = Vector3.zero;
                    block = true;
                    return;
                }

                moveDir = new Vector3(0.0f, 0.0f, -1.0f);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        internal static class Turning
        {
            private static bool Prefix(Character __instance, float dt, ref float __result)
            {
                Sadle saddle = steered;
                if (!saddle || !Keys.Value || __instance != saddle.GetCharacter() || !saddle.HaveValidUser())
                    return true;

                // Ease into and out of A and D over a quarter second.
                turnEased = Mathf.MoveTowards(turnEased, turnInput, dt / 0.25f);
                float speed = SpeedOf(saddle) == Speed.Run ? __instance.m_runTurnSpeed : __instance.m_turnSpeed;
                speed *= TurnPercent.Value / 100.0f;

                // The body, the move direction and the saddle's control direction turn together.
                float angle = turnEased * speed * dt;
                if (angle != 0.0f)
                {
                    Quaternion turned = Quaternion.Euler(0.0f, angle, 0.0f);
                    __instance.transform.rotation = turned * __instance.transform.rotation;
                    if (MoveDir(__instance) != Vector3.zero)
                        MoveDir(__instance) = turned * MoveDir(__instance);
                    ControlDir(saddle) = Ahead(__instance);
                }

                // The turn rate, in radians a second, for whatever calls it after us.
                __result = turnEased * speed * Mathf.Deg2Rad;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        internal static class BuildUp
        {
            // Holding W: mounts other than the Odin Horse walk at least a third of their run
            // speed and reach it in QuickSeconds; the Odin Horse builds up to its trot over
            // TrotSeconds, never faster than its own build-up. Running keeps the mount's own.
            private static void Prefix(Character __instance, out Vector2 __state)
            {
                __state = new Vector2(-1f, -1f);
                Sadle steered = Steering.steered;
                if (!steered || !Keys.Value || __instance != steered.GetCharacter() || !steered.HaveValidUser())
                    return;

                if (SpeedOf(steered) == Speed.Run)
                    return;

                bool odinHorse = Utils.GetPrefabName(__instance.gameObject).StartsWith("rae_OdinHorse");
                if (!odinHorse)
                {
                    float trot = __instance.m_runSpeed * TrotShareOfGallop;
                    if (trot > __instance.m_speed)
                    {
                        __state.y = __instance.m_speed;
                        __instance.m_speed = trot;
                    }
                }

                float mine = odinHorse ? TrotSeconds.Value : QuickSeconds;
                if (mine <= 0.0f)
                    return;
                float step = __instance.m_speed * Time.fixedDeltaTime / mine;
                if (step <= 0.0f || (odinHorse && step >= __instance.m_acceleration))
                    return;

                __state.x = __instance.m_acceleration;
                __instance.m_acceleration = step;
            }

            private static void Postfix(Character __instance, Vector2 __state)
            {
                if (__state.x >= 0.0f)
                    __instance.m_acceleration = __state.x;
                if (__state.y >= 0.0f)
                    __instance.m_speed = __state.y;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        internal static class Look
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                Sadle ride = Ridden(__instance);
                Transform attach = ride ? AttachPoint(__instance) : null;
                if (!attach)
                {
                    cameraFor = null;
                    return;
                }

                bool changed = false;

                // The mount's turn since the last frame is owed to the camera. A new mount starts
                // the bank afresh.
                float facing = Yaw(attach.forward);
                if (cameraFor != ride)
                {
                    cameraFor = ride;
                    lastFacing = facing;
                    owed = 0.0f;
                }
                owed += Mathf.DeltaAngle(lastFacing, facing);
                lastFacing = facing;

                // Off, or not on the keys: the camera is left as the game has it.
                if (!CameraFollows.Value || !Keys.Value)
                    owed = 0.0f;

                // The camera eases into the owed turn, so the view glides with the mount instead
                // of snapping. More than 30 degrees is taken at once.
                if (owed != 0.0f)
                {
                    float next = Mathf.Abs(owed) > 30.0f ? owed : owed * (1.0f - Mathf.Exp(-Time.deltaTime / CameraEase));
                    if (Mathf.Abs(owed - next) < 0.001f)
                        next = owed;
                    owed -= next;
                    LookYaw(__instance) = Quaternion.Euler(0.0f, next, 0.0f) * LookYaw(__instance);
                    changed = true;
                }

                if (BowLock.Value && __instance.IsDrawingBow() && Arc(out float left, out float right, out float up))
                {
                    // Where the look points, in the mount's own frame, clamped to the bow arc
                    // less the margin.
                    Vector3 look = LookYaw(__instance) * Quaternion.Euler(LookPitch(__instance), 0.0f, 0.0f) * Vector3.forward;
                    Vector3 local = attach.InverseTransformDirection(look);
                    float margin = EdgeMargin.Value;
                    float yaw = Yaw(local);
                    float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
                    float bentYaw = Mathf.Clamp(yaw, -Mathf.Max(0.0f, left - margin), Mathf.Max(0.0f, right - margin));
                    float bentPitch = Mathf.Clamp(pitch, -Mathf.Max(0.0f, up - margin), Mathf.Max(0.0f, up - margin));
                    if (bentYaw != yaw || bentPitch != pitch)
                    {
                        Vector3 held = attach.rotation * (Quaternion.Euler(-bentPitch, bentYaw, 0.0f) * Vector3.forward);
                        LookYaw(__instance) = Quaternion.Euler(0.0f, Yaw(held), 0.0f);
                        LookPitch(__instance) = -Mathf.Asin(Mathf.Clamp(held.y, -1f, 1f)) * Mathf.Rad2Deg;
                        changed = true;
                    }
                }

                if (changed)
                {
                    // Apply the new look to the eye, and aim along it.
                    Traverse.Create(__instance).Method("UpdateEyeRotation").GetValue();
                    LookDir(__instance) = __instance.m_eye.forward;
                }
            }
        }

        // Odin Horse's yaw and pitch limits, read once from its own settings; false when they
        // aren't there.
        private static bool Arc(out float left, out float right, out float pitch)
        {
            if (!arcLooked)
            {
                arcLooked = true;
                if (Chainloader.PluginInfos.TryGetValue("Raelaziel.OdinHorse", out PluginInfo info) && info.Instance)
                {
                    var config = info.Instance.Config;
                    arcLeft = config.Keys.Where(k => k.Section == "Mounted Combat" && k.Key == "Bow Turn Left").Select(k => config[k] as ConfigEntry<float>).FirstOrDefault();
                    arcRight = config.Keys.Where(k => k.Section == "Mounted Combat" && k.Key == "Bow Turn Right").Select(k => config[k] as ConfigEntry<float>).FirstOrDefault();
                    arcPitch = config.Keys.Where(k => k.Section == "Mounted Combat" && k.Key == "Bow Aim Up Down").Select(k => config[k] as ConfigEntry<float>).FirstOrDefault();
                }
                if (arcLeft == null || arcRight == null || arcPitch == null)
                    Plugin.Log.LogWarning("Odin Horse's bow arc settings weren't found; the camera won't stop at the arc.");
            }
            left = arcLeft?.Value ?? 0.0f;
            right = arcRight?.Value ?? 0.0f;
            pitch = arcPitch?.Value ?? 0.0f;
            return arcLeft != null && arcRight != null && arcPitch != null;
        }
    }
}
