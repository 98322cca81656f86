// Stand-in for the game's own types (Assets.Scripts.*), which only the game's install holds: the player,
// its renderer and health, enemies and their manager, weapons and the game's normal attack, and damage.
// The methods the plug-in hooks are kept from inlining so that Harmony's patches are always reached.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Game.Combat;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu.Shop;
using UnityEngine;

namespace Assets.Scripts.Actors
{
    public enum PlayerCharacter { }
}

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance;
        public PlayerCharacter character;
        public PlayerRenderer playerRenderer;
        private void Awake() => Instance = this;
    }

    public class PlayerRenderer : MonoBehaviour
    {
        public Animator animator;
        public GameObject rendererObject;
        public void ForceRotation(Vector3 direction) => rendererObject.transform.rotation = Quaternion.LookRotation(direction);
    }

    public class PlayerHealth : MonoBehaviour
    {
        public float hp = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(Enemy enemy, float damage) => hp -= damage;

        /// <summary>A hit that an enemy deals from outside its own body, such as a projectile.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerExternal(Enemy enemy, float damage) => hp -= damage;
    }
}

namespace Assets.Scripts.Actors.Enemies
{
    public class Enemy : MonoBehaviour
    {
        public uint id;
        public float maxHp, hp;
        public CapsuleCollider collider;
        public bool isBoss, isStageBoss;

        public bool IsDeadOrDyingNextFrame() => hp <= 0f;
        public bool IsBoss() => isBoss;
        public bool IsStageBoss() => isStageBoss;
        public void DamageFromPlayerWeapon(DamageContainer dc) => hp -= dc.damage;
        public void DamageFromPlayerOther(DamageContainer dc) => hp -= dc.damage;
    }

    public static class EnemyTargeting
    {
        /// <summary>The nearest enemy between minRange and range, skipping exclude, and the dying
        /// unless includeDying; else null.</summary>
        public static Enemy GetEnemy(Vector3 position, float range, float minRange, bool includeDying, Enemy exclude)
        {
            Enemy best = null;
            float bestDistance = range;
            foreach (Enemy e in EnemyManager.Instance.enemies.Values)
            {
                if (e == null || e == exclude || (!includeDying && e.IsDeadOrDyingNextFrame())) continue;
                float d = Vector3.Distance(position, e.transform.position);
                if (d >= minRange && d <= bestDistance) { best = e; bestDistance = d; }
            }
            return best;
        }
    }
}

namespace Assets.Scripts.Managers
{
    public class EnemyManager : MonoBehaviour
    {
        public static EnemyManager Instance;
        public readonly Dictionary<uint, Enemy> enemies = new();
        private void Awake() => Instance = this;
    }
}

namespace Assets.Scripts.Game.Combat
{
    public enum EDamageEffect { None, Burn }

    public class DamageContainer
    {
        public float damage, knockback;
        public Vector3 direction;
        public string source;
        public EDamageEffect damageEffect;
    }

    public static class DamageUtility
    {
        public static DamageContainer GetPlayerDamage(float damage, float knockback, Vector3 direction, Enemy enemy, string source) =>
            new() { damage = damage, knockback = knockback, direction = direction, source = source };
    }
}

namespace Assets.Scripts.Menu.Shop
{
    public enum EStat { DamageBase, KnockbackBase, AttackAreaWidth }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    internal static class Imported { }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Bullets
{
    internal static class Imported { }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons.Stats
{
    public class WeaponData
    {
        public Weapons eWeapon;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons
{
    public enum Weapons { }

    public class WeaponBase
    {
        public WeaponData weaponData;
        public float cooldown;
        public readonly Dictionary<EStat, float> stats = new();
        public float usedWeaponAtTime;

        public float GetCooldown() => cooldown;
        public float GetValue(EStat stat) => stats.TryGetValue(stat, out float value) ? value : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            usedWeaponAtTime = Time.time;
            WeaponUtility.WeaponAttack(this);
        }
    }

    public static class WeaponUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WeaponAttack(WeaponBase weapon) => new GameObject("WeaponAttack").AddComponent<WeaponAttack>().SetAttack(weapon);
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons.Attacks
{
    /// <summary>The game's normal attack: an object of its own that carries the weapon's attack.</summary>
    public class WeaponAttack : MonoBehaviour
    {
        public WeaponBase weaponBase;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttack(WeaponBase weaponBase) => this.weaponBase = weaponBase;
    }
}
