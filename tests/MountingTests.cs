using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

public class MountingTests : Riding
{
  private readonly Humanoid wolf = Host.Tame("Wolf(Clone)", "Wolf");
  private MonsterAI Ai => wolf.GetComponent<MonsterAI>();
  private ZNetView View => wolf.GetComponent<ZNetView>();
  private GameObject Body => wolf.GetComponentsInChildren<Transform>().First(part => part.gameObject.name == "Body").gameObject;

  [Fact]
  public void TheRideKeyAndUseAnywhereOnTheAnimalGetsOn()
  {
    // Left Alt works as the ride key without changing the setting.
    Keys(KeyCode.LeftAlt);
    player.Interact(Body, false, false);
    Assert.Same(Saddle(wolf), player.GetDoodadController());
  }

  [Theory]
  [InlineData("setting off")]
  [InlineData("key not held")]
  [InlineData("a hold")]
  [InlineData("already attached")]
  [InlineData("not tamed")]
  [InlineData("dead")]
  [InlineData("no saddle on")]
  [InlineData("someone rides it")]
  [InlineData("Mount Up adjusting")]
  public void NoRideFromAnywhereWhen(string why)
  {
    Keys(KeyCode.LeftAlt);
    if (why == "setting off") Set("1 - Riding", "Ride from anywhere on the animal", false);
    if (why == "key not held") Keys();
    // Riding a boar already attaches the player.
    if (why == "already attached") Ride("Boar(Clone)");
    if (why == "not tamed") wolf.m_tamed = false;
    if (why == "dead") wolf.m_dead = true;
    if (why == "no saddle on") wolf.GetComponent<Tameable>().m_saddled = false;
    if (why == "someone rides it") Host.NewPlayer("Other").StartDoodadControl(Saddle(wolf));
    if (why == "Mount Up adjusting") Set("Custom Mounts", "Enable Adjust Custom Mounts", true, "meldurson.MountUpRestored");
    // Only the "a hold" case uses a hold.
    player.Interact(Body, why == "a hold", false);
    Assert.NotSame(Saddle(wolf), player.GetDoodadController());
  }

  [Theory]
  [InlineData(KeyCode.RightAlt, "Alt")]
  [InlineData(KeyCode.LeftControl, "Ctrl")]
  [InlineData(KeyCode.RightShift, "Shift")]
  [InlineData(KeyCode.K, "K")]
  public void ARideableTamesHoverTextPromptsTheRide(KeyCode key, string name)
  {
    Set("1 - Riding", "Ride key", key);
    // The prompt names the key without its side: Right Alt shows as "Alt".
    Assert.Equal("Wolf\n[<color=yellow><b>" + name + " + $KEY_Use</b></color>] Ride", wolf.GetComponent<Tameable>().GetHoverText());
  }

  [Fact]
  public void NoPromptForATameThatCantBeRiddenOrWithTheSettingOff()
  {
    wolf.m_tamed = false;
    Assert.Equal("Wolf", wolf.GetComponent<Tameable>().GetHoverText());
    wolf.m_tamed = true;
    Set("1 - Riding", "Ride from anywhere on the animal", false);
    Assert.Equal("Wolf", wolf.GetComponent<Tameable>().GetHoverText());
  }

  private void RideAndGetOffAt(Vector3 position)
  {
    // Commanded to follow first, so staying shows as the follow being cleared.
    wolf.GetComponent<Tameable>().Command(player);
    player.StartDoodadControl(Saddle(wolf));
    wolf.transform.position = position;
    player.StopDoodadControl();
  }

  [Fact]
  public void AMountYouGetOffStaysWhereYouLeftIt()
  {
    RideAndGetOffAt(new Vector3(5f, 0f, 3f));
    Assert.Null(Ai.GetFollowTarget());
    Assert.Equal(new Vector3(5f, 0f, 3f), Ai.m_patrolPoint);
    // The "?" default shows the follow is stored as empty rather than missing.
    Assert.Equal("", View.GetZDO().GetString(ZDOVars.s_follow, "?"));
  }

  [Fact]
  public void AMountOwnedElsewhereIsCommandedToStay()
  {
    // Owned elsewhere, the mount still ends with no follow target.
    View.m_owner = false;
    RideAndGetOffAt(new Vector3(5f, 0f, 3f));
    Assert.Null(Ai.GetFollowTarget());
    Assert.Equal("", View.GetZDO().GetString(ZDOVars.s_follow, "?"));
  }

  [Theory]
  [InlineData("setting off")]
  [InlineData("dead")]
  public void AMountGoesOnFollowingWhen(string why)
  {
    if (why == "setting off") Set("1 - Riding", "Stays where you get off", false);
    wolf.m_dead = why == "dead";
    RideAndGetOffAt(Vector3.zero);
    Assert.Same(player.gameObject, Ai.GetFollowTarget());
  }

  [Fact]
  public void TheFirstRideStampsTheTameAndThePlayerRemembersIt()
  {
    View.m_owner = false;
    player.StartDoodadControl(Saddle(wolf));
    var id = View.GetZDO().GetString("PotatoRider_MountId".GetStableHashCode(), "");
    Assert.NotEqual("", id);
    // The first ride takes ownership of a mount owned elsewhere, so the id can be stamped.
    Assert.True(View.IsOwner());
    Assert.Equal(id, player.m_customData["PotatoRider_LastMount"]);
    Assert.Equal("Wolf", player.m_customData["PotatoRider_LastMountName"]);

    player.StopDoodadControl();
    player.StartDoodadControl(Saddle(wolf));
    // Later rides keep the first id.
    Assert.Equal(id, View.GetZDO().GetString("PotatoRider_MountId".GetStableHashCode(), ""));
  }

