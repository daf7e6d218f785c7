/*
 * Colours ammo projectiles from a material table and thickens scatter projectile bodies. ColorOf
 * gives energy projectiles a fixed blue and matches other names by an "Arrow" or "Bolt" prefix
 * followed by a table key, falling back to white. Lifted blends dark tints toward the edge colour,
 * and DarkMaterial lazily builds one shared trail-shader material. AmmoScatterBody widens each
 * child mesh across its flight axis in Awake while keeping the box colliders at their world size.
 * After 0.1 s it logs the trail state once for each object name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AmmoVariants
{
    internal static class AmmoPalette
    {   // One hue per item, so a pile of different ammo reads at a glance.
        internal const float PiercingOpacity = 0.65f;
        internal const float ScatterTrailSeconds = 1f;
        internal static readonly Color Energy = new Color(0.33f, 0.62f, 1f, 1f);
        internal const float DarkThreshold = 0.45f;
        internal const float EdgeOpacity = 0.18f;
        internal const float EdgeWidthShare = 1.5f;
        internal static readonly Color EdgeColor = new Color(0.9f, 0.95f, 0.96f, 1f);
        private static readonly Dictionary<string, Color> Materials = new Dictionary<string, Color>
        {
            ["Wood"]      = new Color32(201, 205, 208, 255),
            ["Flint"]     = new Color32(146, 154, 159, 255),
            ["Iron"]      = new Color32(255, 255, 255, 255), // common metal is plain white
            ["Bronze"]    = new Color32(197, 140, 82, 255),
            ["Blackmetal"] = new Color32(51, 72, 62, 255),
            ["Carapace"]  = new Color32(216, 201, 157, 255),
            ["Obsidian"]  = new Color32(78, 80, 91, 255),
            ["Bone"]      = new Color32(222, 213, 186, 255),
            ["Silver"]    = new Color32(205, 224, 235, 255),
            ["Needle"]    = new Color32(99, 179, 166, 255),
            ["Charred"]   = new Color32(88, 100, 111, 255),
            ["BloodGold"] = new Color32(232, 171, 56, 255),
            ["Fire"]      = new Color32(255, 122, 50, 255),
            ["Frost"]     = new Color32(142, 235, 255, 255),
            ["Poison"]    = new Color32(120, 224, 68, 255),
        };
        private static Material darkMaterial;

        /// <summary>
        /// The first key whose prefix matches is returned. For example, a name starting with
        /// "BoltBlackmetal" yields (51, 72, 62).
        /// </summary>
        internal static Color ColorOf(GameObject projectile)
        {
            if (Items.EnergyProjectiles.Contains(projectile))
                return Energy;
            foreach (var pair in Materials)
                if (projectile.name.StartsWith("Arrow" + pair.Key) || projectile.name.StartsWith("Bolt" + pair.Key))
                    return pair.Value;
            return Color.white;
        }

        internal static Color MaterialColor(string tier) =>
            Materials.TryGetValue(tier, out var color) ? color : Color.white;

        /// <summary>
        /// A tint whose brightest channel is at least 0.45 is returned unchanged. Blackmetal's
        /// brightest channel is 72/255 ≈ 0.28, so it is blended toward EdgeColor by
        /// AmmoTrailSettings.ScatterLift.
        /// </summary>
        internal static Color Lifted(Color tint) =>
            Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) >= DarkThreshold
                ? tint
                : Color.Lerp(tint, EdgeColor, AmmoTrailSettings.ScatterLift);

        /// <summary>
        /// Every caller receives the same instance, so changing it affects every line that uses it.
        /// </summary>
        internal static Material DarkMaterial()
        {
            if (darkMaterial == null)
                darkMaterial = new Material(AmmoAssets.TrailShader) { color = Color.white };
            return darkMaterial;
        }
    }

    public sealed class AmmoScatterBody : MonoBehaviour
    {
        const float ReportDelay = 0.1f;
        /// <summary>
        /// This set is static, so each object name is logged at most once across all instances for
        /// as long as the set lives.
        /// </summary>
        private static readonly HashSet<string> Observed = new HashSet<string>();
        TrailRenderer trail;
        private float age;
        void Awake()
        {
            trail = transform.Find("AmmoTrail")?.GetComponent<TrailRenderer>();
            foreach (Transform child in transform)
            {
                // Skips the trail, the dot, and any child that has no mesh renderer.
                if (child.name == "AmmoTrail" || child.name == "AmmoDot" || child.GetComponentInChildren<MeshRenderer>(true) == null)
                    continue;
                var colliders = child.GetComponentsInChildren<Collider>(true);
                // Only children whose colliders are all boxes are widened, since only a box size
                // can be rescaled per axis.
                if (colliders.Any(c => !(c is BoxCollider)))
                    continue;
                // World scales are saved before widening so each box size can be divided back by
                // the growth. If lossy x goes from 1 to 2, the ratio is 0.5 and size.x 0.2 becomes
                // 0.1, so the world width stays 0.2.
                var old = colliders.Select(c => c.transform.lossyScale).ToArray();
                Widen(child, AmmoTrailSettings.ScatterThickness);
                for (var ci = 0; ci < colliders.Length; ci++)
                {
                    var box = (BoxCollider)colliders[ci];
                    var now = box.transform.lossyScale;
                    var ratio = new Vector3(Ratio(old[ci].x, now.x), Ratio(old[ci].y, now.y), Ratio(old[ci].z, now.z));
                    box.size = Vector3.Scale(box.size, ratio);
                    box.center = Vector3.Scale(box.center, ratio);
                }
            }
        }
        /// <summary>
        /// A near-zero scale returns 1 instead of dividing by it.
        /// </summary>
        static float Ratio(float old, float now) => Mathf.Abs(now) > 0.000001f ? old / now : 1f;
        /// <summary>
        /// Scales each local axis whose rotated direction has a z component below 0.5 in magnitude,
        /// meaning it lies mostly across the parent's forward axis. For an unrotated child, x and y
        /// grow by the factor and z keeps its length. The child's x and y offsets are scaled too,
        /// so off-centre parts spread out consistently.
        /// </summary>
        static void Widen(Transform child, float factor)
        {
            var mask = Vector3.one;
            for (var axis = 0; axis < 3; axis++)
                if (Mathf.Abs((child.localRotation * new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0)).z) < .5f)
                    mask[axis] = factor;
            child.localScale = Vector3.Scale(child.localScale, mask);
            var position = child.localPosition;
            child.localPosition = new Vector3(position.x * factor, position.y * factor, position.z);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age < ReportDelay)
                return;
            // The component disables itself after the first report, so this check does not run
            // again.
            enabled = false;
            if (trail == null || !Plugin.LogCounters.Value || !Observed.Add(name))
                return;
            var camera = Camera.main;
            // This flag is true only when the main camera's culling mask includes the trail's
            // layer.
            bool visible = camera != null && (camera.cullingMask & (1 << trail.gameObject.layer)) != 0;
            Plugin.Log.LogInfo($"scatter trail flight {name}, points {trail.positionCount}, enabled {trail.enabled}, emitting {trail.emitting}, visible {trail.isVisible}, camera layer {visible}, width {trail.startWidth:F3}, seconds {trail.time:F2}");
        }
    }
}
