/*
 * ShotState groups mutable fields and has no logic of its own. A Harmony patch on
 * Projectile.FixedUpdate either hands the step to a YonduFlight component or calls
 * Shots.BeforeUpdate before the native update, whose body Shots.TranspileUpdate rewrites.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants;

internal sealed class ShotState
{
    internal Items.AmmoKind Kind;
    internal bool Pierce;
    internal Vector3 Origin;
    internal int Passed;
    internal bool NewHit;
    internal readonly HashSet<Character> Creatures = new HashSet<Character>();
    internal HitData.DamageTypes BaseDamage;
    internal ExplosiveTier Tier;
    internal bool Bolt;
    internal Character Owner;
    internal ItemDrop.ItemData Ammo;
    internal HitData.DamageTypes BlastDamage;
    internal bool Stuck;
    internal bool Dud;
    internal bool Exploded;
    internal float Fuse;
    internal Vector3 LastPosition;
}

[HarmonyPatch(typeof(Projectile), "FixedUpdate")]
internal static class ProjectileUpdatePatch
{
    private static bool Prefix(Projectile __instance)
    {
        // A Yondu round flies by its own steps in place of the native ones.
        var yondu = __instance.GetComponent<YonduFlight>();
        // Returning false makes Harmony skip the native FixedUpdate, so neither Shots.BeforeUpdate
        // nor the rewritten body runs for such a projectile.
        if (yondu != null) { yondu.Tick(); return false; }
        Shots.BeforeUpdate(__instance);
        return true;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return Shots.TranspileUpdate(instructions);
    }
}
