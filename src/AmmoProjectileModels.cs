/*
 * Builds display models for variant ammunition: copies of a projectile's meshes set out as one
 * shaft or a bundle of three, each with particle effects at its tip, used for dropped items and
 * for the bolt shown on a loaded crossbow. Decorate must run first for a projectile prefab,
 * because it records the target length that Visual reads to scale its copies. Visual then calls
 * AmmoDisplayEffects.Add once per shaft. A Harmony postfix on WeaponLoadState.Update adds
 * AmmoLoadedVisual when it is needed; that component rebuilds the model only when the projectile
 * prefab changes, and fits it along the most elongated mesh of the loaded object. Shared state is
 * the Lengths dictionary and the cached aura material.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants {
    internal static class AmmoDisplayEffects {
        private const float RadiusShare = 0.035f, ScatterSizeShare = 0.42f, MinimumRadius = 0.008f, MaximumRadius = 0.045f, ParticleLifetime = 0.22f;
        private const int ParticleLimit = 12;
        private const float ParticleRate = 14f, TrailLifetime = 0.08f;
        private const int GlowTextureSize = 32;
        private const float GlowOpacity = 0.8f, GlowSizeShare = 2.2f;
        /// <summary>
        /// Built once on first use and shared by every frost tip and every aura overlay.
        /// </summary>
        private static Material auraMaterial;
        internal static void Add(GameObject projectile, Transform shaft, Vector3 tip, float length, bool scatter) {
            bool energy = Items.EnergyProjectiles.Contains(projectile), frost = projectile.name.StartsWith("ArrowFrost");
            ParticleSystem[] systems = projectile.GetComponentsInChildren<ParticleSystem>(true);
            // Returns with nothing built when there is no lightning to add and no particle system
            // to copy.
            if (!energy && systems.Length == 0) return;
            GameObject root = new GameObject("AmmoTipEffects");
            // The root stays inactive while it is assembled, so no copied system wakes or plays
            // under its source settings before Configure rewrites it. Activating it at the end
            // fires AmmoTipPlayback.OnEnable.
            root.SetActive(false);
            root.transform.SetParent(shaft, false);
            root.transform.localPosition = tip;
            // Cancels only the shaft's own scale, so tips on thinned scatter-arrow shafts (0.42,
            // 0.42, 1) get a root scale of about (2.38, 2.38, 1) and their particles are not
            // squashed. Scale from higher ancestors still applies through Hierarchy scaling.
            root.transform.localScale = new Vector3(1f / shaft.localScale.x, 1f / shaft.localScale.y, 1f / shaft.localScale.z);
            // Worked example: length 1 gives 0.035, or 0.0147 for scatter. Length 2 gives 0.07,
            // which is clamped to 0.045. A length of 0, which happens when no length was recorded,
            // gives the 0.008 minimum.
            float radius = Mathf.Clamp(length * RadiusShare * (scatter ? ScatterSizeShare : 1f), MinimumRadius, MaximumRadius);
            if (energy) AmmoVisuals.AddLightning(root);
            else foreach (ParticleSystem source in systems) {
                // Every nested system is copied on its own, so the copy's child objects are
                // removed to keep each system from appearing twice.
                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
                copy.name = "AmmoTip_" + source.name;
                foreach (Transform child in copy.transform.Cast<Transform>().ToArray()) {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
                // Scripts, colliders, audio and lights are removed, so the copy only draws
                // particles and does not behave like the live projectile.
                foreach (MonoBehaviour behaviour in copy.GetComponents<MonoBehaviour>()) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (Collider collider in copy.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
                foreach (AudioSource audio in copy.GetComponents<AudioSource>()) UnityEngine.Object.DestroyImmediate(audio);
                foreach (Light light in copy.GetComponents<Light>()) UnityEngine.Object.DestroyImmediate(light);
                // Resets the transform so the copy sits exactly at the tip and not at the source's
                // offset within the projectile.
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;
                copy.SetActive(true);
            }
            // Covers every system under the root, including any that AddLightning created.
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true)) {
                Configure(system, radius);
                // Frost systems are forced to billboards with the soft round glow, whatever render
                // mode and material the source used.
                if (frost) {
                    ParticleSystemRenderer rendering = system.GetComponent<ParticleSystemRenderer>();
                    rendering.renderMode = ParticleSystemRenderMode.Billboard;
                    rendering.sharedMaterial = AuraMaterial();
                }
            }
            Color aura = AmmoPalette.ColorOf(projectile);
            // Only energy, frost, poison and fire projectiles get a glow at 0.8 alpha. Every other
            // projectile gets alpha 0, and no overlay is built.
            aura.a = (energy || frost || projectile.name.StartsWith("ArrowPoison") || projectile.name.StartsWith("ArrowFire")) ? GlowOpacity : 0f;
            if (aura.a > 0f) {
                GameObject overlay = new GameObject("AmmoTipAura");
                overlay.transform.SetParent(root.transform, false);
                // Adding a ParticleSystem also adds its ParticleSystemRenderer, which the material
                // assignment below relies on.
                ParticleSystem system = overlay.AddComponent<ParticleSystem>();
                Configure(system, radius);
                var main = system.main;
                main.startColor = aura;
                // Overrides Configure so the glow stays still at the tip. It is about twice the
                // radius, for example 0.077 for radius 0.035, compared with 0.012 to 0.025 for the
                // sparks.
                main.startSpeed = 0f;
                main.startSize = radius * GlowSizeShare;
                system.GetComponent<ParticleSystemRenderer>().sharedMaterial = AuraMaterial();
            }
            // The ammo name is kept only so playback logging can tell the variants apart.
            root.AddComponent<AmmoTipPlayback>().Ammo = projectile.name;
            root.SetActive(true);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"display tip effects {projectile.name}, local particles {root.GetComponentsInChildren<ParticleSystem>(true).Length}, radius {radius:F3}, energy {energy}");
        }
        /// <summary>
        /// Creates a 32x32 white texture whose alpha fades out radially, and a material that uses
        /// it.
        /// </summary>
        private static Material AuraMaterial() {
            if (auraMaterial) return auraMaterial;
            Texture2D texture = new Texture2D(GlowTextureSize, GlowTextureSize, TextureFormat.RGBA32, false) {
                name = "AmmoVariants_tip_glow", wrapMode = TextureWrapMode.Clamp
            };
            Color[] pixels = new Color[GlowTextureSize * GlowTextureSize];
            for (int y = 0; y < GlowTextureSize; y++)
                for (int x = 0; x < GlowTextureSize; x++) {
                    // Maps pixel centres onto the range -1 to 1. For example, x = 0 gives (0.5 * 2
                    // / 32) - 1 = -0.96875.
                    float u = (x + .5f) * 2f / GlowTextureSize - 1f, v = (y + .5f) * 2f / GlowTextureSize - 1f;
                    // Alpha is (1 - r²)² clamped to zero or above. The centre is near 1, a point
                    // at u = v = 0.5 gets 0.25, and the corners get 0.
                    float falloff = Mathf.Clamp01(1f - u * u - v * v);
                    falloff *= falloff;
                    pixels[y * GlowTextureSize + x] = new Color(1f, 1f, 1f, falloff);
                }
            texture.SetPixels(pixels);
            // Builds no mipmaps and releases the CPU copy, so the pixels can't be read or changed
            // after this call.
            texture.Apply(false, true);
            // Assigning the field here makes every later call return the same material.
            return auraMaterial = new Material(AmmoAssets.TrailShader) {
                name = "AmmoVariants_tip_aura",
                mainTexture = texture,
                color = Color.white
            };
        }
        /// <summary>
        /// Rewrites any particle system, whether copied, lightning or new, into a small looping
        /// emitter whose sizes are derived from the radius.
        /// </summary>
        private static void Configure(ParticleSystem system, float radius) {
            // Stops and clears first, so no particles emitted under the source settings stay
            // visible.
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = true;
            main.startDelay = 0f;
            main.loop = true;
            // Local simulation keeps particles attached to the moving shaft or crossbow, so they
            // don't trail behind in world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = ParticleLifetime;
            // For radius 0.035, speed is about 0.0105, so a particle moves about 0.0023 during its
            // 0.22 s life.
            main.startSpeed = radius * .3f;
            main.startSize3D = false;
            main.startSize = new ParticleSystem.MinMaxCurve(radius * .35f, radius * .7f);
            main.gravityModifier = 0f;
            // At 14 per second and 0.22 s each, about three particles are alive at once, well
            // under the cap of 12.
            main.maxParticles = ParticleLimit;
            main.stopAction = ParticleSystemStopAction.None;
            // Keeps simulating while off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = ParticleRate;
            emission.rateOverDistance = 0f;
            // The empty array removes any bursts the source defined.
            emission.SetBursts(new ParticleSystem.Burst[0]);
            var shape = system.shape;
            // With shape, velocity, force and the other modules off, particles start at the
            // system's origin and move only by start speed.
            shape.enabled = false;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            var force = system.forceOverLifetime;
            force.enabled = false;
            var inherit = system.inheritVelocity;
            inherit.enabled = false;
            var external = system.externalForces;
            external.enabled = false;
            var subEmitters = system.subEmitters;
            subEmitters.enabled = false;
            var lights = system.lights;
            lights.enabled = false;
            var collision = system.collision;
            collision.enabled = false;
            var trigger = system.trigger;
            trigger.enabled = false;
            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = false;
            var sizeBySpeed = system.sizeBySpeed;
            sizeBySpeed.enabled = false;
            var noise = system.noise;
            // Noise is left on only if the source used it, and its strength is rescaled to the tip
            // radius.
            if (noise.enabled) {
                noise.separateAxes = false;
                noise.strength = radius * .35f;
            }
            // These trail settings take effect only if the source had trails enabled. This code
            // never turns trails on.
            var trail = system.trails;
            trail.worldSpace = false;
            trail.lifetime = TrailLifetime;
            trail.dieWithParticles = true;
            var rendering = system.GetComponent<ParticleSystemRenderer>();
            rendering.enabled = true;
            rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendering.receiveShadows = false;
        }
    }
    /// <summary>
    /// Restarts the tip systems each time the model is shown and clears them when it is hidden, so
    /// a model shown again does not resume with stale particles.
    /// </summary>
    public sealed class AmmoTipPlayback : MonoBehaviour {
        /// <summary>
        /// Static, so each ammo name is logged once per session.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        [SerializeField] internal string Ammo;
        void OnEnable() {
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            // Play(false) does not recurse, because every nested system is handled in this loop.
            // Systems under inactive objects are skipped.
            foreach (ParticleSystem system in systems) if (system.gameObject.activeInHierarchy) system.Play(false);
            if (Plugin.LogCounters.Value && Logged.Add(Ammo ?? name))
                Plugin.Log.LogInfo($"display tip playback {Ammo}, active systems {systems.Length}");
        }
        void OnDisable() {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
    /// <summary>
    /// Lives on the WeaponLoadState object. It keeps the built model, the projectile it was built
    /// from, and the hidden original renderer with the enabled state to restore.
    /// </summary>
    public sealed class AmmoLoadedVisual : MonoBehaviour {
        private GameObject visual, prefab;
        private Renderer original;
        private bool originalEnabled;
        /// <summary>
        /// Called every frame by the patch. When the kind is None, it removes the model and
        /// restores the original renderer. When the prefab is the same, it does nothing. Otherwise
        /// it rebuilds the model.
        /// </summary>
        internal void Refresh(WeaponLoadState state, ItemDrop.ItemData ammo) {
            Items.AmmoKind kind = Items.KindOf(ammo);
            if (kind == Items.AmmoKind.None) {
                if (visual) {
                    // Destroy takes effect at the end of the frame. Deactivating first hides the
                    // model at once, and its tip systems are cleared through OnDisable.
                    visual.SetActive(false);
                    Destroy(visual);
                }
                if (original) original.enabled = originalEnabled;
                // Clearing the prefab forces a rebuild the next time variant ammo appears.
                prefab = null;
                return;
            }
            GameObject projectile = ammo.m_shared.m_attack.m_attackProjectile;
            if (projectile == prefab && visual) return;
            if (visual) { visual.SetActive(false); Destroy(visual); }
            prefab = projectile;
            // Only scatter ammo is shown as a bundle. The loaded model is never offset as nocked.
            visual = AmmoModels.Visual(projectile, kind == Items.AmmoKind.Scatter, false);
            visual.name = "AmmoLoadedVariant";
            visual.transform.SetParent(state.m_loaded.transform, false);
            Position(state.m_loaded.transform, visual.transform);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("loaded crossbow variant model " + projectile.name);
        }
        /// <summary>
        /// Fits the model to the most elongated mesh under the loaded object. It hides that mesh,
        /// then scales, aims and centres the model along its long axis.
        /// </summary>
        private void Position(Transform loaded, Transform model) {
            MeshFilter anchor = null;
            float bestElongation = 0f;
            foreach (MeshFilter filter in loaded.GetComponentsInChildren<MeshFilter>(true)) {
                // Skips the loaded object's own mesh, meshes under the new model, and filters that
                // have no mesh.
                if (filter.transform == loaded || filter.transform.IsChildOf(model) || !filter.sharedMesh) continue;
                bool ignored = false;
                // Also skips anything under an earlier model that still exists until its deferred
                // Destroy runs, because it carries the same name.
                for (Transform parent = filter.transform; parent != null && parent != loaded; parent = parent.parent) if (parent.name == "AmmoLoadedVariant") ignored = true;
                if (ignored) continue;
                Vector3 meshSize = filter.sharedMesh.bounds.size;
                float longest = Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z));
                // Elongation is longest³ divided by volume. A 0.02 x 0.02 x 0.5 shaft scores 625,
                // while a 0.1 cube scores 1. The 0.0001 floor keeps flat meshes from dividing by
                // zero.
                float elongation = longest * longest * longest / Mathf.Max(.0001f, meshSize.x * meshSize.y * meshSize.z);
                if (elongation > bestElongation) { bestElongation = elongation; anchor = filter; }
            }
            // With no anchor, the model stays at the origin with no scale or rotation change.
            if (!anchor) {
                model.localPosition = Vector3.zero;
                Plugin.Log.LogWarning("crossbow loaded ammo anchor unavailable, using loaded origin");
                return;
            }
            // The renderer is captured only on the first call, before this code disables it, so
            // later rebuilds never record the hidden state as the one to restore.
            if (!original) {
                original = anchor.GetComponent<Renderer>();
                if (original) originalEnabled = original.enabled;
            }
            if (original) original.enabled = false;
            Bounds bounds = anchor.sharedMesh.bounds;
            Vector3 size = bounds.size;
            // Picks the anchor's longest local axis. Ties go to y, then z.
            Vector3 axis = size.y >= size.x && size.y >= size.z ? Vector3.up : size.z >= size.x ? Vector3.forward : Vector3.right;
            float edge = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // The two ends of the anchor along that axis, taken through world space into the
            // loaded object's space.
            Vector3 rear = anchor.transform.TransformPoint(bounds.center - axis * edge * .5f);
            Vector3 front = anchor.transform.TransformPoint(bounds.center + axis * edge * .5f);
            Vector3 loadedRear = loaded.InverseTransformPoint(rear);
            Vector3 loadedFront = loaded.InverseTransformPoint(front);
            Vector3 direction = (loadedFront - loadedRear).normalized;
            Bounds modelBounds = AmmoModels.BoundsOf(model.gameObject);
            // Scales the model's z length to match the anchor. For example, an anchor 0.6 long and
            // a model 1.2 long give a scale of 0.5.
            float scale = modelBounds.size.z > 0f ? Vector3.Distance(loadedFront, loadedRear) / modelBounds.size.z : 1f;
            // Scatter bundles are cut to half the length, then capped so the model's widest side
            // is at most 0.8 of the anchor's widest cross dimension.
            if (Items.ScatterProjectiles.Contains(prefab)) {
                scale *= AmmoModels.LoadedScatterLengthShare;
                float anchorWidth = 0f;
                // Measures each axis other than the length axis in loaded space. For example, a
                // width of 0.04 and a model width of 0.2 cap the scale at 0.16.
                for (int index = 0; index < 3; index++) if (axis[index] == 0f) { Vector3 extent = Vector3.zero; extent[index] = size[index]; anchorWidth = Mathf.Max(anchorWidth, loaded.InverseTransformVector(anchor.transform.TransformVector(extent)).magnitude); }
                float modelWidth = Mathf.Max(modelBounds.size.x, modelBounds.size.y);
                if (anchorWidth > 0f && modelWidth > 0f) scale = Mathf.Min(scale, anchorWidth * AmmoModels.LoadedScatterWidthShare / modelWidth);
            }
            model.localScale = Vector3.one * scale;
            // Visual builds the model along z, so LookRotation aims that axis from the rear end to
            // the front end.
            model.localRotation = Quaternion.LookRotation(direction);
            model.localPosition = (loadedFront + loadedRear) * .5f;
            if (Items.ScatterProjectiles.Contains(prefab)) {
                // Scatter models are shorter than the anchor, so they start at the rear end
                // instead of being centred. This works because Visual centres its copies on the
                // model's origin.
                model.localPosition = loadedRear + direction * (modelBounds.size.z * scale * .5f);
            }
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"loaded ammo footprint {prefab.name}, shafts {model.childCount}, length {modelBounds.size.z*scale:F3}, width {Mathf.Max(modelBounds.size.x,modelBounds.size.y)*scale:F3}");
        }
    }
    [HarmonyPatch(typeof(WeaponLoadState), "Update")]
    internal static class AmmoWeaponLoadPatch {
        /// <summary>
        /// Reads the private m_owner field of WeaponLoadState.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponLoadState, Player> Owner = AccessTools.FieldRefAccess<WeaponLoadState, Player>("m_owner");
        /// <summary>
        /// Holds weapon names already logged, so each skip is reported once.
        /// </summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>();
        private static void Postfix(WeaponLoadState __instance) {
            Player player = Owner(__instance);
            if (!player || !__instance.m_loaded) return;
            ItemDrop.ItemData ammo = player.GetAmmoItem(), weapon = player.GetCurrentWeapon();
            // Ammo whose type differs from the current weapon's ammo type is treated as no ammo,
            // so the variant is not shown on a weapon that can't fire it.
            if (ammo != null && (weapon == null || weapon.m_shared.m_ammoType != ammo.m_shared.m_ammoType)) {
                if (Plugin.LogCounters.Value && Items.KindOf(ammo) != Items.AmmoKind.None && Skipped.Add(weapon?.m_shared.m_name ?? ""))
                    Plugin.Log.LogInfo("loaded variant model skipped on " + weapon?.m_shared.m_name + ", it shoots '" + weapon?.m_shared.m_ammoType + "', the ammo is '" + ammo.m_shared.m_ammoType + "'");
                ammo = null;
            }
            AmmoLoadedVisual visual = __instance.GetComponent<AmmoLoadedVisual>();
            // No component is added while there is nothing to show. Once added, it keeps receiving
            // Refresh, so it can also restore the original.
            if (!visual && Items.KindOf(ammo) == Items.AmmoKind.None) return;
            if (!visual) visual = __instance.gameObject.AddComponent<AmmoLoadedVisual>();
            visual.Refresh(__instance, ammo);
        }
    }
    internal static class AmmoModels {
        internal const int BundleCount = 3;
        private const float BundleSpacing = .045f, ScatterBodyLength = .42f, ScatterArrowBodyLength = 1f, ScatterBundleSpacing = .01f;
        internal const float LoadedScatterLengthShare = .5f, LoadedScatterWidthShare = .8f;
        private const float HeadLengthShare = .08f, HeadRadiusShare = .014f;
        /// <summary>
        /// The target display length per projectile prefab, recorded by Decorate. If an entry is
        /// missing, Visual uses scale 1 and a length of 0.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Lengths = new Dictionary<GameObject, float>();
        /// <summary>
        /// Returns mesh bounds in the root's local space by transforming all eight corners of each
        /// mesh's bounds. Meshes named AmmoDot and AmmoTipGlow are left out. When no mesh is found,
        /// the result is a zero-size box at the origin.
        /// </summary>
        internal static Bounds BoundsOf(GameObject root) {
            Bounds result = default(Bounds);
            bool hasResult = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)) {
                if (!filter.sharedMesh || filter.name == "AmmoDot" || filter.name == "AmmoTipGlow") continue;
                Bounds bounds = filter.sharedMesh.bounds;
                Matrix4x4 matrix = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++) {
                    // Each bit of i picks min or max on one axis. For example, i = 5 (binary 101)
                    // gives max x, min y and max z.
                    Vector3 point = matrix.MultiplyPoint3x4(new Vector3((i&1)==0?bounds.min.x:bounds.max.x,(i&2)==0?bounds.min.y:bounds.max.y,(i&4)==0?bounds.min.z:bounds.max.z));
                    // The first corner seeds the box, so the origin is not pulled in through the
                    // default Bounds.
                    if (!hasResult) { result = new Bounds(point, Vector3.zero); hasResult = true; }
                    else result.Encapsulate(point);
                }
            }
            return result;
        }
        internal static void Decorate(GameObject projectile, string kind, float originalLength) {
            // Sets the length multiplier: Piercing uses the config value. Scatter uses 1 for names
            // starting with Arrow and 0.42 otherwise. Explosive bolts use 1.2, and everything else
            // uses 1. For example, a scatter bolt 0.8 long is recorded as 0.336.
            Lengths[projectile] = originalLength * (kind == "Piercing" ? Plugin.PierceBodyLength.Value : kind == "Scatter" ? (projectile.name.StartsWith("Arrow") ? ScatterArrowBodyLength : ScatterBodyLength) : kind == "Explosive" && projectile.name.StartsWith("Bolt") ? Explosive.BoltBodyLength : 1f);
            // Explosive ammo gets a length entry but no head.
            if (kind == "Explosive") return;
            Bounds bounds = BoundsOf(projectile);
            float length = Mathf.Max(bounds.size.z, .1f);
            GameObject head = new GameObject("AmmoHead");
            head.transform.SetParent(projectile.transform, false);
            Mesh mesh = new Mesh { name = "AmmoVariants_head" };
            // Ten vertices (apex, base centre and an 8-point ring) and 48 indices, for 8 segments
            // with a side triangle and a base triangle each.
            Vector3[] v = new Vector3[10]; int[] t = new int[48];
            float joint = bounds.max.z - length * HeadLengthShare;
            // With length 0.8, the apex sits 0.008 ahead of the front, the ring sits 0.064 behind
            // it, and the ring radius is 0.0112.
            v[0] = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z + length*.01f); v[1] = new Vector3(bounds.center.x, bounds.center.y, joint);
            for (int i = 0; i < 8; i++) { float angle = i * Mathf.PI * 2f / 8f; v[i + 2] = new Vector3(bounds.center.x + Mathf.Cos(angle) * length * HeadRadiusShare, bounds.center.y + Mathf.Sin(angle) * length * HeadRadiusShare, joint);
                // The base triangles use the ring in reverse order to the sides, so the cap faces
                // away from the side faces.
                int next = (i + 1) % 8 + 2; t[i*6] = 0; t[i*6+1] = i + 2; t[i*6+2] = next; t[i*6+3] = 1; t[i*6+4] = next; t[i*6+5] = i + 2; }
            mesh.vertices = v; mesh.triangles = t; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            head.AddComponent<MeshFilter>().sharedMesh = mesh;
            Color color = AmmoPalette.ColorOf(projectile);
            color.a = .9f;
            // Each projectile gets its own material in its palette colour at 0.9 alpha.
            head.AddComponent<MeshRenderer>().sharedMaterial = new Material(AmmoAssets.TrailShader) { color = color };
        }
        internal static GameObject Visual(GameObject projectile, bool bundle, bool nocked = false) {
            GameObject root = new GameObject("AmmoVariantVisual");
            Bounds bounds = BoundsOf(projectile);
            // Scale maps the bounds length onto the recorded length. For example, 0.336 / 0.8 =
            // 0.42.
            float scale = Lengths.TryGetValue(projectile, out float originalLength) && bounds.size.z > 0f ? originalLength / bounds.size.z : 1f;
            int shafts = bundle ? BundleCount : 1;
            float spacing = Items.ScatterProjectiles.Contains(projectile) ? ScatterBundleSpacing : BundleSpacing;
            for (int i = 0; i < shafts; i++) {
                GameObject shaft = new GameObject("AmmoShaft");
                shaft.transform.SetParent(root.transform, false);
                // Scatter-arrow shafts are thinned in x and y, but their length is kept.
                if (Items.ScatterProjectiles.Contains(projectile) && projectile.name.StartsWith("Arrow"))
                    shaft.transform.localScale = new Vector3(ScatterBodyLength, ScatterBodyLength, 1f);
                // Three shafts sit at -1, 0 and 1 times the spacing across. The middle one is
                // pushed forward by a third of the spacing, for example x = -0.045, 0, 0.045 with
                // the middle at z = 0.015.
                shaft.transform.localPosition = new Vector3((i - (shafts - 1) * 0.5f) * spacing, 0, i == 1 ? spacing / 3f : 0);
                foreach (MeshFilter filter in projectile.GetComponentsInChildren<MeshFilter>(true)) {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    // Only meshes that have a renderer are copied, and AmmoDot is left out.
                    if (!filter.sharedMesh || !renderer || filter.name == "AmmoDot") continue;
                    GameObject child = new GameObject(filter.name);
                    child.transform.SetParent(shaft.transform, false);
                    var matrix = projectile.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    // Takes the translation column of the mesh-to-root matrix and subtracts the
                    // bounds centre, so each shaft is centred on its own origin.
                    child.transform.localPosition = (new Vector3(matrix.m03,matrix.m13,matrix.m23) - bounds.center) * scale;
                    child.transform.localRotation = matrix.rotation;
                    child.transform.localScale = matrix.lossyScale * scale;
                    child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer copy = child.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = renderer.sharedMaterials;
                    copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                Vector3 tip = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                // Uses the recorded length, not the bounds length, to size the tip effects. The
                // tip is the front centre of the bounds, scaled like the mesh copies.
                AmmoDisplayEffects.Add(projectile, shaft.transform, (tip - bounds.center) * scale, originalLength, Items.ScatterProjectiles.Contains(projectile));
            }
            // Nocked models are shifted forward by half their length, so their rear end sits at
            // the parent's origin.
            if (nocked) root.transform.localPosition = new Vector3(0, 0, originalLength * 0.5f);
            return root;
        }
        /// <summary>
        /// Replaces the look of a dropped item. It disables LOD groups so they can't turn renderers
        /// back on, hides renderers, stops particles and lights, and attaches a Visual.
        /// </summary>
        internal static void DropModel(GameObject item, GameObject projectile) {
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
            foreach (LODGroup lod in item.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Clearing playOnAwake keeps instances of this item from starting the original
            // effects.
            foreach (ParticleSystem system in item.GetComponentsInChildren<ParticleSystem>(true)) { var main = system.main; main.playOnAwake = false; system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
            foreach (Light light in item.GetComponentsInChildren<Light>(true)) light.enabled = false;
            // Every projectile is shown as a bundle except piercing and explosive ones.
            GameObject visual = Visual(projectile, !Items.PiercingProjectiles.Contains(projectile) && !Items.ExplosiveProjectiles.Contains(projectile));
            visual.name = "AmmoBundle"; visual.transform.SetParent(item.transform, false); visual.transform.localRotation = Quaternion.identity;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("variant drop model " + item.name + ", shafts " + visual.transform.childCount + ", bounds " + BoundsOf(visual).size.ToString("F3"));
        }
    }
}
