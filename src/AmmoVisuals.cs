using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
namespace AmmoVariants;

internal static class AmmoVisuals
{
  internal const float FadeSeconds = 2f;
  internal const float PiercingFadeSeconds = 1f;
  internal const float ImpactFeather = 1f;
  internal const float TrailHoldSeconds = 1f;
  internal const float EnergyHoldSeconds = 1f;
  internal const float EnergyTrailWidth = 0.055f;
  internal const int MaximumPathPoints = 2048;
  internal const float MinimumDistance = 0.02f;
  private const float LightningWidth = 0.025f;
  private const float LightningLength = 0.65f;
  private const float LightningPerMetre = 2f;
  private const int MaximumParticles = 96;
  private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material>
    WeaponMaterial =
      AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");
  // Shared trail material, copied from the Krom sword's weapon trail.
  private static Material material;

  internal static Material TrailMaterial()
  {
    if (material != null) return material;
    var prefab = PrefabManager.Instance.GetPrefab("THSwordKrom");
    var trail = prefab != null ? prefab.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
    var shared = trail != null ? WeaponMaterial(trail) : null;
    if (shared == null)
    {
      Plugin.Log.LogWarning("Krom additive trail material unavailable, using the bundled visible trail material");
      material = new Material(AmmoAssets.TrailShader)
      {
        name = "AmmoVariants_glow_fallback",
        color = Color.white
      };
      return material;
    }
    material = new Material(shared)
    {
      name = "AmmoVariants_glow",
      mainTexture = Texture2D.whiteTexture
    };
    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.6f, 0.58f, 0.55f, 0.5f));
    return material;
  }

  // Suppress the inherited decorative details that the recipes replace wholesale.
  // Child particles and trails are stopped - their stored flight particles with
  // them. Audio loops, despawn effects and all colliders are deliberately left
  // alone, so impact, removal and hit detection behave exactly as before.
  internal static void SuppressInherited(GameObject projectile)
  {
    foreach (var particleSystem in projectile.GetComponentsInChildren<ParticleSystem>(true))
    {
      particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
      var emission = particleSystem.emission;
      emission.enabled = false;
      particleSystem.GetComponent<ParticleSystemRenderer>().enabled = false;
    }
    foreach (var trail in projectile.GetComponentsInChildren<TrailRenderer>(true))
    {
      trail.emitting = false;
      trail.enabled = false;
    }
  }

  internal static Gradient Gradient(Color start, Color middle, Color end)
  {
    var result = new Gradient();
    result.SetKeys(
      new[]
      {
        new GradientColorKey(start, 0f), new GradientColorKey(middle, 0.5f),
        new GradientColorKey(end, 1f)
      },
      new[]
      {
        new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(start.a, 0.2f),
        new GradientAlphaKey(middle.a, 0.55f), new GradientAlphaKey(0f, 1f)
      });
    return result;
  }

// Lightning copied from the Eikthyr forward shock wave: a looping world-space
// emitter that spawns particles along the travelled distance and draws only
// their particle trails, white at the core fading to storm blue.
  internal static void AddLightning(GameObject projectile)
  {
    // Use Valheim's own Eikthyr shock wave and copy its lightning particles.
    var shockWave = PrefabManager.Instance.GetPrefab("fx_eikthyr_forwardshockwave");
    var source = shockWave != null
        ? shockWave.GetComponentsInChildren<ParticleSystem>(true)
            .FirstOrDefault(p => p.name == "lightning" && p.gameObject.activeSelf)
        : null;
    if (source == null)
    {
      Plugin.Log.LogWarning(
        $"Eikthyr lightning particles unavailable on {projectile.name}, blue glow trail retained");
      return;
    }
    var lightning =
      Object.Instantiate(source.gameObject, projectile.transform, false);
    lightning.name = "AmmoLightning";
    lightning.transform.localPosition = Vector3.zero;
    lightning.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
    lightning.transform.localScale = Vector3.one;
    var particle = lightning.GetComponent<ParticleSystem>();
    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    var main = particle.main;
    main.loop = true;
    main.duration = 3f;
    main.startDelay = 0f;
    main.startLifetime = 3f;
    main.startSpeed = LightningLength / 3f;
    main.startSize3D = false;
    main.startSize = LightningWidth;
    main.startColor = Color.white; // tint comes from the color-over-lifetime gradient
    main.maxParticles = MaximumParticles;
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.scalingMode = ParticleSystemScalingMode.Shape;
    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
    main.stopAction = ParticleSystemStopAction.None;
    main.playOnAwake = false;
    var emission = particle.emission;
    emission.enabled = true;
    // Particles follow the distance travelled, without any entry burst.
    emission.rateOverTime = 0f;
    emission.rateOverDistance = LightningPerMetre;
    emission.SetBursts(new ParticleSystem.Burst[0]);
    // Emit straight from the origin instead of the shock wave's own shape.
    var shape = particle.shape;
    shape.enabled = false;
    var velocity = particle.velocityOverLifetime;
    velocity.enabled = false;
    var force = particle.forceOverLifetime;
    force.enabled = false;
    var inherit = particle.inheritVelocity;
    inherit.enabled = false;
    var noise = particle.noise;
    noise.enabled = true;
    noise.strength = LightningWidth;
    noise.frequency = 8f;
    noise.scrollSpeed = 5f;
    var trails = particle.trails;
    trails.enabled = true;
    trails.worldSpace = true;
    trails.minVertexDistance = MinimumDistance;
    trails.lifetime = 1f;
    trails.dieWithParticles = true;
    var colorOverLifetime = particle.colorOverLifetime;
    colorOverLifetime.enabled = true;
    colorOverLifetime.color = Gradient(
      new Color(0.85f, 0.95f, 1f, 1f),
      new Color(0.35f, 0.6f, 1f, 0.7f),
      new Color(0.2f, 0.35f, 1f, 0f));
    var lightningRenderer = particle.GetComponent<ParticleSystemRenderer>();
    lightningRenderer.enabled = true;
    lightningRenderer.renderMode = ParticleSystemRenderMode.None;
    lightningRenderer.alignment = ParticleSystemRenderSpace.View;
    lightningRenderer.shadowCastingMode = ShadowCastingMode.Off;
    lightningRenderer.receiveShadows = false;
  }
}
