/*
 * Sets up the mod when the game loads it: it applies each Harmony patch class separately, binds
 * the settings, and runs one optional integration, logging and skipping any step that throws. The
 * settings bound by Steering, RideAnywhere and Calling are handed to ConfigMove.Apply together
 * with the data ConfigMove.Read returned earlier. LateUpdate hands Leap a call once per rendered
 * frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PotatoRider
{
    /// <summary>
    /// Riding tweaks for saddled mounts: steer with the keys, let the camera turn with the mount,
    /// stop the camera at the edges of the bow arc, and get on from anywhere on the animal.
    /// </summary>
    [BepInPlugin(Id, "PotatoRider", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "potato.rider";
        public const string Version = "1.0.2";

        /// <summary>
        /// Static so the patch classes can log through it, as Steering.Arc does; it is set first
        /// thing in Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony harmony;

        private void LateUpdate()
        {
            Leap.Frame();
        }

        private void Awake()
        {
            Log = Logger;
            // Read from the config file path before any Bind call, so the result reflects the file
            // as it was before this run adds entries.
            var move = ConfigMove.Read(Config.ConfigFilePath);
            harmony = new Harmony(Id);
            Patch(typeof(MountedCameraRoll.EyeLevel));
            Patch(typeof(MountedCameraRoll.TrueUp));

            Patch(typeof(RiddenHorse.HoldsBack));
            Patch(typeof(MountIcon.OwnIcon));

            // A mod can fail on somebody else's update; the rest still loads.
            Steering.Bind(Config);
            Patch(typeof(Steering.Keyboard));
            Patch(typeof(Steering.Turning));
            Patch(typeof(Steering.BuildUp));
            Patch(typeof(Steering.Look));

            RideAnywhere.Bind(Config);
            Patch(typeof(RideAnywhere.Mount));
            Patch(typeof(RideAnywhere.Prompt));

            Calling.Bind(Config);
            // Each key is "section|name" and maps to the entry bound above, for example "1 -
            // Steering|Steer with the keys" to Steering.Keys.
            var aliases = new Dictionary<string, ConfigEntryBase>
            {
                {"1 - Steering|Steer with the keys", Steering.Keys},
                {"1 - Steering|Turn speed percent", Steering.TurnPercent},
                {"1 - Steering|Seconds to full trot", Steering.TrotSeconds},
                {"2 - Camera|Turns with the horse", Steering.CameraFollows},
                {"3 - Bow|Camera stops at the bow arc", Steering.BowLock},
                {"3 - Bow|Margin inside the arc", Steering.EdgeMargin},
                {"4 - Mounting|Ride from anywhere on the animal", RideAnywhere.Enabled},
                {"4 - Mounting|Ride key", RideAnywhere.Key},
                {"4 - Mounting|Stays where you get off", Calling.StayOn},
                {"5 - Calling|Call your mount", Calling.CallOn},
                {"5 - Calling|Call key", Calling.CallKey},
                {"5 - Calling|Whistle volume", Calling.WhistleVolume},
            };
            // Runs only after all three Bind calls, because the aliases point at entries those
            // calls create.
            ConfigMove.Apply(Config, move, aliases);
            Patch(typeof(Calling.Remember));
            Patch(typeof(Calling.Stay));
            Patch(typeof(Calling.CallKeyPress));

            Patch(typeof(Smoothing.On));
            Patch(typeof(Smoothing.Off));
            Run("Better Archery's body turn leaves a mounted rider to the riding mod",
                () => MountedBowSpine.Enable(harmony));
        }

        private void Patch(Type type)
        {
            try
            {
                // Reads the HarmonyPatch attributes on the nested class to find its target and
                // patches it; a target method that can't be found throws here.
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception error)
            {
                // GetBaseException unwraps nested exceptions so the log shows the innermost
                // message.
                Log.LogError(type.Name + " is disabled: " + error.GetBaseException().Message);
            }
        }

        private void Run(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                // Failures are logged under the given description, so the rest of Awake keeps
                // running.
                Log.LogError(name + ": disabled (" + error.GetBaseException().Message + ")");
            }
        }
    }
}
