/*
 * Draws a projectile's flight path from samples recorded by hand, not from the source
 * TrailRenderer, which Prepare hides and keeps only as a position store. Normal shots draw a
 * LineRenderer whose alpha keys age each stretch of path during flight (RenderGold). After
 * Release, a one-second dissolve clears that gradient and the object destroys itself. Energy shots
 * rebuild a two-submesh mesh (ribbon plus strand) every frame and are destroyed once the newest
 * sample has faded. Prepare must run first, RecordPoint then feeds samples, and Release freezes
 * the path and switches LateUpdate to its ending phase.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AmmoVariants;

public sealed class AmmoTrailDissolve : MonoBehaviour
{
    private TrailRenderer trail;
    private LineRenderer glow;
    private LineRenderer edge;
    private LineRenderer lightning;
    /// <summary>
    /// Path snapshot taken by Release; distances holds running lengths along it, and sparks holds
    /// the offset strand points that Dissolve draws.
    /// </summary>
    private Vector3[] points;
    private Vector3[] sparks;
    private float[] distances;
    /// <summary>
    /// Set once in Prepare; in every later method it chooses the mesh path over the LineRenderer
    /// path.
    /// </summary>
    private bool energy;
    internal bool Yondu;
    private Mesh mesh;
    private Transform meshTransform;
    private MeshRenderer meshRenderer;
    /// <summary>
    /// Time of Release; -1 means the shot is still flying, which LateUpdate and Release test with
    /// began &gt;= 0.
    /// </summary>
    private float began = -1f;
    private const float EnergyWidth = 0.055f;
    private const float EnergyOpacity = 0.45f;
    private const float LightningWidth = 0.025f;
    private const float LightningWobble = 0.035f;
    /// <summary>
    /// Parallel lists of each recorded position and the Time.time it was added; RecordPoint thins
    /// them so their count never exceeds MaximumPathPoints, the size of the scratch arrays below.
    /// </summary>
    private readonly List<Vector3> samples = [];
    private readonly List<float> times = [];
    private readonly List<Vector3> vertices = [];
    private readonly List<Color> colors = [];
    private readonly List<int> coreTriangles = [];
    private readonly List<int> sparkTriangles = [];
    /// <summary>
    /// Scratch arrays reused by RenderGold for positions, cumulative lengths and timestamps.
    /// </summary>
    private readonly Vector3[] buffer = new Vector3[AmmoVisuals.MaximumPathPoints];
    private readonly float[] lengths = new float[AmmoVisuals.MaximumPathPoints];
    private readonly float[] stamps = new float[AmmoVisuals.MaximumPathPoints];
    /// <summary>
    /// Alpha keys captured at Release; Dissolve scales these, so it does nothing until Release has
    /// run on a normal shot.
    /// </summary>
    private GradientAlphaKey[] alphas;
    /// <summary>
    /// Alpha of the source trail's start color, used as the top alpha for the glow keys.
    /// </summary>
    private float opacity;
    private const int GoldFadeKeys = 8;

    /// <summary>
    /// Takes over a source trail once, since the null check turns repeat calls into no-ops. It
    /// seeds samples from the trail's current positions, stamps them with the current time, hides
    /// the trail and builds the renderers for the chosen mode.
    /// </summary>
    internal void Prepare(TrailRenderer source, ParticleSystem particles, bool ageEnergy = false)
    {
        if (trail != null) return;
        trail = source; energy = ageEnergy;
        int count = trail.GetPositions(buffer);
        for (int index = 0; index < count; index++)
        {
            samples.Add(buffer[index]);
            times.Add(Time.time);
        }
        Gradient gradient = trail.colorGradient;
        // Keep the trail's colors and soften the oldest end.
        opacity = trail.startColor.a;
        gradient.SetKeys(gradient.colorKeys,
        [
            new GradientAlphaKey(opacity, 0f), new GradientAlphaKey(opacity * 0.75f, 1f)
        ]);
        trail.colorGradient = gradient;
        trail.endWidth = trail.startWidth * 0.5f;
        // The source trail stays disabled from here on; it now only holds the positions that
        // RecordPoint adds and that Release reads for energy shots.
        trail.enabled = false;
        GameObject glowObject = new("AmmoGlowPath");
        glowObject.transform.SetParent(transform, false);
        glow = glowObject.AddComponent<LineRenderer>();
        glow.useWorldSpace = true; glow.alignment = LineAlignment.View;
        glow.startWidth = trail.startWidth; glow.endWidth = trail.endWidth;
        glow.sharedMaterial = trail.sharedMaterial;
        glow.colorGradient = gradient;
        glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        glow.receiveShadows = false;
        Color glowColor = source.startColor;
        // Set for normal shots whose brightest color channel is below the palette's dark
        // threshold of 0.45; e.g. (0.3, 0.2, 0.1) qualifies, (0.6, 0.2, 0.1) does not.
        bool dim = !energy && Mathf.Max(glowColor.r, Mathf.Max(glowColor.g, glowColor.b)) < AmmoPalette.DarkThreshold;
        if (dim)
        {
            glow.sharedMaterial = AmmoPalette.DarkMaterial();
            // Sorting order 1 draws the glow over the wider edge line, which keeps the default
            // order of 0.
            glow.sortingOrder = 1;
            GameObject edgeObject = new("AmmoMaterialEdge");
            edgeObject.transform.SetParent(transform, false);
            edge = edgeObject.AddComponent<LineRenderer>();
            edge.useWorldSpace = true; edge.alignment = LineAlignment.View;
            // At 1.5 times the glow width on both ends the edge shows as a rim around it;
            // RenderEdge fills its positions and colors.
            edge.startWidth = glow.startWidth * AmmoPalette.EdgeWidthShare;
            edge.endWidth = glow.endWidth * AmmoPalette.EdgeWidthShare;
            edge.sharedMaterial = AmmoPalette.DarkMaterial();
            edge.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            edge.receiveShadows = false;
        }
        if (energy)
        {
            // Energy shots turn the glow line off and draw the mesh below instead; the early
            // return means they never get the lightning line.
            glow.enabled = false;
            GameObject energyObject = new("AmmoEnergyPath");
            energyObject.transform.SetParent(transform, false);
            meshTransform = energyObject.transform;
            mesh = new Mesh { name = "AmmoVariants_energy_path" };
            mesh.MarkDynamic();
            energyObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = energyObject.AddComponent<MeshRenderer>();
            Material lightningMaterial = particles != null
                ? particles.GetComponent<ParticleSystemRenderer>().trailMaterial : null;
            // One material per submesh: index 0 for the core ribbon and index 1 for the lightning
            // strand that RenderEnergy writes.
            meshRenderer.sharedMaterials = Yondu
            ?
            [AmmoPalette.DarkMaterial(), AmmoPalette.DarkMaterial()]
            :
            [
                source.sharedMaterial,
                lightningMaterial != null ? lightningMaterial : source.sharedMaterial
            ];
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            return;
        }
        // Only normal shots reach this point, and they get a lightning line only when the particle
        // system has a trail material.
        if (particles == null)
            return;
        Material material = particles.GetComponent<ParticleSystemRenderer>().trailMaterial;
        if (material == null) return;
        GameObject lightningObject = new("AmmoLightningPath");
        lightningObject.transform.SetParent(transform, false);
        lightning = lightningObject.AddComponent<LineRenderer>();
        lightning.useWorldSpace = true;
        lightning.alignment = LineAlignment.View;
        lightning.startWidth = LightningWidth;
        lightning.endWidth = LightningWidth;
        lightning.sharedMaterial = material;
        lightning.colorGradient = gradient;
        lightning.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lightning.receiveShadows = false;
        // No points until Dissolve fills them, so nothing is drawn at the world origin meanwhile.
        lightning.positionCount = 0;
    }

    /// <summary>
    /// Freezes the path once (began &gt;= 0 blocks repeats) and starts the ending phase. Normal
    /// shots run RenderGold one last time so the captured glow positions and alpha keys match the
    /// moment of release. Energy shots snapshot the hidden source trail instead.
    /// </summary>
    internal void Release()
    {
        if (began >= 0f || trail == null) return;
        if (!energy) RenderGold();
        began = Time.time;
        int count = energy ? trail.positionCount : glow.positionCount;
        points = new Vector3[count]; distances = new float[count];
        if (energy) trail.GetPositions(points);
        else { glow.GetPositions(points); alphas = glow.colorGradient.alphaKeys; }
        // Running length, e.g. points spaced 3 m then 4 m give 0, 3, 7; here it only feeds the
        // length in the log line.
        for (int index = 1; index < count; index++)
            distances[index] = distances[index - 1]
                + Vector3.Distance(points[index - 1], points[index]);
        if (lightning != null)
        {
            // The strand uses the same index-based wobble as the spark layer in RenderEnergy.
            sparks = new Vector3[count];
            for (int index = 0; index < count; index++) sparks[index] = Spark(points[index], index);
        }
        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo($"ammo path released, points {count}, length {(count > 0 ? distances[count - 1] : 0f):F1}, segment aging true, energy {energy}, fade {(Yondu ? 1.5f : energy ? AmmoVisuals.FadeSeconds : AmmoVisuals.TrailHoldSeconds):F1}");
    }

    /// <summary>
    /// Appends a sample stamped with the current time to the parallel lists and to the source
    /// trail.
    /// </summary>
    internal void RecordPoint(Vector3 point)
    {
        if (samples.Count >= AmmoVisuals.MaximumPathPoints)
        {
            int count = samples.Count;
            // Long flights would otherwise overflow the buffers. Thin the
            // samples by half, keep the launch and the current head, and redraw.
            int write = 0;
            // Reads even indices only: with 2048 samples, indices 0, 2, ..., 2046 fill slots 0 to
            // 1023, the last sample goes to slot 1024, and 1025 samples remain before the new
            // point.
            for (int read = 0; read < count; read += 2)
            {
                samples[write] = samples[read];
                times[write] = times[read];
                write++;
            }
            samples[write] = samples[count - 1];
            times[write] = times[count - 1];
            write++;
            samples.RemoveRange(write, count - write);
            times.RemoveRange(write, count - write);
            // Rebuilding the trail keeps its positions in step with samples, because Release reads
            // them for energy shots.
            trail.Clear();
            foreach (Vector3 retained in samples) trail.AddPosition(retained);
        }
        samples.Add(point);
        times.Add(Time.time);
        trail.AddPosition(point);
    }

    /// <summary>
    /// Fade curves by age in seconds: the energy curve holds full alpha for 1 s and then fades over
    /// 2 s; YonduAlpha holds for 2 s and fades over 1.5 s.
    /// </summary>
    internal static float EnergyAlpha(float age) =>
        SegmentAlpha(age, AmmoVisuals.EnergyHoldSeconds, AmmoVisuals.FadeSeconds);
    internal static float YonduAlpha(float age) =>
        SegmentAlpha(age, 2f, 1.5f);

    /// <summary>
    /// Returns 1 until age passes hold, then an inverted smoothstep down to 0 over fade seconds;
    /// e.g. EnergyAlpha(2) gives amount (2 - 1) / 2 = 0.5, smoothstep 0.5 * 0.5 * 2 = 0.5, alpha
    /// 0.5.
    /// </summary>
    private static float SegmentAlpha(float age, float hold, float fade)
    {
        float amount = (float)System.Math.Max(0d, System.Math.Min(1d,
            (age - hold) / fade));
        return 1f - amount * amount * (3f - 2f * amount);
    }

    /// <summary>
    /// Redraws the normal-shot glow from samples of the last 3 seconds (EnergyAlpha's 1 s hold plus
    /// 2 s fade) and turns each point's age into alpha keys spread by distance along the line.
    /// </summary>
    private void RenderGold()
    {
        if (samples.Count < 2) return;
        float lifetime = AmmoVisuals.EnergyHoldSeconds + AmmoVisuals.FadeSeconds;
        int first = 0;
        while (first < samples.Count - 2 && times[first + 1] <= Time.time - lifetime) first++;
        int count = samples.Count - first;
        for (int index = 0; index < count; index++)
        {
            buffer[index] = samples[first + index];
            stamps[index] = times[first + index];
        }
        float cutoff = Time.time - lifetime;
        // Slides the first point toward the second, to where the cutoff falls; e.g. stamps 10 and
        // 11 with cutoff 10.25 move it a quarter of the way and restamp it 10.25. The second test
        // avoids dividing by zero when the stamps are equal.
        if (cutoff > stamps[0] && stamps[1] > stamps[0])
        {
            buffer[0] = Vector3.Lerp(buffer[0], buffer[1],
                Mathf.Clamp01((cutoff - stamps[0]) / (stamps[1] - stamps[0])));
            stamps[0] = Mathf.Min(cutoff, stamps[1]);
        }
        lengths[0] = 0f;
        for (int index = 1; index < count; index++)
            lengths[index] = lengths[index - 1]
                + Vector3.Distance(buffer[index - 1], buffer[index]);
        // A Unity Gradient holds at most eight alpha keys, so the age profile is sampled at eight
        // evenly spaced fractions of the length rather than at each point.
        GradientAlphaKey[] alphas = new GradientAlphaKey[GoldFadeKeys];
        int segment = 1;
        for (int key = 0; key < alphas.Length; key++)
        {
            float fraction = (float)key / (alphas.Length - 1);
            float distance = fraction * lengths[count - 1];
            while (segment < count - 1 && lengths[segment] < distance) segment++;
            float span = lengths[segment] - lengths[segment - 1];
            float stamp = Mathf.Lerp(stamps[segment - 1], stamps[segment],
                span > 0f ? (distance - lengths[segment - 1]) / span : 1f);
            // Alpha is the opacity times the age fade times a taper from 100% at the first kept
            // sample to 75% at the latest; e.g. key 7 at a freshly recorded head gets opacity * 1
            // * 0.75.
            alphas[key] = new(opacity * EnergyAlpha(Time.time - stamp)
                * Mathf.Lerp(1f, 0.75f, fraction), fraction);
        }
        Gradient gradient = glow.colorGradient;
        gradient.SetKeys(trail.colorGradient.colorKeys, alphas);
        glow.colorGradient = gradient;
        glow.positionCount = count;
        glow.SetPositions(buffer);
        RenderEdge(buffer);
    }

    /// <summary>
    /// Colors the edge with the fixed AmmoPalette.EdgeColor and the glow's current alpha keys at
    /// 18%, so the rim fades and dissolves with the glow; lines without an edge are skipped.
    /// </summary>
    private void RenderEdge(Vector3[] positions)
    {
        if (edge == null) return;
        Gradient colors = new();
        colors.SetKeys(
        [
            new GradientColorKey(AmmoPalette.EdgeColor, 0f),
            new GradientColorKey(AmmoPalette.EdgeColor, 1f)
        ], System.Array.ConvertAll(glow.colorGradient.alphaKeys,
            key => new GradientAlphaKey(key.alpha * AmmoPalette.EdgeOpacity, key.time)));
        edge.colorGradient = colors;
        // The count comes from glow, so callers pass either the RenderGold buffer or the Release
        // snapshot, whose size matches it.
        edge.positionCount = glow.positionCount;
        edge.SetPositions(positions);
    }

    /// <summary>
    /// Rebuilds the energy mesh from every sample each frame with no age cutoff; old points simply
    /// reach alpha 0.
    /// </summary>
    private void RenderEnergy()
    {
        if (samples.Count < 2) return;
        vertices.Clear(); colors.Clear(); coreTriangles.Clear(); sparkTriangles.Clear();
        Camera camera = Camera.main;
        Matrix4x4 toLocal = meshTransform.worldToLocalMatrix;
        for (int index = 0; index < samples.Count; index++)
        {
            // Direction of travel taken from the neighbouring samples, one-sided at both ends.
            Vector3 ahead = samples[Mathf.Min(index + 1, samples.Count - 1)]
                - samples[Mathf.Max(index - 1, 0)];
            Vector3 toCamera = camera != null
                ? camera.transform.position - samples[index]
                : Vector3.forward;
            // Widening along the cross product of travel and view keeps the ribbon facing the
            // camera; when the two are parallel the cross is near zero and world up is used
            // instead.
            Vector3 side = Vector3.Cross(ahead, toCamera).normalized;
            if (side.sqrMagnitude < 0.001f) side = Vector3.up;
            float age = Time.time - times[index];
            float alpha = Yondu ? YonduAlpha(age) : EnergyAlpha(age);
            // Each sample adds six vertices: three for the core ribbon (layer 0), then three for
            // the strand (layer 1).
            for (int layer = 0; layer < 2; layer++)
            {
                Vector3 center = layer == 0
                    ? samples[index]
                    : Spark(samples[index], index);
                float halfWidth = (layer == 0 ? EnergyWidth : LightningWidth) * 0.5f;
                Color color = Yondu
                    ? (layer == 0 ? YonduFlight.StreakColor : YonduFlight.RibbonColor)
                    : (layer == 0
                        ? new Color(0.35f, 0.65f, 1f, EnergyOpacity)
                        : new Color(0.45f, 0.75f, 1f, 0.75f));
                color.a *= alpha;
                for (int column = 0; column < 3; column++)
                {
                    Vector3 corner = toLocal.MultiplyPoint3x4(center + side * ((column - 1) * halfWidth));
                    vertices.Add(corner);
                    Color cornerColor = color;
                    // Only the middle column keeps its alpha, so each ribbon fades out toward both
                    // edges.
                    if (column != 1) cornerColor.a = 0f;
                    colors.Add(cornerColor);
                }
                if (index > 0)
                {
                    // First of this layer's three vertices at the previous sample; the same column
                    // at the current sample is 6 further on. Each pass adds a quad between columns
                    // c and c+1, giving two quads per layer per segment.
                    int start = (index - 1) * 6 + layer * 3;
                    var triangles = layer == 0 ? coreTriangles : sparkTriangles;
                    for (int column = 0; column < 2; column++)
                    {
                        triangles.Add(start + column);
                        triangles.Add(start + column + 6);
                        triangles.Add(start + column + 1);
                        triangles.Add(start + column + 1);
                        triangles.Add(start + column + 6);
                        triangles.Add(start + column + 7);
                    }
                }
            }
        }
        mesh.Clear();
        mesh.SetVertices(vertices); mesh.SetColors(colors);
        mesh.subMeshCount = 2;
        // Submesh 0 uses the first material set in Prepare and submesh 1 the second.
        mesh.SetTriangles(coreTriangles, 0); mesh.SetTriangles(sparkTriangles, 1);
        // The vertices move every frame, so the bounds the renderer culls by must be recomputed.
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Lifts a point straight up by a fixed function of its index, so the strand keeps the same
    /// shape from frame to frame; the sum of sines stays within ±1.5 * 0.035 = ±0.0525, and index 0
    /// gets no offset.
    /// </summary>
    private static Vector3 Spark(Vector3 point, int index)
    {
        float sideOffset = (Mathf.Sin(index * 2.39f) + Mathf.Sin(index * 5.71f) * 0.5f)
            * LightningWobble;
        return point + Vector3.up * sideOffset;
    }

    /// <summary>
    /// Fades the released glow starting at the gradient's time-0 end: distance runs from 0 to 2,
    /// and each key fades over one unit once distance passes its time. At fraction 0.25 the key at
    /// time 0 is halved and the key at time 1 is untouched; at 1 all keys are 0.
    /// </summary>
    internal void Dissolve(float fraction)
    {
        if (points == null || points.Length < 2 || alphas == null) return;
        float distance = Mathf.Clamp01(fraction) * 2f;
        GradientAlphaKey[] fade = new GradientAlphaKey[alphas.Length];
        for (int index = 0; index < fade.Length; index++)
        {
            float amount = Mathf.Clamp01(distance - alphas[index].time);
            fade[index] = new(
                alphas[index].alpha * (1f - amount * amount * (3f - 2f * amount)),
                alphas[index].time);
        }
        Gradient gradient = glow.colorGradient;
        gradient.SetKeys(gradient.colorKeys, fade);
        glow.colorGradient = gradient;
        if (lightning != null)
        {
            // Filled from the Release snapshot on each step and given the same fading gradient as
            // the glow.
            lightning.positionCount = sparks.Length;
            lightning.SetPositions(sparks);
            lightning.colorGradient = gradient;
        }
        RenderEdge(points);
    }

    /// <summary>
    /// After Release, energy shots are destroyed once the newest sample is older than its hold plus
    /// fade time (3.5 s for Yondu, 3 s otherwise), which is when its alpha has reached 0.
    /// </summary>
    private void LateUpdate()
    {
        if (trail == null) return;
        if (energy)
        {
            RenderEnergy();
            float life = Yondu ? 2f + 1.5f : AmmoVisuals.EnergyHoldSeconds + AmmoVisuals.FadeSeconds;
            if (began >= 0f && times.Count > 0 && Time.time - times[^1] >= life)
                Destroy(gameObject);
            return;
        }
        // Before Release, normal shots redraw the aging glow every frame.
        if (began >= 0f)
        {
            // One-second dissolve; e.g. 0.5 s in, Dissolve(0.5) has cleared the keys at time 0 and
            // is just starting on those at time 1.
            float elapsed = Time.time - began;
            Dissolve(elapsed);
            if (elapsed >= 1f) Destroy(gameObject);
        }
        else RenderGold();
    }

    /// <summary>
    /// True when the active renderer is seen by any camera; the flight log reports it.
    /// </summary>
    internal bool Visible() => energy
        ? meshRenderer != null && meshRenderer.isVisible
        : glow != null && glow.isVisible;

    private void OnDestroy()
    {
        // A mesh created at runtime is not freed with its GameObject, so it is destroyed here.
        if (mesh != null) Destroy(mesh);
    }
}
