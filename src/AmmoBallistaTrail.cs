/*
 * Draws a cosmetic, colour-coded trail behind ballista bolt projectiles. Register adds the
 * component to each known bolt projectile prefab and maps item names to prefab names. Attach
 * resolves a fired bolt's name, writes it to the projectile's ZDO when this peer owns it, and
 * starts the trail. Other peers read that name in LateUpdate and begin once it arrives. The trail
 * lives on a separate GameObject that LateUpdate feeds and AmmoTrailDissolve manages, and Release
 * finishes it when the flight ends or the component is disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AmmoVariants
{
    // A visual-only path owned by the projectile. The game mechanics,
    // projectiles, shots, and ballista code remain untouched.
    public sealed class AmmoBallistaTrail : MonoBehaviour
    {
        /// <summary>
        /// Start width is 7% of the projectile's largest bound, clamped to 0.12–0.22. For example,
        /// a largest side of 2.5 gives 0.175, while 1.0 gives 0.07 and is raised to 0.12.
        /// </summary>
        private const float WidthShare = .07f, MinimumWidth = .12f, MaximumWidth = .22f;
        private const float Opacity = .60f;
        private const float CleanupMargin = .10f;
        private string ammoName;
        private bool started;
        private bool finished;
        private bool receivedTint;
        private float elapsed;
        private TrailRenderer trail;
        private AmmoTrailDissolve path;
        private Projectile projectile;
        private ZNetView view;
        internal static readonly string[] AmmoNames = {
            "TurretBoltWood", "TurretBoltBone", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" };
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// A stable hash, so every peer uses the same ZDO key.
        /// </summary>
        private static readonly int TintKey = "AmmoVariants_ballista_ammo".GetStableHashCode();

        internal static void Register()
        {
            foreach (var name in AmmoNames)
            {
                var ammo = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                var projectile = ammo?.m_attack?.m_attackProjectile; if (projectile == null) continue;
                // Lets Attach recover the prefab name from the shared item name when the drop
                // prefab name is not usable.
                Labels[ammo.m_name] = name;
                // Checks for an existing component so repeated registration does not stack trails.
                if (AmmoTrailSettings.Ballista && projectile.GetComponent<AmmoBallistaTrail>() == null)
                    projectile.AddComponent<AmmoBallistaTrail>();
            }
        }

        internal static void Attach(Projectile projectile, ItemDrop.ItemData ammo)
        {
            if (ammo?.m_shared?.m_ammoType != "$ammo_turretbolt") return;
            var name = ammo.m_dropPrefab != null ? ammo.m_dropPrefab.name : null;
            // The drop prefab name is preferred; otherwise the Labels lookup is tried, and an
            // unknown bolt leaves the projectile untouched.
            if (name == null || Array.IndexOf(AmmoNames, name) < 0)
                if (!Labels.TryGetValue(ammo.m_shared.m_name, out name)) return;
            // Share the tint with every peer; the trail itself stays cosmetic.
            var zdo = projectile.GetComponent<ZNetView>();
            // Only the owner writes the name; peers pick it up in LateUpdate.
            if (zdo != null && zdo.IsValid() && zdo.IsOwner()) zdo.GetZDO().Set(TintKey, name);
            // The name is shared even when trails are disabled locally.
            if (!AmmoTrailSettings.Ballista) return;
            var controller = projectile.GetComponent<AmmoBallistaTrail>();
            if (controller == null) controller = projectile.gameObject.AddComponent<AmmoBallistaTrail>();
            controller.ammoName = name; controller.receivedTint = true; controller.view = zdo;
            controller.Begin();
        }

        private Color ColorOf()
        {
            if (ammoName == "TurretBoltFlametal")
                return new Color32(0xCF, 0x60, 0x41, 0xFF);
            // Any name that matches none of these cases falls back to the Wood colour.
            return AmmoPalette.MaterialColor(ammoName == "TurretBolt" ? "Blackmetal" :
                ammoName == "TurretBoltBloodgold" ? "BloodGold" :
                ammoName == "TurretBoltBone" ? "Bone" : "Wood");
        }

        internal void Begin()
        {
            // Begin runs at most once, never after Release, and only when the bolt name is known.
            if (started || finished || !receivedTint || !AmmoTrailSettings.Ballista) return;
            projectile = GetComponent<Projectile>();
            if (projectile != null && Shots.FlightEnded(projectile)) return;
            started = true;
            var go = new GameObject("AmmoBallistaPath"); go.transform.position = transform.position;
            trail = go.AddComponent<TrailRenderer>();
            var size = AmmoModels.BoundsOf(gameObject).size;
            var color = ColorOf(); color.a = Opacity;
            // Alpha runs from 0.60 at the head through 0.42 to 0 at the tail.
            var mid = color; mid.a *= .70f;
            var clear = new Color(color.r, color.g, color.b, 0f);
            trail.startWidth = Mathf.Clamp(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * WidthShare, MinimumWidth, MaximumWidth);
            trail.endWidth = 0f;
            trail.startColor = color; trail.endColor = clear;
            trail.colorGradient = AmmoVisuals.Gradient(color, mid, clear);
            trail.sharedMaterial = AmmoVisuals.TrailMaterial();
            trail.minVertexDistance = .02f; trail.alignment = LineAlignment.View;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // Emission stays off; positions enter only through AddPosition and RecordPoint, so the
            // trail contains only sampled points.
            trail.emitting = false; trail.enabled = true; trail.Clear();
            trail.AddPosition(transform.position);
            path = go.AddComponent<AmmoTrailDissolve>();
            path.Prepare(trail, null, false);
            // Logged limits the message to one line per ammo name.
            if (Plugin.LogCounters.Value && Logged.Add(ammoName ?? name))
                Plugin.Log.LogInfo($"ballista visual trail started {ammoName ?? name}, width {trail.startWidth:F3}, opacity {Opacity:F2}, hold {1f:F2}, impact fade {1f:F2}, mechanics unchanged");
        }

        private void LateUpdate()
        {
            if (finished) return;
            if (view == null) view = GetComponent<ZNetView>();
            if (!receivedTint && view != null && view.IsValid())
            {
                var tinted = view.GetZDO().GetString(TintKey, "");
                // The replicated name is accepted only if it is one of the known bolt names.
                if (Array.IndexOf(AmmoNames, tinted) >= 0) { ammoName = tinted; receivedTint = true; }
            }
            if (!started)
            {
                // Owners color their own flight; peers begin when the
                // replicated tint arrives.
                if (receivedTint && view != null && view.IsValid()) Begin();
                return;
            }
            if (trail == null) return;
            if (projectile != null && Shots.FlightEnded(projectile)) { Release(); return; }
            trail.transform.position = transform.position;
            elapsed += Time.deltaTime;
            // Keeps the lifetime longer than the flight so far, so no point expires mid-flight;
            // after 3 s of flight the time is 5.1 s.
            trail.time = elapsed + 2f + CleanupMargin;
            // A point is recorded only after the projectile moves at least 0.02 m, the same as
            // minVertexDistance.
            if (trail.positionCount == 0 || Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >= .02f)
                path.RecordPoint(transform.position);
        }

        internal void Release()
        {
            if (finished) return;
            finished = true;
            if (trail == null || path == null) return;
            // Records the final position so the trail reaches the impact point.
            if (trail.positionCount == 0 || Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >= .02f)
                path.RecordPoint(transform.position);
            trail.emitting = false; path.Release();
            // Clearing the field makes LateUpdate stop touching the trail object, which is
            // destroyed 1.1 s later.
            UnityEngine.Object.Destroy(trail.gameObject, 1.1f); trail = null;
        }

        private void OnDisable()
        {
            // Releases the trail on disable only while the scene is still loaded, so nothing is
            // released during scene unload.
            if (gameObject.scene.isLoaded) Release();
        }
    }
}
