// Stand-in for UnityEngine.Rigidbody and Collision (Unity engine): plain integration each fixed step, resting on the
// collider below, stopping at static colliders, and OnCollisionEnter on new contacts. No real solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct ContactPoint { public Vector3 point; }

    public class Collision
    {
        internal ContactPoint contact;
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>
        /// There is always exactly one contact, and GetContact ignores its index and returns that
        /// single stored point; Unity reports every contact point of the colliding pair.
        /// </summary>
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => contact;
    }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> all = new List<Rigidbody>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>(), touchingNow = new HashSet<(int, int)>();
        static readonly List<(GameObject go, Collision c)> outbox = new List<(GameObject, Collision)>();
        static readonly List<(Collider c, Bounds b)> scene = new List<(Collider, Bounds)>(), near = new List<(Collider, Bounds)>();
        static bool sceneTaken;
        static Rigidbody() { Engine.AfterFixedUpdate += StepAll; }
        public Rigidbody() { all.Add(this); }
        internal override void OnStubDestroy() { all.Remove(this); base.OnStubDestroy(); }

        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        const float MaxSpin = 7f;   // rad/s, Unity's default cap
        public bool useGravity = true, isKinematic;
        /// <summary>
        /// Both interpolation and collisionDetectionMode are kept as data only: Step never reads
        /// them, whereas Unity uses them to smooth rendering and to catch fast movers.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 linearVelocity, angularVelocity;
        Vector3 accel, angAccel;   // from Force/Acceleration modes, applied at the next step
        // Asleep: resting still on a collider, untouched since the last step; contacts are kept, the step skipped.
        bool asleep; Vector3 restPos; Quaternion restRot; readonly List<(int, int)> contacts = new List<(int, int)>();

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Taken as the centre of the solid colliders' combined world bounds; Unity derives it from
        /// the collider shapes themselves, so the two can differ for uneven or rotated shapes.
        /// </summary>
        public Vector3 worldCenterOfMass { get { var cs = Solids(); return cs.Count > 0 ? Union(cs).center : transform.position; } }
        public Vector3 centerOfMass => transform.InverseTransformPoint(worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) accel += force / mass;
            else if (mode == ForceMode.Acceleration) accel += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else linearVelocity += force;
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            var I = Inertia();
            var a = new Vector3(torque.x / I.x, torque.y / I.y, torque.z / I.z);
            if (mode == ForceMode.Force) angAccel += a;
            else if (mode == ForceMode.Acceleration) angAccel += torque;
            else if (mode == ForceMode.Impulse) angularVelocity += a;
            else angularVelocity += torque;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        { AddForce(force, mode); AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode); }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // A solid box's inertia from the colliders' world bounds, along world axes (plain).
        Vector3 Inertia()
        {
            var cs = Solids(); var e = cs.Count > 0 ? Union(cs).extents : Vector3.one * 0.5f; float k = mass / 3f;
            return new Vector3(MathF.Max(k * (e.y * e.y + e.z * e.z), 1e-4f), MathF.Max(k * (e.x * e.x + e.z * e.z), 1e-4f), MathF.Max(k * (e.x * e.x + e.y * e.y), 1e-4f));
        }
        List<Collider> Solids()
        {
            var l = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.Live && !c.isTrigger) l.Add(c);
            return l;
        }
        static Bounds Union(List<Collider> cs)
        {
            Vector3 mn = Vector3.one * float.MaxValue, mx = -mn;
            foreach (var c in cs) { var b = c.bounds; mn = Vector3.Min(mn, Physics.Min(b)); mx = Vector3.Max(mx, Physics.Max(b)); }
            return Physics.MinMax(mn, mx);
        }
        static bool Overlap(Bounds a, Bounds b, float tol)
        {
            Vector3 d = a.center - b.center, e = a.extents + b.extents - Vector3.one * tol;
            return MathF.Abs(d.x) < e.x && MathF.Abs(d.y) < e.y && MathF.Abs(d.z) < e.z;
        }

        static void StepAll()
        {
            var bodies = all.FindAll(r => r && !r.isKinematic && r.gameObject && r.gameObject.activeInHierarchy);
            foreach (var r in all) if (r && r.isKinematic) r.accel = r.angAccel = Vector3.zero;
            if (bodies.Count == 0) { touching.Clear(); return; }
            sceneTaken = false;
            foreach (var r in bodies) r.Step();
            (touching, touchingNow) = (touchingNow, touching); touchingNow.Clear();
            var mail = outbox.ToArray(); outbox.Clear();
            // Only OnCollisionEnter is ever sent; unlike Unity, there are no OnCollisionStay,
            // OnCollisionExit or trigger messages.
            foreach (var (go, c) in mail) if (go) Engine.SendMessageToAll(go, "OnCollisionEnter", c);
        }

        void Step()
        {
            var t = transform; float dt = Time.fixedDeltaTime;
            if (asleep && linearVelocity == Vector3.zero && angularVelocity == Vector3.zero && accel == Vector3.zero && angAccel == Vector3.zero
                && t.position == restPos && t.rotation == restRot) { touchingNow.UnionWith(contacts); return; }
            if (!sceneTaken)   // world bounds of every solid collider, taken once per step, before the first body moves
            {
                scene.Clear(); sceneTaken = true;
                foreach (var c in Physics.colliders) if (c.Live && !c.isTrigger) scene.Add((c, c.bounds));
            }
            contacts.Clear();
            bool resting = false;
            var v = (linearVelocity + ((useGravity ? Physics.gravity : Vector3.zero) + accel) * dt) * Mathf.Clamp01(1f - linearDamping * dt);
            var w = (angularVelocity + angAccel * dt) * Mathf.Clamp01(1f - angularDamping * dt);
            if (w.magnitude > MaxSpin) w = w.normalized * MaxSpin;
            accel = angAccel = Vector3.zero;
            Vector3 start = t.position; Quaternion startRot = t.rotation;
            var cs = Solids();
            var before = cs.Count > 0 ? Union(cs) : default;
            t.position = start + v * dt;
            if (w.sqrMagnitude > 1e-12f) t.rotation = Spin(startRot, w * dt);
            if (cs.Count > 0)
            {
                int mask = Physics.CollidesWith(gameObject.layer);
                var after = Union(cs);
                // Only colliders near the swept box matter for this body.
                var sweep = Physics.MinMax(Vector3.Min(Physics.Min(before), Physics.Min(after)) - Vector3.one * 0.05f, Vector3.Max(Physics.Max(before), Physics.Max(after)) + Vector3.one * 0.05f);
                near.Clear();
                foreach (var e in scene) if (Overlap(sweep, e.b, 0)) near.Add(e);
                // Rest on the highest collider found below the centre and the four bottom corners, casting from the
                // body's middle (so a body sunk into a floor still finds it, and a fast fall cannot pass through).
                Collider ground = null; Vector3 gp = default;
                if (v.y <= 0)
                {
                    float bottom = after.center.y - after.extents.y, from = MathF.Max(before.center.y, after.center.y);
                    for (int i = 0; i < 5; i++)
                    {
                        float fx = i == 0 ? 0 : (i & 1) == 0 ? -0.8f : 0.8f, fz = i == 0 ? 0 : (i & 2) == 0 ? -0.8f : 0.8f;
                        var o = new Vector3(after.center.x + fx * after.extents.x, from, after.center.z + fz * after.extents.z);
                        if (Physics.Cast(o, Vector3.down, from - bottom, mask, false, t, out var h, near) && (ground == null || h.point.y > gp.y))
                        { ground = h.collider; gp = h.point; }
                    }
                    if (ground)
                    {
                        resting = true;
                        t.position += Vector3.up * (gp.y - bottom);
                        var grb = ground.attachedRigidbody;
                        contacts.Add(Touch(cs[0], ground, (grb ? grb.linearVelocity : Vector3.zero) - v, gp));
                        // Plain friction while resting: sliding slows by 0.6 g, spin fades.
                        var flat = new Vector3(v.x, 0, v.z); float f = 0.6f * Physics.gravity.magnitude * dt;
                        v = flat.magnitude > f ? flat - flat.normalized * f : Vector3.zero;
                        w = w.magnitude > 0.05f ? w * Mathf.Clamp01(1f - 5f * dt) : Vector3.zero;
                        after = Union(cs);
                    }
                }
                // Hits with other colliders; moving into a static (or kinematic) one undoes the horizontal move (and
                // the vertical one for a collider above) and stops that way.
                bool blocked = false, above = false;
                foreach (var (c, b) in near)
                {
                    if (!Overlap(after, b, 0.01f) || c == ground || !c.Live || (mask & (1 << c.gameObject.layer)) == 0 || c.transform.IsChildOf(t)) continue;
                    var orb = c.attachedRigidbody;
                    bool moving = orb && !orb.isKinematic;
                    if (!moving && !Overlap(before, b, 0.01f)) { blocked = true; above |= Physics.Min(b).y >= before.center.y + before.extents.y - 0.01f; }
                    var p = Vector3.Min(Vector3.Max(after.center, Physics.Min(b)), Physics.Max(b));
                    contacts.Add(Touch(cs[0], c, (moving ? orb.linearVelocity : Vector3.zero) - v, p));
                }
                if (blocked)
                {
                    resting = false;
                    t.position = new Vector3(start.x, above ? start.y : t.position.y, start.z); t.rotation = startRot;
                    v = new Vector3(0, above ? MathF.Min(v.y, 0) : v.y, 0); w = Vector3.zero;
                }
            }
            linearVelocity = v; angularVelocity = w;
            asleep = resting && v == Vector3.zero && w == Vector3.zero;
            restPos = t.position; restRot = t.rotation;
        }

        // Queues OnCollisionEnter for both sides when the pair was not touching in the previous step.
        static (int, int) Touch(Collider mine, Collider other, Vector3 relV, Vector3 point)
        {
            var key = mine.id < other.id ? (mine.id, other.id) : (other.id, mine.id);
            if (!touchingNow.Add(key) || touching.Contains(key)) return key;   // already reported this step, or still touching
            Rigidbody mrb = mine.attachedRigidbody, orb = other.attachedRigidbody;
            outbox.Add((mrb ? mrb.gameObject : mine.gameObject, new Collision { collider = other, relativeVelocity = relV, contact = new ContactPoint { point = point } }));
            outbox.Add((orb ? orb.gameObject : other.gameObject, new Collision { collider = mine, relativeVelocity = -relV, contact = new ContactPoint { point = point } }));
            return key;
        }
        // Turns q by the rotation vector a (radians, world axes).
        static Quaternion Spin(Quaternion q, Vector3 a)
        {
            var dq = new Quaternion(a.x * 0.5f, a.y * 0.5f, a.z * 0.5f, 0) * q;
            float x = q.x + dq.x, y = q.y + dq.y, z = q.z + dq.z, s = q.w + dq.w, n = MathF.Sqrt(x * x + y * y + z * z + s * s);
            return new Quaternion(x / n, y / n, z / n, s / n);
        }
    }
}
