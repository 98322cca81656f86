/*
 * Pins down the single rules the jobs rest on: which hooks turn an attack into a slam, how the
 * slam's speed is clamped and its times scaled, the edges of the impact circle and the slice box,
 * and when a curse starts, refreshes, ticks, spreads or is dropped. Enemies sit just inside and
 * just outside each edge, and time is advanced to just before and just after each event.
 */
using System.Linq;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using UnityEngine;
using Xunit;
using Zenlania;
using Zenlania.Example;

namespace Tests;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests
{
    private static int Orbs => Fight.Count("ZenlaniaCurseFx");
    /// <summary>
    /// Turns an absolute time into a wait from now, so the checks can be written against the slam's
    /// start.
    /// </summary>
    private static void WaitUntil(float time) => Host.Wait(time - Time.time);

    [Fact]
    public void GravefangWeaponAttackHook_SlamsInsteadOfTheGamesAttack()
    {
        Fight.NewScene();
        // Calls the static hook without Use, so this hook alone has to start the slam.
        WeaponUtility.WeaponAttack(Fight.Gravefang());
        Assert.Equal(new[] { "slam" }, Fight.Animator.triggers);
        Assert.Equal(0, Fight.Count("WeaponAttack"));
    }

    [Fact]
    public void GravefangSetAttackHook_SlamsAndSwitchesTheAttackObjectOff()
    {
        Fight.NewScene();
        WeaponAttack attack = new GameObject("WeaponAttack").AddComponent<WeaponAttack>();
        attack.SetAttack(Fight.Gravefang());
        Assert.Equal(new[] { "slam" }, Fight.Animator.triggers);
        Assert.False(attack.gameObject.activeSelf);
        Assert.Null(attack.weaponBase);
    }

    [Fact]
    public void OrdinaryWeapon_KeepsTheGamesAttack()
    {
        Fight.NewScene();
        WeaponBase sword = Host.Weapon(default, 10f, 1f, 1f, 1f);
        sword.Use();
        Assert.Empty(Fight.Animator.triggers);
        WeaponAttack attack = Object.FindObjectsOfType<WeaponAttack>().Single();
        Assert.Same(sword, attack.weaponBase);
        Assert.True(attack.gameObject.activeSelf);
    }

    [Theory]
    [InlineData(0.5f)] // 1.867 / 0.5 is clamped to 3
    [InlineData(2.5f)] // 1.867 / 2.5 is clamped to 1
    public void Slam_SpeedIsClampedAndTimesAreDividedByIt_NewSlamRefusedWhilePending(float cooldown)
    {
        Fight.NewScene();
        Enemy enemy = Host.SpawnEnemy(0f, 4f, 1000f);
        WeaponBase gravefang = Fight.Gravefang(cooldown);
        float speed = Fight.Speed(cooldown), start = Time.time;
        gravefang.Use();
        Assert.Equal(speed, Fight.Animator.speed);
        WaitUntil(start + Plugin.ImpactTime.Value / speed - 0.03f);
        // A use before the impact is refused, with no second trigger and no early damage.
        gravefang.Use();
        Assert.Single(Fight.Animator.triggers);
        Assert.Equal(1000f, enemy.hp);
        WaitUntil(start + Plugin.ImpactTime.Value / speed + 0.03f);
        Assert.Equal(1000f - Fight.Damage, enemy.hp);
        gravefang.Use();
        Assert.Single(Fight.Animator.triggers);
        WaitUntil(start + Plugin.SliceTime.Value / speed - 0.03f);
        Assert.Equal(1000f - Fight.Damage, enemy.hp);
        WaitUntil(start + Plugin.SliceTime.Value / speed + 0.03f);
        // The enemy at z 4 lies in both the circle and the box, so it has taken Damage × (1 +
        // SliceDamage), three times the weapon damage with SliceDamage at 2.
        Assert.Equal(1000f - Fight.Damage * (1f + Plugin.SliceDamage.Value), enemy.hp);
        WaitUntil(start + 1.8666667f / speed - 0.03f);
        Assert.Equal(speed, Fight.Animator.speed);
        // The slam ends 1.8666667 s divided by speed after its start, and the animator's speed
        // then goes back to 1.
        WaitUntil(start + 1.8666667f / speed + 0.03f);
        Assert.Equal(1f, Fight.Animator.speed);
    }

