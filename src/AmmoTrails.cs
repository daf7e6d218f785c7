/*
 * Holds the settings and per-shot state for coloured trails drawn behind variant ammunition.
 * AmmoTrailSettings.Bind must run against a config file before any of its entries is read, because
 * every field stays null until then. AmmoTrailVariant names the ammo kinds a trail can belong to.
 * Each AmmoTrail ties one projectile to its list of control points and to the GameObject and mesh
 * that draw them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AmmoVariants
{
    /// <summary>
    /// The five members line up by name with the five Enable flags in AmmoTrailSettings.
    /// </summary>
    internal enum AmmoTrailVariant { None, Scatter, Pierce, Energy, Explosive }

    /// <summary>
    /// Every entry goes into the one "Trail Effects" section, and none carries the admin-only
    /// attribute used for the ammo settings, so each player keeps their own trail look.
    /// </summary>
    internal static class AmmoTrailSettings
    {
        public static ConfigEntry<bool> EnableNoneTrails;
        public static ConfigEntry<bool> EnableScatterTrail;
        public static ConfigEntry<bool> EnablePierceTrail;
        public static ConfigEntry<bool> EnableEnergyTrail;
        public static ConfigEntry<bool> EnableExplosiveTrail;
        public static ConfigEntry<float> TrailLifetime;
        public static ConfigEntry<float> TrailHeadSpacing;
        public static ConfigEntry<float> TrailWidth;
        public static ConfigEntry<float> DefaultTrailAlpha;
        public static ConfigEntry<Color> DefaultTrailColour;
        public static ConfigEntry<float> ScatterTrailAlpha;
        public static ConfigEntry<Color> ScatterTrailColour;
        public static ConfigEntry<float> PierceTrailAlpha;
        public static ConfigEntry<Color> PierceTrailColour;
        public static ConfigEntry<float> EnergyTrailAlpha;
        public static ConfigEntry<Color> EnergyTrailColour;
        public static ConfigEntry<float> ExplosiveTrailAlpha;
        public static ConfigEntry<Color> ExplosiveTrailColour;

        public static void Bind(ConfigFile c)
        {
            // Only pierce, energy and explosive trails default to on, so ordinary and scatter
            // shots start without a trail.
            EnableNoneTrails = c.Bind("Trail Effects", "EnableNoneTrails", false, "Add trails to null variant");
            EnableScatterTrail = c.Bind("Trail Effects", "EnableScatterTrail", false, "Add trails to scatter variant");
            EnablePierceTrail = c.Bind("Trail Effects", "EnablePierceTrail", true, "Add trails to pierce variant");
            EnableEnergyTrail = c.Bind("Trail Effects", "EnableEnergyTrail", true, "Add trails to energy variant");
            EnableExplosiveTrail = c.Bind("Trail Effects", "EnableExplosiveTrail", true, "Add trails to explosive variants, early, plains and late");
            // AcceptableValueRange clamps these, so a hand-edited value outside the range is
            // pulled back into it when set, for example a Lifetime of 5 becomes 3 seconds.
            TrailLifetime = c.Bind("Trail Effects", "Lifetime", 0.62f, new ConfigDescription("Head lifetime in seconds", new AcceptableValueRange<float>(0.05f, 3.0f)));
            TrailHeadSpacing = c.Bind("Trail Effects", "HeadSpacing", 0.35f, new ConfigDescription("Distance between noodle control points.", new AcceptableValueRange<float>(0.02f, 1.5f)));
            TrailWidth = c.Bind("Trail Effects", "Width", 0.18f, new ConfigDescription("Base head thickness in metres.", new AcceptableValueRange<float>(0.03f, 0.8f)));
            // Each variant has a separate alpha entry beside its colour, and the colour defaults
            // carry their own alpha component. The two agree at 0.18 for default, scatter and
            // pierce, but differ for energy (0.4 against 0.55) and explosive (0.5 against 0.8).
            DefaultTrailAlpha = c.Bind("Trail Effects", "DefaultTrailAlpha", 0.18f, new ConfigDescription("Trail visibility", new AcceptableValueRange<float>(0.0f, 1.0f)));
            // Colour entries have no value range, so any colour the file parses is accepted.
            DefaultTrailColour = c.Bind("Trail Effects", "DefaultTrailColour", new Color(0.8f, 0.4f, 0.1f, 0.18f), "Default orange trail");
            ScatterTrailAlpha = c.Bind("Trail Effects", "ScatterTrailAlpha", 0.18f, new ConfigDescription("Trail visibility", new AcceptableValueRange<float>(0.0f, 1.0f)));
            ScatterTrailColour = c.Bind("Trail Effects", "ScatterTrailColour", new Color(0.6f, 0.6f, 0.6f, 0.18f), "Scatter White trail");
            PierceTrailAlpha = c.Bind("Trail Effects", "PierceTrailAlpha", 0.18f, new ConfigDescription("Trail visibility", new AcceptableValueRange<float>(0.0f, 1.0f)));
            PierceTrailColour = c.Bind("Trail Effects", "PierceTrailColour", new Color(0.15f, 0.55f, 0.15f, 0.18f), "Pierce Rusty trail");
            EnergyTrailAlpha = c.Bind("Trail Effects", "EnergyTrailAlpha", 0.4f, new ConfigDescription("Trail visibility", new AcceptableValueRange<float>(0.0f, 1.0f)));
            EnergyTrailColour = c.Bind("Trail Effects", "EnergyTrailColour", new Color(0.8f, 0.92f, 1.0f, 0.55f), "Energy white trail");
            ExplosiveTrailAlpha = c.Bind("Trail Effects", "ExplosiveTrailAlpha", 0.5f, new ConfigDescription("Trail visibility", new AcceptableValueRange<float>(0.0f, 1.0f)));
            ExplosiveTrailColour = c.Bind("Trail Effects", "ExplosiveTrailColour", new Color(0.6f, 0.6f, 0.18f, 0.8f), "Explosive variant trail.");
        }
    }

    /// <summary>
    /// This is a class rather than a bare Vector3, so a point in AmmoTrail.Points can have its
    /// Position changed in place; the indexer of a List&lt;Vector3&gt; would hand back a copy
    /// instead.
    /// </summary>
    internal sealed class AmmoTrailPoint { public Vector3 Position; }

    /// <summary>
    /// Per-projectile trail record: Owner links it to the shot, Points holds the control positions,
    /// and HeadRoot with Mesh is the object that is drawn.
    /// </summary>
    internal sealed class AmmoTrail
    {
        public Projectile Owner;
        public Vector3 LastPosition;
        /// <summary>
        /// readonly fixes only the list reference; points are still added to and removed from the
        /// same list.
        /// </summary>
        public readonly List<AmmoTrailPoint> Points = new List<AmmoTrailPoint>();
        public GameObject HeadRoot;
        public MeshFilter Mesh;
        public bool Released;
    }
}
