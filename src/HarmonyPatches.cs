/*
 * Hooks the game's attack, projectile, area-damage and tooltip methods and hands each call to
 * Shots, YonduFlight, AmmoBallistaTrail or Explosive. FireProjectileBurst is bracketed by
 * Shots.BeginBurst and Shots.EndBurst. The Projectile.Setup postfix reads Shots.BurstAttack and
 * Shots.BurstDraw, so it uses whatever Shots holds for the burst that is running.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants
{
    [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
    internal static class AttackProjectileTriggerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Shots.TranspileRelease(instructions);
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class AttackFireBurstPatch
    {
        private static void Prefix(Attack __instance)
        {
            Shots.BeginBurst(__instance);
        }

        private static void Postfix()
        {
            Shots.EndBurst();
        }

        /// <summary>
        /// Harmony runs a finalizer after the postfix on a normal return and also when the method
        /// throws. EndBurst is therefore reached twice on success and once on an exception, so it
        /// has to stay harmless on a second call.
        /// </summary>
        private static void Finalizer()
        {
            Shots.EndBurst();
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Shots.TranspileBurst(instructions);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    [HarmonyAfter("example.mods.betterarchery")]
    [HarmonyPriority(Priority.Last)]
    internal static class AttackSpawnPointPatch
    {
        /// <summary>
        /// __0 and __1 bind the first two arguments by position, and the ref on __1 lets AimEnergy
        /// replace the second one. HarmonyAfter and Priority.Last place this postfix behind other
        /// patches, so its value is the one left.
        /// </summary>
        private static void Postfix(Attack __instance, Vector3 __0, ref Vector3 __1)
        {
            Shots.AimEnergy(__instance, __0, ref __1);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [HarmonyAfter(Shots.BsmGuid)]
    [HarmonyPriority(Priority.Last)]
    internal static class ProjectileSetupPatch
    {
        /// <summary>
        /// Ordered after the patch registered under Shots.BsmGuid and at last priority, so it sees
        /// the projectile after those patches have set it up.
        /// </summary>
        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, ItemDrop.ItemData ammo, ItemDrop.ItemData item)
        {
            Shots.OnSetup(__instance, ammo, item);
            AmmoBallistaTrail.Attach(__instance, ammo);
            // A Yondu round claims the booking its burst's attack made in UseAmmo.
            __instance.GetComponent<YonduFlight>()?.Begin(owner as Player, Shots.BurstAttack, velocity, Shots.BurstDraw);
        }
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class AttackUseAmmoPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            return YonduFlight.GuardAmmo(instructions, generator);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    internal static class ProjectileHitPatch
    {
        // A false return from a Harmony prefix skips the original OnHit; the same value is handed
        // to the postfix through __state.
        private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, out bool __state)
        {
            __state = Shots.BeforeHit(__instance, collider, hitPoint, water);
            return __state;
        }

        // Harmony still runs postfixes when a prefix skipped the original, so the __state check
        // limits AfterHit to hits that OnHit went on to process.
        private static void Postfix(Projectile __instance, Collider collider, bool __state)
        {
            if (__state) Shots.AfterHit(__instance, collider);
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    internal static class AoeHitPatch
    {
        private static bool Prefix(Aoe __instance, Collider collider)
        {
            // A false result skips Aoe.OnHit for this collider.
            return Explosive.AllowHit(__instance, collider);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) })]
    internal static class ItemTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            __result = Shots.Tooltip(item, qualityLevel, worldLevel, __result);
        }
    }
}
