// Stand-in for Jotunn, the Valheim modding library, so PotatoRider runs here.
using System;
using UnityEngine;

namespace Jotunn
{
  public static class Main
  {
    public const string ModGuid = "com.jotunn.jotunn";
  }
}

namespace Jotunn.Utils
{
  public enum CompatibilityLevel { NotEnforced }

  public enum VersionStrictness { None }

  [AttributeUsage(AttributeTargets.Class)]
  public class NetworkCompatibilityAttribute : Attribute
  {
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
  }
}

namespace Jotunn.Managers
{
  // A renderer, not rebuilt: a sprite named after its target, with no pixels.
  public class RenderManager
  {
    public static RenderManager Instance { get; } = new RenderManager();
    public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name };
  }
}
