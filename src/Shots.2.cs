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
    private static void Prefix(Projectile __instance)
    {
        Shots.BeforeUpdate(__instance);
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return Shots.TranspileUpdate(instructions);
    }
}