  // Whistles played since the last look; each is taken away once counted.
  private static int Whistles()
  {
    var count = 0;
    // Each whistle found is destroyed, so the loop moves on to the next and the next look starts
    // from zero.
    for (GameObject whistle; whistle = GameObject.Find("PotatoRider_Whistle"); count++) Object.Destroy(whistle);
    return count;
  }

  // The settings file's call key is K.
  private void Call()
  {
    // Earlier whistles are cleared so only this call's is counted.
    Whistles();
    Keys(KeyCode.K);
    Host.Frame();
  }

  [Fact]
  public void TheCallKeyBringsTheRememberedMount()
  {
    RideAndGetOffAt(Vector3.zero);
    player.transform.position = new Vector3(50f, 0f, 0f);
    Call();
    Assert.Equal("Wolf is coming", player.m_lastMessage);
    Assert.Same(player.gameObject, Ai.GetFollowTarget());
    Assert.Equal(1, Whistles());
  }

  [Fact]
  public void ACalledMountLeavesWhoeverItFollowed()
  {
    RideAndGetOffAt(Vector3.zero);
    wolf.GetComponent<Tameable>().Command(Host.NewPlayer("Other"));
    Call();
    Assert.Same(player.gameObject, Ai.GetFollowTarget());
    // The follow is stored as the player's name.
    Assert.Equal("Potato", View.GetZDO().GetString(ZDOVars.s_follow, ""));
  }

  [Theory]
  [InlineData("nothing ridden", "You haven't ridden anything yet")]
  [InlineData("not loaded", "Wolf is out of earshot")]
  [InlineData("dead", "Your mount can't come")]
  [InlineData("riding it", null)]
  public void ACallThatCantBringItSaysWhyAndStillWhistles(string why, string message)
  {
    if (why != "nothing ridden") player.StartDoodadControl(Saddle(wolf));
    if (why != "riding it") player.StopDoodadControl();
    if (why == "not loaded") Object.Destroy(wolf.gameObject);
    wolf.m_dead = why == "dead";
    Call();
    Assert.Equal(message, player.m_lastMessage);
    Assert.Equal(1, Whistles());
  }

  [Theory]
  [InlineData("menu open")]
  [InlineData("dead")]
  [InlineData("setting off")]
  public void NothingHappensOnTheCallKeyWhen(string why)
  {
    player.m_inMenu = why == "menu open";
    player.m_dead = why == "dead";
    if (why == "setting off") Set("1 - Riding", "Call your mount", false);
    Call();
    Assert.Null(player.m_lastMessage);
    Assert.Equal(0, Whistles());
  }

  private AudioSource Whistled()
  {
    Call();
    return GameObject.Find("PotatoRider_Whistle")?.GetComponent<AudioSource>();
  }

  private static GameObject Alerted(string name, AudioMixerGroup mixer)
  {
    var prefab = new GameObject(name);
    Host.Child(prefab, "Sound").AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
    ZNetScene.instance.m_prefabs.Add(prefab);
    return prefab;
  }

  [Fact]
  public void TheWhistleIsTwoRisingChirpsFromTheHead()
  {
    // The mixer is looked up again. The wolf's alert sound has none, so the lox's is taken.
    Mod("Calling").Field("mixerLooked").SetValue(false);
    var mixer = new AudioMixerGroup();
    Alerted("sfx_wolf_alerted", null);
    Alerted("sfx_lox_alerted", mixer);
    player.transform.position = new Vector3(1f, 2f, 3f);

    var audio = Whistled();
    Assert.True(audio.isPlaying);
    Assert.Equal(player.GetHeadPoint(), audio.transform.position);
    Assert.Same(mixer, audio.outputAudioMixerGroup);
    // 0.55 × the default 60 percent = 0.33.
    Assert.Equal(0.55f * 60 / 100, audio.volume, 4);
    var clip = audio.clip;
    // 24255 samples at 44100 Hz is 0.55 s, mono.
    Assert.Equal((24255, 1, 44100), (clip.samples, clip.channels, clip.frequency));
    // Removed 0.2 s after the clip ends.
    Assert.Equal(clip.length + 0.2f, audio.gameObject.destroyAfter, 4);

    var samples = new float[clip.samples];
    clip.GetData(samples, 0);
    float Loudest(float from, float to) => samples.Skip((int)(from * 44100)).Take((int)((to - from) * 44100)).Max(Mathf.Abs);
    // A chirp to 0.13 s, silence to 0.19 s, a chirp to 0.51 s, then silence to 0.55 s.
    Assert.True(Loudest(0f, 0.13f) > 0.3f);
    Assert.Equal(0f, Loudest(0.131f, 0.19f));
    Assert.True(Loudest(0.19f, 0.51f) > 0.3f);
    Assert.Equal(0f, Loudest(0.511f, 0.55f));
  }

  [Fact]
  public void WithoutAMixerTheWhistleTakesTheSoundEffectsVolumeAndZeroIsSilent()
  {
    Mod("Calling").Field("mixerLooked").SetValue(false);
    Mod("Calling").Field("mixer").SetValue(null);
    AudioMan.m_sfxVolume = 0.5f;
    // 0.33 × a sound-effects volume of 0.5 = 0.165.
    Assert.Equal(0.55f * 60 / 100 * 0.5f, Whistled().volume, 4);
    // This global isn't covered by the undo list, so it's put back by hand.
    AudioMan.m_sfxVolume = 1f;

    Set("1 - Riding", "Whistle volume", 0);
    // At volume 0 no whistle object is made.
    Assert.Null(Whistled());
  }
}
