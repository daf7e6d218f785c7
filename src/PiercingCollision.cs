using System;
using System.Collections.Generic;
using UnityEngine;

namespace AmmoVariants;

internal static class PiercingCollision
{
    internal static RaycastHit[] Expand(
        Vector3 origin, Vector3 direction, float distance, int mask,
        RaycastHit[] hits, float radius,
        Func<Collider, bool> isEnemy, Func<Collider, bool> isCreature,
        bool passWorld = false)
    {
        if (radius <= 0f) return hits;

        float limit = distance;
        List<RaycastHit> result = new List<RaycastHit>(hits);
        HashSet<Collider> seen = new HashSet<Collider>();

        foreach (RaycastHit hit in hits)
        {
            seen.Add(hit.collider);
            // World hits of the thin ray limit how far the swept sphere may add enemies.
            if (!passWorld && !isCreature(hit.collider)) limit = Mathf.Min(limit, hit.distance);
        }

        // Enemies touched by the wider sphere but missed by the thin ray are added.
        foreach (RaycastHit sphere in Physics.SphereCastAll(origin, radius, direction, distance, mask))
        {
            if (seen.Contains(sphere.collider) || !isEnemy(sphere.collider)) continue;
            if (sphere.distance >= limit) continue;

            // Keep the enemy only when no world geometry lies between the origin and its contact point.
            Vector3 toward = sphere.point - origin;
            bool hidden = false;
            if (!passWorld)
            {
                foreach (RaycastHit probe in Physics.RaycastAll(origin, toward.normalized, toward.magnitude, mask))
                {
                    if (isCreature(probe.collider)) continue;
                    if (probe.distance < toward.magnitude - 0.001f) { hidden = true; break; }
                }
            }
            if (hidden) continue;

            result.Add(sphere);
            seen.Add(sphere.collider);
        }

        return result.ToArray();
    }
}
