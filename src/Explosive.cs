/*
 * Turns chosen arrow and bolt prefabs into explosive ammunition and sets off their blasts. At
 * load, RegisterBlasts clones the game's siege-bomb blast once per entry in Tiers. Decorate then
 * rebuilds each projectile prefab with a dynamite charge or surtling core, optional fins, flames
 * and shaft heat layers, records its tier in ByProjectile and adds the fuse component. In play,
 * Tick counts a stuck shot's fuse down by the physics step on its ShotState, and Blow spawns the
 * tier's blast with radii, curve, push and tool tiers read from the settings; Removed blows a
 * stuck shot that vanishes early. AllowHit then filters and retunes each blast hit, using the
 * AmmoExplosiveBlast component that Blow filled.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AmmoVariants
{
    internal static class Explosive
    {
        internal const float BoltBodyLength = 1.2f;
        /// <summary>
        /// Floor on the draw used by FullDrawFactor, so a draw of 0 gives a factor of 20 instead of
        /// a division by zero.
        /// </summary>
        internal const float MinimumDraw = 0.05f;
        internal const float StayAfterFuse = 2f;
        /// <summary>
        /// Station name passed to HaveBuildStationInRange in Blow to decide workbench protection.
        /// </summary>
        internal const string WorkbenchName = "$piece_workbench";

        private const string ChargeSource = "bombdynamite_projectile"; // the game's dynamite
        private const string CoreSource = "SurtlingCore";              // the game's surtling core
        private const string FinSource = "bow_projectile_charred";     // the game's charred arrow, used as the fin material
        private const string FlameSource = "staff_fireball_projectile"; // the game's fire staff projectile
        private const string BlastSource = "siegebomb_explosion";      // the game's siege bomb blast, its damage replaced
        private const float FinLength = 0.1f;                          // fin length and height as a share of the shaft
        private const float FinHeight = 0.032f;
        private const float CoreLightRange = 0.5f;                     // share of the core light's range

        /// <summary>
        /// Passed to both shaft shaders as _HeatZones; its w component (0.18) is also the cutoff
        /// Heat uses to skip hulls lying wholly further back than that from the charge's rear.
        /// </summary>
        internal static readonly Vector4 HeatZones = new Vector4(0.03f, 0.06f, 0.1f, 0.18f);
        internal const float HeatGlow = 1.15f;
        /// <summary>
        /// hitLogs is static and shared by every blast, so at most 30 per-hit log lines are written
        /// in total.
        /// </summary>
        private const int HitLogLimit = 30;
        private static int hitLogs;
        /// <summary>
        /// Set by the quitting handler that RegisterBlasts adds; Removed checks it so shots torn
        /// down on exit do not spawn blasts.
        /// </summary>
        private static bool quitting;
        /// <summary>
        /// One fixed turn for the core mesh, used both for its transform and for Turned, so the
        /// computed bounds match what is drawn.
        /// </summary>
        private static Quaternion PointFirst => Quaternion.Euler(0f, 0f, 45f) * Quaternion.Euler(35.264f, 0f, 0f) * Quaternion.Euler(0f, 45f, 0f);
        /// <summary>
        /// Child names looked up in the fire staff projectile; any that are missing are skipped,
        /// and Flames logs a warning.
        /// </summary>
        private static readonly string[] FlameParts = ["flames", "flames_world", "Point light"];
        private static readonly Color FinColor = new Color(0.16f, 0.18f, 0.21f);

        /// <summary>
        /// Looks the prefab up in ByProjectile, which Decorate fills; a null or unregistered object
        /// gives null rather than throwing.
        /// </summary>
        internal static ExplosiveTier TierOf(GameObject projectile)
        {
            return projectile != null && ByProjectile.TryGetValue(projectile, out var tier) ? tier : null;
        }

        // Blast prefabs, one per tier.
        internal static void RegisterBlasts()
        {
            // With the source blast missing, no tier gets a Blast, and Blow later marks shots as
            // exploded without spawning anything.
            Application.quitting += () => quitting = true;
            var source = PrefabManager.Instance.GetPrefab(BlastSource);
            if (source == null || source.GetComponent<Aoe>() == null)
            {
                Plugin.Log.LogError("missing game blast siegebomb_explosion, explosive ammo will not explode");
                return;
            }

            foreach (var entry in Tiers)
            {
                // Early takes precedence over Plains: an early bolt becomes
                // "AmmoVariants_ExplosiveBlastEarlyBolt", and a tier that is neither early nor
                // plains, fired as an arrow, becomes "AmmoVariants_ExplosiveBlastArrow".
                var name = "AmmoVariants_ExplosiveBlast" + (entry.Value.Early ? "Early" : entry.Value.Plains ? "Plains" : "") + (entry.Value.Bolt ? "Bolt" : "Arrow");
                // The clip follows the same precedence; a null clip leaves the game's own blast
                // sounds in place.
                var clip = entry.Value.Early ? entry.Value.Bolt ? AmmoAssets.EarlyBlastBolt : AmmoAssets.EarlyBlastArrow
                    : entry.Value.Plains ? entry.Value.Bolt ? AmmoAssets.PlainsBlastBolt : AmmoAssets.PlainsBlastArrow
                    : entry.Value.Bolt ? AmmoAssets.BlastBolt : AmmoAssets.BlastArrow;
                entry.Value.Blast = Blast(source, name, entry.Value.BlastScale, clip);
            }
        }

        private static GameObject Blast(GameObject source, string name, float scale, AudioClip clip)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            var aoe = prefab.GetComponent<Aoe>();
            // Without attack settings the Aoe uses its own fields; damage is cleared here because
            // Blow sets damage, radius and curve for each shot.
            aoe.m_useAttackSettings = false;
            aoe.m_damage = default;
            aoe.m_spawnOnHitTerrain = null;
            aoe.m_hitTerrain = false;
            aoe.m_hitOwner = false;
            aoe.m_hitFriendly = false;
            // Props are hit so buildings and trees take damage; AllowHit decides per collider
            // whether that damage goes through.
            aoe.m_hitProps = true;
            aoe.m_scaleDamageByDistance = true;
            aoe.m_skill = Skills.SkillType.None;
            // Hierarchy scaling makes particle systems nested below a scaled child follow that
            // child's scale, not only their own transform.
            foreach (var system in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Only direct children holding particles are scaled, so the root and its Aoe keep
            // their size; the blast radius itself is set in Blow.
            foreach (Transform child in prefab.transform)
            {
                if (child.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    child.localScale *= scale;
                }
            }
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.range *= scale;
            }

            // Every sound in this object plays the tier's blast clip.
            var sounds = 0;
            // If clip is null the loop breaks at once, sounds stays 0, and the original clips
            // remain.
            foreach (var zone in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                if (clip == null) { break; }
                zone.m_audioClips = [clip];
                // Both pitch bounds are fixed at 1, so the tier's clip plays unvaried.
                zone.m_minPitch = zone.m_maxPitch = 1f;
                sounds++;
            }
            // This component carries the core radius, tool tiers and protection flag that Blow
            // writes and AllowHit reads; its presence also marks the Aoe as one of these blasts.
            prefab.AddComponent<AmmoExplosiveBlast>();

            PrefabManager.Instance.AddPrefab(prefab);
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive blast prefab {name}, effect size {scale:F1}, sounds swapped {sounds}");
            }
            return prefab;
        }

        internal static void Decorate(GameObject projectile, ExplosiveTier tier)
        {
            ByProjectile[projectile] = tier;
            // The bounds and the shaft list are taken before any part is added, so the charge and
            // fins are placed against the bare model and heat layers go only on its original
            // meshes, not on the charge.
            var body = AmmoModels.BoundsOf(projectile);
            // Everything that still draws is the shaft.
            var shaft = projectile.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() is { } r && r.enabled).ToList();
            // Early and plains tiers carry a surtling core, the rest a dynamite charge.
            var charge = tier.Early || tier.Plains
                ? Core(projectile, body, tier.ChargeSize, tier.ChargeBack)
                : Charge(projectile, body, tier.ChargeSize, tier.ChargeBack);
            // Heat needs the charge's mesh to find its rear, so the shaft is heated only when a
            // core was actually placed.
            if (charge != null)
            {
                if (tier.Early || tier.Plains)
                {
                    Heat(projectile, shaft, RearOf(projectile, charge));
                }
            }
            if (tier.Fins)
            {
                Fins(projectile, body);
            }
            // The game's cinder spawners are removed; the fuse does the burning.
            foreach (var spawner in projectile.GetComponentsInChildren<CinderSpawner>(true))
            {
                // DestroyImmediate removes the spawners from the prefab at once, before any copy
                // of it is made.
                UnityEngine.Object.DestroyImmediate(spawner);
            }
            // The flames sit at the charge's position, so they are skipped when no charge could be
            // built.
            if (AmmoTrailSettings.Explosive && charge != null)
            {
                Flames(projectile, charge.transform.localPosition, tier.FlameScale);
            }
            var native = projectile.AddComponent<AmmoNativeEffects>();
            native.KeepBurningAfterHit();
            native.Prepare(1f);
            // The shot stays where it hits, both static and moving targets, and attaches to the
            // nearest bone, so it can sit stuck while Tick burns the fuse; its emitters keep
            // running after the hit.
            var prefabProjectile = projectile.GetComponent<Projectile>();
            prefabProjectile.m_attachToClosestBone = true;
            prefabProjectile.m_stayAfterHitStatic = true;
            prefabProjectile.m_stayAfterHitDynamic = true;
            prefabProjectile.m_stopEmittersOnHit = false;
            // Heard plays the fuse sound only for projectiles carrying this component.
            projectile.AddComponent<AmmoExplosiveFuse>();
        }

        private static GameObject Charge(GameObject projectile, Bounds body, float size, float back)
        {
            var source = PrefabManager.Instance.GetPrefab(ChargeSource);
            var mesh = source?.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name == "bomb" && f.sharedMesh != null);
            var stick = mesh?.GetComponent<MeshRenderer>();
            if (mesh == null || stick == null)
            {
                Plugin.Log.LogWarning("missing game charge model bombdynamite_projectile, explosive ammo keeps the plain shaft");
                return null;
            }
            // The longest mesh axis is laid along local z: with x longest, a 90° turn about y maps
            // x onto -z; with y longest, a 90° turn about x maps y onto +z; otherwise z is already
            // the longest axis.
            var bounds = mesh.sharedMesh.bounds;
            // Lay the stick along the shaft.
            var lay = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? Quaternion.Euler(0f, 90f, 0f)
                : bounds.size.y >= bounds.size.z ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            // A half turn keeps the mesh's centre behind its origin.
            if ((lay * bounds.center).z > 0f)
            {
                // A half turn about y negates z, so a centre at +0.03 on z ends up at -0.03.
                lay = Quaternion.Euler(0f, 180f, 0f) * lay;
            }
            // Scales the longest side to size; a mesh 0.5 m long with a size of 0.1 gets a factor
            // of 0.2.
            var factor = size / Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            var turned = Turned(bounds, lay, factor);
            var charge = new GameObject("AmmoCharge");
            charge.transform.SetParent(projectile.transform, false);
            charge.transform.localRotation = lay;
            charge.transform.localScale = Vector3.one * factor;
            // The charge's centre line is the shaft's, set back from the tip.
            var position = new Vector3(body.center.x, body.center.y, body.max.z - back - (turned.size.z - turned.size.x));
            // The target point is set back by the charge's length minus its width as well as by
            // back; with the tip at 0.8, back 0.05 and a turned size of 0.02 by 0.1, z is 0.8 -
            // 0.05 - 0.08 = 0.67. Subtracting turned.center puts the mesh's bound centre, not its
            // origin, on that point.
            charge.transform.localPosition = position - turned.center;
            charge.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            // The game prefab's materials are shared, not copied.
            charge.AddComponent<MeshRenderer>().sharedMaterials = stick.sharedMaterials;
            if (Plugin.LogCounters.Value)
            {
                var capBack = (lay * bounds.center).z <= 0f;
                Plugin.Log.LogInfo($"explosive charge {projectile.name}, shaft {body.size.z:F3} m, charge {turned.size.ToString("F3")} at {position.z:F3}, tip {body.max.z:F3}, cap back {capBack}");
            }
            return charge;
        }

        private static GameObject Core(GameObject projectile, Bounds body, float size, float back)
        {
            var source = PrefabManager.Instance.GetPrefab(CoreSource);
            var mesh = source?.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name == "core" && f.sharedMesh != null);
            var coreRenderer = mesh?.GetComponent<MeshRenderer>();
            if (mesh == null || coreRenderer == null)
            {
                Plugin.Log.LogWarning("missing game core model SurtlingCore, explosive ammo keeps the plain shaft");
                return null;
            }
            var bounds = mesh.sharedMesh.bounds;
            var factor = size / Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            var turned = Turned(bounds, PointFirst, factor);
            var charge = new GameObject("AmmoCharge");
            charge.transform.SetParent(projectile.transform, false);
            charge.transform.localRotation = PointFirst;
            charge.transform.localScale = Vector3.one * factor;
            // Unlike the dynamite stick, the core is centred exactly back metres behind the tip,
            // with no extra shift for its length.
            var position = new Vector3(body.center.x, body.center.y, body.max.z - back);
            charge.transform.localPosition = position - turned.center;
            charge.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            charge.AddComponent<MeshRenderer>().sharedMaterials = coreRenderer.sharedMaterials;
            // The surtling core's own light is copied beside it.
            var glow = source.GetComponentsInChildren<Light>(true).FirstOrDefault();
            if (glow != null)
            {
                // The copy keeps the source's local values until they are overwritten: its scripts
                // are stripped, it is moved to the core's centre, its scale is reset to 1 and its
                // range is halved.
                var glowCopy = UnityEngine.Object.Instantiate(glow.gameObject, projectile.transform, false);
                glowCopy.name = "AmmoChargeGlow";
                foreach (var behaviour in glowCopy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
                glowCopy.transform.localPosition = position;
                glowCopy.transform.localScale = Vector3.one;
                foreach (var light in glowCopy.GetComponentsInChildren<Light>(true))
                {
                    light.range *= CoreLightRange;
                }
            }
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive core {projectile.name}, shaft {body.size.z:F3} m, core {turned.size.ToString("F3")} at {position.z:F3}, tip {body.max.z:F3}");
            }
            return charge;
        }

        // How far back the charge's mesh reaches along the shaft.
        private static float RearOf(GameObject projectile, GameObject charge)
        {
            // Maps points from the charge mesh's space into the projectile's local space, the same
            // space as body and the shaft.
            var toShaft = projectile.transform.worldToLocalMatrix * charge.transform.localToWorldMatrix;
            var b = charge.GetComponent<MeshFilter>().sharedMesh.bounds;
            var rear = float.MaxValue;
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, so i = 5 gives (max.x, min.y,
            // max.z); the smallest resulting z is the charge's rearmost point.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                rear = Mathf.Min(rear, toShaft.MultiplyPoint3x4(corner).z);
            }
            return rear;
        }

        // Heat layers over the shaft, measured back from the charge's rear.
        // The seed keeps neighbouring rounds from cooling in step.
        private static void Heat(GameObject projectile, List<MeshFilter> shaft, float coreZ)
        {
            // Without the setting, or with either shader missing or unsupported, the shaft stays
            // plain.
            if (!AmmoTrailSettings.ShaftHeat || AmmoAssets.HeatShader == null || AmmoAssets.SootShader == null
                || !AmmoAssets.HeatShader.isSupported || !AmmoAssets.SootShader.isSupported)
            {
                return;
            }
            // The name hash is masked to 0..1023 and scaled by 0.37, giving a seed between 0 and
            // about 378.5; a masked value of 100 gives 37. The seed depends only on the prefab
            // name.
            var seed = (projectile.name.GetStableHashCode() & 1023) * 0.37f;
            var count = 0;
            foreach (var hull in shaft)
            {
                var mesh = hull.sharedMesh;
                // Maps hull mesh points into projectile space; the loop keeps the largest z, which
                // is the hull's front.
                var toShaft = projectile.transform.worldToLocalMatrix * hull.transform.localToWorldMatrix;
                var frontOfHull = float.MinValue;
                var b = mesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    frontOfHull = Mathf.Max(frontOfHull, toShaft.MultiplyPoint3x4(corner).z);
                }
                // With the charge's rear at 0.6, a hull whose front is at 0.4 lies below 0.6 -
                // 0.18 = 0.42, so it gets no layers.
                if (frontOfHull < coreZ - HeatZones.w)
                {
                    continue;
                }
                var row2 = toShaft.GetRow(2);
                // Row 2 yields a vertex's projectile-space z; taking coreZ off its w measures z
                // from the charge's rear, so a vertex at 0.5 with coreZ 0.6 reads -0.1.
                row2.w -= coreZ;
                // Two layers go on each hull, heat and then soot. Both are children of the hull
                // sharing its mesh, so they overlay it exactly.
                foreach (var shader in new[] { AmmoAssets.HeatShader, AmmoAssets.SootShader })
                {
                    var layer = new GameObject(shader == AmmoAssets.HeatShader ? "AmmoHeat" : "AmmoSoot");
                    layer.transform.SetParent(hull.transform, false);
                    layer.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = layer.AddComponent<MeshRenderer>();
                    // The overlays cast no shadows, so the shaft's shadow is not drawn again.
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    var material = new Material(shader) { name = "AmmoVariants_" + layer.name };
                    material.SetVector("_HeatRow0", toShaft.GetRow(0));
                    material.SetVector("_HeatRow1", toShaft.GetRow(1));
                    material.SetVector("_HeatRow2", row2);
                    material.SetVector("_HeatZones", HeatZones);
                    material.SetFloat("_HeatSeed", seed);
                    material.SetFloat("_HeatGlow", HeatGlow);
                    // Tells the shader whether the project renders in linear or gamma colour
                    // space.
                    material.SetFloat("_HeatLinear", QualitySettings.activeColorSpace == ColorSpace.Linear ? 1f : 0f);
                    // The same material fills every submesh slot, and at least one slot even when
                    // subMeshCount is 0.
                    renderer.sharedMaterials = Enumerable.Repeat(material, Mathf.Max(1, mesh.subMeshCount)).ToArray();
                    count++;
                }
            }
            // Each heated hull adds two layers to count.
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive shaft heat {projectile.name}, layers {count}, charge back at {coreZ:F3}, zones {HeatZones.ToString("F2")}");
            }
        }

        // Fins: the game's charred material on a flat dark texture, one mesh and one renderer per charge.
        private static void Fins(GameObject projectile, Bounds body)
        {
            var source = PrefabManager.Instance.GetPrefab(FinSource);
            var renderer = source?.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial != null);
            if (renderer == null)
            {
                Plugin.Log.LogWarning("missing game fin material bow_projectile_charred, explosive ammo keeps its own feathers");
                return;
            }
            // All sizes are shares of the shaft's length; a 1 m shaft gives fins 0.1 m long and
            // 0.032 m high, starting 0.01 m ahead of the fin root.
            var length = body.size.z * FinLength;
            var height = body.size.z * FinHeight;
            var back = body.size.z * 0.01f; // just proud of the model root
            // Each point is a share of the fin's length along the shaft (x) and of its height out
            // from the shaft (y); the root edge sits at 0.1 of the height, and the outer edge runs
            // from -0.08 to 0.55 of the length.
            var feather = new[] { new Vector2(0.08f, 0.1f), new Vector2(-0.08f, 1f), new Vector2(0.55f, 1f), new Vector2(1f, 0.1f) };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Four planes at every quarter turn of the shaft, each as its own front and back face.
            for (var turned = 0; turned < 4; turned++)
            {
                // Up is turned by 0, 90, 180 and 270 degrees about the shaft's z axis, giving four
                // spars.
                var spar = Quaternion.Euler(0f, 0f, turned * 90f) * Vector3.up;
                for (var face = 0; face < 2; face++)
                {
                    var first = vertices.Count;
                    foreach (var point in feather)
                    {
                        // On a 1 m shaft, the first spar's point (0.55, 1) lands at (0, 0.032,
                        // 0.01 + 0.055 = 0.065).
                        vertices.Add(spar * (point.y * height) + Vector3.forward * (back + point.x * length));
                    }
                    // The two faces of each fin are wound in opposite directions on separate
                    // vertices, so RecalculateNormals gives them opposite normals and the fin
                    // shows from either side whatever the culling.
                    triangles.AddRange(face == 0 ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                        : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                }
            }
            var mesh = new Mesh { name = "AmmoVariants_fins" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Every UV points at the middle of a 1x1 texture, so the whole fin takes FinColor.
            mesh.uv = vertices.Select(_ => new Vector2(0.5f, 0.5f)).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var flat = new Texture2D(1, 1);
            flat.SetPixel(0, 0, FinColor);
            flat.Apply();
            // The game's material is copied so that changing the texture here does not alter the
            // charred arrow itself; only _MainTex is replaced, and only if the shader has it.
            var material = new Material(renderer.sharedMaterial) { name = "AmmoVariants_fins" };
            if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", flat); }
            var fins = new GameObject("AmmoFins");
            fins.transform.SetParent(projectile.transform, false);
            // The fins are rooted at the rear of the body, on the shaft's centre line.
            fins.transform.localPosition = new Vector3(body.center.x, body.center.y, body.min.z);
            fins.AddComponent<MeshFilter>().sharedMesh = mesh;
            fins.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive fins {projectile.name}, length {length:F3} m, height {height:F3} m");
            }
        }

        // The mesh turned like the transform, over all eight corners, because rotation and scale do not
        // preserve where a mesh's centre sits.
        private static Bounds Turned(Bounds mesh, Quaternion turn, float scale)
        {
            // Starts as a zero-size box at the turned centre and grows over the turned, scaled
            // corners; a 1 x 0.1 x 0.1 box turned 90° about y comes out 0.1 x 0.1 x 1.
            var bounds = new Bounds(turn * mesh.center * scale, Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? mesh.min.x : mesh.max.x,
                    (i & 2) == 0 ? mesh.min.y : mesh.max.y, (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                bounds.Encapsulate(turn * corner * scale);
            }
            return bounds;
        }

        // Flame parts copied off the fire staff's projectile and nested at the charge, so they turn with
        // the shaft. Their scripts are stripped.
        private static void Flames(GameObject projectile, Vector3 center, float scale)
        {
            // A missing source skips every part, so count is 0 and the warning is logged.
            var source = PrefabManager.Instance.GetPrefab(FlameSource);
            var count = 0;
            foreach (var name in FlameParts)
            {
                var part = source == null ? null
                    : source.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                if (part == null)
                {
                    continue;
                }
                var copy = UnityEngine.Object.Instantiate(part.gameObject, projectile.transform, false);
                copy.name = "AmmoFlame_" + name;
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
                copy.transform.localPosition = center;
                copy.transform.localRotation = Quaternion.identity;
                // The tier's size multiplies the part's own scale, and the light ranges are
                // multiplied by the same factor.
                copy.transform.localScale *= scale;
                foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = system.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var light in copy.GetComponentsInChildren<Light>(true))
                {
                    light.range *= scale;
                }
                count++;
            }
            if (count < FlameParts.Length)
            {
                Plugin.Log.LogWarning($"explosive flames {projectile.name}, found {count} of {FlameParts.Length} parts of {FlameSource}");
            }
            else if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive flames {projectile.name}, size {scale:F1}");
            }
        }

        /// <summary>
        /// RegisterBlasts builds one blast prefab for each entry and stores it on that entry.
        /// </summary>
        internal static readonly Dictionary<string, ExplosiveTier> Tiers = new Dictionary<string, ExplosiveTier>
        {
            ["ArrowCharred"] = new ExplosiveTier(false, false, false, 0.18f, 0.114f, 0.70f, 1.00f, false),
            ["BoltCharred"] = new ExplosiveTier(false, true, false, 0.150f, 0.083f, 0.50f, 1.40f, false),
            ["ArrowFire"] = new ExplosiveTier(true, false, true, 0.090f, 0.140f, 0.50f, 0.70f, false),
            ["BoltBone"] = new ExplosiveTier(true, true, false, 0.080f, 0.140f, 0.40f, 1.00f, false),
            ["ArrowNeedle"] = new ExplosiveTier(false, false, false, 0.105f, 0.140f, 0.60f, 0.85f, true),
            ["BoltBlackmetal"] = new ExplosiveTier(false, true, false, 0.095f, 0.140f, 0.45f, 1.20f, true),
        };
        /// <summary>
        /// Keyed by the prefab GameObject that Decorate receives.
        /// </summary>
        private static readonly Dictionary<GameObject, ExplosiveTier> ByProjectile = new Dictionary<GameObject, ExplosiveTier>();

        /// <summary>
        /// Pierce and fire are shares of the shot's total combat damage, while chop and pickaxe
        /// come only from the shot's own tool damage. Pierce 40 plus fire 10 gives 50, so shares of
        /// 0.5 and 0.2 give 25 pierce and 10 fire.
        /// </summary>
        internal static HitData.DamageTypes ImpactDamage(HitData.DamageTypes shot, float pierceShare, float fireShare, float toolShare)
        {
            var whole = Combat(shot);
            return new HitData.DamageTypes
            {
                m_pierce = whole * pierceShare,
                m_fire = whole * fireShare,
                m_chop = shot.m_chop * toolShare,
                m_pickaxe = shot.m_pickaxe * toolShare
            };
        }
        /// <summary>
        /// Unlike ImpactDamage, all four kinds, tool damage included, are shares of the combat
        /// total; a total of 50 with a blunt share of 1.2 gives 60 blunt.
        /// </summary>
        internal static HitData.DamageTypes BlastDamage(HitData.DamageTypes fullShot, float bluntShare, float fireShare, float chopShare, float pickaxeShare)
        {
            var whole = Combat(fullShot);
            return new HitData.DamageTypes
            {
                m_blunt = whole * bluntShare,
                m_fire = whole * fireShare,
                m_chop = whole * chopShare,
                m_pickaxe = whole * pickaxeShare
            };
        }
        /// <summary>
        /// Chop and pickaxe are left out of the sum, so tool damage never adds to the total that
        /// the shares scale.
        /// </summary>
        internal static float Combat(HitData.DamageTypes damage)
        {
            return damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire
                + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit + damage.m_nonPlayer;
        }

        /// <summary>
        /// A draw of 0.5 gives 2, and a draw of 0 is floored to 0.05, which gives 20.
        /// </summary>
        internal static float FullDrawFactor(float draw) { return 1f / Math.Max(draw, MinimumDraw); }
        /// <summary>
        /// A step by distance: with core 2, radius 5 and aftershock 0.4, a distance of 1 gives 1, 3
        /// gives 0.4 and 6 gives 0.
        /// </summary>
        internal static float ZoneScale(float distance, float core, float radius, float aftershock)
        {
            return distance <= core ? 1f : distance <= radius ? aftershock : 0f;
        }
        private static AnimationCurve Curve(float core, float radius, float aftershock)
        {
            // The curve runs over distance as a share of the radius, which is how AllowHit
            // evaluates it. Clamping edge to 0.98 keeps the step key at most 0.99 and the keys in
            // order; core 2 and radius 5 put the edge at 0.4, with the aftershock from 0.41. Flat
            // tangents keep both levels flat.
            var edge = Mathf.Clamp(core / radius, 0.01f, 0.98f);
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, 0f),
                new Keyframe(edge, 1f, 0f, 0f),                // the full core, out to the core's edge
                new Keyframe(edge + 0.01f, aftershock, 0f, 0f), // the aftershock share
                new Keyframe(1f, aftershock, 0f, 0f));         // held to the radius
        }

        // A stuck charge burns its fuse down and then blows; a flight that ends without a hit is a dud.
        internal static void Tick(Projectile projectile, ShotState st)
        {
            // After the blast, later ticks do nothing.
            if (st.Exploded)
            {
                return;
            }
            if (!st.Stuck)
            {
                // A shot whose life ends within the next physics step without sticking is marked a
                // dud once, which also limits the log to one line; it never reaches Blow here.
                if (!st.Dud && projectile.m_ttl <= Time.fixedDeltaTime)
                {
                    st.Dud = true;
                    if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo("explosive dud, flight ended without a hit"); }
                }
                return;
            }
            // The position is recorded every tick while stuck, so Removed can blow the charge
            // where it last sat.
            st.LastPosition = projectile.transform.position;
            st.Fuse -= Time.fixedDeltaTime;
            if (st.Fuse > 0f)
            {
                return;
            }
            // Blow marks the shot exploded first, so later ticks and a later Removed return at
            // once.
            Blow(st, st.LastPosition);
            // The spent charge is removed by the game's own timer.
            projectile.m_ttl = 0.0001f;
        }

        // A stuck charge removed during its fuse still blows at its last place, unless the game is shutting down.
        internal static void Removed(Projectile projectile, ShotState st)
        {
            // Only a stuck charge that has not yet blown, removed while the scene and game are
            // running and not shutting down, blows here.
            if (st.Exploded || !st.Stuck || quitting || ZNetScene.instance == null || Game.instance == null || Game.instance.IsShuttingDown())
            {
                return;
            }
            if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo($"explosive shot removed during the fuse, {st.Fuse:F2} s left, blast at the last place"); }
            Blow(st, st.LastPosition);
        }

        private static void Blow(ShotState st, Vector3 position)
        {
            // The flag is set before the null check, so a tier without a blast prefab still counts
            // as spent and is never retried.
            st.Exploded = true;
            var blast = st.Tier?.Blast;
            if (blast == null)
            {
                return;
            }
            var instance = UnityEngine.Object.Instantiate(blast, position, Quaternion.identity);
            var aoe = instance.GetComponent<Aoe>();
            aoe.Setup(st.Owner, Vector3.zero, aoe.m_hitNoise, null, null, st.Ammo);
            var early = st.Tier.Early;
            var plains = st.Tier.Plains;
            // Early takes precedence over Plains, as in RegisterBlasts, and the bolt or arrow flag
            // picks between each pair of settings.
            var core = early ? st.Bolt ? Plugin.ExplosiveEarlyBoltCoreRadius.Value : Plugin.ExplosiveEarlyArrowCoreRadius.Value
                : plains ? st.Bolt ? Plugin.ExplosivePlainsBoltCoreRadius.Value : Plugin.ExplosivePlainsArrowCoreRadius.Value
                : st.Bolt ? Plugin.ExplosiveBoltCoreRadius.Value : Plugin.ExplosiveArrowCoreRadius.Value;
            // The radius is never below the core radius; core 3 with a radius setting of 2 gives
            // 3, and Curve then clamps the edge to 0.98.
            var radius = Mathf.Max(core, early ? st.Bolt ? Plugin.ExplosiveEarlyBoltRadius.Value : Plugin.ExplosiveEarlyArrowRadius.Value
                : plains ? st.Bolt ? Plugin.ExplosivePlainsBoltRadius.Value : Plugin.ExplosivePlainsArrowRadius.Value
                : st.Bolt ? Plugin.ExplosiveBoltRadius.Value : Plugin.ExplosiveArrowRadius.Value);
            aoe.m_radius = radius;
            aoe.m_scaleDamageByDistance = true;
            aoe.m_distanceScaleCurve = Curve(core, radius, Plugin.ExplosiveAftershockShare.Value);
            aoe.m_damage = st.BlastDamage;
            aoe.m_attackForce = st.Bolt ? Plugin.ExplosiveBoltPush.Value : Plugin.ExplosiveArrowPush.Value;
            // The pickaxe tier is only the default here; AllowHit swaps in the axe tier for wood
            // before each hit.
            aoe.m_toolTier = early
                ? Plugin.ExplosiveEarlyPickaxeTier.Value
                : plains ? Plugin.ExplosivePlainsPickaxeTier.Value : Plugin.ExplosivePickaxeTier.Value;
            var carrier = instance.GetComponent<AmmoExplosiveBlast>();
            carrier.Core = core;
            carrier.AxeTier = early ? Plugin.ExplosiveEarlyAxeTier.Value : plains ? Plugin.ExplosivePlainsAxeTier.Value : Plugin.ExplosiveAxeTier.Value;
            carrier.PickaxeTier = aoe.m_toolTier;
            // Checked once at the blast's centre: if it lies in a workbench's range, every hit on
            // a non-character from this blast is skipped, even beyond that range.
            carrier.Protected = Plugin.ExplosiveBaseProtection.Value && CraftingStation.HaveBuildStationInRange(WorkbenchName, position) != null;
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo($"explosive blast {(early ? "early " : plains ? "plains " : "")}{(st.Bolt ? "bolt" : "arrow")} at {position.ToString("F1")}, core {core:F1} m, radius {radius:F1} m, workbench protected {carrier.Protected} [{Shots.Describe(st.BlastDamage)}]");
            }
        }

        internal static bool AllowHit(Aoe aoe, Collider collider)
        {
            // Aoes without the carrier are not touched, and returning true lets the hit go ahead.
            var carrier = aoe.GetComponent<AmmoExplosiveBlast>();
            if (carrier == null || collider == null)
            {
                return true;
            }
            // A collider counts as a creature when a Character sits on it or above it in the
            // hierarchy.
            var target = collider.GetComponentInParent<Character>();
            // Workbench range protects world pieces, not creatures inside it.
            if (target == null && carrier.Protected)
            {
                // Skipped is counted per blast, and only the first skip is logged.
                if (Plugin.LogCounters.Value && carrier.Skipped++ == 0) { Plugin.Log.LogInfo($"explosive blast skipped props inside a workbench range, first {collider.name}"); }
                return false;
            }
            if (Plugin.LogCounters.Value && hitLogs < HitLogLimit)
            {
                hitLogs++;
                var distance = Vector3.Distance((target != null ? target.transform : collider.transform).position, aoe.transform.position);
                // Mirrors the curve's scale for the log line only; the damage itself is scaled by
                // the Aoe.
                var factor = aoe.m_distanceScaleCurve.Evaluate(Mathf.Clamp01(distance / aoe.m_radius));
                var who = target != null ? $"{target.m_name} id {target.GetInstanceID()} health {target.GetHealth():F0} of {target.GetMaxHealth():F0}" : collider.name;
                Plugin.Log.LogInfo($"blast hit {who}, distance {distance:F2} m, scale {factor:F2}, zone {(distance <= carrier.Core ? "core" : "aftershock")}");
            }
            // Trees and logs take the axe tier, everything else the pickaxe tier.
            aoe.m_toolTier = target == null && IsWood(collider) ? carrier.AxeTier : carrier.PickaxeTier;
            // m_toolTier has just been set for this collider on the shared Aoe, so the value holds
            // only until the next call to AllowHit.
            return true;
        }

        // A living tree, a felled log, or a destructible of the tree type.
        internal static bool IsWood(Collider collider)
        {
            // Every check looks up the parents, so a collider on any child of a tree, log or
            // tree-type destructible counts as wood.
            var destructible = collider.GetComponentInParent<Destructible>();
            return collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null
                || (destructible != null && destructible.m_destructibleType == DestructibleType.Tree);
        }

        // Only explosive shots play the fuse sound.
        internal static void Heard(Projectile projectile)
        {
            // Projectiles without the fuse component return without any sound.
            if (projectile.GetComponent<AmmoExplosiveFuse>() == null)
            {
                return;
            }
            AmmoAssets.PlayFuse(projectile.transform);
        }
    }
}
