using System.IO;
using System.Linq;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Zenlania;
using Zenlania.Example;

namespace Tests;

/// <summary>One test for each job in JOBS.md.</summary>
public class JobTests
{
    [Fact]
    public void Load_BindsSettingsAddsRunnerPatchesHooksAndLogs()
    {
        Assert.Contains("Guts loaded: somersault slam + CURSED ready.", Fight.LoadLog);
        Assert.Equal(2f, Plugin.SliceDamage.Value);
        Assert.Equal(7f, Plugin.SlamRadius.Value);
        string[] lines = File.ReadAllLines(Fight.ConfigPath);
        Assert.Equal(13, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        int radius = System.Array.IndexOf(lines, "ImpactAoeRadius = 7");
        Assert.Equal("## Radius of the somersault impact AoE (scaled by weapon Size).", lines[radius - 1]);
        Assert.NotNull(ZenlaniaRunner.Instance);
        var hooked = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.Name);
        Assert.Equal(new[] { "DamagePlayer", "DamagePlayerExternal", "SetAttack", "Use", "WeaponAttack" }, hooked.OrderBy(n => n));
    }

    [Fact]
    public void GravefangUse_StartsSlamFacingNearestEnemy()
    {
        Fight.NewScene();
        Host.SpawnEnemy(6f, 6f, 1000f);
        WeaponBase gravefang = Fight.Gravefang();
        gravefang.Use();
        Assert.Equal(new[] { "slam" }, Fight.Animator.triggers);
        Assert.Equal(Fight.Speed(1.3f), Fight.Animator.speed, 4);
        Assert.Equal(Time.time, gravefang.usedWeaponAtTime);
        Assert.Equal(0, Fight.Count("WeaponAttack"));
        Vector3 facing = MyPlayer.Instance.playerRenderer.rendererObject.transform.forward;
        Assert.Equal(0.7071f, facing.x, 3);
        Assert.Equal(0.7071f, facing.z, 3);
    }
}
