/*
 * Carries settings from earlier builds over into this mod's new rows, once.
 *
 * Each old value goes into its new row only if that row wasn't in the file yet, so a value
 * already in the new row wins over the stale one. After that, the orphaned old rows in the
 * sections this ships are taken away and the file is saved, so there's nothing left to read
 * on the next start.
 */

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Path = System.IO.Path;

namespace PotatoRider
{
  /// <summary>
  /// Read has to run before Bind rewrites the file, and Apply after Bind, so that Read sees the
  /// rows as they were and Apply finds the old rows among the orphans.
  /// </summary>
  internal static class ConfigMove
  {
    // The file, read on its own: what's there before Bind rewrites it. The orphans only arrive
    // with that rewrite, so they're looked at after.
    internal static Dictionary<string, string> Read(string path)
    {
      var before = new Dictionary<string, string>();
      try
      {
        if (!File.Exists(path)) return before;

        // Rows above any header are filed under an empty section.
        var section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
          var line = raw.Trim();
          if (line.Length == 0 || line.StartsWith("#")) continue;

          if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }

          var split = line.IndexOf('=');
          // No '=' gives -1 and an empty name gives 0, and both rows are skipped.
          if (split <= 0) continue;

          // Keys come out as "Section|Key": a row "Call key = J" under "[1 - Riding]" gives "1 -
          // Riding|Call key" → "J". The value is cut at the first '=', and a repeated row replaces
          // the earlier one.
          before[section + "|" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
        }
      }
      catch (Exception e)
      {
        // Whatever was gathered before the failure is still returned, which can be nothing.
        Plugin.Log.LogWarning("Couldn't read " + Path.GetFileName(path) + ": " + e.Message);
      }
      return before;
    }

