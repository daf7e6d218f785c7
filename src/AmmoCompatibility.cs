/*
 * When the other archery mod is loaded, prefixes two of its methods, found by reflection, through
 * Harmony. For variant ammo, the held-arrow visual is replaced by this mod's model and the other
 * mod's arrow recovery step is skipped; vanilla ammo runs that mod's code as before.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants
{
    internal static class AmmoCompatibility
    {
        internal const string BetterArcheryGuid = "ishid4.mods.betterarchery";

        internal static void Init(Harmony harmony)
        {
            PluginInfo found;
            if (!Chainloader.PluginInfos.TryGetValue(BetterArcheryGuid, out found)) return;
            Patch(harmony, found.Instance.GetType().Assembly);
        }

        /// <summary>
        /// Each method is patched only if it is found, so a missing type or method just turns off
        /// that part.
        /// </summary>
        internal static void Patch(Harmony harmony, Assembly assembly)
        {
            MethodInfo nocked = assembly.GetType("BetterArchery.NockedArrow")?.GetMethod("BuildVisual", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo recovery = assembly.GetType("BetterArchery.RetrieveArrows")?.GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (nocked != null) harmony.Patch(nocked, prefix: new HarmonyMethod(typeof(AmmoCompatibility), nameof(Nocked)));
            if (recovery != null) harmony.Patch(recovery, prefix: new HarmonyMethod(typeof(AmmoCompatibility), nameof(Recovery)));
            Plugin.Log.LogInfo("BetterArchery variant compatibility, static held visual " + (nocked != null) + ", recovery bypass " + (recovery != null) +
                ", aim and draw retained");
        }

        /// <summary>
        /// Returning false skips the patched builder and hands back a fresh root holding this mod's
        /// model, with the scatter model chosen by kind.
        /// </summary>
        private static bool Nocked(ItemDrop.ItemData __0, ref GameObject __result)
        {
            Items.AmmoKind kind = Items.KindOf(__0);
            if (kind == Items.AmmoKind.None) return true;
            __result = new GameObject("BA_NockedArrow");
            AmmoModels.Visual(__0.m_shared.m_attack.m_attackProjectile, kind == Items.AmmoKind.Scatter, true).transform.SetParent(__result.transform, false);
            return false;
        }

        /// <summary>
        /// For variant ammo, skips the other mod's Prefix and makes it return true, as if it had
        /// let the call continue.
        /// </summary>
        private static bool Recovery(ItemDrop.ItemData ammo, ref bool __result)
        {
            if (Items.KindOf(ammo) == Items.AmmoKind.None) return true;
            __result = true;
            return false;
        }
    }
}
