// Stand-in for Valheim's own types (the global namespace), so PotatoRider runs here. Plain: what
// PotatoRider calls and patches, and what the host's part sets to build a scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
  // The same number in every run.
  public static int GetStableHashCode(this string text)
  {
    var hash = 5381;
    foreach (var c in text) hash = hash * 33 + c;
    return hash;
  }
}

public static class Utils
{
  // The name up to the first '(' or space: "Wolf(Clone)" is "Wolf".
  public static string GetPrefabName(GameObject gameObject)
  {
    var end = gameObject.name.IndexOfAny(new[] { '(', ' ' });
    return end < 0 ? gameObject.name : gameObject.name.Substring(0, end);
  }
}

public class ZDO
{
  private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
  public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var value) ? value : defaultValue;
  public void Set(int hash, string value) => strings[hash] = value;
}

public static class ZDOVars
{
  public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
  private ZDO m_zdo;
  // False: another player owns this view's data.
  public bool m_owner = true;
  private void Awake() => m_zdo = new ZDO();
  public ZDO GetZDO() => m_zdo;
  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => m_owner;
  public void ClaimOwnership() => m_owner = true;
}

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = new List<GameObject>();
  private void Awake() => instance = this;
  public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class Localization
{
  public static Localization instance { get; } = new Localization();
  /// <summary>
  /// Text comes back unchanged here, while Valheim's Localization replaces $-prefixed tokens with
  /// translated strings.
  /// </summary>
  public string Localize(string text) => text;
}

public class MessageHud
{
  public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class AudioMan
{
  public static float m_sfxVolume = 1f;
  public static float GetSFXVolume() => m_sfxVolume;
}

// An effect, not rebuilt: it makes nothing.
public class EffectList
{
  public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null) => new GameObject[0];
}

public interface IDoodadController { }

public class Character : MonoBehaviour
{
  private static readonly List<Character> s_characters = new List<Character>();
  public string m_name = "";
  public float m_turnSpeed = 75f;
  public float m_runTurnSpeed = 120f;
  public float m_speed = 2f;
  public float m_runSpeed = 6f;
  public float m_acceleration = 1f;
  private Animator m_animator;
  protected internal Vector3 m_moveDir;
  protected internal Vector3 m_lookDir;
  // Set by the saddle while it gallops.
  public bool m_run;
  public float m_currentSpeed;
  // The host's part sets these.
  public bool m_tamed;
  public bool m_dead;
  public GameObject m_visual;

  protected virtual void Awake()
  {
    m_animator = GetComponentInChildren<Animator>();
    s_characters.Add(this);
  }

  public static List<Character> GetAllCharacters() => s_characters.Where(character => character).ToList();
  public bool IsPlayer() => this is Player;
  public bool IsTamed() => m_tamed;
  public bool IsDead() => m_dead;

  public bool HaveRider()
  {
    var tameable = GetComponent<Tameable>();
    return tameable && tameable.m_saddle && tameable.m_saddle.HaveValidUser();
  }

  public GameObject GetVisual() => m_visual ? m_visual : gameObject;

  private static float Yaw(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

  // Turns the yaw towards m_lookDir, at most turnSpeed degrees a second; returns what is left.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public float UpdateRotation(float turnSpeed, float dt)
  {
    if (m_lookDir == Vector3.zero) return 0f;
    var target = Yaw(m_lookDir);
    var yaw = Mathf.MoveTowardsAngle(Yaw(transform.forward), target, turnSpeed * dt);
    transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    return Mathf.Abs(Mathf.DeltaAngle(yaw, target));
  }

  // The speed steps towards its target by m_acceleration, and the body moves that fast along m_moveDir.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void UpdateWalking(float dt)
  {
    var target = m_moveDir == Vector3.zero ? 0f : m_run ? m_runSpeed : m_speed;
    m_currentSpeed = Mathf.MoveTowards(m_currentSpeed, target, m_acceleration);
    transform.position += m_moveDir * (m_currentSpeed * dt);
  }
}

public class Humanoid : Character
{
  public int m_attacks;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool StartAttack(Character target, bool secondaryAttack)
  {
    // Here an attack only counts up m_attacks and always succeeds, while Valheim's Humanoid starts
    // a weapon attack and can refuse one.
    m_attacks++;
    return true;
  }
}

public class Player : Humanoid
{
  public static Player m_localPlayer;
  public Dictionary<string, string> m_customData = new Dictionary<string, string>();
  public Transform m_eye;
  private Transform m_attachPoint;
  private Quaternion m_lookYaw = Quaternion.identity;
  private float m_lookPitch;
  private IDoodadController m_doodadController;
  // The host's part sets these, and reads the last message.
  public bool m_drawingBow;
  public bool m_inMenu;
  public string m_lastMessage;

  protected override void Awake()
  {
    base.Awake();
    m_eye = new GameObject("Eye").transform;
    m_eye.parent = transform;
  }

  public string GetPlayerName() => m_name;
  public Vector3 GetHeadPoint() => m_eye.position;

