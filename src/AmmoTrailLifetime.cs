/*
 * Keeps a projectile's trail in world space and feeds it positions during flight, then hands it to
 * AmmoTrailDissolve when the flight ends. Begin runs once, from Start or a later LateUpdate, once
 * the ZNetView is valid. It unparents the trail, moves the lightning particles under it and adds
 * the dissolve component. LateUpdate then follows the projectile until Shots.FlightEnded, when
 * Detach releases the path and schedules the trail's destruction. The started and released flags
 * let Begin and DetachTrail each run at most once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AmmoVariants;

public sealed class AmmoTrailLifetime : MonoBehaviour
{
    public bool Energy;
    public bool Yondu;
    private TrailRenderer trail;
    private ParticleSystem lightning;
    private Projectile projectile;
    private bool started;
    private bool released;
    private float elapsed;
    /// <summary>
    /// Static, so each projectile name is logged only once across all instances.
    /// </summary>
    private static readonly HashSet<string> Logged = [];
    private static readonly HashSet<string> Observed = [];
    private AmmoTrailDissolve path;
    private const float CleanupMargin = 0.1f;
    private const float DiagnosticDelay = 0.1f;

    private void Awake()
    {
        trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
    }

    private void Start()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) Begin();
    }

    internal void Begin()
    {
        if (started || released) return;
        started = true;
        projectile = GetComponent<Projectile>();
        if (trail == null)
            trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
        // Only plain energy shots get lightning added here; other kinds keep lightning only if the
        // object already has it.
        if (Energy && !Yondu && transform.Find("AmmoLightning") == null)
            AmmoVisuals.AddLightning(gameObject);
        lightning = transform.Find("AmmoLightning")?.GetComponent<ParticleSystem>();
        if (trail == null)
        {
            Plugin.Log.LogWarning("ammo trail missing on " + name);
            return;
        }
        // The trail lives in world space and is moved along with the projectile.
        trail.transform.SetParent(null, true);
        trail.transform.position = transform.position;
        trail.transform.rotation = transform.rotation;
        trail.Clear();
        trail.AddPosition(transform.position);
        trail.enabled = true;
        // Emitting stays off because points come only from RecordPoint, not from the trail's own
        // movement.
        trail.emitting = false;
        if (lightning != null)
        {
            lightning.transform.SetParent(trail.transform, true);
            lightning.transform.localPosition = Vector3.zero;
            lightning.Play(false);
        }
        // The dissolve component sits on the trail object, so it outlives the projectile.
        path = trail.gameObject.AddComponent<AmmoTrailDissolve>();
        path.Yondu = Yondu;
        path.Prepare(trail, lightning, Energy);
        if (Plugin.LogCounters.Value && Logged.Add(name))
            Plugin.Log.LogInfo($"ammo trail started {name}, shader {trail.sharedMaterial.shader.name}, supported {trail.sharedMaterial.shader.isSupported}, segment hold {(Yondu ? 2f : AmmoVisuals.TrailHoldSeconds):F2}, segment fade {(Yondu ? 1.5f : AmmoVisuals.FadeSeconds):F2}, impact fade {(Yondu ? 1.5f : Energy ? AmmoVisuals.FadeSeconds : AmmoVisuals.TrailHoldSeconds):F2}, lightning {lightning != null}");
    }

    private void LateUpdate()
    {
        if (!started)
        {
            ZNetView view = GetComponent<ZNetView>();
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
        // e.g. 0.5 s into a non-Yondu flight, trail.time becomes 0.5 + 2 + 0.1 = 2.6 s.
        elapsed += Time.deltaTime;
        // Keep the source trail's points alive for the whole flight plus the fade.
        trail.time = elapsed + (Yondu ? 1.5f : AmmoVisuals.FadeSeconds) + CleanupMargin;
        // A point is recorded only after at least 0.02 of travel since the last one, so a resting
        // projectile adds none.
        if (trail.positionCount == 0 || Vector3.Distance(
            trail.GetPosition(trail.positionCount - 1), transform.position) >= AmmoVisuals.MinimumDistance)
            RecordPoint(transform.position);
        // Report once per projectile name, shortly after launch.
        if (elapsed >= DiagnosticDelay
            && Plugin.LogCounters.Value && Observed.Add(name))
        {
            Camera main = Camera.main;
            // True when the camera's culling mask includes the trail's layer.
            bool visibleToCamera = main != null && (main.cullingMask
                & (1 << trail.gameObject.layer)) != 0;
            Plugin.Log.LogInfo($"ammo trail flight {name}, points {trail.positionCount}, enabled {path.enabled}, visible {path.Visible()}, camera layer {visibleToCamera}, particles {(lightning != null ? lightning.particleCount : 0)}");
        }
    }

    /// <summary>
    /// Schedules a fallback destroy after the same hold-plus-fade lifetime that AmmoTrailDissolve
    /// uses, plus 0.1 s: 3.6 s for Yondu, 3.1 s for other energy shots, 1.1 s otherwise.
    /// </summary>
    internal void Detach()
    {
        TrailRenderer detached = DetachTrail();
        float life = Yondu ? 2f + 1.5f : Energy ? AmmoVisuals.EnergyHoldSeconds + AmmoVisuals.FadeSeconds : AmmoVisuals.TrailHoldSeconds;
        if (detached != null) Destroy(detached.gameObject, life + CleanupMargin);
    }

    private void RecordPoint(Vector3 point) => path.RecordPoint(point);

    /// <summary>
    /// Records a final point at the projectile, leaves the trail in world space, stops new
    /// lightning particles and releases the path. It creates the AmmoTrailDissolve here if Begin
    /// never did. Returns null on a repeat call or when no trail is found.
    /// </summary>
    internal TrailRenderer DetachTrail()
    {
        if (released) return null;
        released = true;
        if (trail == null) trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
        if (trail == null) return null;
        if (started && (trail.positionCount == 0
            || Vector3.Distance(trail.GetPosition(trail.positionCount - 1),
                transform.position) >= AmmoVisuals.MinimumDistance))
            RecordPoint(transform.position);
        trail.emitting = false;
        trail.transform.SetParent(null, true);
        // Stop emitting lightning; existing particles finish on their own.
        if (lightning != null) lightning.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        // Off, so the TrailRenderer does not destroy its own object; AmmoTrailDissolve and Detach
        // decide its lifetime.
        trail.autodestruct = false;
        if (path == null)
        {
            path = trail.gameObject.AddComponent<AmmoTrailDissolve>();
            path.Yondu = Yondu;
            path.Prepare(trail, lightning, Energy);
        }
        path.Release();
        TrailRenderer detached = trail;
        // Clearing the field stops LateUpdate from moving the detached trail.
        trail = null;
        return detached;
    }

    private void OnDisable()
    {
        // Detach only while the scene is loaded, not while it is being unloaded.
        if (gameObject.scene.isLoaded) Detach();
    }
}
