/*
 * Defines rotated cubic dry zones that register themselves in a shared static list, plus a static
 * helper that lowers water surface meshes over them. Each zone keeps its size and yaw in a
 * networked ZDO and re-reads them about once a second. It calls SpongeWaterVisuals.MarkDirty
 * whenever it is enabled, disabled, destroyed or changes shape. Tick, driven from outside,
 * periodically finds water surface meshes and swaps in runtime copies. When dirty, it rebuilds
 * each copy from the original mesh: it splits triangles near any zone until their edges are short,
 * then pushes vertices over a zone's footprint down to just above that zone's bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpongeMod
{
    /// <summary>
    /// Marks a cube of side Size, centred on the transform and turned only about the vertical axis,
    /// as a dry region for the static helpers in this file and WaterExclusionManager.
    /// </summary>
    internal sealed class SpongeDryZone : MonoBehaviour
    {
        /// <summary>
        /// Shared registry read by every static query. OnEnable adds without duplicates, and
        /// OnDisable and OnDestroy remove. Readers still skip null or inactive entries.
        /// </summary>
        internal static readonly List<SpongeDryZone> Instances = new List<SpongeDryZone>();
        /// <summary>
        /// Size and yaw live in the ZDO so other peers see the same cube.
        /// </summary>
        private const string ZdoSizeKey = "sponge_size";
        private const string ZdoYawKey = "sponge_yaw";
        private ZNetView _nview;
        /// <summary>
        /// Defaults to 1 and is clamped to at least .01 wherever it is set from input.
        /// </summary>
        private float _size = 1f;
        private GameObject _waterMask;
        private GameObject _loweredWater;
        private Mesh _loweredWaterMesh;
        private bool _waterVisualsReady;
        /// <summary>
        /// Time.time of the next ZDO read; starting at 0 makes the first Update sync at once.
        /// </summary>
        private float _nextSync;
        internal float Size { get { return _size; } }
        /// <summary>
        /// World axis-aligned box that encloses the rotated cube; only its x and z grow with yaw.
        /// For size 2 at yaw 0 or 90, the width is 2. At yaw 45 it is 2 * (0.707 + 0.707) ≈ 2.83.
        /// The height stays 2.
        /// </summary>
        internal Bounds Bounds
        {
            get
            {
                float yaw = transform.eulerAngles.y * Mathf.Deg2Rad;
                // Holds only for rotation about Y, which is the form SyncFromZdo writes.
                float footprintWidth = _size * (Mathf.Abs(Mathf.Cos(yaw)) + Mathf.Abs(Mathf.Sin(yaw)));
                return new Bounds(transform.position, new Vector3(footprintWidth, _size, footprintWidth));
            }
        }
        /// <summary>
        /// Moves the point into the zone's local frame, clamps it to the cube, then maps it back to
        /// world space; a point already inside comes back unchanged.
        /// </summary>
        internal Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            Vector3 closest = new Bounds(Vector3.zero, Vector3.one * _size).ClosestPoint(local);
            return transform.position + transform.rotation * closest;
        }

        /// <summary>
        /// Tests only local x and z, so a point at any height above or below the cube counts; water
        /// lowering uses this because it only cares about the footprint.
        /// </summary>
        internal bool ContainsFootprint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            float half = _size * .5f;
            return Mathf.Abs(local.x) <= half && Mathf.Abs(local.z) <= half;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            // The Contains guard keeps the list free of duplicates if OnEnable runs again before a
            // matching removal.
            if (!Instances.Contains(this)) Instances.Add(this);
            SpongeWaterVisuals.MarkDirty();
        }

        private void Start()
        {
            // Syncing first means the size and rotation come from the ZDO before visuals are
            // built.
            SyncFromZdo();
            BuildWaterMask();
            SpongeWaterVisuals.MarkDirty();
        }

        private void Update()
        {
            // Throttles ZDO reads to once per second of game time.
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + 1.0f;
            float oldSize = _size;
            Quaternion oldRotation = transform.rotation;
            SyncFromZdo();
            // Rebuilding the water mesh is costly, so it is requested only when the size changed
            // or the rotation moved more than 0.01 degrees.
            if (!Mathf.Approximately(oldSize, _size) ||
                Quaternion.Angle(oldRotation, transform.rotation) > .01f)
            {
                ApplyMaskScale();
                SpongeWaterVisuals.MarkDirty();
            }
        }

        private void OnDisable()
        {
            Instances.Remove(this);
            SpongeWaterVisuals.MarkDirty();
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            if (_loweredWaterMesh != null) Destroy(_loweredWaterMesh);
            SpongeWaterVisuals.MarkDirty();
        }

        /// <summary>
        /// Clamps the size and claims ownership of the network view. It then writes the size and
        /// current yaw into the ZDO so every peer starts from the same cube.
        /// </summary>
        internal void Initialize(float size)
        {
            _size = Mathf.Max(.01f, size);
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid())
            {
                _nview.ClaimOwnership();
                _nview.GetZDO().Set(ZdoSizeKey, _size);
                _nview.GetZDO().Set(ZdoYawKey, transform.eulerAngles.y);
            }
            ApplyMaskScale();
            SpongeWaterVisuals.MarkDirty();
        }

        private void SyncFromZdo()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;

            // The peer that owns the zone overwrites the stored size with the configured value on
            // every sync. Others read the ZDO and use the configured value only when the key is
            // absent.
            float configuredSize = Mathf.Max(.01f, Plugin.AbsorptionSize.Value);
            if (_nview.IsOwner())
            {
                _nview.GetZDO().Set(ZdoSizeKey, configuredSize);
            }

            _size = Mathf.Max(.01f, _nview.GetZDO().GetFloat(ZdoSizeKey, configuredSize));
            // Rotation becomes a pure yaw from the ZDO, falling back to the current yaw, and pitch
            // and roll are reset to zero.
            transform.rotation = Quaternion.Euler(0,
                _nview.GetZDO().GetFloat(ZdoYawKey, transform.eulerAngles.y), 0);
        }

        private void BuildWaterMask()
        {
            _waterVisualsReady = false;
            SpongeWaterVisuals.MarkDirty();
            RefreshWaterVisuals();
        }

        private void ApplyMaskScale()
        {
            _waterVisualsReady = false;
            RefreshWaterVisuals();
        }

        internal void RefreshWaterVisuals()
        {
            _waterVisualsReady = true;
        }

        /// <summary>
        /// Full 3D test, unlike ContainsFootprint, so a point above or below the cube is outside.
        /// </summary>
        internal bool Contains(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            return new Bounds(Vector3.zero, Vector3.one * _size).Contains(local);
        }

        /// <summary>
        /// Casts against the cube in local space. Rotation keeps lengths, so the local hit distance
        /// is also the world distance along the ray. Hits beyond maxDistance are rejected.
        /// </summary>
        internal bool Raycast(Ray ray, float maxDistance, out float distance)
        {
            distance = 0;
            Quaternion inverseRotation = Quaternion.Inverse(transform.rotation);
            Ray localRay = new Ray(inverseRotation * (ray.origin - transform.position),
                inverseRotation * ray.direction);
            if (!new Bounds(Vector3.zero, Vector3.one * _size).IntersectRay(
                    localRay, out float localDistance) || localDistance > maxDistance)
                return false;
            distance = localDistance;
            return true;
        }

        /// <summary>
        /// Claims ownership before ZNetScene.Destroy removes the networked object, and falls back
        /// to a plain local Destroy when no ZNetScene exists.
        /// </summary>
        internal void DestroyNetworked()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid()) _nview.ClaimOwnership();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    /// <summary>
    /// Owns runtime copies of water surface meshes and reshapes them so the surface sinks over dry
    /// zones.
    /// </summary>
    internal static class SpongeWaterVisuals
    {
        /// <summary>
        /// Per surface: the filter, the mesh it originally had, which is never edited and feeds
        /// every rebuild, the runtime mesh now on the filter, and that mesh's unlowered vertices.
        /// </summary>
        private sealed class SurfaceState
        {
            internal MeshFilter Filter;
            internal Mesh OriginalMesh;
            internal Mesh RuntimeMesh;
            internal Vector3[] OriginalVertices;
        }

        /// <summary>
        /// Keyed by MeshFilter instance ID so each filter is wrapped only once.
        /// </summary>
        private static readonly Dictionary<int, SurfaceState> Surfaces =
            new Dictionary<int, SurfaceState>();
        /// <summary>
        /// Starts true so the first Tick always builds the meshes.
        /// </summary>
        private static bool _dirty = true;
        private static bool _initialized;
        private static float _nextDiscovery;

        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// The first call scans at once. After that, a rescan runs every two unscaled seconds, so
        /// it continues when the time scale is zero. Any new surface or MarkDirty call triggers a
        /// full rebuild of all tracked surfaces.
        /// </summary>
        internal static void Tick()
        {
            if (!_initialized)
            {
                _initialized = true;
                TrackWaterSurfaces();
                _dirty = true;
            }

            if (Time.unscaledTime >= _nextDiscovery)
            {
                _nextDiscovery = Time.unscaledTime + 2f;
                if (TrackWaterSurfaces()) _dirty = true;
            }

            if (!_dirty) return;
            _dirty = false;
            bool newSurfacesFound = TrackWaterSurfaces();
            ApplyDeformation();
            Plugin.Log?.LogDebug($"Sponge water deformation rebuilt (newSurface={newSurfacesFound}, " +
                $"zones={SpongeDryZone.Instances.Count}).");
        }

        /// <summary>
        /// Returns true only when at least one new surface was wrapped. Unreadable meshes are never
        /// added, so their warning repeats on every scan.
        /// </summary>
        private static bool TrackWaterSurfaces()
        {
            bool found = false;
            WaterVolume[] volumes = UnityEngine.Object.FindObjectsOfType<WaterVolume>();
            foreach (WaterVolume volume in volumes)
            {
                if (volume == null || volume.m_waterSurface == null) continue;

                MeshRenderer renderer = volume.m_waterSurface;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                int id = filter.GetInstanceID();
                if (Surfaces.ContainsKey(id)) continue;

                Mesh source = filter.sharedMesh;
                if (!source.isReadable)
                {
                    Plugin.Log?.LogWarning(
                        $"Water surface mesh '{source.name}' is not CPU-readable; cannot deform it.");
                    continue;
                }

                // A copy goes on the filter so later edits never touch the shared source mesh
                // asset.
                Mesh runtimeMesh = UnityEngine.Object.Instantiate(source);
                runtimeMesh.name = source.name + "_SpongeRuntime";
                filter.sharedMesh = runtimeMesh;

                Surfaces[id] = new SurfaceState
                {
                    Filter = filter,
                    OriginalMesh = source,
                    RuntimeMesh = runtimeMesh,
                    OriginalVertices = runtimeMesh.vertices
                };
                found = true;

                Plugin.Log?.LogInfo($"Tracking actual WaterVolume.m_waterSurface mesh '{source.name}': " +
                    $"sourceVertices={source.vertexCount}, runtimeVertices={runtimeMesh.vertexCount}.");
            }
            return found;
        }

        // Evaluate the zone list once, not once per visited triangle.
        private struct RefinementContext
        {
            public Dictionary<ulong, int> midpoints;
            public List<Vector3> vertices;
            public bool hasNormals;
            public List<Vector3> normals;
            public bool hasTangents;
            public List<Vector4> tangents;
            public bool hasColors;
            public List<Color> colors;
            public List<Vector4>[] uv;
            public int originalCount;
            public Transform transform;
            public SpongeDryZone[] worldZones;
        }

        /// <summary>
        /// Builds a new mesh from source, which is left untouched. Triangles near any active zone
        /// are split until their world-space edges fit that zone's threshold.
        /// </summary>
        private static Mesh RefineNearZones(Mesh source, Transform transform)
        {
            RefinementContext state = new RefinementContext();
            state.transform = transform;

            // Retain every available vertex attribute. Missing normal/tangent/
            // color/UV inputs remain empty, and their midpoints are consistently absent.
            state.vertices = new List<Vector3>(source.vertices);
            state.normals = new List<Vector3>(source.normals);
            state.tangents = new List<Vector4>(source.tangents);
            state.colors = new List<Color>(source.colors);
            // An attribute is carried over only when it has one entry per vertex. For example, a
            // mesh with no normals gives an empty list and hasNormals false.
            state.hasNormals = state.normals.Count == state.vertices.Count;
            state.hasTangents = state.tangents.Count == state.vertices.Count;
            state.hasColors = state.colors.Count == state.vertices.Count;
            state.uv = new List<Vector4>[8];
            for (int channel = 0; channel < 8; channel++)
            {
                state.uv[channel] = new List<Vector4>();
                source.GetUVs(channel, state.uv[channel]);
            }
            state.originalCount = state.vertices.Count;
            state.midpoints = new Dictionary<ulong, int>();
            // Snapshot of active zones, taken once so Subdivide does not filter the list per
            // triangle.
            state.worldZones = SpongeDryZone.Instances
                .Where(z => z != null && z.isActiveAndEnabled).ToArray();

            var output = new List<int>[source.subMeshCount];
            for (int sub = 0; sub < output.Length; sub++)
            {
                output[sub] = new List<int>();
                int[] indices = source.GetTriangles(sub);
                // The i + 2 bound ignores a trailing incomplete triangle.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    Subdivide(indices[i], indices[i + 1], indices[i + 2], 0, output[sub], ref state);
            }

            Mesh refined = new Mesh { name = source.name + "_SpongeRefined" };
            // More than 65535 vertices cannot be addressed with 16-bit indices.
            if (state.vertices.Count > 65535)
                refined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            refined.SetVertices(state.vertices);
            if (state.hasNormals) refined.SetNormals(state.normals);
            if (state.hasTangents) refined.SetTangents(state.tangents);
            if (state.hasColors) refined.SetColors(state.colors);
            for (int channel = 0; channel < 8; channel++)
                if (state.uv[channel].Count == state.vertices.Count)
                    refined.SetUVs(channel, state.uv[channel]);
            refined.subMeshCount = output.Length;
            // Bounds are not computed per submesh here; RecalculateBounds runs once after all
            // triangles are set.
            for (int sub = 0; sub < output.Length; sub++)
                refined.SetTriangles(output[sub], sub, false);
            refined.RecalculateBounds();
            return refined;
        }

        private static int EdgeMidpoint(int a, int b, ref RefinementContext state)
        {
            // Packs the smaller index into the high 32 bits and the larger into the low bits, so
            // edge (9,5) and edge (5,9) share the key 5<<32|9. Adjacent triangles then reuse one
            // midpoint vertex, which keeps the split surface free of cracks.
            ulong key = ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
            if (state.midpoints.TryGetValue(key, out int existing)) return existing;
            int index = state.vertices.Count;
            state.vertices.Add((state.vertices[a] + state.vertices[b]) * .5f);
            // Averaged normals are renormalised; tangents are averaged as they are, w included.
            if (state.hasNormals) state.normals.Add((state.normals[a] + state.normals[b]).normalized);
            if (state.hasTangents) state.tangents.Add((state.tangents[a] + state.tangents[b]) * .5f);
            if (state.hasColors) state.colors.Add((state.colors[a] + state.colors[b]) * .5f);
            // A UV channel grows only if it covered the original vertices and has kept one entry
            // per vertex so far (Count == index). An empty channel stays empty.
            for (int channel = 0; channel < 8; channel++)
                if (state.uv[channel].Count >= state.originalCount &&
                    state.uv[channel].Count == index)
                    state.uv[channel].Add((state.uv[channel][a] + state.uv[channel][b]) * .5f);
            state.midpoints[key] = index;
            return index;
        }

        /// <summary>
        /// Recursive longest-edge bisection, measured in world space through the filter's
        /// transform.
        /// </summary>
        private static void Subdivide(int a, int b, int c, int depth, List<int> output,
            ref RefinementContext state)
        {
            Vector3 va = state.transform.TransformPoint(state.vertices[a]);
            Vector3 vb = state.transform.TransformPoint(state.vertices[b]);
            Vector3 vc = state.transform.TransformPoint(state.vertices[c]);
            // Stays infinite when no zone is near, so the triangle is emitted unsplit.
            float threshold = float.PositiveInfinity;
            foreach (SpongeDryZone zone in state.worldZones)
            {
                Bounds bounds = zone.Bounds;
                float half = zone.Size * .5f;
                // A zone counts as near when the triangle's x/z range overlaps the zone's world
                // bounds widened by half the zone size on each side. For size 3, the bounds grow
                // by 1.5 in every horizontal direction.
                if (Mathf.Max(va.x, Mathf.Max(vb.x, vc.x)) < bounds.min.x - half ||
                    Mathf.Min(va.x, Mathf.Min(vb.x, vc.x)) > bounds.max.x + half ||
                    Mathf.Max(va.z, Mathf.Max(vb.z, vc.z)) < bounds.min.z - half ||
                    Mathf.Min(va.z, Mathf.Min(vb.z, vc.z)) > bounds.max.z + half)
                    continue;
                // The target edge length is a third of the size, but at least .05, taking the
                // smallest over the near zones. Size 3 gives 1, and size 0.1 gives .05.
                threshold = Mathf.Min(threshold, Mathf.Max(.05f, zone.Size / 3f));
            }

            float e0 = (va - vb).sqrMagnitude;
            float e1 = (vb - vc).sqrMagnitude;
            float e2 = (vc - va).sqrMagnitude;
            // Recursion stops at depth 14, at a 50000-vertex budget, or once the longest edge fits
            // the threshold; comparing squared lengths avoids square roots.
            if (depth >= 14 || state.vertices.Count >= 50000 ||
                Mathf.Max(e0, Mathf.Max(e1, e2)) <= threshold * threshold)
            {
                output.Add(a); output.Add(b); output.Add(c);
            }
            else if (e0 >= e1 && e0 >= e2)
            {
                int ab = EdgeMidpoint(a, b, ref state);
                Subdivide(a, ab, c, depth + 1, output, ref state);
                Subdivide(ab, b, c, depth + 1, output, ref state);
            }
            else if (e1 >= e2)
            {
                int bc = EdgeMidpoint(b, c, ref state);
                Subdivide(a, b, bc, depth + 1, output, ref state);
                Subdivide(a, bc, c, depth + 1, output, ref state);
            }
            else
            {
                int ca = EdgeMidpoint(c, a, ref state);
                Subdivide(a, b, ca, depth + 1, output, ref state);
                Subdivide(ca, b, c, depth + 1, output, ref state);
            }
        }

        /// <summary>
        /// Rebuilds every surface from its original mesh so earlier subdivision and lowering never
        /// pile up. Surfaces whose filter or runtime mesh is gone are removed after the loop,
        /// because the dictionary cannot change during enumeration.
        /// </summary>
        private static void ApplyDeformation()
        {
            List<int> invalid = null;
            foreach (var pair in Surfaces)
            {
                SurfaceState state = pair.Value;
                if (state.Filter == null || state.RuntimeMesh == null)
                {
                    // The runtime copy outlives its unloaded filter, so it is freed here.
                    UnityEngine.Object.Destroy(state.RuntimeMesh);
                    (invalid ?? (invalid = new List<int>())).Add(pair.Key);
                    continue;
                }

                Mesh refined = RefineNearZones(state.OriginalMesh, state.Filter.transform);
                // The previous runtime mesh is destroyed before the new one replaces it on the
                // filter.
                UnityEngine.Object.Destroy(state.RuntimeMesh);
                state.RuntimeMesh = refined;
                state.Filter.sharedMesh = refined;
                state.OriginalVertices = refined.vertices;

                // Lowering works on a copy, so OriginalVertices keeps the refined but unlowered
                // positions.
                Vector3[] adjusted = (Vector3[])state.OriginalVertices.Clone();
                Transform transform = state.Filter.transform;
                for (int i = 0; i < adjusted.Length; i++)
                {
                    Vector3 world = transform.TransformPoint(state.OriginalVertices[i]);
                    if (!TryGetDryBottom(world, out float y)) continue;
                    // Vertices are only lowered, never raised. With a zone bottom at 7, a vertex
                    // at y 10 moves to 7.02, while one at 5 stays put.
                    world.y = Mathf.Min(world.y, y + 0.02f);
                    adjusted[i] = transform.InverseTransformPoint(world);
                }
                state.RuntimeMesh.vertices = adjusted;
                state.RuntimeMesh.RecalculateBounds();
            }
            if (invalid != null)
                foreach (int id in invalid) Surfaces.Remove(id);
        }

        /// <summary>
        /// Finds the lowest bottom among active zones whose footprint contains the point, and
        /// returns false when none does.
        /// </summary>
        private static bool TryGetDryBottom(Vector3 worldPoint, out float bottomY)
        {
            bool found = false;
            bottomY = 0;
            for (int i = SpongeDryZone.Instances.Count - 1; i >= 0; i--)
            {
                SpongeDryZone zone = SpongeDryZone.Instances[i];
                if (zone == null || !zone.isActiveAndEnabled) continue;

                if (!zone.ContainsFootprint(worldPoint)) continue;
                Bounds bounds = zone.Bounds;
                bottomY = found ? Mathf.Min(bottomY, bounds.min.y) : bounds.min.y;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Picks the water surface whose renderer bounds are nearest in horizontal squared
        /// distance, which is 0 when the point is over the bounds. It returns null when no volume
        /// has a surface.
        /// </summary>
        internal static MeshRenderer FindNearestWaterSurface(Vector3 point)
        {
            WaterVolume[] volumes = UnityEngine.Object.FindObjectsOfType<WaterVolume>();
            MeshRenderer nearest = null;
            float nearestDistance = float.PositiveInfinity;
            foreach (WaterVolume volume in volumes)
            {
                if (volume == null || volume.m_waterSurface == null) continue;
                MeshRenderer renderer = volume.m_waterSurface;
                Bounds bounds = renderer.bounds;
                float dx = point.x < bounds.min.x ? bounds.min.x - point.x :
                    point.x > bounds.max.x ? point.x - bounds.max.x : 0;
                float dz = point.z < bounds.min.z ? bounds.min.z - point.z :
                    point.z > bounds.max.z ? point.z - bounds.max.z : 0;
                float distance = dx * dx + dz * dz;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = renderer;
                }
            }
            return nearest;
        }
    }
}
