/*
 * Builds cosmetic ammo models and places them on a crossbow's loaded bolt or a dropped item. The
 * models are copies of a projectile's meshes, bundled three wide for some kinds, plus a generated
 * cone head, tip particles and a soft glow. Decorate records a target display length per
 * projectile in Lengths and adds the head. Visual later reads that length to scale its copies and
 * calls AmmoDisplayEffects.Add once per shaft. The Harmony postfix attaches AmmoLoadedVisual,
 * which builds a Visual and fits it along the longest, thinnest mesh of the loaded bolt. DropModel
 * hides an item's own rendering and adds a bundle. AmmoTipPlayback starts and clears the tip
 * particles as their root is enabled and disabled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AmmoVariants {
    /// <summary>Adds tip particles as children of the shaft.</summary>
    internal static class AmmoDisplayEffects {
        /// <summary>
        /// The radius is length*0.035, times 0.42 for scatter, clamped to [0.008, 0.045]; it sets
        /// particle speed, size, noise and glow size.
        /// </summary>
        private const float RadiusShare = 0.035f;
        private const float ScatterSizeShare = 0.42f;
        private const float MinimumRadius = 0.008f;
        private const float MaximumRadius = 0.045f;
        private const float ParticleLifetime = 0.22f;
        private const int ParticleLimit = 12;
        private const float ParticleRate = 14f;
        private const float TrailLifetime = 0.08f;
        private const int GlowTextureSize = 32;
        private const float GlowOpacity = 0.8f;
        private const float GlowSizeShare = 2.2f;
        /// <summary>
        /// Built lazily by AuraMaterial and then shared by every aura and frost renderer.
        /// </summary>
        private static Material auraMaterial;

        /// <summary>
        /// Builds one "AmmoTipEffects" root at the tip of a shaft, fills it with lightning or
        /// cleaned copies of the projectile's particle systems, retunes them all with Configure,
        /// and may add a coloured glow.
        /// </summary>
        internal static void Add(GameObject projectile, Transform shaft, Vector3 tip, float length, bool scatter) {
            bool energy = Items.EnergyProjectiles.Contains(projectile);
            bool frost = projectile.name.StartsWith("ArrowFrost");
            ParticleSystem[] particles = projectile.GetComponentsInChildren<ParticleSystem>(true);
            // Non-energy projectiles without particle systems get no tip effects and no glow.
            if (!energy && particles.Length == 0) return;
            GameObject effects_root = new GameObject("AmmoTipEffects");
            // Building under an inactive root keeps the copies from starting before Configure
            // resets them; the SetActive(true) near the end runs AmmoTipPlayback.OnEnable, which
            // plays them.
            effects_root.SetActive(false);
            effects_root.transform.SetParent(shaft, false);
            effects_root.transform.localPosition = tip;
            // Cancels the shaft container's scale so effect sizes match radius; a scatter-arrow
            // shaft scaled (0.42, 0.42, 1) gives this root about (2.38, 2.38, 1).
            effects_root.transform.localScale = new Vector3(1f/shaft.localScale.x, 1f/shaft.localScale.y, 1f/shaft.localScale.z);
            // Example: length 1 gives 0.035, or 0.0147 for scatter; length 2 gives 0.07, clamped
            // to 0.045; a length of 0 clamps to 0.008.
            float radius = Mathf.Clamp(length*RadiusShare*(scatter ? ScatterSizeShare : 1f), MinimumRadius, MaximumRadius);
            if (energy) {
                AmmoVisuals.AddLightning(effects_root);
            } else {
                foreach (ParticleSystem source in particles) {
                    // Nested particle systems already appear in particles on their own, so each
                    // gets its own copy here.
                    GameObject copy = Object.Instantiate(source.gameObject, effects_root.transform);
                    copy.name = "AmmoTip_"+source.name;
                    // ToArray snapshots the children before any are destroyed, and removing them
                    // keeps nested systems from being copied a second time inside their parent.
                    foreach (Transform child in copy.transform.Cast<Transform>().ToArray()) {
                        child.gameObject.SetActive(false);
                        Object.DestroyImmediate(child.gameObject);
                    }
                    // Scripts, colliders, audio and lights are stripped so the copy only renders
                    // particles.
                    foreach (MonoBehaviour script in copy.GetComponents<MonoBehaviour>()) Object.DestroyImmediate(script);
                    foreach (Collider collider in copy.GetComponents<Collider>()) Object.DestroyImmediate(collider);
                    foreach (AudioSource source_audio in copy.GetComponents<AudioSource>()) Object.DestroyImmediate(source_audio);
                    foreach (Light source_light in copy.GetComponents<Light>()) Object.DestroyImmediate(source_light);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.transform.localScale = Vector3.one;
                    copy.SetActive(true);
                }
            }
            // Runs over the lightning helper's systems as well as the copies; frost systems become
            // billboards using the soft radial glow texture.
            foreach (ParticleSystem system in effects_root.GetComponentsInChildren<ParticleSystem>(true)) {
                Configure(system, radius);
                if (frost) {
                    var renderer = system.GetComponent<ParticleSystemRenderer>();
                    renderer.renderMode = ParticleSystemRenderMode.Billboard;
                    renderer.sharedMaterial = AuraMaterial();
                }
            }
            Color glow = AmmoPalette.ColorOf(projectile);
            // Only energy, frost, poison and fire projectiles get a glow; any other gets alpha 0,
            // so the aura block is skipped.
            glow.a = energy||frost || projectile.name.StartsWith("ArrowPoison") || projectile.name.StartsWith("ArrowFire") ? GlowOpacity : 0f;
            if (glow.a > 0f) {
                GameObject aura = new GameObject("AmmoTipAura");
                aura.transform.SetParent(effects_root.transform, false);
                // The glow is a stationary particle whose size is radius*2.2, e.g. 0.077 for
                // radius 0.035, drawn with the aura material.
                ParticleSystem particle = aura.AddComponent<ParticleSystem>();
                Configure(particle, radius);
                var main = particle.main;
                main.startColor = glow;
                main.startSpeed = 0f;
                main.startSize = radius*GlowSizeShare;
                particle.GetComponent<ParticleSystemRenderer>().sharedMaterial = AuraMaterial();
            }
            // The ammo name lets AmmoTipPlayback log each ammo once.
            effects_root.AddComponent<AmmoTipPlayback>().Ammo=projectile.name;
            effects_root.SetActive(true);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"display tip effects {projectile.name}, local particles {effects_root.GetComponentsInChildren<ParticleSystem>(true).Length}, radius {radius:F3}, energy {energy}");
        }

        /// <summary>
        /// Bakes a 32x32 white texture with a radial alpha falloff, (1 - r²)² clamped at the edge,
        /// and wraps it in a trail-shader material.
        /// </summary>
        private static Material AuraMaterial() {
            if (auraMaterial!=null) return auraMaterial;
            var texture = new Texture2D(GlowTextureSize, GlowTextureSize, TextureFormat.RGBA32, false) {name="AmmoVariants_tip_glow", wrapMode=TextureWrapMode.Clamp};
            Color[] pixels = new Color[GlowTextureSize*GlowTextureSize];
            for (int y=0;y<GlowTextureSize;y++) for (int x=0; x<GlowTextureSize;x++) {
                // Maps pixel centres to [-1, 1]; x = 0 gives -0.96875.
                float nx=((x+0.5f)*2f/GlowTextureSize)-1f, ny=((y+0.5f)*2f/GlowTextureSize)-1f;
                // Example: centre pixels give about 1; the left-edge pixel in row 15 gives (1 -
                // 0.9385 - 0.001)² ≈ 0.0037; corners fall below 0 and clamp to 0.
                float alpha=Mathf.Clamp01(1f-nx*nx-ny*ny); alpha*=alpha;
                pixels[y*GlowTextureSize+x]=new Color(1f,1f,1f,alpha);
            }
            // No mipmaps, and the CPU-side pixel copy is released once uploaded.
            texture.SetPixels(pixels); texture.Apply(false,true);
            return auraMaterial = new Material(AmmoAssets.TrailShader) {name="AmmoVariants_tip_aura", mainTexture=texture, color=Color.white};
        }

        /// <summary>
        /// Turns any copied or new system into a small looping emitter that stays with the shaft
        /// and ignores forces, shape, collisions and sub-emitters.
        /// </summary>
        private static void Configure(ParticleSystem system, float radius) {
            // Stopping and clearing first drops particles and playback left over from the source.
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // Clones often inherit the prefab's authored, often lengthy delay.
            main.playOnAwake=true; main.startDelay=0f; main.loop=true; main.simulationSpace=ParticleSystemSimulationSpace.Local; main.scalingMode=ParticleSystemScalingMode.Hierarchy;
            // At 14 particles a second with a 0.22 s lifetime about 3 are alive at once, well
            // under the limit of 12; local space keeps them riding with the moving model.
            main.startLifetime=ParticleLifetime; main.startSpeed=radius*0.3f; main.startSize3D=false; main.startSize=new ParticleSystem.MinMaxCurve(radius*0.35f, radius*0.7f); main.gravityModifier=0f; main.maxParticles=ParticleLimit; main.stopAction=ParticleSystemStopAction.None; main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
            // Bursts are emptied so authored bursts from the source cannot exceed the steady rate.
            var emission = system.emission; emission.enabled=true; emission.rateOverTime=ParticleRate; emission.rateOverDistance=0f; emission.SetBursts(new ParticleSystem.Burst[0]);
            var shape = system.shape; shape.enabled=false;
            var velocity = system.velocityOverLifetime; velocity.enabled=false;
            var force = system.forceOverLifetime; force.enabled=false;
            var inherited = system.inheritVelocity; inherited.enabled=false;
            var external = system.externalForces; external.enabled=false;
            var subEmitters = system.subEmitters; subEmitters.enabled=false;
            var lights = system.lights; lights.enabled=false;
            var collision = system.collision; collision.enabled=false;
            var trigger = system.trigger; trigger.enabled=false;
            var sizeLifetime = system.sizeOverLifetime; sizeLifetime.enabled=false;
            var sizeSpeed = system.sizeBySpeed; sizeSpeed.enabled=false;
            // Noise is only softened where the source already used it, never switched on.
            var noise = system.noise; if (noise.enabled) { noise.separateAxes=false; noise.strength=radius*0.35f; }
            // The trails module is not enabled here, so these values matter only where the source
            // had trails turned on.
            var trails = system.trails; trails.worldSpace=false; trails.lifetime=TrailLifetime; trails.dieWithParticles=true;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.enabled=true; renderer.shadowCastingMode= UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
    }

    /// <summary>
    /// Plays its child systems each time the tip root becomes active and clears them when it is
    /// disabled.
    /// </summary>
    public sealed class AmmoTipPlayback : MonoBehaviour {
        [SerializeField]internal string Ammo;
        /// <summary>
        /// Static across instances, so each ammo name is logged once per session.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private void OnEnable() {
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            // Play(false) is not recursive, since every system in the hierarchy is already visited
            // on its own.
            foreach (ParticleSystem system in systems) if (system.gameObject.activeInHierarchy) system.Play(false);
            if (Plugin.LogCounters.Value && Logged.Add(Ammo??name)) Plugin.Log.LogInfo($"display tip playback {Ammo}, active systems {systems.Length}");
        }
        private void OnDisable() {
            // Clearing here means a re-enabled bolt starts from an empty emitter rather than
            // resuming stale particles.
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Replaces the visible loaded bolt without changing its ammo consumption path.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WeaponLoadState), "Update")]
    internal static class AmmoWeaponLoadPatch {
        /// <summary>
        /// Reads the private owner field of WeaponLoadState.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<WeaponLoadState,Player> Owner =
            HarmonyLib.AccessTools.FieldRefAccess<WeaponLoadState, Player>("m_owner");
        /// <summary>
        /// Runs after every WeaponLoadState.Update; once a visual component exists it is refreshed
        /// every frame, including for Normal ammo so it can undo itself.
        /// </summary>
        private static void Postfix(WeaponLoadState __instance) {
            Player owner=Owner(__instance);
            if (owner==null || __instance.m_loaded==null) return;
            var ammo=owner.GetAmmoItem(); var attachment=__instance.GetComponent<AmmoLoadedVisual>();
            // Lets Piercing/Scatter appear immediately; the helper restores it on Normal.
            if (attachment==null && Items.KindOf(ammo)==Items.AmmoKind.Normal) return;
            if (attachment==null) attachment=__instance.gameObject.AddComponent<AmmoLoadedVisual>();
            attachment.Refresh(__instance,ammo);
        }
    }

    /// <summary>Visual-only model on the vanilla loaded-bolt animation.</summary>
    public sealed class AmmoLoadedVisual : MonoBehaviour {
        /// <summary>
        /// prefab is the projectile the current visual was built from; original and originalEnabled
        /// remember the hidden vanilla renderer so Normal ammo can restore it.
        /// </summary>
        private GameObject visual, prefab;
        private Renderer original;
        private bool originalEnabled;
        /// <summary>
        /// Rebuilds the loaded model only when the ammo's projectile changes, which keeps the
        /// per-frame call cheap.
        /// </summary>
        internal void Refresh(WeaponLoadState state, ItemDrop.ItemData ammo) {
            var kind=Items.KindOf(ammo);
            if (kind==Items.AmmoKind.Normal) {
                // SetActive(false) hides the old model at once, because Destroy only removes it
                // later in the frame.
                if (visual!=null) { visual.SetActive(false); Destroy(visual); }
                if (original!=null) original.enabled=originalEnabled;
                prefab=null;
                return;
            }
            var projectile=ammo.m_shared.m_attack.m_attackProjectile;
            if (projectile==prefab && visual!=null) return;
            if (visual!=null) { visual.SetActive(false); Destroy(visual); }
            // The "AmmoLoadedVariant" name is how Position skips this model's own meshes when it
            // searches for the vanilla shaft.
            prefab=projectile; visual=AmmoModels.Visual(projectile,kind==Items.AmmoKind.Scatter); visual.name="AmmoLoadedVariant";
            visual.transform.SetParent(state.m_loaded.transform,false);
            Position(state.m_loaded.transform,visual.transform);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("loaded crossbow variant model "+projectile.name);
        }

        /// <summary>
        /// Picks the vanilla shaft mesh, hides it, then scales, rotates and places model so its z
        /// axis spans that shaft's length.
        /// </summary>
        private void Position(Transform loaded,Transform model) {
            MeshFilter anchor=null;
            float best_volume=0f;
            foreach (var candidate in loaded.GetComponentsInChildren<MeshFilter>(true)) {
                if (candidate.transform==loaded || candidate.transform.IsChildOf(model) || candidate.sharedMesh==null) continue;
                bool variant_child=false;
                for (var parent=candidate.transform; parent!=null && parent!=loaded; parent=parent.parent)
                    if (parent.name=="AmmoLoadedVariant") { variant_child=true; break; }
                if (variant_child) continue;
                var size=candidate.sharedMesh.bounds.size;
                float longest=Mathf.Max(size.x,Mathf.Max(size.y,size.z));
                // The 0.0001 floor keeps flat meshes from dividing by zero.
                float footprint=Mathf.Max(0.0001f,size.x*size.y*size.z);
                // Prefer long, thin meshes as the vanilla shaft proxy.
                float score=longest*longest*longest/footprint;
                if (score>best_volume) { best_volume=score; anchor=candidate; }
            }
            if (anchor==null) {
                model.localPosition=Vector3.zero;
                Plugin.Log.LogWarning("crossbow loaded ammo anchor unavailable, using loaded origin");
                return;
            }
            // Recorded only once, because on later calls the renderer is already disabled and its
            // state would read false.
            if (original==null) {
                original=anchor.GetComponent<Renderer>();
                if (original!=null) originalEnabled=original.enabled;
            }
            // Hide the vanilla shaft; the configured projectile model replaces it.
            if (original!=null) original.enabled=false;
            var bounds=anchor.sharedMesh.bounds; var anchor_size=bounds.size;
            // The shaft axis is the longest bound axis, with ties going to y, then z, then x.
            Vector3 shaft_axis = anchor_size.y>=anchor_size.x && anchor_size.y>=anchor_size.z ? Vector3.up : anchor_size.z>=anchor_size.x ? Vector3.forward : Vector3.right;
            float anchor_length=Mathf.Max(anchor_size.x,Mathf.Max(anchor_size.y,anchor_size.z));
            // The two ends of the shaft along that axis, taken to world space and then into the
            // loaded transform's space.
            Vector3 back_anchor = anchor.transform.TransformPoint(bounds.center-shaft_axis*(anchor_length*0.5f)), forward_anchor = anchor.transform.TransformPoint(bounds.center+shaft_axis*(anchor_length*0.5f));
            Vector3 local_back = loaded.InverseTransformPoint(back_anchor), local_forward = loaded.InverseTransformPoint(forward_anchor);
            Vector3 direction=(local_forward-local_back).normalized;
            var source=AmmoModels.BoundsOf(model.gameObject);
            // Matches the model's z length to the shaft span; a 0.8 span with a 0.4 model gives
            // scale 2.
            float scale=source.size.z>0f ? Vector3.Distance(local_forward,local_back)/source.size.z : 1f;
            if (Items.ScatterProjectiles.Contains(prefab)) {
                // Do not let the scatter bundle become wider than the native proxy.
                scale*=AmmoModels.LoadedScatterLengthShare;
                float footprint_limit = 0f;
                // footprint_limit is the widest cross-axis extent of the shaft mesh, measured in
                // the loaded transform's space.
                for (int axis=0; axis<3; axis++) {
                    if (shaft_axis[axis] != 0f) continue;
                    Vector3 local_axis = Vector3.zero; local_axis[axis] = anchor_size[axis];
                    footprint_limit = Mathf.Max(footprint_limit, loaded.InverseTransformVector(anchor.transform.TransformVector(local_axis)).magnitude);
                }
                float scaled_footprint = Mathf.Max(source.size.x,source.size.y);
                // Example: footprint 0.05 and model width 0.2 cap scale at 0.05*0.8/0.2 = 0.2.
                if (footprint_limit>0f && scaled_footprint>0f)
                    scale=Mathf.Min(scale,footprint_limit*AmmoModels.LoadedScatterWidthShare/scaled_footprint);
            }
            model.localScale=Vector3.one*scale;
            // Aligns the model's z axis with the shaft's back-to-front direction.
            model.localRotation=Quaternion.LookRotation(direction);
            model.localPosition=(local_forward+local_back)*0.5f;
            if (Items.ScatterProjectiles.Contains(prefab))
                model.localPosition=local_back+direction*(source.size.z*scale*0.5f);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo(string.Format("loaded ammo footprint {0}, shafts {1}, length {2:F3}, width {3:F3}",
                prefab.name, model.childCount, source.size.z*scale, Mathf.Max(source.size.x, source.size.y)*scale));
        }
    }

    internal static class AmmoModels {
        internal const int BundleCount = 3;
        private const float BundleSpacing = 0.045f;
        private const float ScatterBodyLength = 0.42f;
        private const float ScatterArrowBodyLength = 1f;
        private const float ScatterBundleSpacing = 0.01f;
        // Starting fit only; Plugin.LogCounters reports the resulting loaded span.
        internal const float LoadedScatterLengthShare = 0.5f;
        internal const float LoadedScatterWidthShare = 0.8f;
        private const float HeadLengthShare = 0.08f;
        private const float HeadRadiusShare = 0.014f;
        /// <summary>
        /// Target display length per projectile prefab, written by Decorate and read by Visual.
        /// </summary>
        private static readonly Dictionary<GameObject, float> Lengths = new Dictionary<GameObject, float>();

        /// <summary>
        /// Returns the axis-aligned bounds of every mesh in root's local space, skipping AmmoDot
        /// and AmmoTipGlow; with no meshes it returns the default zero Bounds.
        /// </summary>
        internal static Bounds BoundsOf(GameObject root) {
            Bounds bounds = default(Bounds); bool any=false;
            foreach (var source in root.GetComponentsInChildren<MeshFilter>(true)) {
                if (source.sharedMesh==null||source.name=="AmmoDot"||source.name=="AmmoTipGlow")
                    continue;
                var local=source.sharedMesh.bounds;
                // Transform only the eight local AABB corners instead of every vertex.
                Matrix4x4 to_root=root.transform.worldToLocalMatrix*source.transform.localToWorldMatrix;
                // Bits 1, 2 and 4 of the index choose max over min per axis; index 5 gives (max.x,
                // min.y, max.z).
                for (int corner_index=0; corner_index<8; ++corner_index) {
                    Vector3 corner=new Vector3(
                        (corner_index&1)==0 ? local.min.x : local.max.x,
                        (corner_index&2)==0 ? local.min.y : local.max.y,
                        (corner_index&4)==0 ? local.min.z : local.max.z);
                    Vector3 point=to_root.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(point, Vector3.zero); any=true; }
                    else bounds.Encapsulate(point);
                }
            }
            return bounds;
        }

        internal static void Decorate(GameObject projectile, string kind, float originalLength) {
            // Piercing uses the configured share, scatter arrows 1, other scatter 0.42 and any
            // other kind 1; a 0.8 scatter bolt is stored as 0.336.
            Lengths[projectile] = originalLength*(kind=="Piercing" ? Plugin.PierceBodyLength.Value : kind=="Scatter" ? (projectile.name.StartsWith("Arrow")?ScatterArrowBodyLength:ScatterBodyLength) : 1f);
            // Measured before the head exists; the 0.1 floor keeps the head from collapsing on a
            // very short or empty model.
            Bounds bounds=BoundsOf(projectile); float length=Mathf.Max(bounds.size.z,0.1f);
            var head = new GameObject("AmmoHead");
            head.transform.SetParent(projectile.transform,false);
            Mesh mesh = new Mesh { name="AmmoVariants_head" };
            var vertices = new Vector3[10]; var triangles = new int[48];
            float tip = bounds.max.z-length*HeadLengthShare;
            // Vertex 0 is the apex, length*0.01 past the front; vertex 1 is the base centre, 8% of
            // the length behind the front.
            vertices[0]=new Vector3(bounds.center.x,bounds.center.y,bounds.max.z+length*ScatterBundleSpacing); vertices[1]=new Vector3(bounds.center.x,bounds.center.y,tip);
            // Eight ring vertices of radius length*0.014; each step adds a side triangle to the
            // apex and a base triangle with reversed winding, 16 triangles in all.
            for (int i=0;i<8;i++) { float angle=i*Mathf.PI*2f/8f; vertices[i+2]=new Vector3(bounds.center.x+Mathf.Cos(angle)*length*HeadRadiusShare,bounds.center.y+Mathf.Sin(angle)*length*HeadRadiusShare,tip); int next=(i+1)%8+2; triangles[i*6]=0;triangles[i*6+1]=i+2;triangles[i*6+2]=next;triangles[i*6+3]=1;triangles[i*6+4]=next;triangles[i*6+5]=i+2; }
            mesh.vertices=vertices; mesh.triangles=triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            head.AddComponent<MeshFilter>().sharedMesh=mesh;
            var renderer=head.AddComponent<MeshRenderer>();
            Color head_color=AmmoPalette.ColorOf(projectile); head_color.a=0.9f;
            renderer.sharedMaterial=new Material(AmmoAssets.TrailShader){color=head_color};
        }

        /// <summary>
        /// Builds a parentless model of one or three shafts of projectile's meshes, centred on
        /// their bounds and scaled to the length stored by Decorate, each with tip effects.
        /// </summary>
        internal static GameObject Visual(GameObject projectile, bool bundle, bool nocked=false) {
            var parent=new GameObject("AmmoVariantVisual");
            // Example: stored 0.336 over bounds z 0.8 gives scale 0.42; with no stored length
            // scale is 1 and float_length stays 0.
            Bounds bounds=BoundsOf(projectile); float float_length, scale; scale=Lengths.TryGetValue(projectile,out float_length)&&bounds.size.z>0f?float_length/bounds.size.z:1f;
            int count=bundle?BundleCount:1;
            float spacing=Items.ScatterProjectiles.Contains(projectile)?ScatterBundleSpacing:BundleSpacing;
            for (int i=0;i<count;i++) {
                var container=new GameObject("AmmoShaft"); container.transform.SetParent(parent.transform,false);
                if (Items.ScatterProjectiles.Contains(projectile)&&projectile.name.StartsWith("Arrow")) container.transform.localScale=new Vector3(ScatterBodyLength,ScatterBodyLength,1f);
                // Three shafts sit at x = -spacing, 0 and +spacing, with the middle pushed forward
                // by spacing/3; a single shaft sits at the origin.
                container.transform.localPosition = new Vector3((i-(count-1)*0.5f)*spacing, 0f, i==1 ? spacing / 3f : 0f);
                foreach (var source in projectile.GetComponentsInChildren<MeshFilter>(true)) {
                    var material_source=source.GetComponent<MeshRenderer>();
                    if (source.sharedMesh==null||material_source==null||source.name=="AmmoDot") continue;
                    var child=new GameObject(source.name); child.transform.SetParent(container.transform,false);
                    Matrix4x4 m=projectile.transform.worldToLocalMatrix*source.transform.localToWorldMatrix;
                    // The matrix's translation column gives each mesh's offset from the projectile
                    // root, recentred on the bounds centre.
                    child.transform.localPosition=(new Vector3(m.m03,m.m13,m.m23)-bounds.center)*scale;
                    child.transform.localRotation=m.rotation; child.transform.localScale=m.lossyScale*scale;
                    child.AddComponent<MeshFilter>().sharedMesh=source.sharedMesh;
                    var renderer=child.AddComponent<MeshRenderer>();
                    // Reuses the prefab's materials rather than instancing new ones.
                    renderer.sharedMaterials=material_source.sharedMaterials;
                    // A cosmetic loaded or dropped bolt casts no shadow.
                    renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                Vector3 head=new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                // float_length of 0, when no length was recorded, clamps the effect radius to its
                // minimum.
                AmmoDisplayEffects.Add(projectile, container.transform, (head-bounds.center)*scale, float_length, Items.ScatterProjectiles.Contains(projectile));
            }
            // A nocked model is pushed forward by half its length so its back end sits at the
            // parent origin.
            if (nocked) parent.transform.localPosition=new Vector3(0f,0f,float_length*0.5f);
            return parent;
        }

        /// <summary>
        /// Makes the item drop as itself, hides all its own rendering, and adds a bundle, a single
        /// shaft for piercing ammo.
        /// </summary>
        internal static void DropModel(GameObject item, GameObject projectile) {
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab=item;
            // Item prefabs can carry a LOD and baked mesh for their original pickup.
            // Disable both and replace the root visual, or the LOD can win during play.
            foreach (var lod in item.GetComponentsInChildren<LODGroup>(true)) lod.enabled=false;
            foreach (var r in item.GetComponentsInChildren<Renderer>(true)) r.enabled=false;
            foreach (var p in item.GetComponentsInChildren<ParticleSystem>(true)) { var main=p.main; main.playOnAwake=false; p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
            foreach (var light in item.GetComponentsInChildren<Light>(true)) light.enabled=false;
            // Added after the hiding loops, so the bundle's renderers and tip effects stay active.
            var visual=Visual(projectile,!Items.PiercingProjectiles.Contains(projectile));
            visual.name="AmmoBundle"; visual.transform.SetParent(item.transform,false); visual.transform.localRotation=Quaternion.identity;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("variant drop model "+item.name+", shafts "+visual.transform.childCount+", bounds "+BoundsOf(visual).size.ToString("F3"));
        }
    }
}
