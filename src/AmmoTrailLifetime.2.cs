/*
 * Keeps one trail alive for a projectile's whole flight. Once the network view is valid, Begin
 * unparents the child trail into world space and attaches a dissolve path and any lightning.
 * LateUpdate then moves the trail onto the projectile, stretches its lifetime and records points
 * spaced at least the minimum distance apart. When Shots reports the flight ended, or the object
 * is disabled, Detach releases the trail through DetachTrail and schedules its destruction after
 * the hold and fade time. The started and released flags make starting and releasing each happen
 * at most once.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
namespace AmmoVariants;

// Keeps one material-colored trail for a whole flight. The trail is moved to
// world space and follows the projectile until the flight ends.
public sealed class AmmoTrailLifetime : MonoBehaviour
{
  public bool Energy;
  /// <summary>
  /// Logged and Observed are static, so the start and flight diagnostics are written once per
  /// object name across all instances.
  /// </summary>
  private static readonly HashSet<string> Logged = new();
  private static readonly HashSet<string> Observed = new();
  private TrailRenderer trail;
  private ParticleSystem lightning;
  private Projectile projectile;
  private bool started;
  private bool released;
  private float elapsed;
  private AmmoTrailDissolve path;
  private const float CleanupMargin = 0.1f;
  private const float DiagnosticDelay = 0.1f;

  private void Awake() =>
    trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();

  private void Start()
  {
    var view = GetComponent<ZNetView>();
    // If the network view is not valid yet, Begin is skipped here and LateUpdate keeps retrying
    // each frame.
    if (view != null && view.IsValid()) Begin();
  }

  internal void Begin()
  {
    if (started || released) return;
    started = true;
    projectile = GetComponent<Projectile>();
    if (trail == null) trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
    // Energy ammo gets its lightning child created on demand when none is present yet.
    if (Energy && transform.Find("AmmoLightning") == null) AmmoVisuals.AddLightning(gameObject);
    lightning = transform.Find("AmmoLightning")?.GetComponent<ParticleSystem>();
    if (trail == null)
    {
      Plugin.Log.LogWarning($"ammo trail missing on {name}");
      return;
    }
    // Unparenting while keeping the world position lets the trail remain where it is after the
    // projectile goes away; emitting stays off because points are added only through the dissolve
    // path.
    trail.transform.SetParent(null, true);
    trail.transform.position = transform.position; trail.transform.rotation = transform.rotation;
    trail.Clear(); trail.AddPosition(transform.position); trail.enabled = true; trail.emitting = false;
    if (lightning != null)
    {
      lightning.transform.SetParent(trail.transform, true);
      lightning.transform.localPosition = Vector3.zero;
      lightning.Play(false);
    }
    path = trail.gameObject.AddComponent<AmmoTrailDissolve>();
    path.Prepare(trail, lightning, Energy);
    if (Plugin.LogCounters.Value && Logged.Add(name))
      Plugin.Log.LogInfo(
        $"ammo trail started {name}, shader {trail.sharedMaterial.shader.name}, supported {trail.sharedMaterial.shader.isSupported}, segment hold {AmmoVisuals.TrailHoldSeconds:F2}, segment fade {AmmoVisuals.FadeSeconds:F2}, impact fade {(Energy ? AmmoVisuals.FadeSeconds : AmmoVisuals.TrailHoldSeconds):F2}, lightning {lightning != null}");
  }

  private void LateUpdate()
  {
    if (!started)
    {
      var view = GetComponent<ZNetView>();
      if (view != null && view.IsValid()) Begin();
      return;
    }
    if (released || trail == null) return;
    if (projectile != null && Shots.FlightEnded(projectile))
    {
      Detach();
      return;
    }
    trail.transform.position = transform.position;
    trail.transform.rotation = transform.rotation;
    elapsed += Time.deltaTime;
    // Trail time grows with the flight so no segment expires in the air: after 3 seconds it is 3 +
    // 2 + 0.1 = 5.1 seconds.
    trail.time = elapsed + AmmoVisuals.FadeSeconds + CleanupMargin;
    // A point is added when the trail is empty or the projectile has moved at least 0.02 units
    // from the last recorded point.
    if (trail.positionCount == 0 ||
        Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >=
        AmmoVisuals.MinimumDistance) RecordPoint(transform.position);
    // After 0.1 seconds of flight, and only once per name, this logs whether the main camera's
    // culling mask includes the trail's layer.
    if (elapsed >= DiagnosticDelay && Plugin.LogCounters.Value && Observed.Add(name))
    {
      var camera = Camera.main;
      var cameraSees = camera != null &&
                       (camera.cullingMask & (1 << trail.gameObject.layer)) != 0;
      Plugin.Log.LogInfo(
        $"ammo trail flight {name}, points {trail.positionCount}, enabled {path.enabled}, visible {path.Visible()}, camera layer {cameraSees}, particles {(lightning == null ? 0 : lightning.particleCount)}");
    }
  }

  internal void Detach()
  {
    var detachedTrail = DetachTrail();
    // Destroy delay: energy ammo 1 + 2 + 0.1 = 3.1 seconds, other ammo 1 + 0.1 = 1.1 seconds.
    if (detachedTrail != null)
      Destroy(detachedTrail.gameObject, (Energy
          ? AmmoVisuals.EnergyHoldSeconds + AmmoVisuals.FadeSeconds
          : AmmoVisuals.TrailHoldSeconds) +
        CleanupMargin);
  }

  private void RecordPoint(Vector3 point) => path.RecordPoint(point);

  // Hand the top-level path to the caller while it keeps fading where
  // the projectile stopped; the local component is removed with its owner.
  internal TrailRenderer DetachTrail()
  {
    // Later calls return null, so a trail is handed out and scheduled for destruction only once.
    if (released) return null;
    released = true;
    if (trail == null) trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
    if (trail == null) return null;
    // The final point is recorded only after Begin ran, so the last segment reaches the stop
    // position.
    if (started && (trail.positionCount == 0 ||
                   Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >=
                   AmmoVisuals.MinimumDistance)) RecordPoint(transform.position);
    trail.emitting = false;
    trail.transform.SetParent(null, true);
    // Stop spawning only. The hold, dissolve and destroy budget starts from
    // this exact release time, not the fixed arrow lifetime limit.
    if (lightning != null) lightning.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    // Automatic destruction is turned off and removal is left to the caller or to the Destroy call
    // in Detach.
    trail.autodestruct = false;
    if (path == null)
    {
      // The flight never began, so the released trail gets its own path here.
      path = trail.gameObject.AddComponent<AmmoTrailDissolve>();
      path.Prepare(trail, lightning, Energy);
    }
    path.Release();
    var source = trail;
    // Clearing the field makes the LateUpdate check stop touching the released trail.
    trail = null;
    return source;
  }

  private void OnDisable()
  {
    // Detach is skipped while the scene is unloading.
    if (gameObject.scene.isLoaded) Detach();
  }
}