    /// <summary>
    /// Each moves key is an old "Section|Key" and its value is the bound entry it goes into. A key
    /// without '|' throws inside the outer try, and then nothing is saved.
    /// </summary>
    internal static void Apply(ConfigFile config, Dictionary<string, string> before,
      Dictionary<string, ConfigEntryBase> moves)
    {
      try
      {
        // Not public in BepInEx 5.4.
        var orphan = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                  as Dictionary<ConfigDefinition, string>;

        var moved = 0;
        foreach (var pair in moves)
        {
          var to = pair.Value;
          var split = pair.Key.IndexOf('|');
          var key = new ConfigDefinition(pair.Key.Substring(0, split), pair.Key.Substring(split + 1));

          // Only when the new row wasn't in the file yet. Checked against the FILE, not the
          // entry: Bind writes an unset value down on every start, so the entry is never still
          // at its default once later starts have run.
          if (before.TryGetValue(pair.Key, out var old) && !before.ContainsKey(to.Definition.Section + "|" + to.Definition.Key))
          {
            try
            {
              to.BoxedValue = TomlTypeConverter.ConvertToValue(old, to.SettingType);
              moved++;
            }
            catch (Exception e)
            {
              Plugin.Log.LogWarning("Couldn't copy '" + old + "' into " + to.Definition.Key + ": " + e.Message);
            }
          }

          // The old row is dropped whether it was copied, skipped or failed to convert.
          orphan?.Remove(key);
        }

        // The orphans left in the sections this ships, before the save, so they aren't
        // written straight back the way they were found.
        var sections = new HashSet<string>();
        foreach (var old in moves.Keys) sections.Add(old.Substring(0, old.IndexOf('|')));
        if (orphan != null)
          foreach (var key in new List<ConfigDefinition>(orphan.Keys))
            if (sections.Contains(key.Section)) orphan.Remove(key);

        if (moved > 0)
          Plugin.Log.LogInfo("Settings regrouped: " + moved + " values carried over to their new places.");

        // This saves even when nothing moved, so the orphans taken out above stay gone.
        config.Save();
      }
      catch (Exception e)
      {
        // On failure the entries stay as Bind left them, and this call saves nothing.
        Plugin.Log.LogWarning("Couldn't carry the old settings over: " + e.Message);
      }
    }
  }

  // Looking like you're jumping on top of something.
  //
  // The pose is captured once, from the moment in the mount's own run clip where its body is
  // stretched out longest. Then, for as long as the mount is in its jump and the saddle is
  // yours, its bones are eased towards that pose on top of whatever the animator wrote this
  // frame, and eased back off when it lands.
  internal static class Leap
  {
    // Each mount and the one clip that is its own running about.
    private static readonly Dictionary<string, string> RunClipOf = new Dictionary<string, string> { ["Wolf"] = "C_Run" };

    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    /// <summary>
    /// Once this is set, Frame does nothing for the rest of the session.
    /// </summary>
    private static bool broken;

    // How long easing into and out of the pose takes, in seconds.
    private const float BlendSeconds = 0.25f;
    /// <summary>
    /// Holds one captured pose per prefab name, kept for the session.
    /// </summary>
    private static readonly Dictionary<string, Pose> poseOf = new Dictionary<string, Pose>();

    private sealed class Pose
    {
      // Per bone, as it sits relative to its parent.
      public Quaternion[] Rotation;
      public Vector3[] Position;
    }

    private static Animator bonesFor;
    private static Transform[] bones;
    private static float blend;

    internal static void Frame()
    {
      if (broken) return;

      try
      {
        var player = Player.m_localPlayer;
        var saddle = player ? player.GetDoodadController() as Sadle : null;
        var mount = saddle ? saddle.GetCharacter() : null;

        var name = mount ? Utils.GetPrefabName(mount.gameObject) : null;
        if (!mount || !RunClipOf.TryGetValue(name, out var runClip))
        {
          // This resets when off the saddle, so the next ride eases in from nothing.
          blend = 0f;
          return;
        }

        var animator = AnimatorOf(mount);
        if (!animator || !animator.runtimeAnimatorController) return;

        // A different animator means a different skeleton, so the bones are gathered again and the
        // ease starts from zero.
        if (bonesFor != animator)
        {
          bonesFor = animator;
          bones = animator.GetComponentsInChildren<Transform>();
          blend = 0f;
        }

        // Towards 1 in the move, back towards 0 out of it, whichever it's been doing.
        blend = Mathf.MoveTowards(blend, InJump(animator) ? 1f : 0f, Time.deltaTime / BlendSeconds);
        if (blend <= 0f) return;

        // The capture waits for the first jump frame.
        if (!poseOf.TryGetValue(name, out var pose))
        {
          AnimationClip clip = null;
          foreach (var c in animator.runtimeAnimatorController.animationClips)
            if (c && c.name == runClip) { clip = c; break; }

          // The run clip isn't there under the name this was built on. Turn the lot off
          // rather than look for it each frame.
          if (!clip)
          {
            broken = true;
            return;
          }

          // Where the body is stretched out longest, which is the air of the jump.
          var time = Widest(animator.gameObject, clip, mount.transform);

          // Sampling writes onto the live bones. The blend is then zeroed and the frame ends, so
          // the ease starts fresh on the next frame.
          clip.SampleAnimation(animator.gameObject, time * clip.length);
          // Indexed in the same order as bones, which the length check below relies on.
          pose = new Pose { Rotation = new Quaternion[bones.Length], Position = new Vector3[bones.Length] };
          for (var i = 0; i < bones.Length; i++)
          {
            pose.Rotation[i] = bones[i].localRotation;
            pose.Position[i] = bones[i].localPosition;
          }
          poseOf[name] = pose;

          Plugin.Log.LogInfo("Leap: " + name + " leaps with " + runClip + " at " + time.ToString("0.00") + " of the clip");
          blend = 0f;
          return;
        }

        // A clip with a different set of bones can't be eased onto this skeleton at all.
        if (pose.Rotation.Length != bones.Length) return;

        // Relative to each bone's parent, not anywhere in the world, so the pose reads as
        // the body's whichever way it's turned.
        var t = Mathf.SmoothStep(0f, 1f, blend);

        for (var i = 1; i < bones.Length; i++) // never the root, that's the whole body
        {
          var bone = bones[i];
          if (!bone) continue;

          // Each frame starts from the animator's own value, so t is the share of the pose and t =
          // 1 gives the pose exactly.
          bone.localRotation = Quaternion.Slerp(bone.localRotation, pose.Rotation[i], t);
          bone.localPosition = Vector3.Lerp(bone.localPosition, pose.Position[i], t);
        }
      }
      catch (Exception e)
      {
        broken = true;
        Plugin.Log.LogError("Leap is disabled: " + e.Message);
      }
    }

    private static bool InJump(Animator animator)
    {
      // Two clips can play together while one fades into the other, so it only counts once
      // the jump carries most of the weight.
      foreach (var info in animator.GetCurrentAnimatorClipInfo(0))
        if (info.clip && info.clip.name == "Jump" && info.weight > 0.5f)
          return true;

      return false;
    }

    // How far along the clip the body is stretched out longest, front to back. Only the
    // lower part of the body counts, measured from the root.
    private static float Widest(GameObject model, AnimationClip clip, Transform root)
    {
      // Samples fall at 0, 1/24 … 23/24 of the clip, so the very end is never sampled.
      const int samples = 24;

      var bones = model.GetComponentsInChildren<Transform>();
      // Starting below zero means the first sample always wins, even when its span is zero.
      float best = 0f, widest = -1f;

      for (var i = 0; i < samples; i++)
      {
        var t = (float) i / samples;
        clip.SampleAnimation(model, t * clip.length);

        float bottom = float.MaxValue, top = float.MinValue;
        foreach (var bone in bones)
        {
          var y = root.InverseTransformPoint(bone.position).y;
          if (y < bottom) bottom = y;
          if (y > top) top = y;
        }
        // The cutoff sits 40% of the way up: a bottom of 0 and a top of 2 give 0.8.
        var middle = bottom + (top - bottom) * 0.4f;

        float back = float.MaxValue, front = float.MinValue;
        foreach (var bone in bones)
        {
          var local = root.InverseTransformPoint(bone.position);
          if (local.y > middle) continue;

          if (local.z < back) back = local.z;
          if (local.z > front) front = local.z;
        }

        // Only a strictly wider span replaces the best, so ties keep the earliest sample.
        if (front - back <= widest) continue;

        widest = front - back;
        best = t;
      }

      return best;
    }
  }
}
