/*
 * Records a projectile's flight path as timestamped samples and draws it itself, with the source
 * TrailRenderer hidden, so each segment can fade by its own age. On non-energy paths a glow
 * LineRenderer is re-sliced every frame to the last 3 s of samples. Dark tints also get a pale
 * edge line, and a lightning line is added when the particles have a trail material. On energy
 * paths a camera-facing mesh is rebuilt every frame. Prepare runs once, RecordPoint adds each
 * position, and Release freezes the path at the hit. A non-energy path then dissolves over 1 s,
 * while an energy path is destroyed 3 s after its last sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace AmmoVariants
{
    public sealed class AmmoTrailDissolve : MonoBehaviour
    {
        /// <summary>
        /// Stays at -1 until Release runs, and LateUpdate uses it to tell flight from dissolve.
        /// </summary>
        float began = -1f;
        readonly List<Vector3> samples = new List<Vector3>();
        readonly List<float> times = new List<float>();
        /// <summary>
        /// These arrays hold 2048 entries, matching the sample cap in RecordPoint, so RenderGold
        /// can copy every kept sample into them.
        /// </summary>
        readonly Vector3[] buffer = new Vector3[2048];
        readonly float[] lengths = new float[2048];
        readonly float[] stamps = new float[2048];
        TrailRenderer trail;
        LineRenderer glow;
        LineRenderer edge;
        LineRenderer lightning;
        Vector3[] points;
        Vector3[] sparks;
        float[] distances;
        bool energy;
        Mesh mesh;
        Transform meshTransform;
        MeshRenderer meshRenderer;
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> coreTriangles = new List<int>();
        readonly List<int> sparkTriangles = new List<int>();
        const float EnergyWidth = 0.055f;
        const float EnergyOpacity = 0.45f;
        const float LightningWidth = 0.025f;
        const float LightningWobble = 0.035f;
        GradientAlphaKey[] alphas;
        float opacity;
        const int GoldFadeKeys = 8;

        /// <summary>
        /// The guard makes only the first call take effect. The trail's current positions become
        /// samples that all share the current time. The trail's alpha runs from its start opacity
        /// down to 75%, its end width is halved, and it is disabled. It still receives positions
        /// through AddPosition.
        /// </summary>
        internal void Prepare(TrailRenderer source, ParticleSystem particles, bool ageEnergy = false)
        {
            if (trail != null)
                return;
            trail = source;
            energy = ageEnergy;
            int points = trail.GetPositions(buffer);
            for (var i = 0; i < points; i++)
            {
                samples.Add(buffer[i]); times.Add(Time.time);
            }
            var gradient = trail.colorGradient;
            opacity = trail.startColor.a;
            gradient.SetKeys(gradient.colorKeys, new[] {
                new GradientAlphaKey(opacity, 0f),
                new GradientAlphaKey(opacity * 0.75f, 1f) });
            trail.colorGradient = gradient;
            trail.endWidth = trail.startWidth * 0.5f; // glow tapers away
            trail.enabled = false;                    // render ours - ageable and fixed
            var parent = new GameObject("AmmoGlowPath");
            parent.transform.SetParent(transform, false);
            glow = parent.AddComponent<LineRenderer>();
            glow.useWorldSpace = true;
            glow.alignment = LineAlignment.View;
            glow.startWidth = trail.startWidth;
            glow.endWidth = trail.endWidth;
            glow.sharedMaterial = trail.sharedMaterial;
            glow.colorGradient = gradient;
            glow.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            glow.receiveShadows = false;
            var color = source.startColor;
            // A non-energy tint whose brightest channel is below 0.45 draws on the shared dark
            // material. A 1.5× wider edge line is added, and the glow's sortingOrder of 1 places
            // it above that edge line, which keeps the default order.
            if (!energy && Mathf.Max(color.r, Mathf.Max(color.g, color.b)) < EnergyOpacity)
            {
                glow.sharedMaterial = AmmoPalette.DarkMaterial();
                glow.sortingOrder = 1;
                var edgePath = new GameObject("AmmoMaterialEdge");
                edgePath.transform.SetParent(transform, false);
                edge = edgePath.AddComponent<LineRenderer>();
                edge.useWorldSpace = true;
                edge.alignment = LineAlignment.View;
                edge.startWidth = glow.startWidth * AmmoPalette.EdgeWidthShare;
                edge.endWidth = glow.endWidth * AmmoPalette.EdgeWidthShare;
                edge.sharedMaterial = AmmoPalette.DarkMaterial();
                edge.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                edge.receiveShadows = false;
            }
            // Energy paths hide the glow and return before any lightning setup. Submesh 0 uses the
            // trail material and submesh 1 uses the particle trail material, falling back to the
            // trail material.
            if (energy)
            {
                glow.enabled = false;
                var meshFill = new GameObject("AmmoEnergyPath");
                meshFill.transform.SetParent(transform, false);
                meshTransform = meshFill.transform;
                mesh = new Mesh { name = "AmmoVariants_energy_path" };
                mesh.MarkDynamic();
                meshFill.AddComponent<MeshFilter>().sharedMesh = mesh;
                meshRenderer = meshFill.AddComponent<MeshRenderer>();
                var particleMaterial = particles != null ? particles.GetComponent<ParticleSystemRenderer>().trailMaterial : null;
                meshRenderer.sharedMaterials = new[] { source.sharedMaterial, particleMaterial != null ? particleMaterial : source.sharedMaterial };
                meshRenderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                return;
            }
            if (particles == null)
                return;
            // A lightning line is created only when the particle renderer has a trail material.
            var lightningMaterial = particles.GetComponent<ParticleSystemRenderer>().trailMaterial;
            if (lightningMaterial == null)
                return;
            var fork = new GameObject("AmmoLightningPath");
            fork.transform.SetParent(transform, false);
            lightning = fork.AddComponent<LineRenderer>();
            lightning.useWorldSpace = true;
            lightning.alignment = LineAlignment.View;
            lightning.startWidth = LightningWidth;
            lightning.endWidth = LightningWidth;
            lightning.sharedMaterial = lightningMaterial;
            lightning.colorGradient = gradient;
            lightning.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            lightning.receiveShadows = false;
            lightning.positionCount = 0;
        }

        /// <summary>
        /// Runs once, after which began is set. A non-energy path takes a final RenderGold pass and
        /// then snapshots the glow positions and alpha keys. Cumulative distances follow: the
        /// points (0,0,0), (3,4,0), (3,4,1) give 0, 5 and 6. The spark offsets are fixed here, so
        /// the lightning no longer moves.
        /// </summary>
        internal void Release()
        {
            if (began >= 0f || trail == null)
                return;
            if (!energy)
                RenderGold();
            began = Time.time;
            int points = energy ? trail.positionCount : glow.positionCount;
            this.points = new Vector3[points];
            distances = new float[points];
            if (energy) trail.GetPositions(this.points);
            else { glow.GetPositions(this.points); alphas = glow.colorGradient.alphaKeys; }
            for (var i = 1; i < points; i++)
                distances[i] = distances[i - 1] + Vector3.Distance(this.points[i - 1], this.points[i]);
            if (lightning != null)
            {
                sparks = new Vector3[points];
                for (var i = 0; i < points; i++)
                    sparks[i] = Spark(this.points[i], i);
            }
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"ammo path released, points {points}, length {(points > 0 ? distances[points - 1] : 0f):F1}, segment aging true, energy {energy}, fade {(energy ? 2f : 1f):F1}");
        }

        /// <summary>
        /// At 2048 samples, every second sample is kept along with the last one, and the trail is
        /// rebuilt from what remains. For example, 2048 samples keep indices 0, 2, …, 2046 plus
        /// 2047, giving 1025; the new point then makes 1026.
        /// </summary>
        internal void RecordPoint(Vector3 point)
        {
            if (samples.Count >= 2048)
            {
                int before = samples.Count, kept = 0;
                for (int i = 0; i < before; i += 2)
                {
                    samples[kept] = samples[i];
                    times[kept] = times[i];
                    kept++;
                }
                samples[kept] = samples[before - 1];
                times[kept] = times[before - 1];
                kept++;
                samples.RemoveRange(kept, before - kept);
                times.RemoveRange(kept, before - kept);
                trail.Clear();
                foreach (Vector3 sample in samples)
                    trail.AddPosition(sample);
            }
            samples.Add(point);
            times.Add(Time.time);
            trail.AddPosition(point);
        }

        /// <summary>
        /// Alpha stays at 1 for the first second, then falls along a smoothstep to 0 at 3 s. At age
        /// 2, fade is 0.5 and the result is 1 − 0.25 × 2 = 0.5.
        /// </summary>
        internal static float EnergyAlpha(float age)
        {
            float fade = (float)Math.Max(0d, Math.Min(1d, (age - 1f) / (3f - 1f)));
            return 1f - fade * fade * (3f - 2f * fade);
        }

        void RenderGold()
        {
            if (samples.Count < 2)
                return;
            // Samples older than 3 s are cut off, which matches the age at which EnergyAlpha
            // reaches 0.
            float hitAt = Time.time - 1f - 2f;
            int start = 0;
            // The loop stops at index count − 2, so at least two samples always remain.
            while (start < samples.Count - 2 && times[start + 1] <= hitAt)
                start++;
            int count = samples.Count - start;
            for (var i = 0; i < count; i++) { buffer[i] = samples[start + i]; stamps[i] = times[start + i]; }
            // The first point slides to the exact cutoff time. With stamps 0 and 1 and a cutoff of
            // 0.25, it moves a quarter of the way toward the next point and takes the stamp 0.25.
            if (hitAt > stamps[0] && stamps[1] > stamps[0])
            {
                buffer[0] = Vector3.Lerp(buffer[0], buffer[1], Mathf.Clamp01((hitAt - stamps[0]) / (stamps[1] - stamps[0])));
                stamps[0] = Mathf.Min(hitAt, stamps[1]);
            }
            lengths[0] = 0f;
            for (var i = 1; i < count; i++) lengths[i] = lengths[i - 1] + Vector3.Distance(buffer[i - 1], buffer[i]);
            var gradient = new GradientAlphaKey[GoldFadeKeys];
            int segment = 1;
            for (var key = 0; key < gradient.Length; key++)
            {
                // The eight keys sit evenly along the arc length at 0, 1/7, …, 1. Each key's age
                // comes from the sample times interpolated at that distance.
                float placement = key / (float)(gradient.Length - 1);
                float target = placement * lengths[count - 1];
                while (segment < count - 1 && lengths[segment] < target) segment++;
                float total = lengths[segment] - lengths[segment - 1];
                float stamp = Mathf.Lerp(stamps[segment - 1], stamps[segment], total > 0 ? (target - lengths[segment - 1]) / total : 1f);
                // Alpha combines the start opacity, the age fade, and a taper from 1 to 0.75 along
                // the path.
                gradient[key] = new GradientAlphaKey(opacity * EnergyAlpha(Time.time - stamp) * Mathf.Lerp(1f, 0.75f, placement), placement);
            }
            var gold = glow.colorGradient;
            gold.SetKeys(trail.colorGradient.colorKeys, gradient);
            glow.colorGradient = gold;
            glow.positionCount = count;
            glow.SetPositions(buffer);
            RenderEdge(buffer);
        }

        /// <summary>
        /// Copies the glow's current alpha shape at 18% strength in the near-white edge colour. It
        /// must run after the glow gradient has been updated.
        /// </summary>
        void RenderEdge(Vector3[] positions)
        {
            if (edge == null)
                return;
            var graded = new Gradient();
            graded.SetKeys(
                new[] { new GradientColorKey(AmmoPalette.EdgeColor, 0f), new GradientColorKey(AmmoPalette.EdgeColor, 1f) },
                Array.ConvertAll(glow.colorGradient.alphaKeys,
                    key => new GradientAlphaKey(key.alpha * AmmoPalette.EdgeOpacity, key.time)));
            edge.colorGradient = graded;
            edge.positionCount = glow.positionCount;
            edge.SetPositions(positions);
        }

        void RenderEnergy()
        {   // A two-layer LineRenderer mesh draws as crossing planes from some angles,
            // not a projectile-width tube. Emit camera-facing triangle segments directly.
            if (samples.Count < 2)
                return;
            vertices.Clear();
            colors.Clear();
            coreTriangles.Clear();
            sparkTriangles.Clear();
            var camera = Camera.main;
            var world = meshTransform.worldToLocalMatrix;
            for (int i = 0; i < samples.Count; i++)
            {
                // The side direction is perpendicular to both the local path direction, taken from
                // the neighbouring samples, and the view direction. If that cross product
                // degenerates, it falls back to world up.
                var axis = samples[Math.Min(i + 1, samples.Count - 1)] - samples[Math.Max(i - 1, 0)];
                var toCamera = camera != null ? camera.transform.position - samples[i] : Vector3.forward;
                var side = Vector3.Cross(axis, toCamera).normalized;
                if (side.sqrMagnitude < 0.001f)
                    side = Vector3.up;
                float alpha = EnergyAlpha(Time.time - times[i]);
                for (int layer = 0; layer < 2; layer++)
                {
                    Vector3 center = layer == 0 ? samples[i] : Spark(samples[i], i);
                    float width = (layer == 0 ? EnergyWidth : LightningWidth) * 0.5f;
                    Color layerColor = layer == 0 ? new Color(0.35f, 0.65f, 1f, alpha * EnergyOpacity) : new Color(EnergyOpacity, 0.75f, 1f, alpha * 0.75f);
                    // Three vertices span each layer's width. Only the middle one is opaque, so
                    // each ribbon fades out toward its edges.
                    for (int edge = 0; edge < 3; edge++)
                    {
                        vertices.Add(world.MultiplyPoint3x4(center + side * ((edge - 1) * width)));
                        Color colour = layerColor;
                        if (edge != 1) colour.a = 0f;
                        colors.Add(colour);
                    }
                    if (i > 0)
                    {
                        // Each sample adds 6 vertices, three per layer, so o points at the
                        // previous sample's layer and +6 reaches the same vertex on the current
                        // sample. For i = 1 and layer 1, o = 3, which gives triangles (3,9,4),
                        // (4,9,10), (4,10,5) and (5,10,11).
                        var o = (i - 1) * 6 + layer * 3;
                        var target = layer == 0 ? coreTriangles : sparkTriangles;
                        for (int tri = 0; tri < 2; tri++)
                        {
                            target.Add(o + tri); target.Add(o + tri + 6); target.Add(o + tri + 1);
                            target.Add(o + tri + 1); target.Add(o + tri + 6); target.Add(o + tri + 7);
                        }
                    }
                }
            }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(coreTriangles, 0);
            mesh.SetTriangles(sparkTriangles, 1);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// The offset depends only on the index, so a sample keeps the same vertical shift every
        /// frame. Its size never exceeds 1.5 × 0.035 = 0.0525.
        /// </summary>
        static Vector3 Spark(Vector3 point, int index)
        {
            float wobble = (Mathf.Sin(index * 2.39f) + Mathf.Sin(index * 5.71f) * 0.5f) * LightningWobble;
            return point + Vector3.up * wobble;
        }

        internal void Dissolve(float fraction)
        {
            if (points == null || points.Length < 2 || alphas == null)
                return;
            // The head sweeps from 0 to 2 while the fraction goes from 0 to 1. A key at time 0 is
            // gone by fraction 0.5, and a key at time 1 starts fading at 0.5 and is gone by 1.
            float head = Mathf.Clamp01(fraction) * 2f;
            var gradient = new GradientAlphaKey[alphas.Length];
            for (var i = 0; i < gradient.Length; i++)
            {
                float fade = Mathf.Clamp01((head - alphas[i].time) / 1f);
                gradient[i] = new GradientAlphaKey(alphas[i].alpha * (1f - fade * fade * (3f - 2f * fade)), alphas[i].time);
            }
            var colors = glow.colorGradient;
            colors.SetKeys(colors.colorKeys, gradient);
            glow.colorGradient = colors; // same points, decaying colour
            if (lightning != null)
            {
                // The lightning reuses the fixed spark positions and takes on the same fading
                // colours.
                lightning.positionCount = sparks.Length;
                lightning.SetPositions(sparks);
                lightning.colorGradient = colors;
            }
            RenderEdge(points);
        }

        void LateUpdate()
        {
            if (trail == null) return;
            if (energy)
            {
                RenderEnergy();
                // The object is destroyed only after Release, once 3 s have passed since the
                // newest sample, when EnergyAlpha has reached 0 everywhere.
                if (began >= 0f && times.Count > 0 && Time.time - times[times.Count - 1] >= 3f)
                    UnityEngine.Object.Destroy(gameObject);
                return;
            }
            if (began >= 0f)
            {
                // The dissolve lasts 1 s after Release, and the object is destroyed once the
                // fraction reaches 1.
                float fraction = (Time.time - began) / 1f;
                Dissolve(fraction);
                if (fraction >= 1f) UnityEngine.Object.Destroy(gameObject);
            }
            else
                RenderGold();
        }

        /// <summary>
        /// Reports the visibility of whichever renderer is actually drawing the path.
        /// </summary>
        internal bool Visible() =>
            !energy ? glow != null && glow.isVisible
                    : meshRenderer != null && meshRenderer.isVisible;

        void OnDestroy()
        {
            // A mesh created in code is not destroyed together with its GameObject, so it is
            // released here.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }
}