  public void Message(MessageHud.MessageType type, string msg)
  {
    // Here a message is only kept in m_lastMessage and written to the console, while Valheim's
    // Player shows it through MessageHud.
    m_lastMessage = msg;
    Console.WriteLine("[" + type + "] " + msg);
  }

  public IDoodadController GetDoodadController() => m_doodadController;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void StartDoodadControl(IDoodadController shipControl)
  {
    var saddle = (Sadle)shipControl;
    saddle.m_user = this;
    m_attachPoint = saddle.m_attachPoint;
    m_doodadController = shipControl;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void StopDoodadControl()
  {
    if (m_doodadController is Sadle saddle) saddle.m_user = null;
    m_doodadController = null;
    m_attachPoint = null;
  }

  public bool IsAttached() => m_attachPoint;
  /// <summary>
  /// Always false here, while Valheim reports whether the player is attached to a ship.
  /// </summary>
  public bool IsAttachedToShip() => false;
  public bool IsDrawingBow() => m_drawingBow;
  private bool TakeInput() => !m_inMenu;
  private void UpdateEyeRotation() => m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetMouseLook(Vector2 mouseLook)
  {
    m_lookYaw = Quaternion.Euler(0f, mouseLook.x, 0f) * m_lookYaw;
    m_lookPitch -= mouseLook.y;
    UpdateEyeRotation();
    m_lookDir = m_eye.forward;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Update() { }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Interact(GameObject go, bool hold, bool alt)
  {
    var saddle = go.GetComponent<Sadle>();
    if (saddle) saddle.Interact(this, hold, alt);
  }
}

public class Tameable : MonoBehaviour
{
  public Sadle m_saddle;
  // The host's part puts the saddle on.
  public bool m_saddled;
  private bool HaveSaddle() => m_saddled;

  // Following anyone, it stops and stays; else it follows the user.
  public void Command(Player user, bool message = true)
  {
    var ai = GetComponent<MonsterAI>();
    var zdo = GetComponent<ZNetView>().GetZDO();
    if (ai.GetFollowTarget())
    {
      ai.SetFollowTarget(null);
      ai.SetPatrolPoint();
      zdo.Set(ZDOVars.s_follow, "");
    }
    else
    {
      ai.SetFollowTarget(user.gameObject);
      zdo.Set(ZDOVars.s_follow, user.GetPlayerName());
    }
  }

  public string GetHoverName() => GetComponent<Character>().m_name;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetHoverText() => GetHoverName();
}

public class BaseAI : MonoBehaviour
{
  public EffectList m_alertedEffects = new EffectList();
}

public class MonsterAI : BaseAI
{
  private GameObject m_follow;
  public Vector3? m_patrolPoint;
  public void SetFollowTarget(GameObject go) => m_follow = go;
  public GameObject GetFollowTarget() => m_follow;
  public void SetPatrolPoint() => m_patrolPoint = transform.position;
}

public class Sadle : MonoBehaviour, IDoodadController
{
  private enum Speed { Stop, Walk, Run, Turn, NoChange }

  public Sprite m_mountIcon;
  public Transform m_attachPoint;
  public Player m_user;
  private Vector3 m_controlDir;
  private Speed m_speed;

  public Character GetCharacter() => GetComponentInParent<Character>();
  public bool HaveValidUser() => m_user;

  public bool Interact(Player user, bool hold, bool alt)
  {
    if (HaveValidUser()) return false;
    user.StartDoodadControl(this);
    return true;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
  {
    if (run || block || moveDir.z > 0.5f) m_controlDir = new Vector3(lookDir.x, 0f, lookDir.z).normalized;
    if (run) m_speed = Speed.Run;
    else if (moveDir.z > 0.5f) m_speed = Speed.Walk;
    else if (moveDir.z < -0.5f) m_speed = Speed.Stop;
    else if (block) m_speed = Speed.Turn;

    var mount = GetCharacter();
    mount.m_run = m_speed == Speed.Run;
    mount.m_moveDir = m_speed == Speed.Walk || m_speed == Speed.Run ? m_controlDir : Vector3.zero;
    mount.m_lookDir = m_controlDir;
  }
}

public class Hud : MonoBehaviour
{
  private Image m_mountIcon;
  private void Awake() => m_mountIcon = new GameObject("MountIcon").AddComponent<Image>();

  // The ridden saddle's own icon.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void UpdateMount(Player player, float dt)
  {
    if (player.GetDoodadController() is Sadle saddle) m_mountIcon.overrideSprite = saddle.m_mountIcon;
  }
}

public class GameCamera : MonoBehaviour
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void UpdateCamera(float dt)
  {
    var player = Player.m_localPlayer;
    if (!player) return;
    transform.rotation = player.m_eye.rotation;
    ApplyCameraTilt(player, dt);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ApplyCameraTilt(Player player, float dt)
  {
    var up = player.GetVisual().transform.up;
    transform.rotation = Quaternion.FromToRotation(Vector3.up, up) * transform.rotation;
  }
}
