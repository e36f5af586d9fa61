using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LookAndFeelTests : Riding
{
  [Fact]
  public void TheCameraStaysLevelWhileMounted()
  {
    var visual = Host.Child(player.gameObject, "Visual");
    // Off the mount, the visual's 20-degree roll and the eye's 20 add up to a 40-degree tilt.
    visual.transform.localRotation = Quaternion.Euler(0f, 0f, 20f);
    player.m_visual = visual;
    player.m_eye.rotation = Quaternion.Euler(0f, 0f, 20f);
    Host.Camera.UpdateCamera(0.02f);
    Near(Quaternion.Euler(0f, 0f, 40f) * Vector3.up, Host.Camera.transform.up);

    Ride();
    player.m_eye.rotation = Quaternion.Euler(0f, 0f, 20f);
    Host.Camera.UpdateCamera(0.02f);
    // Mounted, both rolls are dropped and the camera stays upright.
    Near(Vector3.up, Host.Camera.transform.up);
  }

  /// <summary>
  /// The name check ignores case. Only a ridden Odin Horse is kept from attacking; an unridden one
  /// or a ridden wolf attacks once.
  /// </summary>
  [Theory]
  [InlineData("rae_OdinHorse(Clone)", true, false)]
  [InlineData("RAE_ODINHORSE(Clone)", true, false)]
  [InlineData("rae_OdinHorse(Clone)", false, true)]
  [InlineData("Wolf(Clone)", true, true)]
  public void ARiddenOdinHorseStartsNoAttacks(string name, bool ridden, bool attacks)
  {
    var mount = Host.Tame(name, "Horse");
    if (ridden) player.StartDoodadControl(Saddle(mount));
    Assert.Equal(attacks, mount.StartAttack(null, false));
    Assert.Equal(attacks ? 1 : 0, mount.m_attacks);
  }

  private static Sprite HudIcon() => Traverse.Create(Host.Hud).Field<Image>("m_mountIcon").Value.overrideSprite;

  private Humanoid RideWithIcon(string name, Sprite icon)
  {
    // The prefab, named without "(Clone)", must be in the scene's list for an icon to be rendered
    // from it.
    ZNetScene.instance.m_prefabs.Add(new GameObject(name.Split('(')[0]));
    var mount = Ride(name);
    Saddle(mount).m_mountIcon = icon;
    Host.Frame();
    return mount;
  }

  [Fact]
  public void AMountWithNoIconOfItsOwnShowsOneRenderedFromItsPrefabOnce()
  {
    RideWithIcon("Hare(Clone)", null);
    var icon = HudIcon();
    Assert.Equal("Hare", icon.name);
    RideWithIcon("Hare(Clone)", null);
    // The second ride gets the same sprite back, so it was rendered only once.
    Assert.Same(icon, HudIcon());
  }

  [Fact]
  public void TheLoxsGenericIconIsReplacedButOwnIconsStay()
  {
    // Reset so the lox's generic icon is looked up again from this test's prefab.
    Mod("MountIcon").Field("loxLooked").SetValue(false);
    var lox = new Sprite();
    var loxPrefab = Host.Tame("Lox", "Lox");
    Saddle(loxPrefab).m_mountIcon = lox;
    ZNetScene.instance.m_prefabs.Add(loxPrefab.gameObject);

    // A mount showing the lox's sprite gets one rendered from its own prefab instead.
    RideWithIcon("Askvin(Clone)", lox);
    Assert.Equal("Askvin", HudIcon().name);
    var own = new Sprite();
    RideWithIcon("Deer(Clone)", own);
    Assert.Same(own, HudIcon());
    // The lox itself keeps its own sprite.
    RideWithIcon("Lox(Clone)", lox);
    Assert.Same(lox, HudIcon());
  }

  private static bool Fail() => throw new InvalidOperationException("no camera");

  [Fact]
  public void AFailedRenderWarnsOnceAndIsRemembered()
  {
    var harmony = new Harmony("tests.render");
    // The prefix throws in place of every render.
    harmony.Patch(AccessTools.Method(typeof(RenderManager), nameof(RenderManager.Render)), new HarmonyMethod(typeof(LookAndFeelTests), nameof(Fail)));
    try
    {
      RideWithIcon("Troll(Clone)", null);
      // A second frame checks that the failure is remembered and not retried or warned again.
      Host.Frame();
    }
    finally
    {
      // Unpatched in finally so later tests render normally.
      harmony.UnpatchAll("tests.render");
    }
    Assert.Null(HudIcon());
    Assert.Single(Regex.Matches(Loaded.Log.ToString(), "Mount icon for Troll couldn't be rendered: no camera"));
  }

  [Fact]
  public void TheRiddenMountInterpolatesUntilYouGetOff()
  {
    var body = Ride().GetComponent<Rigidbody>();
    Assert.Equal(RigidbodyInterpolation.Interpolate, body.interpolation);
    player.StopDoodadControl();
    Assert.Equal(RigidbodyInterpolation.None, body.interpolation);
  }

  [Fact]
  public void ABodyThatAlreadyExtrapolatesOrAnotherPlayersRideIsLeftAlone()
  {
    var wolf = Host.Tame("Wolf(Clone)", "Wolf");
    wolf.GetComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Extrapolate;
    player.StartDoodadControl(Saddle(wolf));
    Assert.Equal(RigidbodyInterpolation.Extrapolate, wolf.GetComponent<Rigidbody>().interpolation);

    var boar = Host.Tame("Boar(Clone)", "Boar");
    Host.NewPlayer("Other").StartDoodadControl(Saddle(boar));
    // Another player's ride is left at None.
    Assert.Equal(RigidbodyInterpolation.None, boar.GetComponent<Rigidbody>().interpolation);
  }

  private static readonly Vector3 FrontAtRest = new Vector3(0f, -0.8f, 0.5f);
  /// <summary>
  /// The front leg's z goes from 0.5 at rest to 1.2 stretched; the back leg mirrors it.
  /// </summary>
  private static readonly Vector3 FrontStretched = new Vector3(0f, -0.8f, 1.2f);
  private Transform model, front, back;
  private static Vector3 Behind(Vector3 leg) => new Vector3(leg.x, leg.y, -leg.z);

  // A mount whose legs stretch out longest half-way through its run clip, in its jump.
  private Animator Leaper(string name, bool withRun = true)
  {
    // Leap keeps its broken flag and cached poses across tests; both start afresh here.
    Mod("Leap").Field("broken").SetValue(false);
    Mod("Leap").Field("poseOf").Method("Clear").GetValue();
    var animator = Ride(name).GetComponentInChildren<Animator>();
    model = animator.transform;
    var hips = Host.Child(animator.gameObject, "Hips");
    hips.transform.localPosition = new Vector3(0f, 1f, 0f);
    front = Host.Child(hips, "Front").transform;
    back = Host.Child(hips, "Back").transform;
    var run = new AnimationClip { name = "C_Run", length = 0.8f };
    // The stretch peaks at 0.4 of an 0.8-second clip, which the log reports as 0.50.
    run.keys["Front"] = [(0f, FrontAtRest, Quaternion.identity), (0.4f, FrontStretched, Quaternion.identity), (0.6f, FrontAtRest, Quaternion.identity)];
    run.keys["Back"] = [(0f, Behind(FrontAtRest), Quaternion.identity), (0.4f, Behind(FrontStretched), Quaternion.identity), (0.6f, Behind(FrontAtRest), Quaternion.identity)];
    // The Visual track rises by 1 at the same moment, yet the model must stay at zero.
    run.keys["Visual"] = [(0f, Vector3.zero, Quaternion.identity), (0.4f, Vector3.up, Quaternion.identity)];
    var jump = new AnimationClip { name = "Jump" };
    animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = withRun ? [run, jump] : [jump] };
    animator.playing = [new AnimatorClipInfo { clip = jump, weight = 0.8f }];
    return animator;
  }

  // The animator's own pose each frame, then the frame.
  private void LeapFrames(int count)
  {
    for (var i = 0; i < count; i++)
    {
      // Put back to rest each frame, as the animator would, so the leap's offset doesn't pile up.
      model.localPosition = Vector3.zero;
      front.localPosition = FrontAtRest;
      back.localPosition = Behind(FrontAtRest);
      Host.Frame();
    }
  }

  [Fact]
  public void ALeapingWolfStretchesOutAndBackAgain()
  {
    var animator = Leaper("Wolf(Clone)");
    LeapFrames(1);
    Assert.Contains("[Info:PotatoRider] Leap: Wolf leaps with C_Run at 0.50 of the clip", Loaded.Log.ToString());
    LeapFrames(1);
    // From the second frame the blend rises 0.08 a frame: 0.5 + 0.7 × SmoothStep(0.08). After 12
    // more frames 13 × 0.08 = 1.04, so the stretch is full.
    Assert.Equal(0.5f + 0.7f * Mathf.SmoothStep(0f, 1f, 0.08f), front.localPosition.z, 4);
    LeapFrames(12);
    Near(FrontStretched, front.localPosition);
    Near(Behind(FrontStretched), back.localPosition);
    Near(Vector3.zero, model.localPosition);

    // At weight 0.5 the jump no longer counts, and the blend falls back over 13 frames.
    animator.playing = [new AnimatorClipInfo { clip = animator.runtimeAnimatorController.animationClips[1], weight = 0.5f }];
    LeapFrames(13);
    Near(FrontAtRest, front.localPosition);
  }

  [Theory]
  [InlineData("Boar(Clone)", true)]
  [InlineData("Wolf(Clone)", false)]
  public void OnlyAWolfWithARunClipLeaps(string name, bool withRun)
  {
    // Counted first so only errors from this test count.
    var errors = Regex.Matches(Loaded.Log.ToString(), "Error").Count;
    Leaper(name, withRun);
    LeapFrames(3);
    Near(FrontAtRest, front.localPosition);
    Assert.Equal(errors, Regex.Matches(Loaded.Log.ToString(), "Error").Count);
  }
}
