/*
 * Records the authored on/off state of every particle system, trail and light under this object,
 * then switches them all off and rescales them. It replays exactly that state once the object's
 * network view is valid, and stops emission when the projectile's flight ends. Prepare must run
 * first, because Begin returns while the systems array is still null. Update keeps calling Begin
 * until it starts, then watches Shots.FlightEnded and shuts the emitters down once, unless
 * keepBurning is set. The captured arrays are serialized fields, so they carry over into
 * instantiated copies.
 */
using System.Linq;
using UnityEngine;

namespace AmmoVariants
{
    public sealed class AmmoNativeEffects : MonoBehaviour
    {
        [SerializeField]
        private ParticleSystem[] systems;
        [SerializeField]
        private bool[] play;
        [SerializeField]
        private TrailRenderer[] trails;
        [SerializeField]
        private bool[] emit;
        [SerializeField]
        private Light[] lights;
        [SerializeField]
        private bool[] illuminate;
        [SerializeField]
        private bool keepBurning;
        bool started;
        bool stopped;
        Projectile projectile;

        // A stuck explosive keeps its emitters running after the hit.
        internal void KeepBurningAfterHit() { keepBurning = true; }

        /// <summary>
        /// Trails and lights are scaled at any scale, including above 1. Particle counts and
        /// emission rates shrink only below 1: maxParticles 50 at scale 0.3 becomes CeilToInt(15) =
        /// 15, and the result never drops below 1.
        /// </summary>
        internal void Prepare(float scale)
        {
            systems = GetComponentsInChildren<ParticleSystem>(true);
            play = new bool[systems.Length];
            for (var i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                // playOnAwake is read before it is cleared, because Begin uses the saved flag to
                // decide which systems to play.
                play[i] = main.playOnAwake;
                main.playOnAwake = false;
                if (scale < 1f)
                {
                    // Hierarchy mode makes the particles follow the transform's scale as well as
                    // the scaled counts.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.maxParticles = Mathf.Max(1, Mathf.CeilToInt(main.maxParticles * scale));
                    var emission = systems[i].emission;
                    emission.rateOverTimeMultiplier *= scale;
                    emission.rateOverDistanceMultiplier *= scale;
                }

                systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            trails = GetComponentsInChildren<TrailRenderer>(true);
            emit = new bool[trails.Length];
            for (var i = 0; i < trails.Length; i++)
            {
                // A trail is restored later only if it was both enabled and emitting at this
                // point.
                emit[i] = trails[i].enabled && trails[i].emitting;
                trails[i].emitting = false;
                trails[i].enabled = false;
                trails[i].widthMultiplier *= scale;
                trails[i].minVertexDistance *= scale;
            }

            lights = GetComponentsInChildren<Light>(true);
            illuminate = new bool[lights.Length];
            for (var i = 0; i < lights.Length; i++)
            {
                illuminate[i] = lights[i].enabled;
                lights[i].enabled = false;
                lights[i].range *= scale;
                lights[i].intensity *= scale;
            }

            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"native ammo effects prepared {name}, particles {systems.Length}, trails {trails.Length}, lights {lights.Length}, size {scale:F2}, density {scale:F2}");
        }

        internal void Begin()
        {
            // A flight that has already ended leaves started false and skips the effects. A later
            // frame would only retry and hit the same check.
            if (started || stopped || systems == null)
                return;
            projectile = GetComponent<Projectile>();
            if (projectile != null && Shots.FlightEnded(projectile))
                return;
            started = true;
            for (var i = 0; i < systems.Length; i++)
            {
                // Systems that are inactive at this moment are not played later either, because
                // started is already true.
                if (play[i] && systems[i].gameObject.activeInHierarchy)
                    systems[i].Play(false);
            }

            for (var i = 0; i < trails.Length; i++)
            {
                // Clear drops points gathered before launch, so the trail starts at the current
                // position instead of streaking from the spawn point.
                trails[i].Clear();
                trails[i].enabled = emit[i];
                trails[i].emitting = emit[i];
            }

            for (var i = 0; i < lights.Length; i++)
                lights[i].enabled = illuminate[i];

            if (Plugin.LogCounters.Value && (systems.Length > 0 || trails.Length > 0))
                Plugin.Log.LogInfo($"native ammo effects launched {name}, particles {systems.Length}, trails {trails.Length}");
        }

        void Update()
        {
            if (!started)
            {
                // Without a ZNetView, Begin is never called from here.
                var view = GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                    Begin();
                return;
            }
            // With no Projectile component the projectile field stays null, so such objects never
            // stop their emitters here.
            if (stopped || keepBurning || projectile == null || !Shots.FlightEnded(projectile))
                return;
            stopped = true;
            // Let any trailing end of the particle trail finish near the hit point.
            foreach (var system in systems)
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            foreach (var trail in trails)
                trail.emitting = false;
            foreach (var light in lights)
                light.enabled = false;
        }
    }
}