    [Fact]
    public void SlamImpact_AddsColliderRadiusAndHalvesTheHeightGap()
    {
        Fight.NewScene();
        // The circle's centre is 1.2 ahead on +z, its radius 7; colliders are 0.5.
        Enemy[] enemies =
        {
            Host.SpawnEnemy(0f, 8.65f, 1000f), Host.SpawnEnemy(0f, 8.75f, 1000f),
            Host.SpawnEnemy(0f, 1.2f, 1000f, y: 14.9f), Host.SpawnEnemy(0f, 1.2f, 1000f, y: 15.1f),
        };
        Fight.Gravefang().Use();
        Host.Wait(Plugin.ImpactTime.Value / Fight.Speed(1.3f) + 0.05f);
        // Flat: 8.65 − 1.2 = 7.45 is within 7 + 0.5, but 8.75 − 1.2 = 7.55 is not. Height: half of
        // 14.9 is 7.45, which is inside, and half of 15.1 is 7.55, which is outside.
        Assert.Equal(new[] { true, false, true, false }, enemies.Select(e => e.hp < 1000f));
    }

    [Fact]
    public void Slice_BoxRunsFromHalfBehindToRangeAheadAndWidthPlusColliderToEachSide()
    {
        Fight.NewScene();
        Host.SpawnEnemy(0f, 0.3f, 1000f); // the nearest, so the aim stays on +z
        Enemy[] enemies =
        {
            Host.SpawnEnemy(0f, -0.45f, 1000f), Host.SpawnEnemy(0f, 13.9f, 1000f), Host.SpawnEnemy(1.75f, 10f, 1000f),
            Host.SpawnEnemy(0f, -0.55f, 1000f), Host.SpawnEnemy(0f, 14.6f, 1000f), Host.SpawnEnemy(1.85f, 10f, 1000f),
        };
        Fight.Gravefang().Use();
        Host.Wait(Plugin.SliceTime.Value / Fight.Speed(1.3f) - 0.05f);
        float[] before = enemies.Select(e => e.hp).ToArray();
        Host.Wait(0.1f);
        float slice = Fight.Damage * Plugin.SliceDamage.Value;
        // The first three sit just inside the back, front and side edges and the last three just
        // outside them, so those edges lie between −0.45 and −0.55, 13.9 and 14.6, and 1.75 and
        // 1.85.
        Assert.Equal(new[] { slice, slice, slice, 0f, 0f, 0f }, enemies.Select((e, i) => before[i] - e.hp));
    }

    [Fact]
    public void NoCurse_ForAnotherCharacterOrANullOrDeadAttacker()
    {
        // The player starts as a default character, not the plug-in's, so this first hit curses
        // nobody.
        PlayerHealth health = Fight.NewScene(default);
        Enemy enemy = Host.SpawnEnemy(0f, -40f, 1000f);
        Enemy dead = Host.SpawnEnemy(0f, -50f, 0f);
        health.DamagePlayer(enemy, 5f);
        Assert.Equal(0, Orbs);
        MyPlayer.Instance.character = (PlayerCharacter)Plugin.UID;
        health.DamagePlayer(null, 5f);
        health.DamagePlayer(dead, 5f);
        Assert.Equal(85f, health.hp);
        Assert.Equal(0, Orbs);
        Host.Wait(1f);
        Assert.Equal(1000f, enemy.hp);
        health.DamagePlayer(enemy, 5f);
        Assert.Equal(1, Orbs);
    }

    [Fact]
    public void Curse_ReHitRefreshesWithoutSecondOrb_RunsOutAfterDurationWithoutSpreading()
    {
        PlayerHealth health = Fight.NewScene();
        // Hit points are high enough that the curse ends by time, not by the enemy dying.
        Enemy enemy = Host.SpawnEnemy(0f, -40f, 100000f);
        Enemy neighbour = Host.SpawnEnemy(0f, -42f, 1000f);
        health.DamagePlayer(enemy, 5f);
        Host.Wait(4f);
        health.DamagePlayer(enemy, 5f);
        Assert.Equal(1, Orbs);
        Host.Wait(Plugin.CurseDuration.Value - 0.2f);
        Assert.Equal(1, Orbs);
        Host.Wait(0.4f);
        // The orb goes between 0.2 s before and 0.2 s after CurseDuration counted from the re-hit
        // at 4 s, well past the first hit's end, so the re-hit restarted the duration.
        Assert.Equal(0, Orbs);
        float hp = enemy.hp;
        Host.Wait(1f);
        Assert.Equal(hp, enemy.hp);
        // A curse that runs out is not passed on, even to an enemy only 2 away.
        Assert.Equal(1000f, neighbour.hp);
    }

