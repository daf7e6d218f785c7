/*
 * Registers the plugin with BepInEx and Jotunn, binds the configuration, then starts the rest of
 * the mod. Awake binds the scatter, piercing, energy, audio, recipe and debug settings into static
 * ConfigEntry fields, adds four material entries for each base ammunition in RecipeRules.Rules,
 * and rewrites a few stored values when the file text holds the marker. Only after that does it
 * hook items, initialise shots and apply every Harmony patch in the assembly. Later setting
 * changes rebuild recipes through Items.RefreshRecipes, and RecipeValue reads the per-ammo
 * material entries back by section and key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace AmmoVariants;

/// <summary>
/// Jotunn's network check requires every peer to run this mod with the same major and minor
/// version. The soft dependencies only make BepInEx load those plugins before this one when they
/// are installed; they are not required.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("com.example.bowsecondarymultishot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthor.Valheim.ProjectileTweaks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthor.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// ModGuid is also the Harmony instance id in Awake, so changing it changes the patch owner as
    /// well as the plugin identity.
    /// </summary>
    public const string ModGuid = "com.eldero.ammovariants";
    public const string ModName = "AmmoVariants";
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// Instance and Log are set early in Awake; RecipeValue dereferences Instance, so it must not
    /// be called before Awake has run.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    // Scatter
    internal static ConfigEntry<float> ScatterShareBow;
    internal static ConfigEntry<float> ScatterShareCrossbow;
    internal static ConfigEntry<int> ScatterPellets;
    internal static ConfigEntry<int> ScatterBowPellets;
    internal static ConfigEntry<float> ScatterBowConeHalfAngle;
    internal static ConfigEntry<float> ScatterConeHalfAngle;
    internal static ConfigEntry<float> ScatterPelletScale;

    // Piercing
    internal static ConfigEntry<int> PierceMaxCreatures;
    internal static ConfigEntry<float> PierceDamageShare;
    internal static ConfigEntry<float> PierceLossPerCreature;
    internal static ConfigEntry<float> PierceBodyLength;
    internal static ConfigEntry<float> PierceEnemyRadius;
    internal static ConfigEntry<float> FiringSoundVolume;
    internal static ConfigEntry<float> NativeReleaseVolume;

    // Energy
    internal static ConfigEntry<float> EnergyEnemyRadius;
    internal static ConfigEntry<float> EnergyRange;
    internal static ConfigEntry<float> EnergyDamageAtRange;
    internal static ConfigEntry<float> EnergyLightningShare;
    internal static ConfigEntry<float> EnergyPierceShare;
    internal static ConfigEntry<float> EnergyFireShare;

    // Recipes
    internal static ConfigEntry<int> RecipeScatterBase;
    internal static ConfigEntry<int> RecipeScatterYield;
    internal static ConfigEntry<int> RecipePierceYield;
    internal static ConfigEntry<int> RecipeEnergyEitr;
    internal static ConfigEntry<int> RecipeEnergyBase;
    internal static ConfigEntry<int> RecipeEnergyYield;
    internal static ConfigEntry<Color> EnergyColor;
    internal static ConfigEntry<bool> UnlockAllRecipes;
    internal static ConfigEntry<bool> LogCounters;

    /// <summary>
    /// The config file text is checked for the marker before any Bind call runs. The resulting flag
    /// is used only after all entries exist, so their loaded values can be compared.
    /// </summary>
    private void Awake()
    {
        // A config file written by the older version mentions v0.1.0; its old defaults are migrated below.
        bool upgraded = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("v0.1.0");
        Instance = this;
        Log = Logger;

        // One attribute object is shared by every admin entry, and Jotunn treats entries carrying
        // IsAdminOnly as admin-only. PiercingBodyLength, both audio volumes, UnlockAllRecipes and
        // LogCounters are bound without it.
        ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

        ScatterShareBow = Config.Bind("Scatter", "BowDamageShare", 0.30f,
            new ConfigDescription("Damage share of each pellet relative to a normal bow shot.",
                new AcceptableValueRange<float>(0.01f, 1f), admin));
        // With defaults and every pellet landing, a crossbow shot totals 14 × 0.1142857 ≈ 1.6
        // normal bolts and a bow shot totals 5 × 0.30 = 1.5 normal arrows.
        ScatterShareCrossbow = Config.Bind("Scatter", "CrossbowDamageShare", 0.1142857f,
            new ConfigDescription("Damage share of each pellet relative to a normal crossbow bolt.",
                new AcceptableValueRange<float>(0.01f, 1f), admin));
        ScatterPellets = Config.Bind("Scatter", "Pellets", 14,
            new ConfigDescription("Pellets per scatter crossbow shot.",
                new AcceptableValueRange<int>(2, 32), admin));
        ScatterBowPellets = Config.Bind("Scatter", "BowPellets", 5,
            new ConfigDescription("Projectiles per scatter bow shot.",
                new AcceptableValueRange<int>(2, 32), admin));
        ScatterBowConeHalfAngle = Config.Bind("Scatter", "BowConeHalfAngle", 4f,
            new ConfigDescription("Half angle of the bow scatter cone in degrees.",
                new AcceptableValueRange<float>(0.5f, 30f), admin));
        // Both cone settings are half angles, so the 0.5–30 degree range allows full cones of 1 to
        // 60 degrees. The defaults give 8 degrees for the bow and 12 for the crossbow.
        ScatterConeHalfAngle = Config.Bind("Scatter", "ConeHalfAngle", 6f,
            new ConfigDescription("Half angle of the crossbow pellet cone in degrees.",
                new AcceptableValueRange<float>(0.5f, 30f), admin));
        ScatterPelletScale = Config.Bind("Scatter", "PelletScale", 0.3f,
            new ConfigDescription(
                "Scale of the pellet mesh relative to the vanilla bolt.",
                new AcceptableValueRange<float>(0.05f, 1f), admin));

        PierceMaxCreatures = Config.Bind("Piercing", "MaxCreatures", 4,
            new ConfigDescription("Creatures one piercing shot can pass.",
                new AcceptableValueRange<int>(1, 50), admin));
        // At the 1.10 default a piercing shot starts 10 percent above a normal shot, and the range
        // allows up to double.
        PierceDamageShare = Config.Bind("Piercing", "DamageShare", 1.10f,
            new ConfigDescription("Initial combat damage relative to the complete normal weapon and ammo shot.",
                new AcceptableValueRange<float>(0.01f, 2f), admin));
        PierceLossPerCreature = Config.Bind("Piercing", "LossPerCreature", 0.15f,
            new ConfigDescription("Damage lost after each creature passed, as a fraction of the damage.",
                new AcceptableValueRange<float>(0f, 0.9f), admin));
        PierceBodyLength = Config.Bind("Visual", "PiercingBodyLength", 1.25f,
            new ConfigDescription("Visible piercing arrow and bolt length multiplier. Does not change collision range.",
                new AcceptableValueRange<float>(1f, 2f)));
        // 0 m means no extra radius. This matches PiercingCollision.Expand, which returns its hits
        // untouched for any radius of 0 or below.
        PierceEnemyRadius = Config.Bind("Piercing", "EnemyRadius", 0.35f,
            new ConfigDescription("Extra collision radius in metres against enemies only. World collision keeps the original thin ray.",
                new AcceptableValueRange<float>(0f, 0.5f), admin));
        FiringSoundVolume = Config.Bind("Audio", "FiringSoundVolume", 1.0f,
                   new ConfigDescription("Additional ammo firing sound volume. Original weapon sounds remain. Uses the game SFX mixer.",
                   new AcceptableValueRange<float>(0f,2f)));
        NativeReleaseVolume = Config.Bind("Audio", "NativeReleaseVolume", 0.3f,
            new ConfigDescription("Original bow and crossbow release volume for variant ammunition. Ordinary ammunition is unchanged. Requires restart.",
                new AcceptableValueRange<float>(0f, 1f)));

        EnergyEnemyRadius = Config.Bind("Energy", "EnemyRadius", 0.35f,
            new ConfigDescription("Extra collision radius in metres against enemies only. Energy still passes through world geometry.",
                new AcceptableValueRange<float>(0f, 0.5f), admin));
        EnergyRange = Config.Bind("Energy", "Range", 200f,
            new ConfigDescription("Distance in metres at which energy ammo ends.",
                new AcceptableValueRange<float>(10f, 1000f), admin));
        // By the stated linear rule, a hit at 100 m with the default 200 m range gets 1 − (1 −
        // 0.25) × 100 / 200 = 0.625 of the damage.
        EnergyDamageAtRange = Config.Bind("Energy", "DamageAtRange", 0.25f,
            new ConfigDescription("Damage share at the end range (linear from 100 percent at 0 m).",
                new AcceptableValueRange<float>(0f, 1f), admin));
        // With defaults the three energy shares add up to 0.85 + 0.15 + 0.15 = 1.15 of a normal
        // shot, and each may go up to 2 on its own.
        EnergyLightningShare = Config.Bind("Energy", "LightningShare", 0.85f,
            new ConfigDescription("Lightning damage of an energy shot as a share of the complete normal weapon and ammo shot. Item texts change after a restart.",
                new AcceptableValueRange<float>(0f, 2f), admin));
        EnergyPierceShare = Config.Bind("Energy", "PierceShare", 0.15f,
            new ConfigDescription("Pierce damage of an energy shot as a share of the complete normal weapon and ammo shot. Item texts change after a restart.",
                new AcceptableValueRange<float>(0f, 2f), admin));
        EnergyFireShare = Config.Bind("Energy", "FireShare", 0.15f,
            new ConfigDescription("Fire damage added to an energy shot as a share of the complete normal weapon and ammo shot. Fire sets targets burning. Item texts change after a restart.",
                new AcceptableValueRange<float>(0f, 2f), admin));

        // ScatterBaseAmount serves both scatter and piercing crafts. With defaults, 20 base ammo
        // plus the per-ammo extra material make 10 scatter or 20 piercing items.
        RecipeScatterBase = Config.Bind("Recipes", "ScatterBaseAmount", 20,
            new ConfigDescription("Base ammo used per scatter or piercing craft. Station and level follow the original ammo recipe.",
                new AcceptableValueRange<int>(1, 100), admin));
        RecipeScatterYield = Config.Bind("Recipes", "ScatterYield", 10,
            new ConfigDescription("Items made per scatter craft.",
                new AcceptableValueRange<int>(1, 100), admin));
        RecipePierceYield = Config.Bind("Recipes", "PiercingYield", 20,
            new ConfigDescription("Items made per piercing craft.",
                new AcceptableValueRange<int>(1, 100), admin));
        // With defaults, an energy craft takes 20 base ammo and 5 eitr for 10 items.
        RecipeEnergyEitr = Config.Bind("Recipes", "EnergyEitrAmount", 5,
            new ConfigDescription("Eitr used per energy craft (Black Forge).",
                new AcceptableValueRange<int>(1, 100), admin));
        RecipeEnergyBase = Config.Bind("Recipes", "EnergyBaseAmount", 20,
            new ConfigDescription("Base ammo used per energy craft (Black Forge).",
                new AcceptableValueRange<int>(1, 100), admin));
        RecipeEnergyYield = Config.Bind("Recipes", "EnergyYield", 10,
            new ConfigDescription("Items made per energy craft.",
                new AcceptableValueRange<int>(1, 100), admin));
        // PlayerKnownRecipesPatch reads this each time the known recipe list is rebuilt. That
        // patch only adds recipes, so switching this off later unlearns none.
        UnlockAllRecipes = Config.Bind("Recipes", "UnlockAllRecipes", false,
            "Marks every recipe of this mod known at once. Off, the recipes open from the ingredients in the character's history.");
        EnergyColor = Config.Bind("Energy", "Color", new Color(0.78f, 0.92f, 1f, 0.55f),
            new ConfigDescription("Tint of the energy bolt and arrow, pale blue-white and translucent.", null, admin));
        LogCounters = Config.Bind("Debug", "LogCounters", false,
            "Writes a log line for every changed shot, pass and energy hit.");

        // Each base ammunition gets four entries in its own section, with that rule's values as
        // defaults. The returned entries are not stored, so RecipeValue finds them by the same
        // section text and key names, and both places must change together. Amounts are clamped to
        // 1–100, while material names are free strings.
        foreach (KeyValuePair<string, RecipeRule> rule in RecipeRules.Rules)
        {
            RecipeRule r = rule.Value;
            string section = "Recipe Materials - " + rule.Key;
            Config.Bind(section, "ScatterMaterial", r.ScatterMaterial,
                new ConfigDescription("Extra material prefab for scatter crafting.", null, admin));
            Config.Bind(section, "ScatterAmount", r.ScatterAmount,
                new ConfigDescription("Extra material amount for scatter crafting.",
                    new AcceptableValueRange<int>(1, 100), admin));
            Config.Bind(section, "PiercingMaterial", r.PierceMaterial,
                new ConfigDescription("Extra material prefab for piercing crafting.", null, admin));
            Config.Bind(section, "PiercingAmount", r.PierceAmount,
                new ConfigDescription("Extra material amount for piercing crafting.",
                    new AcceptableValueRange<int>(1, 100), admin));
        }

        // Old defaults still held by an older file are replaced by the current ones.
        if (upgraded)
        {
            // A value is replaced only while it still equals the exact listed number, so a value
            // the user changed is kept. Config.Save then writes the replacements to the file.
            if (ScatterShareBow.Value == 0.15f) ScatterShareBow.Value = 0.30f;
            if (ScatterConeHalfAngle.Value == 8f) ScatterConeHalfAngle.Value = 6f;
            if (RecipeScatterYield.Value == 20) RecipeScatterYield.Value = 10;
            if (RecipeEnergyEitr.Value == 10) RecipeEnergyEitr.Value = 5;
            if (RecipeEnergyYield.Value == 20) RecipeEnergyYield.Value = 10;
            Config.Save();
        }
        AmmoTrailSettings.Bind(Config);

        // Items.Hook and Shots.Init run after every entry is bound and before the Harmony patches
        // are applied.
        Items.Hook();
        Shots.Init();

        Harmony harmony = new Harmony(ModGuid);
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        AmmoCompatibility.Init(harmony);

        // SettingChanged fires for any entry in this file, so even an audio or debug change
        // rebuilds the recipes.
        Config.SettingChanged += (_, _) => Items.RefreshRecipes();
    }

    /// <summary>
    /// Reads a per-ammo material entry bound in Awake. baseName must be a key of RecipeRules.Rules,
    /// and key must be ScatterMaterial, ScatterAmount, PiercingMaterial or PiercingAmount. T must
    /// be string for materials and int for amounts, because unboxing to any other type throws
    /// InvalidCastException. For example, RecipeValue&lt;int&gt;("BoltIron", "PiercingAmount")
    /// yields 1 unless the config changed it.
    /// </summary>
    internal static T RecipeValue<T>(string baseName, string key)
    {
        return (T)Instance.Config[new ConfigDefinition("Recipe Materials - " + baseName, key)].BoxedValue;
    }
}
