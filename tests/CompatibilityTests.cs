using System.IO;
using BetterArchery;
using Xunit;

public class CompatibilityTests : Riding
{
  /// <summary>
  /// Reading Loaded.ConfigFile runs Loaded's static constructor first, so this text is the file as
  /// PotatoRider left it after loading, not as it was written.
  /// </summary>
  private static readonly string Settings = File.ReadAllText(Loaded.ConfigFile);

  [Fact]
  public void EveryPatchLoadsAndTheSettingsFileHoldsItsRows()
  {
    // No patch may report itself disabled, in either wording of that log line.
    Assert.DoesNotMatch("is disabled|: disabled \\(", Loaded.Log.ToString());
    var camera = Settings.IndexOf("[2 - Camera]");
    // The riding rows are sought only between the riding and camera headers, so a row written
    // under the wrong section fails here.
    var riding = Settings.Substring(Settings.IndexOf("[1 - Riding]"), camera - Settings.IndexOf("[1 - Riding]"));
    foreach (var row in new[] { "Steer with the keys", "Turn speed percent", "Seconds to full trot", "Ride from anywhere on the animal",
               "Ride key", "Stays where you get off", "Call your mount", "Call key", "Whistle volume" })
      Assert.Contains("\n" + row + " = ", riding);
    foreach (var row in new[] { "Camera turns with the mount", "Camera stops at the bow arc", "Camera margin inside the bow arc" })
      Assert.Contains("\n" + row + " = ", Settings.Substring(camera));
  }

  [Fact]
  public void SettingsOfEarlierBuildsAreCarriedOverOnce()
  {
    // 150 can only have come from the old [1 - Steering] section.
    Assert.Equal(150, Config()[new BepInEx.Configuration.ConfigDefinition("1 - Riding", "Turn speed percent")].BoxedValue);
    // Turn speed comes from [1 - Steering], margin from [3 - Bow] and call key from [5 - Calling].
    // Steering keeps the true already in [1 - Riding] over the old false, and the trot stays 0.75
    // because 'soon' isn't a number.
    foreach (var row in new[] { "Turn speed percent = 150", "Camera margin inside the bow arc = 5", "Call key = K", "Steer with the keys = true", "Seconds to full trot = 0.75" })
      Assert.Contains(row, Settings);
    foreach (var old in new[] { "[1 - Steering]", "[3 - Bow]", "[5 - Calling]", "Whistle loudness", "Margin inside the arc" })
      Assert.DoesNotContain(old, Settings);
    var log = Loaded.Log.ToString();
    // The three are turn speed, margin and call key.
    Assert.Contains("[Info:PotatoRider] Settings regrouped: 3 values carried over to their new places.", log);
    Assert.Contains("[Warning:PotatoRider] Couldn't copy 'soon' into Seconds to full trot", log);
  }

  [Fact]
  public void BetterArcherysBodyTurnLeavesAMountedRiderToTheRidingMod()
  {
    var (turns, arrows) = (Player_LateUpdate_Patch.Runs, NockedArrow.Runs);
    Ride();
    Player_LateUpdate_Patch.Postfix(player);
    // Mounted, BetterArchery's body turn is skipped while its nocked-arrow part still runs once.
    Assert.Equal((turns, arrows + 1), (Player_LateUpdate_Patch.Runs, NockedArrow.Runs));
  }

  [Fact]
  public void BetterArcheryTurnsTheBodyOffTheSaddleOrForAnotherPlayer()
  {
    var other = Host.NewPlayer("Other");
    other.StartDoodadControl(Saddle(Host.Tame("Wolf(Clone)", "Wolf")));
    var (turns, arrows) = (Player_LateUpdate_Patch.Runs, NockedArrow.Runs);
    Player_LateUpdate_Patch.Postfix(player);
    Player_LateUpdate_Patch.Postfix(other);
    // Unmounted, or mounted on another player, the body turn runs once per call and the
    // nocked-arrow part not at all.
    Assert.Equal((turns + 2, arrows), (Player_LateUpdate_Patch.Runs, NockedArrow.Runs));
  }
}
