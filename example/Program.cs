// The host's part: loads PotatoRider as BepInEx does, then rides a wolf, frame by frame.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Sets the settings folder under the program's own directory, loads the plug-in, builds a scene
// with a tamed, saddled wolf, then presses keys and steps frames, printing riding state, heading,
// speed and follow target after each stage. ConfigPath must be set before Load, because
// BaseUnityPlugin's constructor builds the plug-in's .cfg path from it.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.Load<PotatoRider.Plugin>();

var player = Host.Scene();
var wolf = Host.Tame("Wolf(Clone)", "Wolf");
var ai = wolf.GetComponent<MonsterAI>();
// The new wolf follows no one, so Command makes it follow the player, and Following() then gives
// the player's name.
wolf.GetComponent<Tameable>().Command(player);
string Following() => ai.GetFollowTarget() is GameObject target ? ((Player)target.GetComponent<Character>()).GetPlayerName() : "nobody";
void Frames(int count) { for (var i = 0; i < count; i++) Host.Frame(); }

Input.Press(KeyCode.LeftAlt);
player.Interact(GameObject.Find("Body"), false, false);
Input.Release(KeyCode.LeftAlt);
Host.Frame();
Console.WriteLine($"1. Left Alt + use on the wolf's body: riding {player.IsAttached()}");

Input.Press(KeyCode.W);
Input.Press(KeyCode.D);
for (var i = 1; i <= 50; i++)
{
  Host.Frame();
  // Prints on frames 10, 20, 30, 40 and 50: the first reading carries the step label and later
  // ones a leading comma. Heading is the yaw in degrees, measured from +z toward +x.
  if (i % 10 == 0) Console.Write($"{(i == 10 ? "2. W + D:" : ",")} heading {Mathf.Atan2(wolf.transform.forward.x, wolf.transform.forward.z) * Mathf.Rad2Deg:0}° speed {wolf.m_currentSpeed:0.00}");
}
Console.WriteLine();

Input.Release(KeyCode.W);
Input.Release(KeyCode.D);
Frames(25);
Console.WriteLine($"3. Let go: speed {wolf.m_currentSpeed:0.00}");

player.StopDoodadControl();
Console.WriteLine($"4. Got off: the wolf follows {Following()}, and stays at {ai.m_patrolPoint}");

player.transform.position = wolf.transform.position + new Vector3(40f, 0f, 0f);
Input.Press(KeyCode.J);
Host.Frame();
Console.WriteLine($"5. Walked away, pressed J: \"{player.m_lastMessage}\", and the wolf follows {Following()}");