    [Fact]
    public void CurseTick_BossesTakeATenthOfTheMaxHpShare()
    {
        PlayerHealth health = Fight.NewScene();
        Fight.LandSlam();
        Enemy boss = Host.SpawnEnemy(0f, -40f, 1000f, boss: true);
        Enemy stageBoss = Host.SpawnEnemy(0f, -60f, 1000f);
        stageBoss.isStageBoss = true;
        health.DamagePlayer(boss, 5f);
        health.DamagePlayer(stageBoss, 5f);
        float afterBurst = 1000f - Fight.Damage * Plugin.CurseBurstDamage.Value;
        Host.Wait(0.6f);
        // The 0.6 s wait holds one tick, and Tick's 0.1 scales it to a boss's share.
        Assert.Equal(afterBurst - Fight.Tick(boss, 0.1f), boss.hp, 3);
        Assert.Equal(afterBurst - Fight.Tick(stageBoss, 0.1f), stageBoss.hp, 3);
    }

    [Fact]
    public void Spread_SkipsCursedEnemiesAndNeedsLessThanSpreadRange()
    {
        PlayerHealth health = Fight.NewScene();
        Enemy first = Host.SpawnEnemy(0f, -40f, 1000f);
        Enemy cursed = Host.SpawnEnemy(0f, -43f, 1000f);
        Enemy second = Host.SpawnEnemy(0f, -45f, 1000f);
        Enemy atRange = Host.SpawnEnemy(Plugin.CurseSpreadRange.Value, -45f, 1000f); // 8.6 from the first
        health.DamagePlayer(first, 5f);
        health.DamagePlayer(cursed, 5f);
        // cursed is nearer (3 away) but already cursed, so the curse passes to second, 5 away, and
        // the count stays at 2.
        first.hp = 0f;
        Host.Wait(0.6f);
        Assert.Equal(2, Orbs);
        Assert.True(second.hp < 1000f);
        second.hp = 0f;
        Host.Wait(1f);
        Assert.Equal(1, Orbs);
        // atRange is exactly CurseSpreadRange from second and the spread needs strictly less, so
        // second's death passes nothing on.
        Assert.Equal(1000f, atRange.hp);
    }

    [Fact]
    public void Spread_IsOffAtRangeZero()
    {
        PlayerHealth health = Fight.NewScene();
        Enemy host = Host.SpawnEnemy(0f, -40f, 1000f);
        Enemy neighbour = Host.SpawnEnemy(0f, -41f, 1000f);
        health.DamagePlayer(host, 5f);
        float range = Plugin.CurseSpreadRange.Value;
        // Zero turns spreading off; the finally puts the shared setting back so that other tests
        // keep the configured range.
        Plugin.CurseSpreadRange.Value = 0f;
        try
        {
            host.hp = 0f;
            Host.Wait(1f);
        }
        finally { Plugin.CurseSpreadRange.Value = range; }
        Assert.Equal(0, Orbs);
        Assert.Equal(1000f, neighbour.hp);
    }

    [Fact]
    public void WithoutPlayer_CursesAndOrbsAreDropped()
    {
        PlayerHealth health = Fight.NewScene();
        Enemy enemy = Host.SpawnEnemy(0f, -40f, 1000f);
        health.DamagePlayer(enemy, 5f);
        MyPlayer player = MyPlayer.Instance;
        // Clearing the player instance drops the curse and its orb within one short wait; putting
        // the player back does not bring them back, so no ticks follow.
        MyPlayer.Instance = null;
        Host.Wait(0.1f);
        Assert.Equal(0, Orbs);
        MyPlayer.Instance = player;
        float hp = enemy.hp;
        Host.Wait(1f);
        Assert.Equal(hp, enemy.hp);
    }
}
