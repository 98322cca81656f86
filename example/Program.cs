// The example: loads the plug-in as the mod loader does, builds the scene the game would, and plays the
// fight that the command script named on the command line describes (see example/fight.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using UnityEngine;
using Zenlania;
using Zenlania.Example;

// The script's path is the only argument; any other count prints the usage and exits with code 1.
if (args.Length != 1) { Console.Error.WriteLine("usage: Example <script>"); return 1; }
Host.LoadPlugin();
var health = Host.SpawnPlayer((PlayerCharacter)Plugin.UID);
Animator animator = MyPlayer.Instance.playerRenderer.animator;
WeaponBase gravefang = Host.Weapon((Weapons)Plugin.UID, 30f, 2f, 1f, 1.3f);
WeaponBase other = Host.Weapon(default, 10f, 1f, 1f, 1f);
// The scene so far (the runner's object included) is not an effect.
var scene = new HashSet<GameObject>(UnityEngine.Object.FindObjectsOfType<GameObject>());
// Kept in spawn order, and the hit command counts them from 1, so hit 1 is enemies[0].
var enemies = new List<Enemy>();

foreach (string line in File.ReadLines(args[0]))
{
    // Text after # is dropped along with empty words, so a blank or comment-only line gives no
    // words and is skipped.
    string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    switch (w[0])
    {
        case "enemy":
            // The words are enemy X Z HP with boss as an optional fifth word; any other fifth word
            // spawns a normal enemy.
            enemies.Add(Host.SpawnEnemy(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3]), w.Length > 4 && w[4] == "boss"));
            // Added to the snapshot so that Report lists only what the fight itself creates, not
            // the enemies.
            scene.Add(enemies[^1].gameObject);
            break;
        case "attack":
            (w.Length > 1 && w[1] == "other" ? other : gravefang).Use();
            break;
        case "hit":
            health.DamagePlayer(enemies[int.Parse(w[1]) - 1], 5f);
            break;
        case "wait":
            Host.Wait(float.Parse(w[1]));
            Report();
            break;
        default:
            Console.Error.WriteLine("unknown command: " + line);
            return 1;
    }
}
return 0;

void Report()
{
    Console.WriteLine($"t={Time.time:0.00}s");
    for (int i = 0; i < enemies.Count; i++)
        Console.WriteLine($"  enemy {i + 1}: hp {enemies[i].hp:0.0}/{enemies[i].maxHp:0}{(enemies[i].IsDeadOrDyingNextFrame() ? " (dead)" : "")}");
    Console.WriteLine($"  animator: speed {animator.speed:0.00}, triggers [{string.Join(", ", animator.triggers)}]");
    // Only root objects outside the snapshot count, grouped by name: 18 roots sharing a name print
    // as that name x18, and an empty result prints none.
    var effects = UnityEngine.Object.FindObjectsOfType<GameObject>()
        .Where(g => g.transform.parent == null && !scene.Contains(g))
        .GroupBy(g => g.name).Select(g => $"{g.Key} x{g.Count()}");
    Console.WriteLine($"  objects: {string.Join(", ", effects.DefaultIfEmpty("none"))}");
}
