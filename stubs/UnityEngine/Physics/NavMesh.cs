// Stand-in for UnityEngine.AI, Unity's navigation (NavMesh, builder, agent, obstacle).
// A built NavMesh keeps its sources: SamplePosition snaps to the ground of the colliders that
// went into the build (a ray down), with the area of the modifier boxes it lies in; paths and
// agents go in a straight line.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Mimics Unity's navigation API: each NavMeshData added gets an id in the loaded table, and
    /// SamplePosition probes every loaded entry by casting rays through the physics world onto that
    /// entry's recorded colliders, filtering hits by slope and by modifier-box area.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }
    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        internal void Set(Vector3[] c, NavMeshPathStatus s) { points = c; status = s; }
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, points.Length);
            Array.Copy(points, results, n);
            return n;
        }
    }

    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup { }

    public sealed class NavMeshData : Object
    {
        internal NavMeshBuildSettings settings;
        internal Bounds bounds;
        internal HashSet<Collider> ground = new HashSet<Collider>();
        internal List<(Matrix4x4 inv, Matrix4x4 m, Vector3 half, int area)> modifiers = new List<(Matrix4x4, Matrix4x4, Vector3, int)>();
        internal Vector3 position;
        internal Quaternion rotation = Quaternion.identity;

        internal void Take(NavMeshBuildSettings s, List<NavMeshBuildSource> src, Bounds b)
        {
            settings = s;
            bounds = b;
            ground.Clear(); modifiers.Clear();
            if (src == null) return;
            foreach (var x in src)
            {
                if (x.shape == NavMeshBuildSourceShape.ModifierBox)
                {
                    var m = x.transform;
                    modifiers.Add((m.inverse, m, x.size * 0.5f, x.area));
                }
                else if (x.component is Collider c) ground.Add(c);
            }
        }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        internal int id;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> loaded = new Dictionary<int, NavMeshData>();
        static int nextId = 1;
        static readonly float[] costs = Costs();
        static float[] Costs() { var c = new float[32]; for (int i = 0; i < 32; i++) c[i] = 1f; return c; }

        /// <summary>
        /// The cost is stored, but nothing in this file reads it, whereas Unity uses area costs to
        /// weight its path search.
        /// </summary>
        public static void SetAreaCost(int areaIndex, float cost) { if ((uint)areaIndex < 32) costs[areaIndex] = cost; }
        // Unity's defaults for the humanoid agent type.
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f,
            minRegionArea = 2f, voxelSize = 0.1666667f, tileSize = 256,
        };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) throw new ArgumentNullException(nameof(navMeshData));
            int id = nextId++;
            loaded[id] = navMeshData;
            return new NavMeshDataInstance { data = navMeshData, id = id };
        }
        // The nearest point of the NavMesh within maxDistance whose area is in the mask: the
        // ground straight under (or over) the point, else the ground of the nearest modifier box
        // of a wanted area. False when no NavMesh is loaded there, as in Unity.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
            bool found = false;
            float best = maxDistance;
            foreach (var data in loaded.Values)
            {
                if (Probe(data, sourcePosition, sourcePosition, maxDistance, areaMask, ref best, ref hit)) found = true;
                foreach (var mod in data.modifiers)
                {
                    if ((areaMask & (1 << mod.area)) == 0 || mod.area == 1) continue;
                    var l = mod.inv.MultiplyPoint3x4(sourcePosition);
                    var cl = new Vector3(Mathf.Clamp(l.x, -mod.half.x, mod.half.x), Mathf.Clamp(l.y, -mod.half.y, mod.half.y), Mathf.Clamp(l.z, -mod.half.z, mod.half.z));
                    var at = mod.m.MultiplyPoint3x4(cl);
                    if ((at - sourcePosition).sqrMagnitude > best * best || cl == l) continue;
                    if (Probe(data, sourcePosition, new Vector3(at.x, sourcePosition.y, at.z), maxDistance, areaMask, ref best, ref hit)) found = true;
                }
            }
            return found;
        }

        static readonly List<RaycastHit> rays = new List<RaycastHit>();
        static bool Probe(NavMeshData data, Vector3 source, Vector3 at, float maxDistance, int areaMask, ref float best, ref NavMeshHit hit)
        {
            var b = data.bounds;
            var local = Quaternion.Inverse(data.rotation) * (at - data.position);
            if (local.x < b.min.x - maxDistance || local.x > b.max.x + maxDistance || local.z < b.min.z - maxDistance || local.z > b.max.z + maxDistance) return false;
            float reach = Mathf.Max(0.01f, maxDistance);
            rays.Clear();
            PhysicsWorld.RaycastAll(at + Vector3.up * reach, Vector3.down, reach * 2f, -1, QueryTriggerInteraction.Ignore, rays);
            float cosSlope = Mathf.Cos(Mathf.Clamp(data.settings.agentSlope, 0f, 89f) * Mathf.Deg2Rad) - 1e-3f;
            bool found = false;
            foreach (var r in rays)
            {
                if (!data.ground.Contains(r.collider) || r.normal.y < cosSlope) continue;
                float d = (r.point - source).magnitude;
                if (d > best) continue;
                int area = AreaAt(data, r.point);
                if (area == 1 || (areaMask & (1 << area)) == 0) continue;
                best = d; found = true;
                hit = new NavMeshHit { position = r.point, normal = r.normal, distance = d, hit = true };
            }
            return found;
        }

        // The highest area of the modifier boxes a point lies in, 0 (walkable) when none.
        static int AreaAt(NavMeshData data, Vector3 p)
        {
            int area = 0;
            foreach (var mod in data.modifiers)
            {
                var l = mod.inv.MultiplyPoint3x4(p);
                if (Mathf.Abs(l.x) <= mod.half.x && Mathf.Abs(l.y) <= mod.half.y && Mathf.Abs(l.z) <= mod.half.z && mod.area > area) area = mod.area;
            }
            return area;
        }

        // A straight path from source to target when a NavMesh is loaded.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (loaded.Count == 0) { path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid); return false; }
            // Unlike Unity, which searches the baked mesh and can report a partial or invalid
            // path, this stub ignores areaMask and gives a two-corner straight path marked
            // complete whenever any NavMesh data is loaded.
            path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
            return true;
        }
    }

    public static class NavMeshBuilder
    {
        // The colliders of the layers in the mask that touch the bounds, as build sources.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            results.Clear();
            var found = new List<Collider>();
            // The geometry and markups arguments are ignored here: colliders are collected even
            // for RenderMeshes, where Unity gathers render meshes, and markups cannot change areas
            // or leave objects out as they do in Unity.
            PhysicsWorld.InBox(includedWorldBounds.min, includedWorldBounds.max, includedLayerMask, found);
            foreach (var c in found)
            {
                if (c.isTrigger || c is WheelCollider) continue;
                var b = c.shape.WorldBounds();
                var src = new NavMeshBuildSource { area = defaultArea, component = c, transform = c.transform.localToWorldMatrix };
                switch (c)
                {
                    case BoxCollider bc: src.shape = NavMeshBuildSourceShape.Box; src.size = bc.size; src.transform = src.transform * Matrix4x4.Translate(bc.center); break;
                    case SphereCollider sc: src.shape = NavMeshBuildSourceShape.Sphere; src.size = Vector3.one * sc.radius * 2f; src.transform = src.transform * Matrix4x4.Translate(sc.center); break;
                    case CapsuleCollider cc: src.shape = NavMeshBuildSourceShape.Capsule; src.size = new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f); src.transform = src.transform * Matrix4x4.Translate(cc.center); break;
                    case MeshCollider _: src.shape = NavMeshBuildSourceShape.Mesh; break;
                    default: src.shape = NavMeshBuildSourceShape.Box; src.size = b.size; src.transform = Matrix4x4.Translate(b.center); break;
                }
                results.Add(src);
            }
        }
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { position = position, rotation = rotation, name = "NavMeshData" };
            data.Take(buildSettings, sources, localBounds);
            return data;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
    }

    // The game only switches agents off (a soldier's body is driven by its own code).
    public class NavMeshAgent : Behaviour { }
}
