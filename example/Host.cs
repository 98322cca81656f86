// The example host: it does what the BepInEx IL2CPP mod loader and the game do around the plug-in,
// on the stand-ins in stubs/, and no more.
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu.Shop;
using UnityEngine;

namespace Zenlania.Example;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    /// <summary>As the mod loader does: construct the plug-in and call Load.</summary>
    public static Plugin LoadPlugin()
    {
        var plugin = new Plugin();
        plugin.Load();
        return plugin;
    }

    /// <summary>The player at the origin facing +z, as the given character, with its rider's renderer
    /// and animator and its health; and the level's enemy manager.</summary>
    public static PlayerHealth SpawnPlayer(PlayerCharacter character)
    {
        MyPlayer player = new GameObject("Player").AddComponent<MyPlayer>();
        player.character = character;
        var rider = new GameObject("Rider");
        rider.transform.SetParent(player.transform, false);
        player.playerRenderer = player.gameObject.AddComponent<PlayerRenderer>();
        player.playerRenderer.rendererObject = rider;
        player.playerRenderer.animator = rider.AddComponent<Animator>();
        player.playerRenderer.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "GutsRider" };
        new GameObject("EnemyManager").AddComponent<EnemyManager>();
        return player.gameObject.AddComponent<PlayerHealth>();
    }

    public static WeaponBase Weapon(Weapons id, float damage, float knockback, float size, float cooldown)
    {
        var weapon = new WeaponBase { weaponData = new WeaponData { eWeapon = id }, cooldown = cooldown };
        weapon.stats[EStat.DamageBase] = damage;
        weapon.stats[EStat.KnockbackBase] = knockback;
        weapon.stats[EStat.AttackAreaWidth] = size;
        return weapon;
    }

    public static Enemy SpawnEnemy(float x, float z, float hp, bool boss = false, float y = 0f)
    {
        uint id = (uint)EnemyManager.Instance.enemies.Count + 1;
        var go = new GameObject("Enemy " + id);
        go.transform.position = new Vector3(x, y, z);
        Enemy enemy = go.AddComponent<Enemy>();
        enemy.id = id;
        enemy.maxHp = enemy.hp = hp;
        enemy.isBoss = boss;
        enemy.collider = go.AddComponent<CapsuleCollider>();
        EnemyManager.Instance.enemies[id] = enemy;
        return enemy;
    }

    /// <summary>Seconds of play at 60 frames a second.</summary>
    public static void Wait(float seconds)
    {
        for (int i = (int)System.MathF.Round(seconds / FrameTime); i > 0; i--) PlayerLoop.Step(FrameTime);
    }
}
