/*
 * Plays each of the plug-in's jobs end to end through the Fight and Host helpers. Each test builds
 * a fresh scene with Fight.NewScene and places enemies by position and hit points. It then uses
 * the weapon or has an enemy hurt the player, and advances time with Host.Wait. Results are read
 * from enemy hp, the animator's triggers and speed, and counts of objects by name.
 */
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
        // Thirteen settings are written, counted as lines that hold " = " and are not # comments.
        Assert.Equal(13, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        int radius = System.Array.IndexOf(lines, "ImpactAoeRadius = 7");
        Assert.Equal("## Radius of the somersault impact AoE (scaled by weapon Size).", lines[radius - 1]);
        Assert.NotNull(ZenlaniaRunner.Instance);
        var hooked = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.Name);
        // Sorted by name, so the check does not rest on the order in which the patches were
        // applied.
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
        // No WeaponAttack object is made, so the slam replaces the game's normal attack while Use
        // still records its time.
        Assert.Equal(0, Fight.Count("WeaponAttack"));
        Vector3 facing = MyPlayer.Instance.playerRenderer.rendererObject.transform.forward;
        // The enemy at (6, 6) lies at 45° between +x and +z, so the unit facing toward it has
        // 0.7071 on both axes.
        Assert.Equal(0.7071f, facing.x, 3);
        Assert.Equal(0.7071f, facing.z, 3);
    }

    [Fact]
    public void SlamImpact_HitsEnemiesInCircleWithWeaponDamage()
    {
        Fight.NewScene();
        var near = Host.SpawnEnemy(0f, 4f, 1000f);
        var far = Host.SpawnEnemy(0f, 25f, 1000f);
        Fight.Gravefang().Use();
        // The wait ends 0.05 s short of the impact in real seconds, which is the setting divided
        // by the animation speed; the next 0.1 s crosses it.
        Host.Wait(Plugin.ImpactTime.Value / Fight.Speed(1.3f) - 0.05f);
        Assert.Equal(1000f, near.hp);
        Host.Wait(0.1f);
        Assert.Equal(1000f - Fight.Damage, near.hp);
        Assert.Equal(1000f, far.hp);
        Assert.Equal(18, Fight.Count("GravefangRadialSlash"));
        Assert.True(Fight.Count("SlashSpark") > 0);
        Host.Wait(1.5f);
        Assert.Equal(0, Fight.Count("GravefangRadialSlash"));
    }

    [Fact]
    public void Slice_HitsEnemiesInBoxThenSlamEndsAtSpeedOne()
    {
        Fight.NewScene();
        // z 11 is beyond the impact circle, whose far edge is 1.2 + 7 + 0.5 = 8.7 ahead, but
        // inside the slice box, so only the slice can hit it.
        var beyondCircle = Host.SpawnEnemy(0f, 11f, 1000f);
        Fight.Gravefang().Use();
        Host.Wait(Plugin.SliceTime.Value / Fight.Speed(1.3f) - 0.05f);
        Assert.Equal(1000f, beyondCircle.hp);
        Host.Wait(0.1f);
        // With SliceDamage at 2, as the load test checks, the slice deals twice the weapon damage.
        Assert.Equal(1000f - Fight.Damage * Plugin.SliceDamage.Value, beyondCircle.hp);
        Assert.Equal(1, Fight.Count("GravefangFallingSlash"));
        Assert.True(Fight.Count("SlashGhost") > 0);
        Host.Wait(0.5f);
        Assert.Equal(1f, Fight.Animator.speed);
        Host.Wait(1f);
        Assert.Equal(0, new[] { "GravefangFallingSlash", "SlashGhost", "SlashSpark", "SlashPillar" }.Sum(Fight.Count));
        // The next whole slam leaves no more materials alive than this one did.
        int materials = Object.FindObjectsOfType<Material>().Length;
        Fight.LandSlam();
        Assert.Equal(materials, Object.FindObjectsOfType<Material>().Length);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EnemyHurtingPlayer_IsCursedWithBurstTicksAndOrb(bool external)
    {
        PlayerHealth health = Fight.NewScene();
        Fight.LandSlam();
        var enemy = Host.SpawnEnemy(0f, -40f, 1000f);
        if (external) health.DamagePlayerExternal(enemy, 5f);
        else health.DamagePlayer(enemy, 5f);
        Assert.Equal(95f, health.hp);
        float afterBurst = 1000f - Fight.Damage * Plugin.CurseBurstDamage.Value;
        Assert.Equal(afterBurst, enemy.hp, 3);
        Assert.Equal(1, Fight.Count("ZenlaniaCurseFx"));
        Host.Wait(1.1f);
        Assert.Equal(afterBurst - 2 * Fight.Tick(enemy), enemy.hp, 3);
    }

    [Fact]
    public void CursedEnemyDying_PassesCurseToNearestWithoutBurst()
    {
        PlayerHealth health = Fight.NewScene();
        var host = Host.SpawnEnemy(0f, -40f, 1000f);
        health.DamagePlayer(host, 5f);
        // nearest is 4 from the dying host and further is 6, so the curse should go to nearest.
        var nearest = Host.SpawnEnemy(0f, -44f, 1000f);
        var further = Host.SpawnEnemy(0f, -34f, 1000f);
        host.hp = 0f;
        Host.Wait(0.05f);
        // A passed curse brings no burst, so nearest is untouched right after the handover and is
        // hurt only by later ticks.
        Assert.Equal(1000f, nearest.hp);
        Assert.Equal(1, Fight.Count("ZenlaniaCurseFx"));
        Host.Wait(0.5f);
        Assert.True(nearest.hp < 1000f);
        Assert.Equal(1000f, further.hp);
    }
}
