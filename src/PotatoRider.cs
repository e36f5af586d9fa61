/*
 * PotatoRider: ride what you tame.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace PotatoRider
{
  internal static class Calling
  {
    internal static ConfigEntry<bool> CallOn;
    internal static ConfigEntry<bool> StayOn;
    internal static ConfigEntry<KeyCode> CallKey;
    internal static ConfigEntry<int> WhistleVolume;

    /// <summary>
    /// These keys are kept in the player's own m_customData, so they go with that character.
    /// </summary>
    private const string LastMount = "PotatoRider_LastMount";
    private const string LastMountName = "PotatoRider_LastMountName";

    private static AudioClip whistle;
    private static AudioMixerGroup mixer;
    private static bool mixerLooked;

    internal static void Bind(ConfigFile config)
    {
      StayOn = config.Bind("1 - Riding",
        "Stays where you get off",
        true,
        "A mount you get off stays on that spot, like telling a tame to stay, instead of wandering off or trailing after you.");

      CallOn = config.Bind("1 - Riding",
        "Call your mount",
        true,
        "The call key whistles for the tame you last rode, and it comes to you, as long as it's close enough to hear (in the area the game has loaded around you).");

      CallKey = config.Bind("1 - Riding",
        "Call key",
        KeyCode.J,
        "The key that whistles for your mount.");

      WhistleVolume = config.Bind("1 - Riding",
        "Whistle volume",
        60,
        new ConfigDescription("How loud the whistle is, in percent, on top of your sound effects volume. 0 is silent.",
          new AcceptableValueRange<int>(0, 100)));
    }

    /// <summary>
    /// A stable hash, so the same key is read on every machine and session.
    /// </summary>
    private static readonly int MountIdKey = "PotatoRider_MountId".GetStableHashCode();

    /// <summary>
    /// Only characters loaded around you are searched, and the first matching tag wins.
    /// </summary>
    private static Character Find(string tag)
    {
      foreach (var c in Character.GetAllCharacters())
        if (c && !c.IsPlayer())
        {
          var netView = c.GetComponent<ZNetView>();
          if (netView && netView.IsValid() && netView.GetZDO().GetString(MountIdKey, "") == tag)
            return c;
        }

      return null;
    }

    private static void Call(Player player)
    {
      // The whistle plays before any check, so it sounds even when nothing comes.
      if (WhistleVolume.Value > 0)
        Whistle(player);

      // Remembering what you rode even when you didn't tame it yourself. There's no settled way
      // to tell which tame was yours in multiplayer, so there's no check.
      if (!player.m_customData.TryGetValue(LastMount, out var tag) || string.IsNullOrEmpty(tag))
      {
        Say(player, "You haven't ridden anything yet", "nothing remembered");
        return;
      }

      var mount = Find(tag);
      if (!mount)
      {
        player.m_customData.TryGetValue(LastMountName, out var name);
        Say(player,
          (string.IsNullOrEmpty(name) ? "Your mount" : name) + " is out of earshot",
          "not loaded");
        return;
      }

      var whistled = mount.gameObject;
      var tameable = whistled.GetComponent<Tameable>();
      var netView = whistled.GetComponent<ZNetView>();
      if (mount.IsDead() || !tameable || !netView || !netView.IsValid() || !mount.IsTamed())
      {
        Say(player, "Your mount can't come", "not a living tame");
        return;
      }

      // If you're already aboard this very one, whistling it again can't do anything.
      if (player.GetDoodadController() is Sadle saddle
          && saddle && ReferenceEquals(saddle.GetCharacter(), mount))
        return;

      // s_follow holds the name of the player being followed, and is compared here by name.
      var following = netView.GetZDO().GetString(ZDOVars.s_follow, "");
      if (following != player.GetPlayerName())
      {
        // Clear the old follow first, or the command only stops it following.
        if (!string.IsNullOrEmpty(following))
          tameable.Command(player, false);
        // Command toggles following. A tame following someone else needs two calls, one to stop
        // and one to follow you. A tame that isn't following anyone needs one. One already
        // following you gets none.
        tameable.Command(player, false);
      }

      var ai = whistled.GetComponent<BaseAI>();
      if (ai != null)
        ai.m_alertedEffects.Create(whistled.transform.position, whistled.transform.rotation, whistled.transform);

      Say(player,
        tameable.GetHoverName() + " is coming",
        "following was '" + following + "'");
    }

    private static void Say(Player player, string text, string why)
    {
      player.Message(MessageHud.MessageType.Center, text);
      Plugin.Log.LogInfo("Call: " + text + " (" + why + ")");
    }

    // Played from the player's head, through the game's sound effects mixer when one can be
    // borrowed from a tame's alert sound.
    private static void Whistle(Player player)
    {
      if (!whistle) whistle = MakeWhistle();

      // This is looked up once, when the scene exists. If no source has a mixer, it stays unset
      // for the session.
      if (!mixerLooked && ZNetScene.instance)
      {
        mixerLooked = true;
        foreach (var name in new[] { "sfx_wolf_alerted", "sfx_lox_alerted", "sfx_boar_alerted" })
        {
          var prefab = ZNetScene.instance.GetPrefab(name);
          var source = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
          if (source && source.outputAudioMixerGroup)
          {
            mixer = source.outputAudioMixerGroup;
            break;
          }
        }
      }

      var sound = new GameObject("PotatoRider_Whistle") { transform = { position = player.GetHeadPoint() } };
      var audio = sound.AddComponent<AudioSource>();
      audio.clip = whistle;
      audio.outputAudioMixerGroup = mixer;
      audio.spatialBlend = 0.5f;
      // Without the mixer, nothing else applies the sound effects volume.
      var volume = 0.55f * WhistleVolume.Value / 100f;
      audio.volume = mixer ? volume : volume * AudioMan.GetSFXVolume();
      audio.Play();
      // The object outlives the clip by 0.2 s, then goes.
      UnityEngine.Object.Destroy(sound, whistle.length + 0.2f);
    }

    private const int SampleRate = 44100;

    // Two rising chirps, built in code rather than shipped as a file.
    private static AudioClip MakeWhistle()
    {
      // When each starts and how long it lasts, in seconds, the pitch it rises between, and how far it wavers.
      var chirps = new (float Start, float Length, float From, float To, float Wobble)[]
      {
        (0f, 0.13f, 2250f, 2700f, 0f),
        (0.19f, 0.32f, 2450f, 3150f, 22f)
      };

      var seconds = 0.55f;
      // 44100 × 0.55 = 24255 samples.
      var samples = new float[(int)(SampleRate * seconds)];
      // A fixed seed, so the breath in it sounds the same every time.
      var random = new System.Random(7);
      var noise = 0f;

      foreach (var chirp in chirps)
      {
        var phase = 0d;
        // The second chirp spans samples 8379 to 22491, inside the buffer. The chirps don't
        // overlap, since the first ends at 0.13 s.
        var start = (int)(chirp.Start * SampleRate);
        var length = (int)(chirp.Length * SampleRate);
        for (var i = 0; i < length && start + i < samples.Length; i++)
        {
          var time = i / (float)SampleRate;
          var progress = (float)i / length;

          // Rises quickly, then sags at the very end.
          var pitch = chirp.From + (chirp.To - chirp.From) * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, progress * 1.6f))
                      - (progress > 0.8f ? (progress - 0.8f) * 900f : 0f);
          pitch += chirp.Wobble * Mathf.Sin(37.699112f * time); // six times a second
          // Accumulating phase keeps the wave continuous while the pitch moves, which avoids
          // clicks.
          phase += 2 * Math.PI * pitch / SampleRate;

          // The sound fades in over 15 ms and out over the last 40 ms of each chirp.
          var envelope = Mathf.Min(1f, time / 0.015f) * Mathf.Min(1f, (chirp.Length - time) / 0.04f);
          // Smoothed noise, whose state carries over from one chirp into the next.
          noise = noise * 0.85f + (float)(random.NextDouble() * 2d - 1d) * 0.15f;
          samples[start + i] += envelope * (0.5f * (float)Math.Sin(phase) + 0.04f * noise);
        }
      }

      var clip = AudioClip.Create("PotatoRider_Whistle", samples.Length, 1, SampleRate, false);
      clip.SetData(samples, 0);
      return clip;
    }

    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

    [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
    internal static class Remember
    {
      // Stamped on the tame the first time you mount it, and that stamp is what identifies
      // it from then on.
      private static void Postfix(Player __instance, IDoodadController shipControl)
      {
        // The method is on every player and runs for them all.
        if (__instance != Player.m_localPlayer) return;

        if (shipControl is not Sadle { } saddle || !saddle || !saddle.GetCharacter()) return;

        var character = saddle.GetCharacter();
        var mountNetView = character.GetComponent<ZNetView>();
        if (!mountNetView || !mountNetView.IsValid()) return;

        var zdo = mountNetView.GetZDO();
        var tag = zdo.GetString(MountIdKey, "");
        if (string.IsNullOrEmpty(tag))
        {
          tag = Guid.NewGuid().ToString("N");

          // Only the owner's writes to the ZDO hold, so ownership is taken before stamping.
          if (!mountNetView.IsOwner()) mountNetView.ClaimOwnership();
          zdo.Set(MountIdKey, tag);
        }

        __instance.m_customData[LastMount] = tag;

        var tameable = character.GetComponent<Tameable>();
        // Kept for the out-of-earshot message, when the tame itself isn't loaded.
        __instance.m_customData[LastMountName] = tameable ? tameable.GetHoverName() : Localization.instance.Localize(character.m_name);
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
    internal static class Stay
    {
      private static void Prefix(Player __instance)
      {
        if (!StayOn.Value) return;

        // The method is on every player and runs for them all.
        if (__instance != Player.m_localPlayer) return;

        // As a prefix this runs while the saddle is still the controller.
        if (__instance.GetDoodadController() is not Sadle { } saddle || !saddle) return;

        var character = saddle.GetCharacter();
        var monsterAI = character ? character.GetComponent<MonsterAI>() : null;
        var mountNetView = character ? character.GetComponent<ZNetView>() : null;
        if (!monsterAI || !mountNetView || !mountNetView.IsValid()) return;

        if (character.IsDead()) return;

        // Only the owner of the tame's data can write it directly.
        if (mountNetView.IsOwner())
        {
          monsterAI.SetFollowTarget(null);
          monsterAI.SetPatrolPoint();
          mountNetView.GetZDO().Set(ZDOVars.s_follow, "");
          return;
        }

        // Otherwise a command stops it following, if it follows anyone.
        if (!string.IsNullOrEmpty(mountNetView.GetZDO().GetString(ZDOVars.s_follow, "")))
          character.GetComponent<Tameable>()?.Command(__instance, false);
      }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class CallKeyPress
    {
      private static void Postfix(Player __instance)
      {
        // The method is on every player and runs for them all.
        if (__instance != Player.m_localPlayer) return;

        // GetKeyDown fires once per press.
        if (!CallOn.Value || !Input.GetKeyDown(CallKey.Value)) return;
        // And not when an inventory or menu is open.
        if (!TakeInput(__instance) || __instance.IsDead()) return;

        Call(__instance);
      }
    }
  }

  // Riding on something that stays upright, while the mount banks around it.
  //
  // The camera copies its tilt from the character's visual. While mounted, it's pointed at a
  // level object of its own instead, and the eyes are levelled before the camera reads them.
  // Off the saddle the vanilla flow runs unchanged.
  internal static class MountedCameraRoll
  {
    /// <summary>
    /// This object is never rotated, so it always reads as level, and it is created once and kept
    /// across scenes.
    /// </summary>
    private static GameObject level;

    private static readonly Action<Player> LevelEye =
      AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateEyeRotation"));

    // Attached to something, but not seated on a ship.
    private static bool Mounted(Player player)
    {
      // Ships are left out, so their roll still reaches the camera.
      return player && player.IsAttached() && !player.IsAttachedToShip();
    }

    // Before GameCamera reads the eyes and builds its rotation, so it's the level
    // reading that gets used, on the very frame you mount.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class EyeLevel
    {
      private static void Prefix()
      {
        var player = Player.m_localPlayer;
        if (!Mounted(player)) return;

        LevelEye(player);
      }
    }

    // Only on the camera's reference point, and only while mounted.
    [HarmonyPatch(typeof(GameCamera), "ApplyCameraTilt")]
    internal static class TrueUp
    {
      private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
      {
        // This expects exactly one GetVisual call. Any other count throws with the message instead
        // of patching.
        return Transpilers.CallInstead(instructions,
          x => x.Calls(AccessTools.Method(typeof(Character), "GetVisual")), AccessTools.Method(typeof(TrueUp), nameof(UpFrom)), 1,
          "Valheim's camera tilt changed.");
      }

      /// <summary>
      /// This takes the same Character that GetVisual was called on, so a static call can stand in
      /// for the instance call.
      /// </summary>
      private static GameObject UpFrom(Character character)
      {
        if (character is Player player && Mounted(player))
        {
          if (!level)
          {
            level = new GameObject("PotatoTweaks_Level");
            UnityEngine.Object.DontDestroyOnLoad(level);
          }
          return level;
        }

        return character.GetVisual();
      }
    }
  }

  internal static class Transpilers
  {
    // Points every matched call at the replacement. If the count isn't the one expected,
    // nothing is changed at all.
    internal static List<CodeInstruction> CallInstead(IEnumerable<CodeInstruction> instructions,
      Func<CodeInstruction, bool> match, MethodInfo replacement, int expected, string changed)
    {
      var code = instructions.ToList();
      // These are the same instruction objects as in code, so editing them edits the list
      // returned.
      var found = code.Where(match).ToList();

      if (found.Count != expected)
        throw new InvalidOperationException(changed);

      foreach (var instruction in found)
      {
        // Call rather than Callvirt, since the replacement is static.
        instruction.opcode = OpCodes.Call;
        instruction.operand = replacement;
      }

      return code;
    }
  }

}
