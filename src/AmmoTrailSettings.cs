/*
 * Holds the trail tuning constants and six on/off switches read from the Trails section of the
 * BepInEx config. Until Bind runs, each switch reads true through its null fallback.
 */
using BepInEx.Configuration;

namespace AmmoVariants;

internal static class AmmoTrailSettings
{
    /// <summary>
    /// Opacity, width and taper values for the trails; none of them is read in this file.
    /// </summary>
    internal const float PiercingOpacity = 0.455f;
    internal const float ScatterOpacity = 0.6f;
    internal const float PiercingWidth = 0.044f;
    internal const float ScatterWidth = 0.044f;
    internal const float ScatterTaper = 0.5f;

    internal const float ScatterHoldShare = 0.7f;
    internal const float ScatterLift = 0.85f;
    internal const float ScatterThickness = 1.5f;

    private static ConfigEntry<bool> scatter, piercing, energy, ballista, explosive,
        shaftHeat;
    /// <summary>
    /// The ?? true keeps every trail kind on if a property is read before Bind.
    /// </summary>
    internal static bool Scatter => scatter?.Value ?? true;
    internal static bool Piercing => piercing?.Value ?? true;
    internal static bool Energy => energy?.Value ?? true;
    internal static bool Ballista => ballista?.Value ?? true;
    internal static bool Explosive => explosive?.Value ?? true;
    internal static bool ShaftHeat => shaftHeat?.Value ?? true;

    /// <summary>
    /// Binds each entry with a default of true; the descriptions tell players that changes take
    /// effect after a restart.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        scatter = config.Bind("Trails", "Scatter", true, "Show this custom flight trail. Native elemental particles remain. Requires restart.");
        piercing = config.Bind("Trails", "Piercing", true, "Show this custom flight trail. Native elemental particles remain. Requires restart.");
        energy = config.Bind("Trails", "Energy", true, "Show this custom flight trail. Native elemental particles remain. Requires restart.");
        ballista = config.Bind("Trails", "Ballista", true, "Show material-colored trails on existing ballista bolts. Mechanics stay unchanged. Requires restart.");
        explosive = config.Bind("Trails", "Explosive", true, "Show the flames on explosive arrows and bolts. Requires restart.");
        shaftHeat = config.Bind("Trails", "ShaftHeat", true, "Show the red-hot head and charge area, the black char and the soot fading into the shaft on early and plains explosive arrows and bolts. Requires restart.");
    }
}
