/*
 * A BepInEx IL2CPP plugin that swaps Gravefang's normal attack for a somersault slam and curses
 * enemies that hurt the Guts character. Load binds the tuning settings, adds the ZenlaniaRunner
 * component and applies the Harmony patches in Patches. Three prefixes cover the weapon's attack
 * paths; each one hands the weapon to ZenlaniaRunner.Instance.StartSlam and skips the game's own
 * code. Two postfixes on the player-damage methods pass the damaging enemy to
 * ZenlaniaRunner.Instance.Curse when the active character is this one. If a patch throws, it logs
 * the error and lets the original game code run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Bullets;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Stats;

namespace Zenlania
{
    /// <summary>
    /// Guid is both the BepInEx plugin id and the Harmony id. The soft dependency makes BepInEx
    /// load CustomCharacterLoader first when it is installed, without requiring it.
    /// </summary>
    [BepInPlugin(Guid, "Guts Character", "1.8.0")]
    [BepInDependency("CustomCharacterLoader", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "zenlania.character";
        /// <summary>
        /// One numeric id, cast to PlayerCharacter in IsZenlania and to Weapons in IsGravefang,
        /// marks both the character and its weapon.
        /// </summary>
        public const uint UID = 1477013666u;
        internal static ManualLogSource L;

        internal static ConfigEntry<float> SlamRadius;
        internal static ConfigEntry<float> ImpactTime;
        internal static ConfigEntry<float> CurseDuration;
        internal static ConfigEntry<float> CurseBurstDamage;
        internal static ConfigEntry<float> CurseTickDamage;
        internal static ConfigEntry<float> CurseMaxHpPercent;
        internal static ConfigEntry<float> CurseSpreadRange;
        internal static ConfigEntry<float> ImpactOffset;
        internal static ConfigEntry<float> TargetRange;
        internal static ConfigEntry<float> SliceTime;
        internal static ConfigEntry<float> SliceRange;
        internal static ConfigEntry<float> SliceWidth;
        internal static ConfigEntry<float> SliceDamage;

        public override void Load()
        {
            // The logger is set first so that every catch block in Patches has a logger to write
            // to.
            L = Log;
            SlamRadius = Config.Bind("Gravefang", "ImpactAoeRadius", 7f, "Radius of the somersault impact AoE (scaled by weapon Size).");
            ImpactOffset = Config.Bind("Gravefang", "ImpactForwardOffset", 1.2f, "How far in front of you the impact AoE is centred (scaled by Size).");
            ImpactTime = Config.Bind("Gravefang", "ImpactTime", 0.77f, "Seconds after the somersault starts that the blade lands.");
            TargetRange = Config.Bind("Gravefang", "TargetRange", 30f, "Range of the auto-targeting used to aim the somersault and the slice.");
            SliceTime = Config.Bind("Gravefang", "SliceTime", 1.2f, "Seconds after the somersault starts that the follow-up vertical slice lands.");
            SliceRange = Config.Bind("Gravefang", "SliceRange", 14f, "Length of the vertical slice wave (scaled by Size).");
            SliceWidth = Config.Bind("Gravefang", "SliceWidth", 1.3f, "Half-width of the vertical slice wave (scaled by Size).");
            SliceDamage = Config.Bind("Gravefang", "SliceDamageMultiplier", 1.6f, "Slice damage x Gravefang damage.");
            CurseDuration = Config.Bind("Cursed", "Duration", 6f, "How long an enemy stays Cursed (seconds). Re-hits refresh it.");
            CurseBurstDamage = Config.Bind("Cursed", "BurstDamageMultiplier", 1.5f, "Instant damage when cursed, x Gravefang damage.");
            CurseTickDamage = Config.Bind("Cursed", "TickDamageMultiplier", 0.30f, "Damage every 0.5s while cursed, x Gravefang damage.");
            CurseMaxHpPercent = Config.Bind("Cursed", "TickMaxHpPercent", 0.02f, "Extra tick damage as a fraction of the enemy's max HP (bosses get 1/10).");
            CurseSpreadRange = Config.Bind("Cursed", "SpreadRange", 7f, "When a cursed enemy dies the curse jumps to the nearest enemy in this range (0 = off).");
            // Config entries are bound before the runner is added and the patches go live, so the
            // static entries are set before any hooked code can run.
            AddComponent<ZenlaniaRunner>();
            // PatchAll with a type applies only the Harmony attributes on Patches, not those on
            // other classes in the assembly.
            new Harmony(Guid).PatchAll(typeof(Patches));
            L.LogInfo("Guts loaded: somersault slam + CURSED ready.");
        }

        /// <summary>
        /// Returns false while no MyPlayer instance exists, such as outside a run.
        /// </summary>
        internal static bool IsZenlania()
        {
            var p = MyPlayer.Instance;
            return p != null && p.character == (PlayerCharacter)UID;
        }
    }

    /// <summary>
    /// Gravefang: the weapon's normal attack is replaced by a somersault slam
    /// with the giant blade.
    /// </summary>
    internal static class Patches
    {
        private static bool _logged;
        private static bool IsGravefang(WeaponBase w)
        {
            // A null weapon or null weaponData gives false, so the hooks let the game handle it.
            var wd = w?.weaponData;
            return wd != null && wd.eWeapon == (Weapons)Plugin.UID;
        }

        [HarmonyPatch(typeof(WeaponUtility), nameof(WeaponUtility.WeaponAttack))]
        [HarmonyPrefix]
        private static bool WeaponAttackPrefix(WeaponBase weapon)
        {
            try
            {
                if (!IsGravefang(weapon)) return true;
                // The flag limits this message to the first interception in each session.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.L.LogInfo("Gravefang attack intercepted -> somersault slam");
                }
                // If no runner instance exists, nothing starts, but the original attack is still
                // skipped because false is returned.
                ZenlaniaRunner.Instance?.StartSlam(weapon);
                // In a Harmony prefix, false skips the original WeaponAttack and true lets it run.
                return false;
            }
            catch (Exception e)
            {
                Plugin.L.LogError("WeaponAttack: " + e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WeaponAttack), nameof(WeaponAttack.SetAttack))]
        [HarmonyPrefix]
        private static bool SetAttackPrefix(WeaponAttack __instance, WeaponBase weaponBase)
        {
            try
            {
                // This hook catches Gravefang attacks that reach SetAttack without passing through
                // the WeaponUtility.WeaponAttack prefix.
                if (!IsGravefang(weaponBase)) return true;
                Plugin.L.LogWarning("Gravefang SetAttack reached (WeaponAttack hook missed) - slamming instead");
                ZenlaniaRunner.Instance?.StartSlam(weaponBase);
                __instance.gameObject.SetActive(false); // no mod bullet spawned
                return false;
            }
            catch (Exception e)
            {
                Plugin.L.LogError("SetAttack: " + e);
                return true;
            }
        }

        [HarmonyPatch(typeof(WeaponBase), "Use")]
        [HarmonyPrefix]
        private static bool WeaponUse(WeaponBase __instance)
        {
            try
            {
                if (!IsGravefang(__instance)) return true;
                ZenlaniaRunner.Instance?.StartSlam(__instance);
                // The usage time is still recorded even though the original Use body is skipped.
                __instance.usedWeaponAtTime = Time.time; // stamp, no attack event
                return false;
            }
            catch (Exception e)
            {
                Plugin.L.LogError("WeaponUse: " + e);
                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.DamagePlayer))]
        [HarmonyPostfix]
        private static void DamagePlayer(Enemy enemy)
        {
            try
            {
                // As a postfix this runs after the damage code. A null enemy, which is damage with
                // no enemy source, applies no curse.
                if (enemy != null && Plugin.IsZenlania())
                    ZenlaniaRunner.Instance?.Curse(enemy, true);
            }
            catch (Exception e) { Plugin.L.LogError("DamagePlayer: " + e); }
        }

        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.DamagePlayerExternal))]
        [HarmonyPostfix]
        private static void DamagePlayerExternal(Enemy enemy)
        {
            try
            {
                // Same rule as the DamagePlayer postfix, applied to the external damage path.
                if (enemy != null && Plugin.IsZenlania())
                    ZenlaniaRunner.Instance?.Curse(enemy, true);
            }
            catch (Exception e) { Plugin.L.LogError("DamagePlayerExternal: " + e); }
        }
    }
}
