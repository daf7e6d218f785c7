/*
 * Builds Scatter, Piercing and Energy variants of vanilla bolts and arrows by cloning each base
 * ammo item and its projectile, restyling the projectile and pointing the cloned item at it. It
 * then adds crafting recipes for the variants. Hook sets the order: Register runs once when
 * vanilla prefabs are available, and RegisterRecipes then LogRegistered run whenever items are
 * registered. The three projectile sets record which clone belongs to which variant and are read
 * by KindOf. Recipes records each recipe name added, so that RefreshRecipes can later rewrite
 * amounts and materials from the configuration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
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
        private const float ScatterTrailWidth = 0.044f;
        private const float ScatterTrailSeconds = 1f;
        private const float PiercingTrailWidth = 0.044f;
        private const float PiercingTrailSeconds = 1f;
        private const float EnergyTrailWidth = 0.055f;
        private const float EnergyTrailSeconds = 2f;
        private const float EnergyTrailOpacity = 0.85f;
        private const float MarkerSize = 0.04f;
        private const float MarkerOpacity = 0.4f;
        internal enum AmmoKind { None, Scatter, Piercing, Energy }
        internal static readonly string[] BoltBases =
            { "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred", "BoltBloodGold" };
        internal static readonly string[] ArrowBases =
            { "ArrowWood", "ArrowBronze", "ArrowIron", "ArrowFlint", "ArrowObsidian", "ArrowCarapace",
              "ArrowCharred", "ArrowSilver", "ArrowNeedle", "ArrowFrost", "ArrowFire", "ArrowPoison",
              "ArrowBloodGold" };
        /// <summary>
        /// All four names also appear in BoltBases or ArrowBases, so these bases get an Energy
        /// variant beside Scatter and Piercing.
        /// </summary>
        internal static readonly string[] EnergyBases = { "BoltCarapace", "ArrowCarapace", "BoltBloodGold", "ArrowBloodGold" };
        /// <summary>
        /// Filled by RegisterVariant and RegisterEnergy with the cloned projectile prefabs; KindOf
        /// matches an ammo's projectile against these by reference.
        /// </summary>
        internal static readonly HashSet<GameObject> ScatterProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> PiercingProjectiles = new HashSet<GameObject>();
        internal static readonly HashSet<GameObject> EnergyProjectiles = new HashSet<GameObject>();
        /// <summary>
        /// Holds "Recipe_" plus the variant item name for each recipe ItemManager accepted;
        /// RegisterRecipe checks it so a name is never added twice.
        /// </summary>
        internal static readonly List<string> Recipes = new List<string>();
        private static readonly Color GoldStart = new Color(1.0f, 0.82f, 0.35f, 1.0f);
        private static readonly Color GoldEnd = new Color(1.0f, 0.50f, 0.10f, 0.0f);
        private static readonly Color DotGreen = new Color(1.0f, 0.82f, 0.35f, 1.0f);
        private static readonly Color DotRed = new Color(1.0f, 0.15f, 0.15f, 1.0f);
        private static readonly Color DotBlue = new Color(0.2f, 0.5f, 1.0f, 1.0f);
        private static readonly Color ScatterTrailStart = new Color(1.0f, 0.15f, 0.15f, 0.85f);
        /// <summary>
        /// Returns None for null ammo, for ammo without an attack projectile, and for a projectile
        /// that is not one of the clones made here, so vanilla ammo reads as None.
        /// </summary>
        internal static AmmoKind KindOf(ItemDrop.ItemData ammo)
        {
            GameObject projectile = ammo?.m_shared?.m_attack?.m_attackProjectile;
            if (projectile == null) return AmmoKind.None;
            if (ScatterProjectiles.Contains(projectile)) return AmmoKind.Scatter;
            if (PiercingProjectiles.Contains(projectile)) return AmmoKind.Piercing;
            if (EnergyProjectiles.Contains(projectile)) return AmmoKind.Energy;
            return AmmoKind.None;
        }

        internal static void Hook()
        {
            // Register removes itself on its first run, so variants are built once; the two recipe
            // handlers stay subscribed and run on each items registration.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += RegisterRecipes;
            ItemManager.OnItemsRegistered += LogRegistered;
        }

        private static void LogRegistered()
        {
            if (ObjectDB.instance == null) return;
            // Strips "Recipe_" to get each variant's item name and counts those found in the
            // object database.
            int items = Recipes.Count(r => ObjectDB.instance.GetItemPrefab(r.Replace("Recipe_", "")) != null);
            int recipes = Recipes.Count(r => ObjectDB.instance.m_recipes.Any(x => x != null && x.name == r));
            // Two variants for each of the 6 bolt and 13 arrow bases plus 4 energy variants: (6 +
            // 13) * 2 + 4 = 42.
            int expected = (BoltBases.Length + ArrowBases.Length) * 2 + EnergyBases.Length;
            // A projectile counts only when the network scene returns that exact object for its
            // name; with no ZNetScene, every projectile counts as missing.
            int projectiles = ScatterProjectiles.Concat(PiercingProjectiles).Concat(EnergyProjectiles)
                .Count(p => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(p.name) == p);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"ammo registration expected {expected}, items {items}, recipes {recipes}, network projectiles {projectiles}");
            // This error is logged whether or not counter logging is enabled.
            if (items != expected || recipes != expected || projectiles != expected)
                Plugin.Log.LogError("ammo registration incomplete, check the item, recipe and projectile warnings above");
            foreach (string recipe in Recipes.Where(r => !ObjectDB.instance.m_recipes.Any(x => x != null && x.name == r)))
                Plugin.Log.LogWarning("recipe missing from object database: " + recipe);
        }

        private static void Register()
        {
            // Unsubscribing first keeps a repeated event from cloning every prefab again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Assets load before the loops because the variants take their icons and trail shader
            // from them.
            AmmoAssets.Load();
            AmmoAssets.RegisterReleaseSounds();
            foreach (string baseName in BoltBases.Concat(ArrowBases))
            {
                RegisterVariant(baseName, "Scatter");
                RegisterVariant(baseName, "Piercing");
            }
            foreach (string baseName in EnergyBases) RegisterEnergy(baseName);
            AmmoBallistaTrail.Register();
        }

        private static void RegisterVariant(string baseName, string kind)
        {
            string name = baseName + kind;
            // A missing base skips only this variant with a warning; the others still register.
            GameObject original = PrefabManager.Instance.GetPrefab(baseName);
            if (original == null)
            {
                Plugin.Log.LogWarning("missing vanilla ammo " + baseName + ", " + name + " not added");
                return;
            }

            GameObject vanilla = original.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
            if (vanilla == null)
            {
                Plugin.Log.LogWarning(baseName + " has no projectile, " + name + " not added");
                return;
            }

            // The projectile clone is finished and added as its own prefab before the item clone
            // is pointed at it.
            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(name + "Projectile", vanilla);
            // Scatter effects are prepared at the pellet scale, all other kinds at full size.
            projectile.AddComponent<AmmoNativeEffects>().Prepare(kind == "Scatter" ? Plugin.ScatterPelletScale.Value : 1f);
            if (kind == "Scatter")
            {
                ConfigureScatter(projectile);
                ScatterProjectiles.Add(projectile);
                // The scatter trail uses the lifted palette color at alpha 0.6 and fades to
                // transparent; the dot is added even when trails are off.
                Color tint = AmmoPalette.Lifted(AmmoPalette.ColorOf(projectile));
                tint.a = 0.6f;
                if (AmmoTrailSettings.Scatter)
                    AddTrail(projectile, tint, new Color(tint.r, tint.g, tint.b, 0f), ScatterTrailWidth, ScatterTrailSeconds);
                AddDot(projectile, AmmoPalette.ColorOf(projectile), MarkerSize);
                projectile.AddComponent<AmmoScatterBody>();
            }
            else
            {
                Projectile projectileComponent = projectile.GetComponent<Projectile>();
                projectileComponent.m_onlyStopOnTerrain = false;
                projectileComponent.m_stayAfterHitDynamic = true;
                PiercingProjectiles.Add(projectile);
                Color trail = AmmoPalette.ColorOf(projectile);
                // 0.7 * 0.65 gives a trail alpha of 0.455.
                trail.a = 0.7f * 0.65f;
                if (AmmoTrailSettings.Piercing)
                {
                    AddTrail(projectile, trail, new Color(trail.r, trail.g, trail.b, 0f), PiercingTrailWidth, PiercingTrailSeconds, true);
                    projectile.AddComponent<AmmoTrailLifetime>();
                }

                AddDot(projectile, AmmoPalette.ColorOf(projectile), MarkerSize);
                // Lengthen runs after AddDot and skips objects named "AmmoDot", so the marker
                // keeps its size while the body is stretched along z by PierceBodyLength.
                Lengthen(projectile, Plugin.PierceBodyLength.Value);
            }

            // The depth passed is measured on the vanilla projectile rather than on the clone that
            // was just scaled or stretched.
            AmmoModels.Decorate(projectile, kind, AmmoModels.BoundsOf(vanilla).size.z);
            projectile.AddComponent<AmmoFlight>();
            PrefabManager.Instance.AddPrefab(projectile);

            GameObject item = PrefabManager.Instance.CreateClonedPrefab(name, original);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            // Pretty splits the base name at capitals, so BoltIron becomes "Piercing Bolt Iron".
            drop.m_itemData.m_shared.m_name = kind + " " + Pretty(baseName);
            drop.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
            // The icon is looked up by the variant's full name, such as "BoltIronScatter".
            drop.m_itemData.m_shared.m_icons = new[] { AmmoAssets.Icon(name) };
            drop.m_itemData.m_shared.m_description = kind == "Scatter"
                ? "Fires a spread of small projectiles. Bows fire fewer projectiles in a tighter cone."
                : "Passes through creatures, losing damage after each. Stops on terrain and objects.";
            AmmoModels.DropModel(item, projectile);
            // A failed AddItem is only logged; the projectile prefab stays registered and stays in
            // its set.
            if (!ItemManager.Instance.AddItem(new CustomItem(item, true)))
                Plugin.Log.LogError("could not register ammo item " + name);
        }

        private static void RegisterEnergy(string baseName)
        {
            string name = baseName + "Energy";
            GameObject original = PrefabManager.Instance.GetPrefab(baseName);
            if (original == null)
            {
                Plugin.Log.LogWarning("missing vanilla ammo " + baseName + ", " + name + " not added");
                return;
            }

            ItemDrop.ItemData.SharedData originalShared = original.GetComponent<ItemDrop>().m_itemData.m_shared;
            GameObject vanilla = originalShared.m_attack.m_attackProjectile;
            if (vanilla == null)
            {
                Plugin.Log.LogWarning(baseName + " has no projectile, " + name + " not added");
                return;
            }

            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(name + "Projectile", vanilla);
            Projectile motion = projectile.GetComponent<Projectile>();
            projectile.AddComponent<AmmoNativeEffects>().Prepare(1.0f);
            // Zero gravity keeps energy rounds on a straight line.
            motion.m_gravity = 0.0f;
            motion.m_stayAfterHitDynamic = true;
            EnergyProjectiles.Add(projectile);
            // Particle and trail renderers keep their materials; every other renderer gets copies
            // that use the trail shader, keep their texture and take the configured energy color.
            foreach (Renderer renderer in projectile.GetComponentsInChildren<Renderer>(true))
                if (!(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer))
                    renderer.materials = renderer.materials.Select(m => Tinted(m, Plugin.EnergyColor.Value)).ToArray();
            Color trail = Plugin.EnergyColor.Value;
            trail.a = EnergyTrailOpacity;
            if (AmmoTrailSettings.Energy)
            {
                AddTrail(projectile, trail, new Color(trail.r, trail.g, trail.b, 0f), EnergyTrailWidth, EnergyTrailSeconds, true);
                // Flags the lifetime component as belonging to an energy trail.
                projectile.AddComponent<AmmoTrailLifetime>().Energy = true;
            }
            AddDot(projectile, DotBlue, MarkerSize);
            AmmoModels.Decorate(projectile, "Energy", AmmoModels.BoundsOf(vanilla).size.z);
            projectile.AddComponent<AmmoFlight>();
            PrefabManager.Instance.AddPrefab(projectile);

            GameObject item = PrefabManager.Instance.CreateClonedPrefab(name, original);
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "Energy " + Pretty(baseName);
            // The damage is rebuilt from the base ammo's pierce alone, and the new DamageTypes
            // drops any other damage type the base had. With base pierce 50, a lightning share of
            // 0.6 and a pierce share of 0.4 give 30 lightning and 20 pierce.
            float basePierce = originalShared.m_damages.m_pierce;
            shared.m_damages = new HitData.DamageTypes
            {
                m_lightning = basePierce * Plugin.EnergyLightningShare.Value,
                m_pierce = basePierce * Plugin.EnergyPierceShare.Value
            };
            shared.m_attack.m_attackProjectile = projectile;
            shared.m_icons = new[] { AmmoAssets.Icon(name) };
            // The percentages come from the configured shares with no decimals, as they stand when
            // the item is registered.
            shared.m_description = $"Flies straight through creatures and terrain. The full shot becomes {Plugin.EnergyLightningShare.Value * 100f:0}% lightning and {Plugin.EnergyPierceShare.Value * 100f:0}% pierce, with {Plugin.EnergyFireShare.Value * 100f:0}% fire added that sets targets burning. Damage falls from full at launch to 25% at 200 m, where flight ends.";
            AmmoModels.DropModel(item, projectile);
            if (!ItemManager.Instance.AddItem(new CustomItem(item, true)))
                Plugin.Log.LogError("could not register ammo item " + name);
        }

        private static void RegisterRecipes()
        {
            // Recipes are built in the same base and kind order as the items in Register.
            foreach (string baseName in BoltBases.Concat(ArrowBases))
                foreach (string kind in new[] { "Scatter", "Piercing" })
                    RegisterRecipe(baseName, kind);
            foreach (string baseName in EnergyBases)
                RegisterRecipe(baseName, "Energy");
        }

        private static void RegisterRecipe(string baseName, string kind)
        {
            ObjectDB db = ObjectDB.instance;
            // Without an object database no recipe is built; the next items registration tries
            // again.
            if (db == null) return;
            string sourceName = baseName + kind;
            // The base's vanilla recipe supplies the crafting station for Scatter and Piercing and
            // the minimum station level for every kind.
            Recipe source = FindRecipe(baseName);
            ItemDrop sourceDrop = db.GetItemPrefab(sourceName)?.GetComponent<ItemDrop>();
            ItemDrop baseDrop = db.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
            bool energy = kind == "Energy";
            // Energy always uses Eitr at the black forge; the other kinds read their material name
            // from configuration keyed by base and kind.
            string materialName = energy ? EitrItem : Plugin.RecipeValue<string>(baseName, kind + "Material");
            ItemDrop material = db.GetItemPrefab(materialName)?.GetComponent<ItemDrop>();
            CraftingStation station = energy
                ? PrefabManager.Instance.GetPrefab(BlackForgePiece)?.GetComponent<CraftingStation>()
                : source?.m_craftingStation;
            // All five lookups must succeed; the error line reports which of them failed.
            if (sourceDrop == null || baseDrop == null || material == null || source == null || station == null)
            {
                Plugin.Log.LogError($"recipe {sourceName} unavailable, item {sourceDrop != null}, base {baseDrop != null}, material {materialName} {material != null}, original {source != null}, station {station != null}");
                return;
            }

            string recipeName = "Recipe_" + sourceName;
            // A recipe of the same name already in the database is reused and overwritten in
            // place, so repeated runs update it rather than duplicate it.
            Recipe recipe = db.m_recipes.FirstOrDefault(r => r != null && r.name == recipeName);
            bool created = recipe == null;
            if (created) recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = sourceDrop;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = source.m_minStationLevel;
            recipe.m_amount = energy
                ? Plugin.RecipeEnergyYield.Value
                : kind == "Scatter" ? Plugin.RecipeScatterYield.Value : Plugin.RecipePierceYield.Value;
            // Resource order is fixed per kind: energy lists Eitr then the base ammo, the others
            // list the base ammo then the material. RefreshRecipes writes by index and depends on
            // this order.
            recipe.m_resources = new[]
            {
                new Piece.Requirement
                {
                    m_resItem = energy ? material : baseDrop,
                    m_amount = energy ? Plugin.RecipeEnergyEitr.Value : Plugin.RecipeScatterBase.Value
                },
                new Piece.Requirement
                {
                    m_resItem = energy ? baseDrop : material,
                    m_amount = energy ? Plugin.RecipeEnergyBase.Value : Plugin.RecipeValue<int>(baseName, kind + "Amount")
                }
            };
            // Only the first successful registration of a name goes to ItemManager; a failure
            // returns before the recipe is put into the database.
            if (!Recipes.Contains(recipeName))
            {
                if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
                {
                    Plugin.Log.LogError("could not register ammo recipe " + recipeName);
                    return;
                }
                Recipes.Add(recipeName);
            }
            // A newly created recipe is also put into the database's list directly; a reused one
            // is already there.
            if (created)
                db.m_recipes.Add(recipe);
        }

        private static void ConfigureScatter(GameObject projectile)
        {
            // Enumerating a transform visits only its direct children, so each child is scaled in
            // size and in offset from the root. With scale 0.5, a child 0.2 forward moves to 0.1
            // and halves in size.
            foreach (Transform transform in projectile.transform)
            {
                transform.localPosition *= Plugin.ScatterPelletScale.Value;
                transform.localScale *= Plugin.ScatterPelletScale.Value;
            }
            foreach (LODGroup group in projectile.GetComponentsInChildren<LODGroup>(true))
            {
                // Disabling the group stops it from switching levels, and enabling every renderer
                // of every level leaves all of them drawn.
                group.enabled = false;
                LOD[] lods = group.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                    foreach (Renderer renderer in lods[i].renderers)
                        if (renderer != null) renderer.enabled = true;
            }
        }

        private static void AddTrail(GameObject owner, Color start, Color end, float width, float seconds, bool glow = false)
        {
            GameObject trailObject = new GameObject("AmmoTrail");
            trailObject.transform.SetParent(owner.transform, false);
            TrailRenderer trail = trailObject.AddComponent<TrailRenderer>();
            trail.time = seconds;
            trail.startWidth = width;
            trail.endWidth = 0.0f;
            trail.startColor = start;
            trail.endColor = end;
            // Glow trails use a three-key gradient whose middle is at 70% of the start alpha and
            // the shared trail material. They start disabled and not emitting, so they show
            // nothing until another component turns them on.
            if (glow)
            {
                Color middle = start;
                middle.a *= 0.7f;
                trail.colorGradient = AmmoVisuals.Gradient(start, middle, end);
                trail.sharedMaterial = AmmoVisuals.TrailMaterial();
                trail.emitting = false;
                trail.enabled = false;
                trail.minVertexDistance = 0.02f;
                trail.alignment = LineAlignment.View;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }
            else
            {
                // Plain trails narrow to half width and hold the start alpha over the first 70% of
                // their length before fading to the end alpha.
                trail.material = new Material(AmmoAssets.TrailShader) { color = Color.white };
                trail.endWidth = width * 0.5f;
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(start, 1f) },
                                 new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(start.a, 0.7f), new GradientAlphaKey(end.a, 1f) });
                trail.colorGradient = gradient;
            }
        }

        private static void AddDot(GameObject owner, Color color, float size)
        {
            GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dot.name = "AmmoDot";
            dot.transform.SetParent(owner.transform, false);
            // The dot sits 0.3 units behind the projectile origin along its local z.
            dot.transform.localPosition = new Vector3(0.0f, 0.0f, -0.3f);
            dot.transform.localScale = Vector3.one * size;
            // The sphere's collider is removed at once so the marker never joins the projectile's
            // collisions.
            Object.DestroyImmediate(dot.GetComponent<Collider>());
            Renderer renderer = dot.GetComponent<Renderer>();
            renderer.material = new Material(AmmoAssets.TrailShader);
            // The given color's alpha is replaced, so every dot is drawn at 0.4 opacity.
            color.a = MarkerOpacity;
            renderer.material.color = color;
        }

        private static Material Tinted(Material source, Color tint)
        {
            // Null material slots stay null in the resulting array.
            if (source == null) return null;
            return new Material(AmmoAssets.TrailShader) { mainTexture = source.mainTexture, color = tint };
        }

        /// <summary>
        /// Returns the first database recipe whose item prefab name equals baseName, or null when
        /// there is none or no database.
        /// </summary>
        internal static Recipe FindRecipe(string baseName)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            return db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == baseName);
        }
        internal static void RefreshRecipes()
        {
            // Does nothing until at least one recipe has been registered.
            if (ObjectDB.instance == null || Recipes.Count == 0) return;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !Recipes.Contains(recipe.name)) continue;
                // Kind and base are parsed back from the name: "Recipe_ArrowIronPiercing" gives
                // "ArrowIronPiercing", which has neither suffix, so the kind is "Piercing" and the
                // base is "ArrowIron".
                string sourceName = recipe.name.Substring("Recipe_".Length);
                bool energy = sourceName.EndsWith("Energy");
                bool scatter = sourceName.EndsWith("Scatter");
                string kind = energy ? "Energy" : scatter ? "Scatter" : "Piercing";
                string baseName = sourceName.Substring(0, sourceName.Length - kind.Length);
                recipe.m_amount = energy
                    ? Plugin.RecipeEnergyYield.Value
                    : scatter ? Plugin.RecipeScatterYield.Value : Plugin.RecipePierceYield.Value;
                if (energy)
                {
                    recipe.m_resources[0].m_amount = Plugin.RecipeEnergyEitr.Value;
                    recipe.m_resources[1].m_amount = Plugin.RecipeEnergyBase.Value;
                }
                else
                {
                    recipe.m_resources[0].m_amount = Plugin.RecipeScatterBase.Value;
                    GameObject material = ObjectDB.instance.GetItemPrefab(Plugin.RecipeValue<string>(baseName, kind + "Material"));
                    // An unknown material name keeps the old material and amount, though the yield
                    // and the first resource amount above were already updated.
                    if (material == null)
                    {
                        Plugin.Log.LogWarning("invalid recipe material for " + recipe.name);
                        continue;
                    }
                    recipe.m_resources[1].m_resItem = material.GetComponent<ItemDrop>();
                    recipe.m_resources[1].m_amount = Plugin.RecipeValue<int>(baseName, kind + "Amount");
                }
            }
        }

        /// <summary>
        /// Stretches each mesh under owner along owner's local z by factor, around the mesh's
        /// bounds centre, and leaves meshes on objects named "AmmoDot" alone.
        /// </summary>
        private static void Lengthen(GameObject owner, float factor)
        {
            // Meshes are cloned for readable meshes, non-readable meshes are reparented and stretched.
            foreach (MeshFilter filter in owner.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || filter.gameObject.name == "AmmoDot") continue;
                if (!filter.sharedMesh.isReadable)
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null) continue;
                    Mesh nonReadable = filter.sharedMesh;
                    // Maps points from the filter's space into owner space.
                    Matrix4x4 nonReadableMatrix = owner.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    GameObject parent = new GameObject("AmmoBodyLength");
                    parent.transform.SetParent(owner.transform, false);
                    // The new parent sits at the mesh's bounds centre, so scaling its z stretches
                    // the copy around that centre.
                    parent.transform.localPosition = nonReadableMatrix.MultiplyPoint3x4(nonReadable.bounds.center);
                    GameObject copy = new GameObject(filter.name);
                    copy.transform.SetParent(parent.transform, false);
                    // The copy's offset is the filter's owner-space translation minus the parent
                    // position, so it lands where the original mesh was drawn.
                    copy.transform.localPosition = new Vector3(nonReadableMatrix.m03, nonReadableMatrix.m13, nonReadableMatrix.m23) - parent.transform.localPosition;
                    copy.transform.localRotation = nonReadableMatrix.rotation;
                    copy.transform.localScale = nonReadableMatrix.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = nonReadable;
                    MeshRenderer copyRenderer = copy.AddComponent<MeshRenderer>();
                    copyRenderer.sharedMaterials = renderer.sharedMaterials;
                    copyRenderer.shadowCastingMode = renderer.shadowCastingMode;
                    copyRenderer.receiveShadows = renderer.receiveShadows;
                    // The original filter is emptied and its renderer disabled, but its transform
                    // and any collider on it stay.
                    filter.sharedMesh = null;
                    renderer.enabled = false;
                    parent.transform.localScale = new Vector3(1.0f, 1.0f, factor);
                    if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("stretched non-readable ammo visual " + owner.name + ", collider transforms retained");
                    continue;
                }
                // The mesh is instantiated first so the stretch is applied to a copy rather than
                // to the shared source mesh.
                Mesh mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                Vector3[] vertices = mesh.vertices;
                Matrix4x4 matrix = owner.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Matrix4x4 inverse = matrix.inverse;
                Vector3 pivot = matrix.MultiplyPoint3x4(mesh.bounds.center);
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 point = matrix.MultiplyPoint3x4(vertices[i]);
                    // Only z changes. With pivot z 0.1, a vertex at z 0.3 and factor 1.5, the
                    // vertex ends at 0.1 + 0.2 * 1.5 = 0.4.
                    point.z = pivot.z + (point.z - pivot.z) * factor;
                    // The inverse matrix returns the moved point to the mesh's own space.
                    vertices[i] = inverse.MultiplyPoint3x4(point);
                }
                mesh.vertices = vertices;
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                filter.sharedMesh = mesh;
            }
        }

        private static string Pretty(string baseName)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < baseName.Length; i++)
            {
                // A space goes before every capital except the first: "BoltBloodGold" becomes
                // "Bolt Blood Gold".
                if (i > 0 && char.IsUpper(baseName[i])) builder.Append(' ');
                builder.Append(baseName[i]);
            }
            return builder.ToString();
        }
    }
}
