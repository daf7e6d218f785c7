/*
 * Plugin entry point that binds every ammunition setting and then starts the other parts of the
 * mod in a fixed order. Awake first checks an existing config file for an old marker and binds all
 * entries. It then rewrites a few outdated defaults and hands control to the trail settings,
 * Items, Shots, the Harmony patches and AmmoCompatibility. The static ConfigEntry fields are the
 * shared state the rest of the mod reads, and most are admin-only so Jotunn keeps them under
 * server control. Per-base recipe materials are bound in a loop without fields and read back
 * through RecipeValue, so that works only after Awake has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace AmmoVariants
{
    /// <summary>
    /// Jotunn is a hard dependency. The three soft ones only make this plugin load after those mods
    /// when they are installed; it still loads without them.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(Shots.BsmGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.ProjectileTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(AmmoCompatibility.BetterArcheryGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid also names the Harmony instance created in Awake, so every patch this plugin
        /// applies is grouped under this id.
        /// </summary>
        public const string ModGuid = "com.eldero.ammovariants";
        public const string ModName = "AmmoVariants";
        public const string ModVersion = "1.1.0";

        /// <summary>
        /// Set at the start of Awake. RecipeValue reads the config through it, so it is null until
        /// the game has created the plugin.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These are static so any class can read the current value, and each stays null until
        /// Awake binds it.
        /// </summary>
        internal static ConfigEntry<float> ScatterShareBow;
        internal static ConfigEntry<float> ScatterShareCrossbow;
        internal static ConfigEntry<int> ScatterPellets;
        internal static ConfigEntry<int> ScatterBowPellets;
        internal static ConfigEntry<float> ScatterBowConeHalfAngle;
        internal static ConfigEntry<float> ScatterConeHalfAngle;
        internal static ConfigEntry<float> ScatterPelletScale;
        internal static ConfigEntry<int> PierceMaxCreatures;
        internal static ConfigEntry<float> PierceDamageShare;
        internal static ConfigEntry<float> PierceLossPerCreature;
        internal static ConfigEntry<float> EnergyRange;
        internal static ConfigEntry<float> EnergyDamageAtRange;
        internal static ConfigEntry<float> EnergyLightningShare;
        internal static ConfigEntry<float> EnergyPierceShare;
        internal static ConfigEntry<float> EnergyFireShare;
        internal static ConfigEntry<int> RecipeScatterBase;
        internal static ConfigEntry<int> RecipeScatterYield;
        internal static ConfigEntry<int> RecipePierceYield;
        internal static ConfigEntry<float> PierceBodyLength;
        internal static ConfigEntry<float> PierceEnemyRadius;
        internal static ConfigEntry<float> FiringSoundVolume;
        internal static ConfigEntry<float> NativeReleaseVolume;
        internal static ConfigEntry<float> EnergyEnemyRadius;
        internal static ConfigEntry<float> YonduDurability;
        internal static ConfigEntry<int> RecipeEnergyEitr;
        internal static ConfigEntry<int> RecipeEnergyBase;
        internal static ConfigEntry<int> RecipeEnergyYield;
        internal static ConfigEntry<Color> EnergyColor;

        internal static ConfigEntry<float> ExplosiveImpactPierceShare;
        internal static ConfigEntry<float> ExplosiveImpactFireShare;
        internal static ConfigEntry<float> ExplosiveImpactToolShare;
        internal static ConfigEntry<float> ExplosiveBlastBluntShare;
        internal static ConfigEntry<float> ExplosiveBlastFireShare;
        internal static ConfigEntry<float> ExplosiveBlastChopShare;
        internal static ConfigEntry<float> ExplosiveBlastPickaxeShare;
        internal static ConfigEntry<float> ExplosiveFuse;
        internal static ConfigEntry<float> ExplosiveArrowCoreRadius;
        internal static ConfigEntry<float> ExplosiveArrowRadius;
        internal static ConfigEntry<float> ExplosiveBoltCoreRadius;
        internal static ConfigEntry<float> ExplosiveBoltRadius;
        internal static ConfigEntry<float> ExplosiveAftershockShare;
        internal static ConfigEntry<float> ExplosiveArrowPush;
        internal static ConfigEntry<float> ExplosiveBoltPush;
        internal static ConfigEntry<int> ExplosiveAxeTier;
        internal static ConfigEntry<int> ExplosivePickaxeTier;
        internal static ConfigEntry<float> ExplosiveArrowSpeedFactor;
        internal static ConfigEntry<float> ExplosiveBoltSpeedFactor;
        internal static ConfigEntry<float> ExplosiveArrowGravity;
        internal static ConfigEntry<float> ExplosiveBoltGravity;
        internal static ConfigEntry<bool> ExplosiveBaseProtection;
        internal static ConfigEntry<int> RecipeExplosiveBase;
        internal static ConfigEntry<int> RecipeExplosiveSulfur;
        internal static ConfigEntry<int> RecipeExplosiveCoal;
        internal static ConfigEntry<int> RecipeExplosiveYield;

        internal static ConfigEntry<float> ExplosiveEarlyArrowCoreRadius;
        internal static ConfigEntry<float> ExplosiveEarlyArrowRadius;
        internal static ConfigEntry<float> ExplosiveEarlyBoltCoreRadius;
        internal static ConfigEntry<float> ExplosiveEarlyBoltRadius;
        internal static ConfigEntry<int> ExplosiveEarlyAxeTier;
        internal static ConfigEntry<int> ExplosiveEarlyPickaxeTier;
        internal static ConfigEntry<float> ExplosiveEarlyArrowSpeedFactor;
        internal static ConfigEntry<int> RecipeEarlyExplosiveBase;
        internal static ConfigEntry<int> RecipeEarlyExplosiveCore;
        internal static ConfigEntry<int> RecipeEarlyExplosiveCoal;
        internal static ConfigEntry<int> RecipeEarlyExplosiveGuck;
        internal static ConfigEntry<int> RecipeEarlyExplosiveYield;

        internal static ConfigEntry<float> ExplosivePlainsArrowCoreRadius;
        internal static ConfigEntry<float> ExplosivePlainsArrowRadius;
        internal static ConfigEntry<float> ExplosivePlainsBoltCoreRadius;
        internal static ConfigEntry<float> ExplosivePlainsBoltRadius;
        internal static ConfigEntry<int> ExplosivePlainsAxeTier;
        internal static ConfigEntry<int> ExplosivePlainsPickaxeTier;
        internal static ConfigEntry<float> ExplosivePlainsArrowSpeedFactor;
        internal static ConfigEntry<int> RecipePlainsExplosiveBase;
        internal static ConfigEntry<int> RecipePlainsExplosiveBlackMetal;
        internal static ConfigEntry<int> RecipePlainsExplosiveCore;
        internal static ConfigEntry<int> RecipePlainsExplosiveCoal;
        internal static ConfigEntry<int> RecipePlainsExplosiveYield;

        internal static ConfigEntry<bool> UnlockAllRecipes;
        internal static ConfigEntry<bool> LogCounters;

        private void Awake()
        {
            // True only when a config file already exists and its text contains the marker
            // "v0.1.0"; a missing file gives false. It is read before anything is bound this run,
            // so it sees the file as it stood on disk.
            bool oldConfig = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("v0.1.0");
            Instance = this;
            Log = Logger;

            // Jotunn treats entries carrying IsAdminOnly as server-controlled. Entries bound
            // without this object, namely PiercingBodyLength, both audio volumes, UnlockAllRecipes
            // and LogCounters, stay per player.
            var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // The share applies to each pellet and is set apart from the pellet count below. With
            // the defaults a bow shot fires 5 projectiles, each at 0.3 of a normal shot.
            ScatterShareBow = Config.Bind("Scatter", "BowDamageShare", 0.3f, new ConfigDescription(
                "Damage share of each pellet relative to a normal bow shot.", new AcceptableValueRange<float>(0.01f, 1.0f), synced));
            ScatterShareCrossbow = Config.Bind("Scatter", "CrossbowDamageShare", 0.1142857f, new ConfigDescription(
                "Damage share of each pellet relative to a normal crossbow bolt.", new AcceptableValueRange<float>(0.01f, 1.0f), synced));
            // Pellets applies to crossbow shots and BowPellets to bows, and both are clamped to 2
            // through 32.
            ScatterPellets = Config.Bind("Scatter", "Pellets", 14, new ConfigDescription(
                "Pellets per scatter crossbow shot.", new AcceptableValueRange<int>(2, 32), synced));
            ScatterBowPellets = Config.Bind("Scatter", "BowPellets", 5, new ConfigDescription(
                "Projectiles per scatter bow shot.", new AcceptableValueRange<int>(2, 32), synced));
            // These are half angles, so the full cone is twice the value: 8 degrees across for the
            // bow default and 12 for the crossbow.
            ScatterBowConeHalfAngle = Config.Bind("Scatter", "BowConeHalfAngle", 4f, new ConfigDescription(
                "Half angle of the bow scatter cone in degrees.", new AcceptableValueRange<float>(0.5f, 30f), synced));
            ScatterConeHalfAngle = Config.Bind("Scatter", "ConeHalfAngle", 6f, new ConfigDescription(
                "Half angle of the crossbow pellet cone in degrees.", new AcceptableValueRange<float>(0.5f, 30f), synced));
            ScatterPelletScale = Config.Bind("Scatter", "PelletScale", 0.3f, new ConfigDescription(
                "Scale of the pellet mesh relative to the vanilla bolt.", new AcceptableValueRange<float>(0.05f, 1.0f), synced));
            PierceMaxCreatures = Config.Bind("Piercing", "MaxCreatures", 4, new ConfigDescription(
                "Creatures one piercing shot can pass.", new AcceptableValueRange<int>(1, 50), synced));
            // This share can exceed 1, so with the default the first creature takes 1.1 times the
            // complete normal shot. LossPerCreature then applies after each creature passed, up to
            // MaxCreatures.
            PierceDamageShare = Config.Bind("Piercing", "DamageShare", 1.1f, new ConfigDescription(
                "Initial combat damage relative to the complete normal weapon and ammo shot.", new AcceptableValueRange<float>(0.01f, 2f), synced));
            PierceLossPerCreature = Config.Bind("Piercing", "LossPerCreature", 0.15f, new ConfigDescription(
                "Damage lost after each creature passed, as a fraction of the damage.", new AcceptableValueRange<float>(0f, 0.9f), synced));
            // This entry is not admin-only, because it only changes the visible mesh, so each
            // player sets it alone.
            PierceBodyLength = Config.Bind("Visual", "PiercingBodyLength", 1.25f, new ConfigDescription(
                "Visible piercing arrow and bolt length multiplier. Does not change collision range.", new AcceptableValueRange<float>(1f, 2f)));
            // The range is 0 to 0.5 m, and 0 adds no extra radius against enemies.
            PierceEnemyRadius = Config.Bind("Piercing", "EnemyRadius", 0.35f, new ConfigDescription(
                "Extra collision radius in metres against enemies only. World collision keeps the original thin ray.",
                new AcceptableValueRange<float>(0f, 0.5f), synced));
            FiringSoundVolume = Config.Bind("Audio", "FiringSoundVolume", 1f, new ConfigDescription(
                "Additional ammo firing sound volume. Original weapon sounds remain. Uses the game SFX mixer.",
                new AcceptableValueRange<float>(0f, 2f)));
            // The range stops at 1, so this can only lower the original release sound, while
            // FiringSoundVolume above may go up to 2.
            NativeReleaseVolume = Config.Bind("Audio", "NativeReleaseVolume", 0.3f, new ConfigDescription(
                "Original bow and crossbow release volume for variant ammunition. Ordinary ammunition is unchanged. Requires restart.",
                new AcceptableValueRange<float>(0f, 1f)));
            
            EnergyEnemyRadius = Config.Bind("Energy", "EnemyRadius", 0.35f, new ConfigDescription(
                "Extra collision radius in metres against enemies only. Energy still passes through world geometry.",
                new AcceptableValueRange<float>(0f, 0.5f), synced));
            // With the defaults, damage falls linearly from 100 percent at 0 m to 25 percent at
            // 200 m, so a hit at 100 m gets 62.5 percent.
            EnergyRange = Config.Bind("Energy", "Range", 200f, new ConfigDescription(
                "Distance in metres at which energy ammo ends.", new AcceptableValueRange<float>(10f, 1000f), synced));
            EnergyDamageAtRange = Config.Bind("Energy", "DamageAtRange", 0.25f, new ConfigDescription(
                "Damage share at the end range (linear from 100 percent at 0 m).", new AcceptableValueRange<float>(0f, 1f), synced));
            // The three energy shares are independent and need not sum to 1. The defaults 0.85 +
            // 0.15 + 0.15 give 1.15 of a normal shot, split over lightning, pierce and fire.
            EnergyLightningShare = Config.Bind("Energy", "LightningShare", 0.85f, new ConfigDescription(
                "Lightning damage of an energy shot as a share of the complete normal weapon and ammo shot. Item texts change after a restart.", new AcceptableValueRange<float>(0f, 2.0f), synced));
            EnergyPierceShare = Config.Bind("Energy", "PierceShare", 0.15f, new ConfigDescription(
                "Pierce damage of an energy shot as a share of the complete normal weapon and ammo shot. Item texts change after a restart.", new AcceptableValueRange<float>(0f, 2.0f), synced));
            EnergyFireShare = Config.Bind("Energy", "FireShare", 0.15f, new ConfigDescription(
                "Fire damage added to an energy shot as a share of the complete normal weapon and ammo shot. Fire sets targets burning. Item texts change after a restart.", new AcceptableValueRange<float>(0f, 2.0f), synced));

            // ScatterBaseAmount also serves piercing crafts, while each variant has its own yield.
            // By default 20 base ammo makes 10 scatter or 20 piercing items.
            RecipeScatterBase = Config.Bind("Recipes", "ScatterBaseAmount", 20, new ConfigDescription(
                "Base ammo used per scatter or piercing craft. Station and level follow the original ammo recipe.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeScatterYield = Config.Bind("Recipes", "ScatterYield", 10, new ConfigDescription(
                "Items made per scatter craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipePierceYield = Config.Bind("Recipes", "PiercingYield", 20, new ConfigDescription(
                "Items made per piercing craft.", new AcceptableValueRange<int>(1, 100), synced));
            // By default an energy craft turns 20 base ammo plus 5 eitr into 10 items.
            RecipeEnergyEitr = Config.Bind("Recipes", "EnergyEitrAmount", 5, new ConfigDescription(
                "Eitr used per energy craft (Black Forge).", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEnergyBase = Config.Bind("Recipes", "EnergyBaseAmount", 20, new ConfigDescription(
                "Base ammo used per energy craft (Black Forge).", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEnergyYield = Config.Bind("Recipes", "EnergyYield", 10, new ConfigDescription(
                "Items made per energy craft.", new AcceptableValueRange<int>(1, 100), synced));
            // Not admin-only, so each player's own file decides whether every recipe is known at
            // once.
            UnlockAllRecipes = Config.Bind("Recipes", "UnlockAllRecipes", false, "Marks every recipe of this mod known at once. Off, the recipes open " +
                "from the ingredients in the character's history.");

            // A Color entry has no value range, so any colour the file parses is accepted.
            EnergyColor = Config.Bind("Energy", "Color", new Color(0.78f, 0.92f, 1.0f, 0.55f), new ConfigDescription(
                "Tint of the energy bolt and arrow, pale blue-white and translucent.", null, synced));
            YonduDurability = Config.Bind("Yondu", "Durability", 100f, new ConfigDescription(
                "Durability of the Yondu arrow; each guided strike wears one point.", new AcceptableValueRange<float>(1f, 1000f), synced));

            // Impact shares scale with the shot's damage as fired, while the blast shares below
            // scale with a full draw shot whatever the draw. A half-drawn explosive shot therefore
            // hits weaker on impact but blows just as hard.
            ExplosiveImpactPierceShare = Config.Bind("Explosive", "ImpactPierceShare", 0.2f, new ConfigDescription(
                "Pierce damage on impact as a share of the shot's combat damage as fired.", new AcceptableValueRange<float>(0f, 2.0f), synced));
            ExplosiveImpactFireShare = Config.Bind("Explosive", "ImpactFireShare", 0.1f, new ConfigDescription(
                "Fire damage on impact as a share of the shot's combat damage as fired.", new AcceptableValueRange<float>(0f, 2.0f), synced));
            ExplosiveImpactToolShare = Config.Bind("Explosive", "ImpactToolShare", 0.3f, new ConfigDescription(
                "Share of the shot's own chop and pickaxe damage kept on impact.", new AcceptableValueRange<float>(0f, 2.0f), synced));
            // With the defaults, blunt and fire together make 0.9375 + 0.3125 = 1.25 of a full
            // draw shot.
            ExplosiveBlastBluntShare = Config.Bind("Explosive", "BlastBluntShare", 0.9375f, new ConfigDescription(
                "Blunt damage of the blast as a share of a full draw shot's combat damage, whatever the draw. 0.9375 is 75 percent of a 125 percent blast.",
                new AcceptableValueRange<float>(0f, 3.0f), synced));
            ExplosiveBlastFireShare = Config.Bind("Explosive", "BlastFireShare", 0.3125f, new ConfigDescription(
                "Fire damage of the blast as a share of a full draw shot's combat damage. 0.3125 is 25 percent of a 125 percent blast.",
                new AcceptableValueRange<float>(0f, 3.0f), synced));
            // Chop and pickaxe each default to 1.25 of a full draw shot, the same total as blunt
            // plus fire.
            ExplosiveBlastChopShare = Config.Bind("Explosive", "BlastChopShare", 1.25f, new ConfigDescription(
                "Chop damage of the blast as a share of a full draw shot's combat damage.", new AcceptableValueRange<float>(0f, 3.0f), synced));
            ExplosiveBlastPickaxeShare = Config.Bind("Explosive", "BlastPickaxeShare", 1.25f, new ConfigDescription(
                "Pickaxe damage of the blast as a share of a full draw shot's combat damage.", new AcceptableValueRange<float>(0f, 3.0f), synced));
            ExplosiveFuse = Config.Bind("Explosive", "FuseSeconds", 1.25f, new ConfigDescription(
                "Seconds from the hit to the blast.", new AcceptableValueRange<float>(0.1f, 5f), synced));
            // Core and outer radii are separate entries, and nothing here keeps the outer radius
            // above the core. With the defaults an arrow blast deals full damage within 2.5 m and
            // AftershockShare 0.4 in the ring from 2.5 m out to 4 m.
            ExplosiveArrowCoreRadius = Config.Bind("Explosive", "ArrowCoreRadius", 2.5f, new ConfigDescription(
                "Full damage radius of an arrow blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosiveArrowRadius = Config.Bind("Explosive", "ArrowRadius", 4f, new ConfigDescription(
                "Outer radius of an arrow blast in metres, the aftershock ring lies between the core and this.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosiveBoltCoreRadius = Config.Bind("Explosive", "BoltCoreRadius", 3f, new ConfigDescription(
                "Full damage radius of a bolt blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosiveBoltRadius = Config.Bind("Explosive", "BoltRadius", 5f, new ConfigDescription(
                "Outer radius of a bolt blast in metres.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosiveAftershockShare = Config.Bind("Explosive", "AftershockShare", 0.4f, new ConfigDescription(
                "Damage share in the aftershock ring.", new AcceptableValueRange<float>(0f, 1f), synced));
            ExplosiveArrowPush = Config.Bind("Explosive", "ArrowPush", 20f, new ConfigDescription(
                "Push force of an arrow blast.", new AcceptableValueRange<float>(0f, 200f), synced));
            ExplosiveBoltPush = Config.Bind("Explosive", "BoltPush", 30f, new ConfigDescription(
                "Push force of a bolt blast.", new AcceptableValueRange<float>(0f, 200f), synced));
            // Tiers are clamped to 0 through 10. The late defaults are 4 against trees and 3
            // against everything else.
            ExplosiveAxeTier = Config.Bind("Explosive", "AxeTier", 4, new ConfigDescription(
                "Tool tier of the blast against trees and logs. 4 is the black metal axe, it fells Yggdrasil shoots.", new AcceptableValueRange<int>(0, 10), synced));
            ExplosivePickaxeTier = Config.Bind("Explosive", "PickaxeTier", 3, new ConfigDescription(
                "Tool tier of the blast against rocks, ore and everything else. 3 is the black metal pickaxe.", new AcceptableValueRange<int>(0, 10), synced));
            // These factors multiply whatever speed the game and other mods already set. A shot
            // given 60 m/s becomes 51 m/s as an explosive arrow or 30 m/s as an explosive bolt.
            ExplosiveArrowSpeedFactor = Config.Bind("Explosive", "ArrowSpeedFactor", 0.85f, new ConfigDescription(
                "Explosive arrow speed as a share of the speed every other mod and the game gave the shot.",
                new AcceptableValueRange<float>(0.1f, 1f), synced));
            ExplosiveBoltSpeedFactor = Config.Bind("Explosive", "BoltSpeedFactor", 0.5f, new ConfigDescription(
                "Explosive bolt speed as a share of the speed every other mod and the game gave the shot.",
                new AcceptableValueRange<float>(0.1f, 1f), synced));
            ExplosiveArrowGravity = Config.Bind("Explosive", "ArrowGravity", 5f, new ConfigDescription(
                "Gravity of an explosive arrow (the charred arrow has 5).", new AcceptableValueRange<float>(0f, 50f), synced));
            // The bolt's higher gravity goes together with its halved speed; the two entries are
            // tuned as a pair.
            ExplosiveBoltGravity = Config.Bind("Explosive", "BoltGravity", 13.9f, new ConfigDescription(
                "Gravity of an explosive bolt. 13.9 at half speed drops like a full drawn arrow.", new AcceptableValueRange<float>(0f, 50f), synced));
            // Protection is judged from the blast point, not from where the shooter stands.
            ExplosiveBaseProtection = Config.Bind("Explosive", "BaseProtection", true, new ConfigDescription(
                "A blast inside a workbench's build range, measured from where it blows, " +
                "does not damage buildings, trees, rocks or ore. Creatures are still hit.", null, synced));
            // By default 20 charred arrows or bolts, 3 sulfur and 2 coal make 5 explosive items.
            RecipeExplosiveBase = Config.Bind("Recipes", "ExplosiveBaseAmount", 20, new ConfigDescription(
                "Charred arrows or bolts used per explosive craft (Black Forge).", new AcceptableValueRange<int>(1, 100), synced));
            RecipeExplosiveSulfur = Config.Bind("Recipes", "ExplosiveSulfurAmount", 3, new ConfigDescription(
                "Sulfur used per explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeExplosiveCoal = Config.Bind("Recipes", "ExplosiveCoalAmount", 2, new ConfigDescription(
                "Coal used per explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeExplosiveYield = Config.Bind("Recipes", "ExplosiveYield", 5, new ConfigDescription(
                "Items made per explosive craft.", new AcceptableValueRange<int>(1, 100), synced));

            // The early tier uses smaller radii and lower tool tiers than the late tier. An early
            // arrow defaults to a 2 m core and a 3 m outer radius.
            ExplosiveEarlyArrowCoreRadius = Config.Bind("Explosive Early", "ArrowCoreRadius", 2f, new ConfigDescription(
                "Full damage radius of an early (fire arrow) blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosiveEarlyArrowRadius = Config.Bind("Explosive Early", "ArrowRadius", 3f, new ConfigDescription(
                "Outer radius of an early arrow blast in metres.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosiveEarlyBoltCoreRadius = Config.Bind("Explosive Early", "BoltCoreRadius", 2.5f, new ConfigDescription(
                "Full damage radius of an early (bone bolt) blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosiveEarlyBoltRadius = Config.Bind("Explosive Early", "BoltRadius", 4f, new ConfigDescription(
                "Outer radius of an early bolt blast in metres.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosiveEarlyAxeTier = Config.Bind("Explosive Early", "AxeTier", 2, new ConfigDescription(
                "Tool tier of the early blast against trees and logs. 2 is the bronze axe.", new AcceptableValueRange<int>(0, 10), synced));
            ExplosiveEarlyPickaxeTier = Config.Bind("Explosive Early", "PickaxeTier", 1, new ConfigDescription(
                "Tool tier of the early blast against rocks, ore and everything else. 1 is the bronze pickaxe.", new AcceptableValueRange<int>(0, 10), synced));
            // There is no early or plains bolt speed or gravity entry. Those bolts reuse
            // ExplosiveBoltSpeedFactor and ExplosiveBoltGravity.
            ExplosiveEarlyArrowSpeedFactor = Config.Bind("Explosive Early", "ArrowSpeedFactor", 0.9f, new ConfigDescription(
                "Early explosive arrow speed as a share of the speed every other mod and the game gave the shot. Early bolts use the Explosive bolt speed and gravity.",
                new AcceptableValueRange<float>(0.1f, 1f), synced));
            // By default 20 fire arrows or bone bolts, 1 surtling core, 2 coal and 1 guck make 5
            // items.
            RecipeEarlyExplosiveBase = Config.Bind("Recipes", "EarlyExplosiveBaseAmount", 20, new ConfigDescription(
                "Fire arrows or bone bolts used per early explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEarlyExplosiveCore = Config.Bind("Recipes", "EarlyExplosiveSurtlingCoreAmount", 1, new ConfigDescription(
                "Surtling cores used per early explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEarlyExplosiveCoal = Config.Bind("Recipes", "EarlyExplosiveCoalAmount", 2, new ConfigDescription(
                "Coal used per early explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEarlyExplosiveGuck = Config.Bind("Recipes", "EarlyExplosiveGuckAmount", 1, new ConfigDescription(
                "Guck used per early explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipeEarlyExplosiveYield = Config.Bind("Recipes", "EarlyExplosiveYield", 5, new ConfigDescription(
                "Items made per early explosive craft.", new AcceptableValueRange<int>(1, 100), synced));

            // Plains values sit between the tiers: arrow cores default to 2 m early, 2.25 m plains
            // and 2.5 m late.
            ExplosivePlainsArrowCoreRadius = Config.Bind("Explosive Plains", "ArrowCoreRadius", 2.25f, new ConfigDescription(
                "Full damage radius of a plains (needle arrow) blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosivePlainsArrowRadius = Config.Bind("Explosive Plains", "ArrowRadius", 3.5f, new ConfigDescription(
                "Outer radius of a plains arrow blast in metres.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosivePlainsBoltCoreRadius = Config.Bind("Explosive Plains", "BoltCoreRadius", 2.75f, new ConfigDescription(
                "Full damage radius of a plains (black metal bolt) blast in metres.", new AcceptableValueRange<float>(0.5f, 10f), synced));
            ExplosivePlainsBoltRadius = Config.Bind("Explosive Plains", "BoltRadius", 4.5f, new ConfigDescription(
                "Outer radius of a plains bolt blast in metres.", new AcceptableValueRange<float>(0.5f, 12f), synced));
            ExplosivePlainsAxeTier = Config.Bind("Explosive Plains", "AxeTier", 3, new ConfigDescription(
                "Tool tier of the plains blast against trees and logs. 3 is the iron axe.", new AcceptableValueRange<int>(0, 10), synced));
            ExplosivePlainsPickaxeTier = Config.Bind("Explosive Plains", "PickaxeTier", 2, new ConfigDescription(
                "Tool tier of the plains blast against rocks, ore and everything else. 2 is the iron pickaxe.", new AcceptableValueRange<int>(0, 10), synced));
            ExplosivePlainsArrowSpeedFactor = Config.Bind("Explosive Plains", "ArrowSpeedFactor", 0.875f, new ConfigDescription(
                "Plains explosive arrow speed as a share of the speed every other mod and the game gave the shot. Plains bolts use the Explosive bolt speed and gravity.",
                new AcceptableValueRange<float>(0.1f, 1f), synced));
            // By default 20 needle arrows or black metal bolts, 1 black metal, 1 surtling core and
            // 2 coal make 5 items.
            RecipePlainsExplosiveBase = Config.Bind("Recipes", "PlainsExplosiveBaseAmount", 20, new ConfigDescription(
                "Needle arrows or black metal bolts used per plains explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipePlainsExplosiveBlackMetal = Config.Bind("Recipes", "PlainsExplosiveBlackMetalAmount", 1, new ConfigDescription(
                "Black metal used per plains explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipePlainsExplosiveCore = Config.Bind("Recipes", "PlainsExplosiveSurtlingCoreAmount", 1, new ConfigDescription(
                "Surtling cores used per plains explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipePlainsExplosiveCoal = Config.Bind("Recipes", "PlainsExplosiveCoalAmount", 2, new ConfigDescription(
                "Coal used per plains explosive craft.", new AcceptableValueRange<int>(1, 100), synced));
            RecipePlainsExplosiveYield = Config.Bind("Recipes", "PlainsExplosiveYield", 5, new ConfigDescription(
                "Items made per plains explosive craft.", new AcceptableValueRange<int>(1, 100), synced));

            // Not admin-only, so each player turns their own logging on.
            LogCounters = Config.Bind("Debug", "LogCounters", false,
                "Writes a log line for every changed shot, pass and energy hit.");

            // Binds one section per entry of RecipeRules.Rules, named after its key, with the
            // rule's own values as defaults. The returned entries are not stored, so RecipeValue
            // must rebuild exactly the same section string to read them.
            foreach (KeyValuePair<string, RecipeRule> pair in RecipeRules.Rules)
            {
                RecipeRule rule = pair.Value;
                string section = "Recipe Materials - " + pair.Key;
                // Materials are prefab names stored as plain strings with no list of accepted
                // values, so a misspelled name is kept as written.
                Config.Bind(section, "ScatterMaterial", rule.ScatterMaterial, new ConfigDescription(
                    "Extra material prefab for scatter crafting.", null, synced));
                Config.Bind(section, "ScatterAmount", rule.ScatterAmount, new ConfigDescription(
                    "Extra material amount for scatter crafting.", new AcceptableValueRange<int>(1, 100), synced));
                Config.Bind(section, "PiercingMaterial", rule.PierceMaterial, new ConfigDescription(
                    "Extra material prefab for piercing crafting.", null, synced));
                Config.Bind(section, "PiercingAmount", rule.PierceAmount, new ConfigDescription(
                    "Extra material amount for piercing crafting.", new AcceptableValueRange<int>(1, 100), synced));
            }

            // Each value is replaced only while it still equals the exact earlier default, so
            // anything a player changed stays: a ScatterYield of 20 becomes 10, but 15 is kept.
            // This must come after the binds above, because the entries have to exist, and
            // Config.Save writes the new values back at once.
            if (oldConfig)
            {
                if (ScatterShareBow.Value == 0.15f) { ScatterShareBow.Value = 0.3f; }
                if (ScatterConeHalfAngle.Value == 8f) { ScatterConeHalfAngle.Value = 6f; }
                if (RecipeScatterYield.Value == 20) { RecipeScatterYield.Value = 10; }
                if (RecipeEnergyEitr.Value == 10) { RecipeEnergyEitr.Value = 5; }
                if (RecipeEnergyYield.Value == 20) { RecipeEnergyYield.Value = 10; }
                Config.Save();
            }

            // Trail settings are bound after the migration block, so it never touches them.
            AmmoTrailSettings.Bind(Config);
            // These calls run only after every entry above is bound, so the code they start never
            // finds a ConfigEntry field still null.
            Items.Hook();
            Shots.Init();
            // PatchAll applies every Harmony patch class in this assembly. The same instance then
            // goes to AmmoCompatibility.Init, so any patches it adds share the ModGuid id.
            Harmony harmony = new Harmony(ModGuid);
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            AmmoCompatibility.Init(harmony);
            // Subscribed last, so the value changes in the migration block do not trigger it. From
            // then on, a change to any entry in this file, recipe-related or not, calls
            // Items.RefreshRecipes.
            Config.SettingChanged += (sender, args) => Items.RefreshRecipes();
        }

        /// <summary>
        /// T must match the type bound in Awake's loop for that key: string for the Material keys
        /// and int for the Amount keys. The unboxing cast throws InvalidCastException for any other
        /// type, for example RecipeValue&lt;long&gt;. baseName must be a key of RecipeRules.Rules,
        /// since only those sections are bound.
        /// </summary>
        internal static T RecipeValue<T>(string baseName, string key)
        {
            return (T)Instance.Config[new ConfigDefinition("Recipe Materials - " + baseName, key)].BoxedValue;
        }
    }
}
