/*
 * Holds the fixed opacity, width and shape constants for piercing and scatter trails. It also
 * holds four switches for the scatter, piercing, energy and ballista trails, bound from the Trails
 * config section. Bind must run before the switches reflect the config, and until then each reads
 * true.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace AmmoVariants;

// Material-colored projectile trails. The ammo's own shot particles and tip
// effects are left alone, so every element keeps its native glow and FX.
internal static class AmmoTrailSettings
{
  internal const float PiercingOpacity = 0.455f;
  internal const float ScatterOpacity = 0.6f;
  internal const float PiercingWidth = 0.044f;
  internal const float ScatterWidth = 0.044f;
  internal const float ScatterTaper = 0.5f;
  internal const float ScatterHoldShare = 0.7f;
  internal const float ScatterLift = 0.85f;

  internal const float ScatterThickness = 1.5f;

  private static ConfigEntry<bool> scatter;
  private static ConfigEntry<bool> piercing;
  private static ConfigEntry<bool> energy;
  private static ConfigEntry<bool> ballista;

  /// <summary>
  /// The null-conditional default leaves each trail enabled when read before Bind has created its
  /// entry.
  /// </summary>
  internal static bool Scatter => scatter?.Value ?? true;
  internal static bool Piercing => piercing?.Value ?? true;
  internal static bool Energy => energy?.Value ?? true;
  internal static bool Ballista => ballista?.Value ?? true;

  /// <summary>
  /// Each entry defaults to true, and its description states that a change takes effect after a
  /// restart.
  /// </summary>
  internal static void Bind(ConfigFile config)
  {
    scatter = config.Bind("Trails", "Scatter", true,
      "Show this custom flight trail. Native elemental particles remain. Requires restart.");
    piercing = config.Bind("Trails", "Piercing", true,
      "Show this custom flight trail. Native elemental particles remain. Requires restart.");
    energy = config.Bind("Trails", "Energy", true,
      "Show this custom flight trail. Native elemental particles remain. Requires restart.");
    ballista = config.Bind("Trails", "Ballista", true,
      "Show material-colored trails on existing ballista bolts. Mechanics stay unchanged. Requires restart.");
  }
}
