// Stand-in for UnityEngine.AI and Unity.AI.Navigation (Unity engine, AI Navigation package): a plain navmesh made of the
// walkable tops of level colliders, paths round the walls on a plain grid, and agents that walk straight to their destination.
using System;
using System.Collections.Generic;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; }

    public class NavMeshData : Object
    {
        internal readonly List<Bounds> tops = new List<Bounds>();   // flat walkable rectangles, in the surface's frame
        internal NavMeshSurface owner;                                 // copies of a gone surface's data drop out too
    }

    public struct NavMeshDataInstance
    {
        internal NavMesh.Area area;
        public bool valid => area != null && NavMesh.areas.Contains(area);
        public void Remove() => NavMesh.areas.Remove(area);
    }

    public sealed class NavMeshPath { public Vector3[] corners { get; internal set; } = new Vector3[0]; }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal const float OnMesh = 0.6f;   // how far a point may be from a walkable top and still count as on it
        // Level geometry is whatever is not on the game's own layers (2 and 8-13: players, relics, monsters,
        // ghosts, view model), as the game's Layers.Env mask says.
        internal const int EnvLayers = ~((1 << 2) | (0x3F << 8));
        internal class Area { public NavMeshData data; public readonly List<Bounds> tops = new List<Bounds>(); }
        internal static readonly List<Area> areas = new List<Area>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            if (!navMeshData) return default;
            var a = new Area { data = navMeshData };
            foreach (var b in navMeshData.tops) a.tops.Add(Place(b, rotation, position));
            areas.Add(a);
            return new NavMeshDataInstance { area = a };
        }

        // A flat rectangle turned (about y) by r and moved by p.
        internal static Bounds Place(Bounds b, Quaternion r, Vector3 p)
        {
            Vector3 ax = r * Vector3.right, az = r * Vector3.forward, e = b.extents;
            return new Bounds(p + r * b.center, new Vector3(MathF.Abs(ax.x) * e.x + MathF.Abs(az.x) * e.z, 0, MathF.Abs(ax.z) * e.x + MathF.Abs(az.z) * e.z) * 2f);
        }

        static List<Area> Live()
        {
            areas.RemoveAll(a => !a.data || ((object)a.data.owner != null && !a.data.owner));
            return areas;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            foreach (var a in Live())
                foreach (var b in a.tops)
                {
                    var q = new Vector3(Mathf.Clamp(sourcePosition.x, b.center.x - b.extents.x, b.center.x + b.extents.x), b.center.y,
                        Mathf.Clamp(sourcePosition.z, b.center.z - b.extents.z, b.center.z + b.extents.z));
                    float d = Vector3.Distance(sourcePosition, q);
                    if (d <= maxDistance && d < hit.distance) { hit.position = q; hit.distance = d; hit.hit = true; }
                }
            return hit.hit;
        }

        // The highest top right under p between p.y - down and p.y + up (agents climb steps this way).
        internal static bool Ground(Vector3 p, float up, float down, out float y)
        {
            y = float.NegativeInfinity;
            foreach (var a in Live())
                foreach (var b in a.tops)
                    if (MathF.Abs(p.x - b.center.x) <= b.extents.x && MathF.Abs(p.z - b.center.z) <= b.extents.z
                        && b.center.y <= p.y + up && b.center.y >= p.y - down && b.center.y > y) y = b.center.y;
            return y > float.NegativeInfinity;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(sourcePosition, out var a, OnMesh, areaMask) & SamplePosition(targetPosition, out var b, OnMesh, areaMask);
            path.corners = ok ? Route(a.position, b.position, 12f) ?? Route(a.position, b.position, 60f) ?? new[] { a.position, b.position } : new Vector3[0];
            return ok;
        }

        // A plain way round the walls on one floor (so what a walker carries goes through the doorways): a cheapest-way
        // search over 0.5 m cells that keep 0.5 m from level colliders between knee and head height (dearer the nearer
        // a wall, so it keeps to the middle of a doorway), within a margin round the ends; then the corners where a
        // line keeping a metre from the walls breaks. Null (a straight path) when the line is clear, the ends are on
        // different floors or no way is found.
        static Vector3[] Route(Vector3 a, Vector3 b, float margin)
        {
            const float Cell = 0.5f;
            if (MathF.Abs(a.y - b.y) > 0.6f) return null;
            float lo = MathF.Min(a.y, b.y) + 0.3f, hi = MathF.Max(a.y, b.y) + 1.8f;
            float x0 = MathF.Min(a.x, b.x) - margin, z0 = MathF.Min(a.z, b.z) - margin;
            int nx = (int)((MathF.Abs(a.x - b.x) + 2 * margin) / Cell) + 1, nz = (int)((MathF.Abs(a.z - b.z) + 2 * margin) / Cell) + 1;
            var walls = new List<(Vector3 min, Vector3 max)>();
            foreach (var c in Physics.colliders)
            {
                if (!c.Live || c.isTrigger || (EnvLayers & (1 << c.gameObject.layer)) == 0) continue;
                var w = (min: Physics.Min(c.bounds), max: Physics.Max(c.bounds));
                if (w.max.y > lo && w.min.y < hi && w.max.x > x0 - 1 && w.min.x < x0 + nx * Cell + 1
                    && w.max.z > z0 - 1 && w.min.z < z0 + nz * Cell + 1) walls.Add(w);
            }
            // Within a metre of either end the walls may come closer (a walker starts and stops at walls too).
            bool Free(float x, float z, float room)
            {
                if (!Ground(new Vector3(x, a.y, z), 0.6f, 0.6f, out _)) return false;
                float r = (x - a.x) * (x - a.x) + (z - a.z) * (z - a.z) < 1 || (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z) < 1 ? 0.15f : room;
                foreach (var w in walls)
                    if (x + r > w.min.x && x - r < w.max.x && z + r > w.min.z && z - r < w.max.z) return false;
                return true;
            }
            bool Sight(Vector3 p, Vector3 q)
            {
                int n = (int)(Vector3.Distance(p, q) / 0.25f) + 1;
                for (int i = 0; i <= n; i++) { var m = Vector3.Lerp(p, q, i / (float)n); if (!Free(m.x, m.z, 2f)) return false; }
                return true;
            }
            if (Sight(a, b)) return null;
            int Idx(Vector3 p) => Math.Clamp((int)MathF.Round((p.x - x0) / Cell), 0, nx - 1) * nz + Math.Clamp((int)MathF.Round((p.z - z0) / Cell), 0, nz - 1);
            Vector3 At(int i) => new Vector3(x0 + i / nz * Cell, a.y, z0 + i % nz * Cell);
            int start = Idx(a), goal = Idx(b);
            // Cells from the nearest blocked one (up to 6), by a flood from the blocked cells.
            var near = new int[nx * nz];
            var flood = new Queue<int>();
            for (int i = 0; i < near.Length; i++)
            {
                bool ok = Free(x0 + i / nz * Cell, z0 + i % nz * Cell, 0.5f);
                near[i] = ok ? 6 : 0;
                if (!ok) flood.Enqueue(i);
            }
            while (flood.Count > 0)
            {
                int i = flood.Dequeue();
                foreach (int j in new[] { i - nz, i + nz, (i % nz) > 0 ? i - 1 : -1, (i % nz) < nz - 1 ? i + 1 : -1 })
                    if (j >= 0 && j < near.Length && near[j] > near[i] + 1) { near[j] = near[i] + 1; flood.Enqueue(j); }
            }
            var cost = new float[nx * nz]; Array.Fill(cost, float.MaxValue); cost[start] = 0;
            var from = new int[nx * nz]; Array.Fill(from, -1); from[start] = start;
            var open = new PriorityQueue<int, float>(); open.Enqueue(start, 0);
            while (open.TryDequeue(out int i, out float ci))
            {
                if (i == goal) break;
                if (ci > cost[i]) continue;
                int ix = i / nz, iz = i % nz;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        int jx = ix + dx, jz = iz + dz, j = jx * nz + jz;
                        if ((dx == 0 && dz == 0) || jx < 0 || jz < 0 || jx >= nx || jz >= nz) continue;
                        if (j != goal && near[j] == 0 || dx != 0 && dz != 0 && (near[jx * nz + iz] == 0 || near[ix * nz + jz] == 0)) continue;
                        float cj = ci + (dx != 0 && dz != 0 ? 1.41f : 1f) * (1 + (6 - near[j]) * 0.75f);
                        if (cj < cost[j]) { cost[j] = cj; from[j] = i; open.Enqueue(j, cj); }
                    }
            }
            if (from[goal] < 0) return null;
            var cells = new List<Vector3> { b };
            for (int i = from[goal]; i != start; i = from[i]) cells.Add(At(i));
            cells.Add(a); cells.Reverse();
            var corners = new List<Vector3> { a };
            for (int k = 1; k < cells.Count; k++)
                if (k == cells.Count - 1 || !Sight(corners[corners.Count - 1], cells[k + 1])) corners.Add(cells[k]);
            return corners.ToArray();
        }
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> all = new List<NavMeshAgent>();
        static NavMeshAgent() { Engine.AfterUpdate += StepAll; }
        public NavMeshAgent() { all.Add(this); }
        internal override void OnStubDestroy() { all.Remove(this); base.OnStubDestroy(); }

        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f;
        public bool updateRotation = true;
        Vector3 dest;
        bool path;
        public bool isStopped { get; set; }
        public bool hasPath => path;
        public Vector3 velocity { get; private set; }
        public Vector3 destination { get => dest; set => SetDestination(value); }
        public float remainingDistance => path ? Flat(dest - transform.position).magnitude : 0f;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.OnMesh, NavMesh.AllAreas);

        // The target snaps to the nearest walkable point within 2 m; the path is the straight line to it.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var h, 2f, NavMesh.AllAreas)) return false;
            dest = h.position; path = true;
            return true;
        }
        public bool Warp(Vector3 newPosition)
        {
            bool on = NavMesh.SamplePosition(newPosition, out var h, 1f, NavMesh.AllAreas);
            transform.position = on ? h.position : newPosition;
            path = false; velocity = Vector3.zero;
            return on;
        }
        public void ResetPath() => path = false;

        static void StepAll() { foreach (var a in all.ToArray()) if (a && a.isActiveAndEnabled) a.Tick(Time.deltaTime); }
        void Tick(float dt)
        {
            velocity = Vector3.zero;
            if (!path || isStopped || dt <= 0) return;
            var p = transform.position; var to = Flat(dest - p); float dist = to.magnitude;
            if (dist <= MathF.Max(stoppingDistance, 0.05f)) { path = false; return; }
            var np = p + to / dist * MathF.Min(speed * dt, dist);
            // Stay on the walkable tops: the highest one under the new spot within a step; over a small gap keep
            // the height; never walk off into nothing.
            if (NavMesh.Ground(np, 0.45f, NavMesh.OnMesh, out float y)) np.y = y;
            else if (!NavMesh.SamplePosition(np, out _, NavMesh.OnMesh, NavMesh.AllAreas)) return;
            transform.position = np; velocity = (np - p) / dt;
            var dir = Flat(np - p);
            if (updateRotation && dir.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), angularSpeed * dt);
        }
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All = 0, Volume = 1, Children = 2 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }

    public class NavMeshSurface : MonoBehaviour
    {
        public CollectObjects collectObjects = CollectObjects.All;
        public NavMeshCollectGeometry useGeometry = NavMeshCollectGeometry.RenderMeshes;
        [SerializeField] NavMeshData m_NavMeshData;
        NavMeshDataInstance instance;
        public NavMeshData navMeshData { get => m_NavMeshData; set => m_NavMeshData = value; }

        // Bakes the tops of the collected solid level colliders (read from colliders whatever useGeometry says).
        // Tops narrower than 0.8 m (wall caps, door leaves) are left out, as a bake eroded by the agent radius would.
        public void BuildNavMesh()
        {
            var data = new NavMeshData { owner = this };
            var cols = collectObjects == CollectObjects.Children ? GetComponentsInChildren<Collider>() : Physics.colliders.ToArray();
            var inv = Quaternion.Inverse(transform.rotation);
            foreach (var c in cols)
            {
                if (!c.Live || c.isTrigger || c is CharacterController || (NavMesh.EnvLayers & (1 << c.gameObject.layer)) == 0 || c.attachedRigidbody) continue;
                var b = c.bounds;
                if (b.extents.x < 0.4f || b.extents.z < 0.4f) continue;
                var top = new Bounds(new Vector3(b.center.x, b.center.y + b.extents.y, b.center.z) - transform.position, new Vector3(b.extents.x, 0, b.extents.z) * 2f);
                data.tops.Add(NavMesh.Place(top, inv, Vector3.zero));
            }
            RemoveData();
            navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }
        void AddData() { if (navMeshData && !instance.valid) instance = NavMesh.AddNavMeshData(navMeshData, transform.position, transform.rotation); }
        void RemoveData() => instance.Remove();
        void OnEnable() => AddData();
        void OnDisable() => RemoveData();
    }
}
