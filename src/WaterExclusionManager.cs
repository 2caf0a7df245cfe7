/*
 * Answers questions about the shared list of dry zones: whether a point is inside one, how low the
 * water is over one, whether a new cube would overlap one, and which one a ray hits. It also
 * checks whether a cube holds usable water by sampling it on a grid. Each sample asks the game's
 * liquid level while the thread-static BypassLiquidPatches flag is set.
 */
using System.Linq;
using UnityEngine;

namespace SpongeMod
{
    internal static class WaterExclusionManager
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag; it is true only inside
        /// GetVanillaLiquidLevel.
        /// </summary>
        [System.ThreadStatic]
        internal static bool BypassLiquidPatches;

        /// <summary>
        /// True when any active zone's full cube, height included, contains the point.
        /// </summary>
        internal static bool IsExcluded(Vector3 point)
        {
            for (int i = SpongeDryZone.Instances.Count - 1; i >= 0; i--)
            {
                SpongeDryZone zone = SpongeDryZone.Instances[i];
                if (zone != null && zone.isActiveAndEnabled && zone.Contains(point)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the lowest bottom among active zones whose footprint covers the point, so
        /// overlapping zones lower water to the deepest one.
        /// </summary>
        internal static bool TryGetLoweredWaterSurface(Vector3 point, out float surfaceY)
        {
            bool found = false;
            surfaceY = 0;
            for (int i = SpongeDryZone.Instances.Count - 1; i >= 0; i--)
            {
                SpongeDryZone zone = SpongeDryZone.Instances[i];
                if (zone == null || !zone.isActiveAndEnabled) continue;

                if (!zone.ContainsFootprint(point)) continue;
                Bounds bounds = zone.Bounds;
                surfaceY = found ? Mathf.Min(surfaceY, bounds.min.y) : bounds.min.y;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Tests an axis-aligned cube of the given side against each zone's world bounds, and needs
        /// more than .01 of overlap on all three axes. A cube spanning x -1 to 1 against a zone
        /// starting at x 0.995 overlaps by only .005, so it does not count.
        /// </summary>
        internal static bool IntersectsExistingZone(Vector3 center, float size)
        {
            float half = size * .5f;
            for (int i = SpongeDryZone.Instances.Count - 1; i >= 0; i--)
            {
                SpongeDryZone zone = SpongeDryZone.Instances[i];
                if (zone == null || !zone.isActiveAndEnabled) continue;
                Bounds bounds = zone.Bounds;
                float overlapWidth = Mathf.Min(center.x + half, bounds.max.x) -
                    Mathf.Max(center.x - half, bounds.min.x);
                float overlapHeight = Mathf.Min(center.y + half, bounds.max.y) -
                    Mathf.Max(center.y - half, bounds.min.y);
                float overlapDepth = Mathf.Min(center.z + half, bounds.max.z) -
                    Mathf.Max(center.z - half, bounds.min.z);
                if (overlapWidth > .01f && overlapHeight > .01f && overlapDepth > .01f)
                    return true;
            }
            return false;
        }

        internal static SpongeDryZone RaycastZone(Ray ray, float maxDistance)
        {
            SpongeDryZone nearest = null;
            // Each hit shrinks the search distance, so later zones must be closer. The result is
            // the nearest hit within maxDistance, or null.
            float nearestDistance = maxDistance;
            foreach (SpongeDryZone zone in SpongeDryZone.Instances)
            {
                if (zone == null || !zone.isActiveAndEnabled) continue;
                if (!zone.Raycast(ray, nearestDistance, out float distance)) continue;
                nearest = zone;
                nearestDistance = distance;
            }
            return nearest;
        }

        internal static float GetVanillaLiquidLevel(Vector3 point)
        {
            try
            {
                BypassLiquidPatches = true;
                return Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
            }
            finally
            {
                // The finally block clears the flag even if the liquid query throws.
                BypassLiquidPatches = false;
            }
        }

        internal static bool CubeContainsAvailableWater(Vector3 center, float size, float yaw = 0)
        {
            // Samples a 7×7×7 grid of 343 points, faces and corners included, with a step of
            // size/6, rotated by yaw. Samples inside existing zones or with a non-finite level are
            // skipped. The first sample at or below the liquid level, plus headroom and .001,
            // returns true.
            float half = size * .5f;
            // Sample the full footprint and vertical extent, not a sparse cross-section.
            for (int ix = 0; ix < 7; ix++)
                for (int iy = 0; iy < 7; iy++)
                    for (int iz = 0; iz < 7; iz++)
                    {
                        Vector3 local = new Vector3(Mathf.Lerp(-half, half, ix / 6f),
                            Mathf.Lerp(-half, half, iy / 6f), Mathf.Lerp(-half, half, iz / 6f));
                        Vector3 sample = center + Quaternion.Euler(0, yaw, 0) * local;
                        if (IsExcluded(sample)) continue;
                        float level = GetVanillaLiquidLevel(sample);
                        if (float.IsNaN(level) || float.IsInfinity(level)) continue;
                        // A negative configured headroom is clamped to zero.
                        float placementHeadroom = Mathf.Max(0f,
                            Plugin.AboveWaterPlacementHeight.Value);
                        if (sample.y <= level + placementHeadroom + .001f) return true;
                    }
            return false;
        }
    }
}
