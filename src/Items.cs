/*
 * Builds the mod's ammo variants from the game's base arrows and bolts once vanilla prefabs are
 * available, then adds or updates their crafting recipes on every item registration. For each
 * variant, a base projectile is cloned and given trails, a marker dot, models and flight
 * components. It is then recorded in one kind set and registered, and a cloned ammo item is
 * pointed at it. KindOf later maps a fired projectile back to its kind through those sets. Recipes
 * are created or reused by name, handed to the item manager only once through the shared Recipes
 * list, and RefreshRecipes rewrites their amounts by fixed resource position from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace AmmoVariants
{
    internal static class Items
    {
        internal const string WorkbenchPiece = "piece_workbench";
        internal const string BlackForgePiece = "blackforge";
        internal const string EitrItem = "Eitr";
        internal const string FlintItem = "Flint";
        internal const string SulfurItem = "SulfurStone";
        internal const string CoalItem = "Coal";
        internal const string SurtlingCoreItem = "SurtlingCore";
        internal const string GuckItem = "Guck";
        internal const string BlackMetalItem = "BlackMetal";

        /// <summary>
        /// Vanilla bolt prefab names; each gets a Scatter and a Piercing variant, and the count
        /// feeds the expected total in LogRegistered.
        /// </summary>
        internal static readonly string[] BoltBases =
        {
            "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred", "BoltBloodGold"
        };

        /// <summary>
        /// Vanilla arrow prefab names, treated the same as the bolts: 13 arrows plus 6 bolts give
        /// 38 Scatter and Piercing items.
        /// </summary>
        internal static readonly string[] ArrowBases =
        {
            "ArrowWood", "ArrowBronze", "ArrowIron", "ArrowFlint", "ArrowObsidian",
            "ArrowCarapace", "ArrowCharred", "ArrowSilver", "ArrowNeedle",
            "ArrowFrost", "ArrowFire", "ArrowPoison", "ArrowBloodGold"
        };

        /// <summary>
        /// Bases for straight energy shots; ArrowBloodGold is also the base of the single Yondu
        /// arrow, which is built by a separate call.
        /// </summary>
        internal static readonly string[] EnergyBases = { "BoltCarapace", "ArrowCarapace", "BoltBloodGold", "ArrowBloodGold" };
        /// <summary>
        /// Bases for sticky explosives; each name is looked up in Explosive.Tiers when building the
        /// projectile, the recipe and the refresh, and its tier decides bolt length and recipe
        /// materials.
        /// </summary>
        internal static readonly string[] ExplosiveBases = { "ArrowCharred", "BoltCharred", "ArrowFire", "BoltBone", "ArrowNeedle", "BoltBlackmetal" };
        /// <summary>
        /// Projectile prefabs per kind, filled during Register; each clone goes into exactly one
        /// set, which lets KindOf identify a fired projectile by reference and lets LogRegistered
        /// count networked prefabs.
        /// </summary>
        internal static readonly HashSet<GameObject> ScatterProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> PiercingProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> EnergyProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> ExplosiveProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> YonduProjectiles = new HashSet<GameObject>();
        /// <summary>
        /// Fixed ingredients of the Yondu recipe, which ignores configuration and yields one arrow;
        /// every entry must resolve to an item prefab or the recipe is skipped.
        /// </summary>
        internal static readonly (string Item, int Amount)[] YonduRecipe =
        {
            ("Gold", 20),
            ("Eitr", 5),
            ("OrbThunderBlood", 1)
        };
        /// <summary>
        /// Names of recipes already handed to the item manager, as Recipe_ plus the item name; it
        /// blocks a second AddRecipe when recipes are rebuilt and selects which database recipes
        /// RefreshRecipes may edit.
        /// </summary>
        internal static readonly List<string> Recipes = new List<string>();
        private static readonly Color GoldStart = new Color(1f, 0.82f, 0.35f, 1f);
        private const float ScatterTrailWidth = 0.044f;
        private const float ScatterTrailSeconds = 1f;
        private const float PiercingTrailWidth = 0.044f;
        private const float PiercingTrailSeconds = 1f;
        private const float EnergyTrailWidth = 0.055f;
        private const float EnergyTrailSeconds = 2f;
        private const float EnergyTrailOpacity = 0.85f;
        private static readonly Color GoldEnd = new Color(1f, 0.5f, 0.1f, 0f);
        private const float MarkerSize = 0.04f;
        private const float MarkerOpacity = 0.4f;
        private static readonly Color DotGold = new Color(1f, 0.82f, 0.35f, 1f);
        private static readonly Color DotRed = new Color(1f, 0.15f, 0.15f, 1f);
        private static readonly Color DotBlue = new Color(0.2f, 0.5f, 1f, 1f);
        private static readonly Color ScatterTrailStart = new Color(1f, 0.15f, 0.15f, 0.85f);
        internal enum AmmoKind { None, Scatter, Piercing, Energy, Explosive, Yondu }
        /// <summary>
        /// Classifies ammo by the reference of its attack projectile against the kind sets, checked
        /// in a fixed order; null ammo, missing shared data or a vanilla projectile all give None.
        /// </summary>
        internal static AmmoKind KindOf(ItemDrop.ItemData ammo)
        {
            var projectile = ammo?.m_shared?.m_attack?.m_attackProjectile;
            if (projectile == null) return AmmoKind.None;
            if (ScatterProjectiles.Contains(projectile)) return AmmoKind.Scatter;
            if (PiercingProjectiles.Contains(projectile)) return AmmoKind.Piercing;
            if (EnergyProjectiles.Contains(projectile)) return AmmoKind.Energy;
            if (ExplosiveProjectiles.Contains(projectile)) return AmmoKind.Explosive;
            return YonduProjectiles.Contains(projectile) ? AmmoKind.Yondu : AmmoKind.None;
        }

        /// <summary>
        /// Prefab building runs when vanilla prefabs exist; on each item registration recipes are
        /// built before the registration log, since handlers run in the order they were subscribed.
        /// </summary>
        internal static void Hook()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += RegisterRecipes;
            ItemManager.OnItemsRegistered += LogRegistered;
        }

        /// <summary>
        /// Compares what registration produced with the expected count and reports gaps; it does
        /// nothing before the object database exists.
        /// </summary>
        private static void LogRegistered()
        {
            if (ObjectDB.instance == null) return;
            // Counts a recipe name as an item when stripping the Recipe_ prefix leaves a name the
            // database knows as an item prefab.
            bool HasItem(string r) => ObjectDB.instance.GetItemPrefab(r.Replace("Recipe_", ""))
                != null;
            // Counts a recipe name as a recipe when a database recipe with exactly that name
            // exists.
            bool HasRecipe(string r) => ObjectDB.instance.m_recipes.Any(x => x != null && x.name == r);
            int items = Recipes.Count(HasItem);
            int recipes = Recipes.Count(HasRecipe);
            int baseVariants = BoltBases.Length + ArrowBases.Length;
            // Expected total worked through: 6 bolts plus 13 arrows give 19 bases, times two kinds
            // is 38, plus 4 energy, 6 explosive and the one Yondu arrow makes 49.
            int expected = baseVariants * 2 + EnergyBases.Length + ExplosiveBases.Length + 1;
            // network registration success, every registered projectile instance
            int networked = ScatterProjectiles.Concat(PiercingProjectiles).Concat(EnergyProjectiles)
                .Concat(ExplosiveProjectiles).Concat(YonduProjectiles)
                .Count(p => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(p.name) == p);
            // The summary line depends on a setting, but the error below is logged whenever any of
            // the three counts differs from the expected one.
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"ammo registration expected {expected}, items {items}, recipes {recipes}, " +
                    $"network projectiles {networked}");
            if (items != expected || recipes != expected || networked != expected)
                Plugin.Log.LogError("ammo registration incomplete, check the item, recipe and projectile warnings above");
            // Names each tracked recipe that has no recipe of that name in the database.
            foreach (string recipe in Recipes.Where(r => !ObjectDB.instance.m_recipes.Any(x => x != null && x.name == r)))
                Plugin.Log.LogWarning($"recipe missing from object database: {recipe}");
        }

        /// <summary>
        /// Builds every projectile and ammo item in the order scatter and piercing, energy, Yondu,
        /// explosive, then the ballista trail.
        /// </summary>
        private static void Register()
        {
            // Unsubscribes first so the prefabs are cloned only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Assets are loaded before any variant is built, and the builders read icons, the
            // trail shader and the Yondu texture from AmmoAssets.
            AmmoAssets.Load();
            AmmoAssets.RegisterReleaseSounds();
            foreach (string baseName in BoltBases.Concat(ArrowBases))
            {
                RegisterVariant(baseName, "Scatter");
                RegisterVariant(baseName, "Piercing");
            }
            foreach (string baseName in EnergyBases) RegisterEnergy(baseName);
            // ArrowBloodGold already got an Energy variant in the loop above; this second call
            // builds the separate Yondu arrow from the same base.
            RegisterEnergy(YonduFlight.BaseItem, true);
            // Explosion prefabs are registered before the explosive projectiles are built.
            Explosive.RegisterBlasts();
            foreach (string baseName in ExplosiveBases) RegisterExplosive(baseName);
            AmmoBallistaTrail.Register();
        }

        /// <summary>
        /// Builds one sticky explosive variant: a cloned projectile decorated for its tier and
        /// registered, and a cloned ammo item that fires it.
        /// </summary>
        private static void RegisterExplosive(string baseName)
        {
            string name = baseName + "Explosive";
            var baseAmmo = PrefabManager.Instance.GetPrefab(baseName);
            // A missing base prefab yields null here through the conditional access, so the
            // warning below also covers that case.
            var baseProjectile = baseAmmo?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
            if (baseProjectile == null)
            {
                Plugin.Log.LogWarning($"missing vanilla ammo or projectile {baseName}, {name} not added");
                return;
            }
            // The base name must have an entry in Explosive.Tiers; its Bolt flag stretches bolt
            // bodies by 1.2.
            var tier = Explosive.Tiers[baseName];
            bool bolt = tier.Bolt;
            var projectile = PrefabManager.Instance.CreateClonedPrefab($"{name}Projectile", baseProjectile);
            if (bolt) Lengthen(projectile, Explosive.BoltBodyLength);
            Explosive.Decorate(projectile, tier);
            ExplosiveProjectiles.Add(projectile);
            // Models are sized from the depth of the untouched base projectile, not the possibly
            // lengthened clone.
            AmmoModels.Decorate(projectile, "Explosive", AmmoModels.BoundsOf(baseProjectile).size.z);
            projectile.AddComponent<AmmoFlight>();
            PrefabManager.Instance.AddPrefab(projectile);
            // The ammo clone copies the base item, then its shared data is pointed at the new
            // projectile and given its own name, icon and text.
            var ammo = PrefabManager.Instance.CreateClonedPrefab(name, baseAmmo);
            var shared = ammo.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "Explosive " + Pretty(baseName);
            shared.m_attack.m_attackProjectile = projectile;
            shared.m_icons = new[] { AmmoAssets.Icon(name) };
            shared.m_description = "Sticks where it hits and explodes. Safe for you, friends and tames.";
            AmmoModels.DropModel(ammo, projectile);
            // A failed registration is only logged; the recipe step later reports the item as
            // missing.
            if (!ItemManager.Instance.AddItem(new CustomItem(ammo, true)))
                Plugin.Log.LogError($"could not register ammo item {name}");
        }

        /// <summary>
        /// Builds the Scatter or Piercing variant of one base; any kind other than Scatter takes
        /// the piercing path.
        /// </summary>
        private static void RegisterVariant(string baseName, string kind)
        {
            string name = baseName + kind;
            var baseAmmo = PrefabManager.Instance.GetPrefab(baseName);
            if (baseAmmo == null)
            {
                Plugin.Log.LogWarning($"missing vanilla ammo {baseName}, {name} not added");
                return;
            }
            var baseShared = baseAmmo.GetComponent<ItemDrop>().m_itemData.m_shared;
            var baseProjectile = baseShared.m_attack.m_attackProjectile;
            if (baseProjectile == null)
            {
                Plugin.Log.LogWarning($"{baseName} has no projectile, {name} not added");
                return;
            }

            var projectile = PrefabManager.Instance.CreateClonedPrefab($"{name}Projectile", baseProjectile);
            // Native effects are prepared at pellet scale for Scatter and at full size for
            // Piercing.
            projectile.AddComponent<AmmoNativeEffects>().Prepare(kind == "Scatter" ? Plugin.ScatterPelletScale.Value : 1f);
            if (kind == "Scatter")
            {
                // Scatter shrinks children to pellet size, and its trail colour is a lifted copy
                // of the projectile's own colour at alpha 0.6 fading to 0, added only when enabled
                // in trail settings.
                ConfigureScatter(projectile);
                ScatterProjectiles.Add(projectile);
                var scatterTrail = AmmoPalette.Lifted(AmmoPalette.ColorOf(projectile));
                scatterTrail.a = AmmoTrailSettings.ScatterOpacity;
                if (AmmoTrailSettings.Scatter) AddTrail(projectile, scatterTrail, new Color(scatterTrail.r, scatterTrail.g, scatterTrail.b, 0f), ScatterTrailWidth, ScatterTrailSeconds);
                AddDot(projectile, AmmoPalette.ColorOf(projectile), MarkerSize);
                projectile.AddComponent<AmmoScatterBody>();
            }
            else
            {
                // Piercing is no longer limited to stopping on terrain and stays after hitting
                // dynamic objects; its trail alpha is 0.7 times 0.65, about 0.46, fading to 0.
                var flight = projectile.GetComponent<Projectile>();
                flight.m_onlyStopOnTerrain = false;
                flight.m_stayAfterHitDynamic = true;
                PiercingProjectiles.Add(projectile);
                var pierceTrail = AmmoPalette.ColorOf(projectile);
                pierceTrail.a = 0.7f * AmmoPalette.PiercingOpacity;
                // The glow trail starts disabled, and AmmoTrailLifetime is added only together
                // with it.
                if (AmmoTrailSettings.Piercing)
                {
                    AddTrail(projectile, pierceTrail, new Color(pierceTrail.r, pierceTrail.g, pierceTrail.b, 0f), PiercingTrailWidth, PiercingTrailSeconds, true);
                    projectile.AddComponent<AmmoTrailLifetime>();
                }
                AddDot(projectile, AmmoPalette.ColorOf(projectile), MarkerSize);
                // Lengthened after the dot is added; Lengthen skips the AmmoDot mesh, so the
                // marker keeps its round shape.
                Lengthen(projectile, Plugin.PierceBodyLength.Value);
            }
            AmmoModels.Decorate(projectile, kind, AmmoModels.BoundsOf(baseProjectile).size.z);
            projectile.AddComponent<AmmoFlight>();
            PrefabManager.Instance.AddPrefab(projectile);

            var ammo = PrefabManager.Instance.CreateClonedPrefab(name, baseAmmo);
            var shared = ammo.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = $"{kind} {Pretty(baseName)}";
            shared.m_attack.m_attackProjectile = projectile;
            shared.m_icons = new[] { AmmoAssets.Icon(name) };
            // The description bakes in the configured pellet or creature counts when the item is
            // built; later setting changes do not rewrite it.
            shared.m_description = kind == "Scatter"
                ? (baseName.StartsWith("Bolt")
                    ? $"A spread of {Plugin.ScatterPellets.Value} small bolts."
                    : $"A spread of {Plugin.ScatterBowPellets.Value} small arrows.")
                : $"Passes through up to {Plugin.PierceMaxCreatures.Value} creatures.";
            AmmoModels.DropModel(ammo, projectile);

            if (!ItemManager.Instance.AddItem(new CustomItem(ammo, true)))
                Plugin.Log.LogError($"could not register ammo item {name}");
        }

        /// <summary>
        /// Builds a straight energy variant, or with yondu set the single Yondu arrow; both clone
        /// the base projectile and item but differ in flight component, materials, trail and item
        /// data.
        /// </summary>
        private static void RegisterEnergy(string baseName, bool yondu = false)
        {
            // The Yondu arrow has a fixed name so it does not clash with ArrowBloodGoldEnergy
            // built from the same base.
            string name = yondu ? YonduFlight.ItemName : baseName + "Energy";
            var baseAmmo = PrefabManager.Instance.GetPrefab(baseName);
            if (baseAmmo == null) { Plugin.Log.LogWarning($"missing vanilla ammo {baseName}, {name} not added"); return; }
            var shared = baseAmmo.GetComponent<ItemDrop>().m_itemData.m_shared;
            var baseProjectile = shared.m_attack.m_attackProjectile;
            if (baseProjectile == null) { Plugin.Log.LogWarning($"{baseName} has no projectile, {name} not added"); return; }

            var projectile = PrefabManager.Instance.CreateClonedPrefab($"{name}Projectile", baseProjectile);
            var flight = projectile.GetComponent<Projectile>();
            // Yondu hides inherited visuals, is lengthened by 1.25 and flies with YonduFlight;
            // energy shots get zero gravity, stay after dynamic hits and receive AmmoFlight
            // further down.
            if (yondu)
            {
                YonduProjectiles.Add(projectile);
                AmmoVisuals.SuppressInherited(projectile);
                Lengthen(projectile, YonduFlight.BodyLength);
                projectile.AddComponent<YonduFlight>();
            }
            else
            {
                projectile.AddComponent<AmmoNativeEffects>().Prepare(1f);
                flight.m_gravity = 0f; // straight shot
                flight.m_stayAfterHitDynamic = true;
                EnergyProjectiles.Add(projectile);
            }
            // Retextures solid meshes only; particle and trail renderers keep their materials.
            foreach (var r in projectile.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                if (yondu)
                {
                    // Yondu replaces shared materials with copies carrying the Yondu texture in
                    // white, while energy rebuilds per-renderer materials with the trail shader
                    // tinted by the configured colour.
                    r.sharedMaterials = r.sharedMaterials
                        .Select(m => new Material(m) { mainTexture = AmmoAssets.YonduAlbedo, color = Color.white }).ToArray();
                }
                else r.materials = r.materials.Select(m => Tinted(m, Plugin.EnergyColor.Value)).ToArray();
            }
            // The trail runs from the streak or energy colour at 0.85 alpha to the same colour at
            // 0.
            var trail = yondu ? YonduFlight.StreakColor : Plugin.EnergyColor.Value;
            trail.a = EnergyTrailOpacity;
            Color trailEnd = new Color(trail.r, trail.g, trail.b, 0f);
            // Yondu always gets a trail and sparks; energy shots get a trail only when the energy
            // trail setting is on.
            if (yondu || AmmoTrailSettings.Energy)
            {
                AddTrail(projectile, trail, trailEnd, EnergyTrailWidth, EnergyTrailSeconds, true);
                if (yondu) YonduFlight.AddSparks(projectile);
                var energyTrail = projectile.AddComponent<AmmoTrailLifetime>();
                energyTrail.Energy = true;
                energyTrail.Yondu = yondu;
            }
            // The marker colour tells the two apart: red for Yondu, blue for energy.
            AddDot(projectile, yondu ? DotRed : DotBlue, MarkerSize);
            AmmoModels.Decorate(projectile, yondu ? "Yondu" : "Energy", AmmoModels.BoundsOf(baseProjectile).size.z);
            // Yondu already carries YonduFlight, so only energy shots get AmmoFlight.
            if (!yondu) projectile.AddComponent<AmmoFlight>();
            PrefabManager.Instance.AddPrefab(projectile);

            var ammo = PrefabManager.Instance.CreateClonedPrefab(name, baseAmmo);
            var item = ammo.GetComponent<ItemDrop>();
            var itemShared = item.m_itemData.m_shared;
            itemShared.m_name = yondu ? "Yondu Arrow" : "Energy " + Pretty(baseName);
            if (yondu)
            {
                // Keep Yondu as one unstackable item with its own durability pool.
                itemShared.m_maxStackSize = 1;
                itemShared.m_autoStack = false;
                // No attack force, and durability neither drains on use nor grows with level; a
                // broken arrow is kept and repairable, and it starts with the full pool.
                itemShared.m_attackForce = 0f;
                itemShared.m_useDurability = true;
                itemShared.m_canBeReparied = true;
                itemShared.m_destroyBroken = false;
                itemShared.m_maxDurability = YonduFlight.MaxDurability;
                itemShared.m_durabilityPerLevel = 0f;
                itemShared.m_useDurabilityDrain = 0f;
                itemShared.m_durabilityDrain = 0f;
                item.m_itemData.m_durability = YonduFlight.MaxDurability;
            }
            // Energy replaces the base damages with lightning and pierce shares of the base pierce
            // only; for example base pierce 40 with shares 0.6 and 0.4 gives 24 lightning and 16
            // pierce. Yondu ignores the base and deals a flat 90 pierce.
            float pierce = shared.m_damages.m_pierce;
            itemShared.m_damages = yondu
                ? new HitData.DamageTypes { m_pierce = YonduFlight.BasePierce }
                : new HitData.DamageTypes
                {
                    m_lightning = pierce * Plugin.EnergyLightningShare.Value,
                    m_pierce = pierce * Plugin.EnergyPierceShare.Value
                };
            itemShared.m_attack.m_attackProjectile = projectile;
            itemShared.m_icons = new[] { AmmoAssets.Icon(name) };
            itemShared.m_description = yondu
                ? "Reusable. Passes through enemies on release, then seeks up to ten hits and returns. Guided hits spend durability. Each guided repeat on the same enemy deals 10% less."
                : "Flies straight through creatures and walls, weaker with distance.";
            AmmoModels.DropModel(ammo, projectile);

            if (!ItemManager.Instance.AddItem(new CustomItem(ammo, true)))
                Plugin.Log.LogError($"could not register ammo item {name}");
        }

        /// <summary>
        /// Runs on every item registration; each recipe is rebuilt from current settings but added
        /// to the manager and the database only once.
        /// </summary>
        private static void RegisterRecipes()
        {
            foreach (string baseName in BoltBases.Concat(ArrowBases))
                foreach (string kind in new[] { "Scatter", "Piercing" })
                    RegisterRecipe(baseName, kind);
            foreach (string baseName in EnergyBases) RegisterRecipe(baseName, "Energy");
            // Yondu goes through RegisterRecipe, which swaps in the fixed YonduRecipe parts.
            RegisterRecipe(YonduFlight.BaseItem, "Yondu");
            foreach (string baseName in ExplosiveBases) RegisterExplosiveRecipe(baseName);
        }

        /// <summary>
        /// Creates or updates the explosive recipe for one base, with materials by tier: early uses
        /// surtling core, coal and guck, plains uses black metal, core and coal, and the rest use
        /// sulfur and coal.
        /// </summary>
        private static void RegisterExplosiveRecipe(string baseName)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            string name = baseName + "Explosive";
            bool early = Explosive.Tiers[baseName].Early;
            bool plains = Explosive.Tiers[baseName].Plains;
            // The vanilla recipe of the base supplies the crafting station and minimum level.
            var original = FindRecipe(baseName);
            var item = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            var baseAmmo = db.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
            // Each material name is resolved to its item drop, keeping the name for the error
            // message.
            var materials = (early
                ? new[] { (SurtlingCoreItem, Plugin.RecipeEarlyExplosiveCore.Value),
                    (CoalItem, Plugin.RecipeEarlyExplosiveCoal.Value),
                    (GuckItem, Plugin.RecipeEarlyExplosiveGuck.Value) }
                : plains
                    ? new[] { (BlackMetalItem, Plugin.RecipePlainsExplosiveBlackMetal.Value),
                        (SurtlingCoreItem, Plugin.RecipePlainsExplosiveCore.Value),
                        (CoalItem, Plugin.RecipePlainsExplosiveCoal.Value) }
                    : new[] { (SulfurItem, Plugin.RecipeExplosiveSulfur.Value), (CoalItem, Plugin.RecipeExplosiveCoal.Value) })
                .Select(part => (Item: part.Item1, Drop: db.GetItemPrefab(part.Item1)?.GetComponent<ItemDrop>(),
                    Amount: part.Item2)).ToArray();
            // Any missing item, material, base recipe or station skips the recipe with one error
            // showing which parts resolved.
            if (item == null || baseAmmo == null || materials.Any(part => part.Drop == null) || original == null
                || original.m_craftingStation == null)
            {
                Plugin.Log.LogError($"recipe {name} unavailable, item {item != null}, base {baseAmmo != null}, {string.Join(", ", materials.Select(part => $"{part.Item1} {part.Drop != null}"))}, original {original != null}");
                return;
            }
            string recipeName = "Recipe_" + name;
            // An existing recipe of the same name is reused, so repeated registration updates it
            // in place instead of adding a duplicate.
            var recipe = db.m_recipes.FirstOrDefault(r => r != null && r.name == recipeName);
            bool added = recipe == null;
            if (added) recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = item;
            recipe.m_enabled = true;
            recipe.m_craftingStation = original.m_craftingStation;
            recipe.m_minStationLevel = original.m_minStationLevel;
            recipe.m_amount = early
                ? Plugin.RecipeEarlyExplosiveYield.Value
                : plains ? Plugin.RecipePlainsExplosiveYield.Value : Plugin.RecipeExplosiveYield.Value;
            // Resource order is fixed: base ammo first, then the tier materials in the order
            // above. RefreshRecipes writes amounts by these positions, four entries for early and
            // plains tiers and three otherwise.
            recipe.m_resources = new[] { new Piece.Requirement {
                m_resItem = baseAmmo,
                m_amount = early
                    ? Plugin.RecipeEarlyExplosiveBase.Value
                    : plains ? Plugin.RecipePlainsExplosiveBase.Value : Plugin.RecipeExplosiveBase.Value } }
                .Concat(materials.Select(part => new Piece.Requirement {
                    m_resItem = part.Drop, m_amount = part.Amount })).ToArray();
            // If the manager rejects the recipe, it is neither tracked nor added to the database.
            if (!Recipes.Contains(recipeName))
            {
                if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
                {
                    Plugin.Log.LogError($"could not register ammo recipe {recipeName}");
                    return;
                }
                Recipes.Add(recipeName);
            }
            // Only a newly created recipe is appended to the database; a reused one is already in
            // it.
            if (added) db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Creates or updates the recipe for one Scatter, Piercing, Energy or Yondu variant; the
        /// shape of the ingredient list depends on the kind.
        /// </summary>
        private static void RegisterRecipe(string baseName, string kind)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            string name = baseName + kind;
            var original = FindRecipe(baseName);
            var item = db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            var baseAmmo = db.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
            bool yondu = kind == "Yondu";
            bool energy = kind == "Energy";
            // Energy and Yondu always use eitr; Scatter and Piercing read their material name from
            // per-base settings.
            string material = yondu || energy ? EitrItem : Plugin.RecipeValue<string>(baseName, kind + "Material");
            var materialItem = db.GetItemPrefab(material)?.GetComponent<ItemDrop>();
            // Yondu parts are resolved only for Yondu; null for the other kinds lets the resource
            // choice below fall back to the two-entry list.
            var yonduParts = yondu ? YonduRecipe.Select(part => new Piece.Requirement {
                m_resItem = db.GetItemPrefab(part.Item)?.GetComponent<ItemDrop>(), m_amount = part.Amount }).ToArray()
                : null;
            // Energy and Yondu ammo are crafted at the black forge.
            var station = energy || yondu ? PrefabManager.Instance.GetPrefab(BlackForgePiece)?.GetComponent<CraftingStation>()
                : original?.m_craftingStation;
            // For Yondu only the fixed parts must exist; for other kinds both the base ammo and
            // the material must.
            bool ingredientsAvailable = yondu ? yonduParts.All(part => part.m_resItem != null)
                : baseAmmo != null && materialItem != null;
            // The base recipe is required even for black forge kinds, because its minimum station
            // level is copied.
            if (item == null || !ingredientsAvailable || original == null || station == null)
            {
                Plugin.Log.LogError($"recipe {name} unavailable, item {item != null}, ingredients {ingredientsAvailable}, original {original != null}, station {station != null}");
                return;
            }
            string recipeName = "Recipe_" + name;
            var recipe = db.m_recipes.FirstOrDefault(r => r != null && r.name == recipeName);
            bool added = recipe == null;
            if (added) recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = item;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = original.m_minStationLevel;
            // Yondu always yields one; other kinds take their yield from settings.
            recipe.m_amount = yondu ? YonduFlight.ItemCount
                : energy ? Plugin.RecipeEnergyYield.Value
                : kind == "Scatter" ? Plugin.RecipeScatterYield.Value : Plugin.RecipePierceYield.Value;
            // Two-entry order differs by kind: energy lists eitr then base ammo, while Scatter and
            // Piercing list base ammo then material. RefreshRecipes relies on these positions.
            // Scatter and Piercing both take their base count from the same setting.
            recipe.m_resources = yonduParts ?? new[] {
                new Piece.Requirement { m_resItem = energy ? materialItem : baseAmmo,
                    m_amount = energy ? Plugin.RecipeEnergyEitr.Value : Plugin.RecipeScatterBase.Value },
                new Piece.Requirement { m_resItem = energy ? baseAmmo : materialItem,
                    m_amount = energy ? Plugin.RecipeEnergyBase.Value : Plugin.RecipeValue<int>(baseName, kind + "Amount") }
            };
            // Same rule as for explosives: registered with the manager once, appended to the
            // database only when newly created.
            if (!Recipes.Contains(recipeName))
            {
                if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
                {
                    Plugin.Log.LogError($"could not register ammo recipe {recipeName}");
                    return;
                }
                Recipes.Add(recipeName);
            }
            if (added) db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Shrinks a scatter projectile to pellet size and keeps its meshes visible.
        /// </summary>
        private static void ConfigureScatter(GameObject projectile)
        {
            float factor = Plugin.ScatterPelletScale.Value;
            // Only direct children are scaled, in both position and size, so the layout shrinks
            // around the root; with factor 0.5 a child at z 0.4 moves to 0.2 at half size.
            foreach (Transform part in projectile.transform)
            {
                part.localPosition *= factor;
                part.localScale *= factor;
            }
            // Pellets are small; keep their visual correct and remove vanilla LOD optimisation.
            foreach (var lodGroup in projectile.GetComponentsInChildren<LODGroup>(true))
            {
                // Disabling the group and enabling every renderer of every level stops any level
                // from being hidden by distance.
                lodGroup.enabled = false;
                var lods = lodGroup.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                    foreach (var renderer in lods[i].renderers)
                        if (renderer != null) renderer.enabled = true;
            }
        }

        /// <summary>
        /// Adds a TrailRenderer on a child named AmmoTrail. Glow trails taper to zero width, use a
        /// three-key gradient and start off; plain trails taper to half width.
        /// </summary>
        private static void AddTrail(GameObject owner, Color start, Color end,
            float width, float seconds, bool glow = false)
        {
            var go = new GameObject("AmmoTrail");
            go.transform.SetParent(owner.transform, false);
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = seconds;
            trail.startWidth = width;
            trail.endWidth = 0f;
            trail.startColor = start;
            trail.endColor = end;
            // The glow gradient runs from the start colour, through the same colour at 0.7 of its
            // alpha, to the end colour.
            if (glow)
            {
                var middle = start;
                middle.a *= 0.7f;
                trail.colorGradient = AmmoVisuals.Gradient(start, middle, end);
                trail.sharedMaterial = AmmoVisuals.TrailMaterial();
                // Glow trails start switched off.
                trail.emitting = false;
                trail.enabled = false;
                trail.minVertexDistance = AmmoVisuals.MinimumDistance;
                trail.alignment = LineAlignment.View;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }
            else
            {
                // Plain trails use a white material so the gradient alone sets the colour, and the
                // end width set above becomes half width. Alpha holds at the start value until 70%
                // of the length, then fades to the end alpha, for example 0.6 to 0 for scatter.
                trail.material = new Material(AmmoAssets.TrailShader);
                trail.material.color = Color.white;
                trail.endWidth = width * AmmoTrailSettings.ScatterTaper;
                var gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(start, 1f) },
                    new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(start.a, AmmoTrailSettings.ScatterHoldShare),
                        new GradientAlphaKey(end.a, 1f) });
                trail.colorGradient = gradient;
            }
        }

        /// <summary>
        /// Adds a small translucent sphere 0.3 behind the projectile origin as a marker.
        /// </summary>
        private static void AddDot(GameObject owner, Color color, float size)
        {
            var dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dot.name = "AmmoDot";
            dot.transform.SetParent(owner.transform, false);
            dot.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            dot.transform.localScale = Vector3.one * size;
            // The sphere's collider is removed at once so the marker takes no part in physics
            // hits.
            UnityEngine.Object.DestroyImmediate(dot.GetComponent<Collider>());
            var renderer = dot.GetComponent<Renderer>();
            // Uses the trail shader; the caller's alpha is replaced by MarkerOpacity below.
            renderer.material = new Material(AmmoAssets.TrailShader);
            // Translucent like the trails.
            color.a = MarkerOpacity;
            renderer.material.color = color;
        }

        /// <summary>
        /// Returns a new trail-shader material that keeps the source texture and takes the tint as
        /// its colour; a null source stays null.
        /// </summary>
        private static Material Tinted(Material source, Color tint)
        {
            if (source == null) return null;
            return new Material(AmmoAssets.TrailShader) { mainTexture = source.mainTexture, color = tint };
        }

        /// <summary>Finds the recipe that crafts the given vanilla ammo.</summary>
        internal static Recipe FindRecipe(string baseName)
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            // Matches on the output prefab's name and returns the first hit, or null when there is
            // none.
            return db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == baseName);
        }

        /// <summary>Write recipe amounts and materials from configuration to the registered ammo recipes.</summary>
        internal static void RefreshRecipes()
        {
            // Nothing to do before the database exists or before any recipe was registered.
            if (ObjectDB.instance == null || Recipes.Count == 0) return;
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                // Only recipes tracked in Recipes are edited; Yondu is skipped because its amounts
                // are fixed.
                if (recipe == null || !Recipes.Contains(recipe.name)) continue;
                string output = recipe.name.Substring("Recipe_".Length);
                if (output == YonduFlight.ItemName) continue;
                if (output.EndsWith("Explosive"))
                {
                    // The tier is found by stripping the Explosive suffix; amounts are written by
                    // position, so this order must match RegisterExplosiveRecipe.
                    var tier = Explosive.Tiers[output.Substring(0, output.Length - "Explosive".Length)];
                    if (tier.Early)
                    {
                        recipe.m_amount = Plugin.RecipeEarlyExplosiveYield.Value;
                        recipe.m_resources[0].m_amount = Plugin.RecipeEarlyExplosiveBase.Value;
                        recipe.m_resources[1].m_amount = Plugin.RecipeEarlyExplosiveCore.Value;
                        recipe.m_resources[2].m_amount = Plugin.RecipeEarlyExplosiveCoal.Value;
                        recipe.m_resources[3].m_amount = Plugin.RecipeEarlyExplosiveGuck.Value;
                    }
                    else if (tier.Plains)
                    {
                        recipe.m_amount = Plugin.RecipePlainsExplosiveYield.Value;
                        recipe.m_resources[0].m_amount = Plugin.RecipePlainsExplosiveBase.Value;
                        recipe.m_resources[1].m_amount = Plugin.RecipePlainsExplosiveBlackMetal.Value;
                        recipe.m_resources[2].m_amount = Plugin.RecipePlainsExplosiveCore.Value;
                        recipe.m_resources[3].m_amount = Plugin.RecipePlainsExplosiveCoal.Value;
                    }
                    else
                    {
                        recipe.m_amount = Plugin.RecipeExplosiveYield.Value;
                        recipe.m_resources[0].m_amount = Plugin.RecipeExplosiveBase.Value;
                        recipe.m_resources[1].m_amount = Plugin.RecipeExplosiveSulfur.Value;
                        recipe.m_resources[2].m_amount = Plugin.RecipeExplosiveCoal.Value;
                    }
                    continue;
                }
                // Any other tracked name that ends in neither Energy nor Scatter is treated as
                // Piercing.
                bool energy = output.EndsWith("Energy");
                bool scatter = output.EndsWith("Scatter");
                string kind = energy ? "Energy" : scatter ? "Scatter" : "Piercing";
                // Stripping the kind suffix recovers the base, for example BoltIronScatter gives
                // BoltIron for the per-base settings.
                string baseName = output.Substring(0, output.Length - kind.Length);
                recipe.m_amount = energy ? Plugin.RecipeEnergyYield.Value
                    : scatter ? Plugin.RecipeScatterYield.Value : Plugin.RecipePierceYield.Value;
                if (energy)
                {
                    // For energy, position 0 holds eitr and position 1 the base ammo.
                    recipe.m_resources[0].m_amount = Plugin.RecipeEnergyEitr.Value;
                    recipe.m_resources[1].m_amount = Plugin.RecipeEnergyBase.Value;
                    continue;
                }
                // The yield and base count are written before the material check, so an invalid
                // material still updates them but leaves the old material in place.
                recipe.m_resources[0].m_amount = Plugin.RecipeScatterBase.Value;
                string materialName = Plugin.RecipeValue<string>(baseName, kind + "Material");
                var material = ObjectDB.instance.GetItemPrefab(materialName);
                if (material == null)
                {
                    Plugin.Log.LogWarning($"invalid recipe material for {recipe.name}");
                    continue;
                }
                // The material item is replaced as well as its amount, so a changed material
                // setting takes effect.
                recipe.m_resources[1].m_resItem = material.GetComponent<ItemDrop>();
                recipe.m_resources[1].m_amount = Plugin.RecipeValue<int>(baseName, kind + "Amount");
            }
        }

        /// <summary>
        /// Stretches every mesh under owner along owner's local z axis by factor about each mesh's
        /// centre, leaving colliders and the marker dot alone.
        /// </summary>
        private static void Lengthen(GameObject owner, float factor)
        {
            // The component array is taken before the loop, so copies created below are not
            // stretched again.
            foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || filter.gameObject.name == "AmmoDot") continue;
                // A non-readable mesh cannot have its vertices edited, so a visual copy is placed
                // under a pivot at the mesh centre and the pivot is scaled instead; the original
                // filter loses its mesh and its renderer is turned off.
                if (!filter.sharedMesh.isReadable)
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null) continue;
                    var source = filter.sharedMesh;
                    // This matrix maps the mesh's own space into owner space; the copy takes its
                    // translation, rotation and scale from it.
                    var transform = owner.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    var pivot = new GameObject("AmmoBodyLength");
                    pivot.transform.SetParent(owner.transform, false);
                    pivot.transform.localPosition = transform.MultiplyPoint3x4(source.bounds.center);
                    var elongated = new GameObject(filter.name);
                    elongated.transform.SetParent(pivot.transform, false);
                    // The offset is relative to the pivot, so before scaling the copy sits exactly
                    // where the original was.
                    elongated.transform.localPosition = new Vector3(transform.m03, transform.m13, transform.m23) - pivot.transform.localPosition;
                    elongated.transform.localRotation = transform.rotation;
                    elongated.transform.localScale = transform.lossyScale;
                    var copy = elongated.AddComponent<MeshFilter>(); copy.sharedMesh = source;
                    var renderCopy = elongated.AddComponent<MeshRenderer>();
                    renderCopy.sharedMaterials = renderer.sharedMaterials;
                    renderCopy.shadowCastingMode = renderer.shadowCastingMode;
                    renderCopy.receiveShadows = renderer.receiveShadows;
                    filter.sharedMesh = null;
                    renderer.enabled = false;
                    // Scale a visual copy along the flight axis; collider transforms stay as they are.
                    pivot.transform.localScale = new Vector3(1f, 1f, factor);
                    if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"stretched non-readable ammo visual {owner.name}, collider transforms retained");
                    continue;
                }
                // Stretch a copy of the mesh along the flight axis, collider transforms are left untouched.
                var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                var verts = mesh.vertices;
                // Each vertex goes into owner space, has its z distance from the centre multiplied
                // by factor, and returns to mesh space. With factor 1.25 and centre z 0, a vertex
                // at z 0.4 ends at z 0.5.
                var toLocal = owner.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var toWorld = toLocal.inverse;
                var center = toLocal.MultiplyPoint3x4(mesh.bounds.center);
                for (int i = 0; i < verts.Length; i++)
                {
                    var p = toLocal.MultiplyPoint3x4(verts[i]);
                    p.z = center.z + (p.z - center.z) * factor;
                    verts[i] = toWorld.MultiplyPoint3x4(p);
                }
                mesh.vertices = verts;
                // Bounds and normals are recomputed for the new shape.
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                filter.sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Inserts a space before each capital after the first letter, so ArrowBloodGold reads
        /// Arrow Blood Gold.
        /// </summary>
        private static string Pretty(string baseName)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < baseName.Length; i++)
            {
                if (i > 0 && char.IsUpper(baseName[i])) sb.Append(' ');
                sb.Append(baseName[i]);
            }
            return sb.ToString();
        }
    }
}
