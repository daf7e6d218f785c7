/*
 * Adjusts BetterArchery for variant ammo when that plugin is loaded. Init finds the plugin by GUID
 * and passes its assembly to Patch, which looks up two methods by reflection, adds a Harmony
 * prefix to each one it finds, and logs which were found. Both prefixes let normal ammo run the
 * original method; for variant ammo they set the result themselves and skip the original.
 */
using System.Reflection;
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
            BepInEx.PluginInfo ba;
            if (!Chainloader.PluginInfos.TryGetValue(BetterArcheryGuid, out ba)) return;
            Patch(harmony, ba.Instance.GetType().Assembly);
        }

        internal static void Patch(Harmony harmony, Assembly assembly)
        {
            var nocked = assembly.GetType("BetterArchery.NockedArrow")?.GetMethod("BuildVisual",
                BindingFlags.NonPublic | BindingFlags.Static);
            var recovery = assembly.GetType("BetterArchery.RetrieveArrows")?.GetMethod("Prefix",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (nocked != null) harmony.Patch(nocked, prefix: new HarmonyMethod(typeof(AmmoCompatibility), nameof(Nocked)));
            if (recovery != null) harmony.Patch(recovery, prefix: new HarmonyMethod(typeof(AmmoCompatibility), nameof(Recovery)));
            Plugin.Log.LogInfo($"BetterArchery variant compatibility, static held visual {nocked != null}, recovery bypass {recovery != null}, aim and draw retained");
        }

        /// <summary>
        /// Harmony binds __0 to the original method's first argument; returning false skips
        /// BuildVisual and hands back a holder object whose child is this mod's variant model.
        /// </summary>
        private static bool Nocked(ItemDrop.ItemData __0, ref GameObject __result)
        {
            var kind = Items.KindOf(__0);
            if (kind == Items.AmmoKind.Normal) return true;
            __result = new GameObject("BA_NockedArrow");
            AmmoModels.Visual(__0.m_shared.m_attack.m_attackProjectile,
                kind == Items.AmmoKind.Scatter, true).transform.SetParent(__result.transform, false);
            // Keep the native aim and draw; only the held visual and recovery
            // are replaced for variants.
            return false;
        }

        /// <summary>
        /// The parameter name ammo must match the original method's parameter for Harmony to bind
        /// it; variants get a true result without running the original.
        /// </summary>
        private static bool Recovery(ItemDrop.ItemData ammo, ref bool __result)
        {
            if (Items.KindOf(ammo) == Items.AmmoKind.Normal) return true;
            __result = true;
            return false;
        }
    }
}
