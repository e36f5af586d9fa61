/*
 * Exercises key steering, speed build-up and camera following on a ridden mount through the Riding
 * base, whose helpers mount the player, hold keys, advance frames and change settings. Expected
 * numbers are per-second rates multiplied by a 0.02-second frame. Private mount and saddle fields
 * are read by name through Harmony's Traverse.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class SteeringTests : Riding
{
  // The wolf turns at 75 degrees a second, 120 galloping; the settings file says 150 percent.
  private const float Turn = 75f * 1.5f * 0.02f;

  /// <summary>
  /// DeltaAngle wraps the yaw change into -180..180, so crossing the 0/360 seam reads as a small
  /// turn and not as one of about 360 degrees.
  /// </summary>
  private static float TurnOfOneFrame(Character mount)
  {
    var before = Yaw(mount.transform.forward);
    Host.Frame();
    return Mathf.DeltaAngle(before, Yaw(mount.transform.forward));
  }

  [Fact]
  public void KeysTurnWalkAndStopTheMount()
  {
    var wolf = Ride();
    Keys(KeyCode.W, KeyCode.D);
    // Turning ramps up: the first frame turns 0.08 × 2.25 = 0.18 degrees, and twelve frames later
    // the full 2.25 degrees.
    Assert.Equal(0.08f * Turn, TurnOfOneFrame(wolf), 3);
    Frames(12);
    Assert.Equal(Turn, TurnOfOneFrame(wolf), 3);
    Assert.True(wolf.m_currentSpeed > 0f);
    // The move direction and the saddle's control direction must also point where the mount faces,
    // not only its rotation.
    Near(wolf.transform.forward, Traverse.Create(wolf).Field<Vector3>("m_moveDir").Value);
    Near(wolf.transform.forward, Traverse.Create(Saddle(wolf)).Field<Vector3>("m_controlDir").Value);

    Keys(KeyCode.W, KeyCode.A);
    Frames(25);
    Assert.Equal(-Turn, TurnOfOneFrame(wolf), 3);

    Keys();
    Frames(20);
    Assert.Equal(0f, wolf.m_currentSpeed);
  }

  [Fact]
  public void TurningWithoutWSlowsToAStopThenTurnsOnTheSpot()
  {
    var wolf = Ride();
    Keys(KeyCode.W);
    Frames(20);
    Keys(KeyCode.D);
    Frames(20);
    // Holding D without W brakes the mount to exactly zero speed.
    Assert.Equal(0f, wolf.m_currentSpeed);
    var standing = wolf.transform.position;
    Assert.Equal(Turn, TurnOfOneFrame(wolf), 3);
    // The turn happens in place, with the position unchanged to the exact vector.
    Assert.Equal(standing, wolf.transform.position);
    Assert.Equal("Turn", Traverse.Create(Saddle(wolf)).Field("m_speed").GetValue().ToString());
  }

  [Fact]
  public void ShiftGallopsAndTurnsAtTheRunTurnSpeed()
  {
    var wolf = Ride();
    Keys(KeyCode.LeftShift, KeyCode.D);
    Frames(20);
    // Galloping turns 120 × 1.5 × 0.02 = 3.6 degrees per frame.
    Assert.Equal(120f * 1.5f * 0.02f, TurnOfOneFrame(wolf), 3);
    Assert.Equal(wolf.m_runSpeed, wolf.m_currentSpeed);
  }

  [Fact]
  public void OffOrOnAnotherPlayersMountTheGameTurnsIt()
  {
    var mine = Ride();
    Set("1 - Riding", "Steer with the keys", false);
    Host.Frame(new Vector2(90f, 0f));
    Keys(KeyCode.W, KeyCode.A);
    // With key steering off, A turns at the unscaled 75 degrees a second, 1.5 per frame, without
    // the 150 percent.
    Assert.Equal(75f * 0.02f, TurnOfOneFrame(mine), 3);

    Set("1 - Riding", "Steer with the keys", true);
    var theirs = Host.Tame("Wolf(Clone)", "Wolf");
    Host.NewPlayer("Other").StartDoodadControl(Saddle(theirs));
    Saddle(theirs).ApplyControlls(new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 0f), false, false, false);
    // The return value is expected to be 90 - 1.5 = 88.5 degrees for a mount another player
    // controls.
    Assert.Equal(90f - 75f * 0.02f, theirs.UpdateRotation(theirs.m_turnSpeed, 0.02f), 3);
  }

  [Fact]
  public void AnOdinHorseBuildsUpOverSecondsToFullTrot()
  {
    var horse = Ride("rae_OdinHorse(Clone)");
    Keys(KeyCode.W);
    Host.Frame();
    // One frame adds 2 × 0.02 / 0.75 ≈ 0.0533, a trot speed of 2 reached over 0.75 seconds, while
    // the mount's own speed and acceleration fields stay 2 and 1.
    Assert.Equal(2f * 0.02f / 0.75f, horse.m_currentSpeed, 4);
    Assert.Equal((2f, 1f), (horse.m_speed, horse.m_acceleration));

    horse.m_acceleration = 0.01f;
    Host.Frame();
    // Once m_acceleration no longer holds 1, the next frame adds it as it stands: 0.01.
    Assert.Equal(2f * 0.02f / 0.75f + 0.01f, horse.m_currentSpeed, 4);

    Set("1 - Riding", "Seconds to full trot", 0f);
    horse.m_acceleration = 1f;
    Host.Frame();
    Assert.Equal(2f * 0.02f / 0.75f + 0.01f + 1f, horse.m_currentSpeed, 4);
  }

  [Fact]
  public void OtherMountsWalkAThirdOfTheirRunSpeedIn03SecondsAndGallopAsTheirOwn()
  {
    var wolf = Ride();
    wolf.m_runSpeed = 9f;
    Keys(KeyCode.W);
    Host.Frame();
    // Run speed 9 gives a walk of 3 reached over 0.3 seconds, 0.2 per frame, so fifteen more
    // frames cap it at 3.
    Assert.Equal(3f * 0.02f / 0.3f, wolf.m_currentSpeed, 4);
    Frames(15);
    Assert.Equal(3f, wolf.m_currentSpeed, 4);
    Assert.Equal((2f, 1f), (wolf.m_speed, wolf.m_acceleration));

    Keys(KeyCode.W, KeyCode.LeftShift);
    Host.Frame();
    // Shift adds the mount's own acceleration of 1 in one frame.
    Assert.Equal(4f, wolf.m_currentSpeed, 4);
  }

  private float LookYaw => Yaw(player.m_eye.forward);

  [Fact]
  public void TheCameraTurnsWithTheMount()
  {
    var wolf = Ride();
    Host.Frame();
    wolf.transform.rotation = Quaternion.Euler(0f, 10f, 0f);
    Host.Frame();
    // One frame covers 1 - e^(-0.02/0.06), about 28 percent of the 10-degree turn, about 2.83
    // degrees.
    Assert.Equal(10f * (1f - Mathf.Exp(-0.02f / 0.06f)), LookYaw, 3);
    Frames(30);
    Assert.Equal(10f, LookYaw, 3);
    wolf.transform.rotation = Quaternion.Euler(0f, 50f, 0f);
    Host.Frame();
    // A 40-degree jump is matched in a single frame, not eased.
    Assert.Equal(50f, LookYaw, 3);

    // A new mount facing elsewhere starts afresh.
    var other = Host.Tame("Wolf(Clone)", "Wolf");
    other.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
    player.StartDoodadControl(Saddle(other));
    Host.Frame();
    Assert.Equal(50f, LookYaw, 3);
  }

  [Theory]
  [InlineData("Camera turns with the mount")]
  [InlineData("Steer with the keys")]
  public void TheCameraHoldsItsDirectionWhenOff(string setting)
  {
    Set(setting == "Steer with the keys" ? "1 - Riding" : "2 - Camera", setting, false);
    var wolf = Ride();
    Host.Frame();
    wolf.transform.rotation = Quaternion.Euler(0f, 40f, 0f);
    Frames(5);
    Assert.Equal(0f, LookYaw, 3);
  }

  [Fact]
  public void TheCameraStopsAtTheBowArc()
  {
    // Odin Horse's arc: 60 left, 90 right, 30 up and down; the settings file's margin: 5.
    var horse = Ride("rae_OdinHorse(Clone)");
    horse.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
    player.m_drawingBow = true;
    Host.Frame(new Vector2(150f, 0f));
    // Yaw is limited to the arc less the margin: 90 - 5 = 85 right, 60 - 5 = 55 left, 30 - 5 = 25
    // down.
    Assert.Equal(30f + 85f, LookYaw, 2);
    Host.Frame(new Vector2(-150f, 0f));
    Assert.Equal(30f - 55f, LookYaw, 2);
    Host.Frame(new Vector2(0f, -60f));
    Assert.Equal(-Mathf.Sin(25f * Mathf.Deg2Rad), player.m_eye.forward.y, 3);

    player.m_drawingBow = false;
    Host.Frame(new Vector2(-150f, 0f));
    Assert.Equal(30f - 55f - 150f, LookYaw, 2);
    player.m_drawingBow = true;
    Set("2 - Camera", "Camera stops at the bow arc", false);
    Host.Frame(new Vector2(-20f, 0f));
    // 30 - 55 - 170 = -195 reads back as 165, hence the added 360.
    Assert.Equal(30f - 55f - 170f + 360f, LookYaw, 2);
  }
}
