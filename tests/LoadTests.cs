using System.IO;
using Xunit;

[Collection("Host")]
public class LoadTests(Loaded loaded)
{
  [Fact]
  public void EveryPatchLoadsAndTheSettingsAreWritten()
  {
    var log = Loaded.Log.ToString();
    System.Console.Error.WriteLine(log);
    Assert.DoesNotContain("is disabled", log);
    Assert.DoesNotContain(": disabled (", log);
    var file = File.ReadAllText(loaded.ConfigFile);
    System.Console.Error.WriteLine(file);
    Assert.Contains("[1 - Riding]", file);
    Assert.Contains("[2 - Camera]", file);
  }
}
