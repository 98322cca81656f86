using System;
using System.IO;
using System.Linq;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using UnityEngine;
using Xunit;
using Zenlania;
using Zenlania.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The plug-in, loaded once for the run as the example host loads it, and a new scene a test.</summary>
internal static class Fight
{
    public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
    public static readonly string LoadLog;
    public const float Damage = 30f;

    static Fight()
    {
        // The config file holds one edited setting before the load; the load writes the rest.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Gravefang]\nSliceDamageMultiplier = 2\n");
        TextWriter stdout = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Host.LoadPlugin(); }
        finally { Console.SetOut(stdout); }
        LoadLog = log.ToString();
    }

    /// <summary>Drops the last test's scene, lets its slam and curses run out, and spawns the player.</summary>
    public static PlayerHealth NewScene(PlayerCharacter character = (PlayerCharacter)Plugin.UID)
    {
        foreach (GameObject g in UnityEngine.Object.FindObjectsOfType<GameObject>())
            if (g.GetComponent<ZenlaniaRunner>() == null) UnityEngine.Object.Destroy(g);
        Host.Wait(2f);
        return Host.SpawnPlayer(character);
    }

    public static WeaponBase Gravefang(float cooldown = 1.3f) => Host.Weapon((Weapons)Plugin.UID, Damage, 2f, 1f, cooldown);

    /// <summary>A whole slam that reaches nobody, so that curses take its damage as the last one.</summary>
    public static void LandSlam()
    {
        Gravefang().Use();
        Host.Wait(2f);
    }

    public static Animator Animator => MyPlayer.Instance.playerRenderer.animator;
    public static int Count(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);
    public static float Speed(float cooldown) => Math.Clamp(1.8666667f / cooldown, 1f, 3f);
    public static float Tick(Enemy e, float share = 1f) => Damage * Plugin.CurseTickDamage.Value + e.maxHp * Plugin.CurseMaxHpPercent.Value * share;
}
