// Stand-in for UnityEngine physics queries and colliders (Unity engine): collider registry, raycasts, layer matrix, CharacterController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);   // all but Ignore Raycast
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly int[] ignored = new int[32];   // bit b of ignored[a]: layers a and b do not collide

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { ignored[layer1] |= 1 << layer2; ignored[layer2] |= 1 << layer1; }
            else { ignored[layer1] &= ~(1 << layer2); ignored[layer2] &= ~(1 << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignored[layer1] & (1 << layer2)) != 0;
        internal static int CollidesWith(int layer) => ~ignored[layer];

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, null, out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, null, out _);

        // Nearest hit along the ray. `skip` leaves out a hierarchy (a body's own colliders); `near`, when given,
        // is a snapshot of (collider, world bounds) used instead of the registry, prefiltered by bounds.
        internal static bool Cast(Vector3 o, Vector3 dir, float max, int mask, bool triggers, Transform skip, out RaycastHit hit,
            List<(Collider c, Bounds b)> near = null)
        {
            hit = default;
            float len = dir.magnitude;
            if (len < 1e-8f) return false;
            dir /= len;
            bool any = false;
            int n = near?.Count ?? colliders.Count;
            for (int i = 0; i < n; i++)
            {
                if (near != null && !SegmentMayHit(near[i].b, o, o + dir * max)) continue;
                var c = near != null ? near[i].c : colliders[i];
                if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)
                    || (skip != null && c.transform.IsChildOf(skip))) continue;
                if (c.Ray(o, dir, out float t, out Vector3 nrm) && t <= max && (!any || t < hit.distance))
                { hit = new RaycastHit { point = o + dir * t, normal = nrm, distance = t, collider = c }; any = true; }
            }
            return any;
        }
        static bool SegmentMayHit(Bounds b, Vector3 a, Vector3 e)
        {
            Vector3 mn = Min(b), mx = Max(b);
            return MathF.Max(a.x, e.x) >= mn.x && MathF.Min(a.x, e.x) <= mx.x && MathF.Max(a.y, e.y) >= mn.y
                && MathF.Min(a.y, e.y) <= mx.y && MathF.Max(a.z, e.z) >= mn.z && MathF.Min(a.z, e.z) <= mx.z;
        }

        // ── geometry helpers shared by the colliders, Rigidbody and the navmesh ──
        internal static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal static Vector3 Min(Bounds b) => b.center - b.extents;
        internal static Vector3 Max(Bounds b) => b.center + b.extents;
        internal static Bounds MinMax(Vector3 mn, Vector3 mx) => new Bounds((mn + mx) * 0.5f, mx - mn);
        internal static Vector3 LossyScale(Transform t)
        {
            var o = t.TransformPoint(Vector3.zero);
            return new Vector3((t.TransformPoint(Vector3.right) - o).magnitude, (t.TransformPoint(Vector3.up) - o).magnitude,
                (t.TransformPoint(Vector3.forward) - o).magnitude);
        }
        // World AABB of a box given in the transform's local space.
        internal static Bounds WorldBox(Transform t, Vector3 c, Vector3 size)
        {
            Vector3 mn = Vector3.one * float.MaxValue, mx = -mn, h = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
            }
            return MinMax(mn, mx);
        }
        // Slab test in the box's local space (lossy scale included), so rotated and scaled boxes work; the
        // ray parameter is the same in both spaces, so it is the world distance.
        internal static bool RayBox(Transform t, Vector3 c, Vector3 size, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0; normal = default;
            Vector3 lo = t.InverseTransformPoint(o), ld = t.InverseTransformPoint(o + d) - lo;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity, sign = 0; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(lo, i), di = At(ld, i), mn = At(c, i) - At(size, i) * 0.5f, mx = mn + At(size, i);
                if (MathF.Abs(di) < 1e-12f) { if (oi < mn || oi > mx) return false; continue; }
                float a = (mn - oi) / di, b = (mx - oi) / di, s = -1;
                if (a > b) { (a, b) = (b, a); s = 1; }
                if (a > t0) { t0 = a; axis = i; sign = s; }
                t1 = MathF.Min(t1, b);
                if (t0 > t1) return false;
            }
            if (axis < 0 || t0 < 0) return false;   // origin inside the box (Unity reports no hit) or box behind
            var lp = lo + ld * t0;
            dist = t0; normal = (t.TransformPoint(lp + Axis(axis) * sign) - t.TransformPoint(lp)).normalized;
            return true;
        }
        internal static bool RaySphere(Vector3 c, float r, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0; normal = default;
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, h = b * b - cc;
            if (cc <= 0 || b > 0 || h < 0) return false;   // inside, pointing away, or missing
            dist = -b - MathF.Sqrt(h); normal = (o + d * dist - c).normalized;
            return true;
        }
        internal static bool RayCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = float.MaxValue; normal = default;
            Vector3 ab = b - a, ao = o - a;
            float l2 = Vector3.Dot(ab, ab), s = l2 > 1e-9f ? Mathf.Clamp01(Vector3.Dot(ao, ab) / l2) : 0;
            if ((o - (a + ab * s)).sqrMagnitude <= r * r) return false;   // origin inside
            if (l2 > 1e-9f)
            {
                float abd = Vector3.Dot(ab, d), abao = Vector3.Dot(ab, ao), A = l2 - abd * abd;
                float B = l2 * Vector3.Dot(ao, d) - abao * abd, C = l2 * Vector3.Dot(ao, ao) - abao * abao - r * r * l2, h = B * B - A * C;
                if (A > 1e-9f && h >= 0)
                {
                    float t = (-B - MathF.Sqrt(h)) / A, y = abao + t * abd;
                    if (t >= 0 && y > 0 && y < l2) { dist = t; normal = (o + d * t - (a + ab * (y / l2))).normalized; }
                }
            }
            if (RaySphere(a, r, o, d, out var ta, out var na) && ta < dist) { dist = ta; normal = na; }
            if (RaySphere(b, r, o, d, out var tb, out var nb) && tb < dist) { dist = tb; normal = nb; }
            return dist < float.MaxValue;
        }
        internal static void Capsule(Transform t, Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
        {
            var s = LossyScale(t);
            float along = At(s, direction), across = MathF.Max(At(s, (direction + 1) % 3), At(s, (direction + 2) % 3));
            r = radius * across;
            var c = t.TransformPoint(center);
            var ax = t.TransformDirection(Axis(direction)) * MathF.Max(0, height * along * 0.5f - r);
            a = c - ax; b = c + ax;
        }
        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r) => MinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
    }

    public class Collider : Component
    {
        static int ids;
        [NonSerialized] internal readonly int id = ++ids;   // not copied by Instantiate: each clone is its own collider
        public bool enabled = true, isTrigger;
        public Collider() { Physics.colliders.Add(this); }
        internal override void OnStubDestroy() { Physics.colliders.Remove(this); base.OnStubDestroy(); }
        internal bool Live => this && enabled && gameObject && gameObject.activeInHierarchy;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal) { dist = 0; normal = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds WorldBounds() => Physics.WorldBox(transform, center, size);
        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal) => Physics.RayBox(transform, center, size, o, d, out dist, out normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        float R { get { var s = Physics.LossyScale(transform); return radius * MathF.Max(s.x, MathF.Max(s.y, s.z)); } }
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * R));
        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal) => Physics.RaySphere(transform.TransformPoint(center), R, o, d, out dist, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;   // 0 X, 1 Y, 2 Z
        internal override Bounds WorldBounds() { Physics.Capsule(transform, center, radius, height, direction, out var a, out var b, out var r); return Physics.CapsuleBounds(a, b, r); }
        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        { Physics.Capsule(transform, center, radius, height, direction, out var a, out var b, out var r); return Physics.RayCapsule(a, b, r, o, d, out dist, out normal); }
    }

    // An upright capsule moved by Move: translate, then settle on the floor below within stepOffset. No wall sliding.
    public class CharacterController : Collider
    {
        public Vector3 center;
        /// <summary>
        /// slopeLimit is kept only as data, since Move never reads it; Unity stops the controller
        /// from climbing slopes steeper than this.
        /// </summary>
        public float height = 2f, radius = 0.5f, skinWidth = 0.08f, stepOffset = 0.3f, slopeLimit = 45f;
        public bool isGrounded { get; private set; }
        internal override Bounds WorldBounds() { Physics.Capsule(transform, center, radius, height, 1, out var a, out var b, out var r); return Physics.CapsuleBounds(a, b, r); }
        internal override bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        { Physics.Capsule(transform, center, radius, height, 1, out var a, out var b, out var r); return Physics.RayCapsule(a, b, r, o, d, out dist, out normal); }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var t = transform;
            float half = height * 0.5f * Physics.LossyScale(t).y, oldBottom = t.TransformPoint(center).y - half;
            t.position += motion;
            var c = t.TransformPoint(center);
            float bottom = c.y - half, top = MathF.Max(oldBottom, bottom) + stepOffset;
            // Cast down from a step above the feet (or from where the feet were, so a fast fall cannot pass
            // through a floor) to just under them; a floor above the feet lifts them, one just below snaps
            // them down unless moving up.
            isGrounded = Physics.Cast(new Vector3(c.x, top, c.z), Vector3.down, top - bottom + skinWidth,
                    Physics.CollidesWith(gameObject.layer), false, t, out var hit) && (hit.point.y >= bottom || motion.y <= 0);
            if (isGrounded) t.position += Vector3.up * (hit.point.y - bottom);
            // Only Below or None comes back here; Unity also reports Sides and Above when the
            // capsule touches walls or ceilings.
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }
}
