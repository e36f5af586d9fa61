// Stand-in for the game's own loop and scene, so PotatoRider runs here: what the host's part
// (example/ and tests/) calls to build a scene and to step one frame in the game's order.
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
  public static GameCamera Camera;
  public static Hud Hud;

  // ZNetScene, GameCamera, Hud and the local player.
  public static Player Scene()
  {
    new GameObject("_NetScene").AddComponent<ZNetScene>();
    Camera = new GameObject("Main Camera").AddComponent<GameCamera>();
    Hud = new GameObject("Hud").AddComponent<Hud>();
    return Player.m_localPlayer = NewPlayer("Potato");
  }

  public static Player NewPlayer(string name)
  {
    var player = new GameObject("Player(Clone)").AddComponent<Player>();
    player.m_name = name;
    return player;
  }

  public static GameObject Child(GameObject parent, string name)
  {
    var child = new GameObject(name);
    child.transform.parent = parent.transform;
    return child;
  }

  // A tamed, saddled creature: its model ("Visual", with the animator), a body part ("Body"),
  // and the saddle with its attach point.
  public static Humanoid Tame(string name, string hoverName)
  {
    var go = new GameObject(name);
    var model = Child(go, "Visual");
    model.AddComponent<Animator>();
    Child(go, "Body");
    var mount = go.AddComponent<Humanoid>();
    mount.m_name = hoverName;
    mount.m_tamed = true;
    mount.m_visual = model;
    go.AddComponent<ZNetView>();
    go.AddComponent<MonsterAI>();
    go.AddComponent<Rigidbody>();
    var tameable = go.AddComponent<Tameable>();
    tameable.m_saddled = true;
    tameable.m_saddle = Child(go, "Saddle").AddComponent<Sadle>();
    tameable.m_saddle.m_attachPoint = Child(tameable.m_saddle.gameObject, "AttachPoint").transform;
    return mount;
  }

  private static float Key(KeyCode key) => Input.GetKey(key) ? 1f : 0f;

  // Input is already pressed; then the player, the rider's controls, the mount's fixed step, the
  // mouse look, the camera, the HUD and the plug-ins' LateUpdate.
  public static void Frame(Vector2 mouse = default)
  {
    var player = Player.m_localPlayer;
    player.Update();
    if (player.GetDoodadController() is Sadle saddle)
    {
      var move = new Vector3(Key(KeyCode.D) - Key(KeyCode.A), 0f, Key(KeyCode.W) - Key(KeyCode.S));
      saddle.ApplyControlls(move, player.m_lookDir, Input.GetKey(KeyCode.LeftShift), false, false);
      var mount = saddle.GetCharacter();
      mount.UpdateRotation(mount.m_run ? mount.m_runTurnSpeed : mount.m_turnSpeed, Time.fixedDeltaTime);
      mount.UpdateWalking(Time.fixedDeltaTime);
    }
    player.SetMouseLook(mouse);
    Camera.UpdateCamera(Time.deltaTime);
    Hud.UpdateMount(player, Time.deltaTime);
    foreach (var info in Chainloader.PluginInfos.Values)
      info.Instance.GetType().GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(info.Instance, null);
    Time.frameCount++;
  }
}
