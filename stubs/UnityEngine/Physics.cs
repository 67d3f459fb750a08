// Stand-in for the Unity engine's physics: rigid bodies under gravity and forces, wheel colliders
// on static ground (boxes and meshes without a rigidbody), box corners kept out of the ground, and
// trigger boxes. Plain: no contact between moving bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f;
        public Vector3 centerOfMass;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        internal Vector3 v, w, force, torque;
        internal float still;

        public Vector3 linearVelocity { get => v; set { v = value; still = 0; } }
        public Vector3 angularVelocity { get => w; set { w = value; still = 0; } }
        public Vector3 position { get => transform.position; set { transform.position = value; still = 0; } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; still = 0; } }

        public void AddForce(Vector3 f) { force += f; still = 0; }
        public void AddForceAtPosition(Vector3 f, Vector3 p)
        {
            force += f;
            torque += Vector3.Cross(p - WorldCenter, f);
            still = 0;
        }

        internal Vector3 WorldCenter => transform.position + transform.rotation * centerOfMass;
        internal Vector3 PointVelocity(Vector3 p) => v + Vector3.Cross(w, p - WorldCenter);

        // Inertia of a solid box the size of the body's box collider.
        internal Vector3 Inertia
        {
            get
            {
                var bc = GetComponent<BoxCollider>();
                Vector3 s = bc ? Vector3.Scale(bc.size, transform.localScale) : Vector3.one;
                return new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
            }
        }
        internal Vector3 ApplyInverseInertia(Vector3 t)
        {
            var q = transform.rotation;
            var l = Quaternion.Inverse(q) * t;
            var i = Inertia;
            return q * new Vector3(l.x / i.x, l.y / i.y, l.z / i.z);
        }

        internal override void OnAttached() => Physics.bodies.Add(this);
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t is not null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb) return rb; }
                return null;
            }
        }
        internal override void OnAttached() { Physics.colliders.Add(this); Physics.dirty = true; }
        internal override void Kill() { base.Kill(); Physics.dirty = true; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override void OnAttached()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh) { center = mf.sharedMesh.bounds.center; size = mf.sharedMesh.bounds.size; }
            base.OnAttached();
        }

        internal Vector3 Local(Vector3 p) => transform.InverseTransformPoint(p) - center;
        internal bool Contains(Vector3 p)
        {
            var l = Local(p);
            return Math.Abs(l.x) <= size.x * 0.5f && Math.Abs(l.y) <= size.y * 0.5f && Math.Abs(l.z) <= size.z * 0.5f;
        }

        // Slab test in the box's own space; a ray from inside the box (a wall driven into) misses.
        internal bool Raycast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            dist = 0; normal = transform.up;
            Vector3 lo = Local(o), ld = transform.InverseTransformPoint(o + d) - center - lo, h = size * 0.5f;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int axis = 1; float sign = 1;
            for (int a = 0; a < 3; a++)
            {
                float p = a == 0 ? lo.x : a == 1 ? lo.y : lo.z, q = a == 0 ? ld.x : a == 1 ? ld.y : ld.z, e = a == 0 ? h.x : a == 1 ? h.y : h.z;
                if (Math.Abs(q) < 1e-9f) { if (Math.Abs(p) > e) return false; continue; }
                float t1 = (-e - p) / q, t2 = (e - p) / q;
                float s = -Math.Sign(q);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tin) { tin = t1; axis = a; sign = s; }
                tout = Math.Min(tout, t2);
            }
            if (tin > tout || tin < 0 || tin > max) return false;
            dist = tin;
            var n = axis == 0 ? transform.right : axis == 1 ? transform.up : transform.forward;
            normal = n * sign;
            return true;
        }
    }

    /// <summary>
    /// This stub has no radius or centre, and sphere colliders never become ground or collide,
    /// unlike Unity's.
    /// </summary>
    public class SphereCollider : Collider { }
    /// <summary>
    /// Capsule colliders keep their shape values but never become ground or collide here, unlike
    /// Unity's.
    /// </summary>
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override void OnAttached() { sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; base.OnAttached(); }
    }

    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }
    public struct WheelHit
    {
        public Vector3 point, normal;
        public float force, forwardSlip, sidewaysSlip;
    }

    public class WheelCollider : Collider
    {
        /// <summary>
        /// The wheel's own mass and damping rate never enter the simulation in this stub, unlike
        /// Unity, where they give the wheel its spin inertia and the rate at which a free wheel
        /// slows down.
        /// </summary>
        public float radius = 0.5f, suspensionDistance = 0.3f, mass = 20f, wheelDampingRate = 0.25f, forceAppPointDistance;
        public float motorTorque, brakeTorque, steerAngle;
        public JointSpring suspensionSpring = new JointSpring { spring = 35000, damper = 4500, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1 };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1 };
        public float rpm { get; private set; }
        internal WheelHit hit;
        internal bool grounded;
        float spin, hang;

        public bool GetGroundHit(out WheelHit h) { h = hit; return grounded; }
        /// <summary>
        /// Substep settings are ignored in this stub, and each wheel runs once per physics step;
        /// Unity uses these values to split its wheel simulation into substeps chosen by the
        /// vehicle's speed.
        /// </summary>
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold) { }

        // The wheel centre on its suspension, turned by the steer angle and rolled by its spin.
        public void GetWorldPose(out Vector3 pos, out Quaternion rot)
        {
            var t = transform;
            pos = t.position - t.up * hang;
            rot = t.rotation * Quaternion.AngleAxis(steerAngle, Vector3.up) * Quaternion.AngleAxis(spin, Vector3.right);
        }

        // Suspension, drive, brake and grip for one step, applied to the body at the contact.
        internal void Simulate(Rigidbody rb, int count, float dt)
        {
            var t = transform;
            Vector3 up = t.up, anchor = t.position;
            float reach = suspensionDistance + radius;
            if (!Physics.Raycast(anchor, -up, reach, out float dist, out Vector3 n))
            {
                grounded = false; hang = suspensionDistance;
                spin += rpm * 6f * dt;
                return;
            }
            // The damper works on the body's speed along the suspension, so a kerb's step is no blow.
            float c = reach - dist, cv = -Vector3.Dot(rb.PointVelocity(anchor), up);
            hang = Mathf.Clamp(dist - radius, 0, suspensionDistance);
            var sp = suspensionSpring;
            float share = rb.mass * 9.81f / count, mEff = rb.mass / count;
            // The sprung weight is carried at the target position; past full travel the bump stop is stiff.
            float fs = share + sp.spring * (Math.Min(c, suspensionDistance) - sp.targetPosition * suspensionDistance)
                       + sp.spring * 5f * Math.Max(0, c - suspensionDistance) + sp.damper * cv;
            fs = Math.Max(0, fs);
            Vector3 point = anchor - up * dist;

            Vector3 heading = Vector3.ProjectOnPlane(Quaternion.AngleAxis(steerAngle, up) * t.forward, n).normalized;
            Vector3 side = Vector3.Cross(n, heading);
            Vector3 vp = rb.PointVelocity(point);
            float vLong = Vector3.Dot(vp, heading), vLat = Vector3.Dot(vp, side);

            // Drive, then the brake up to what stops the rolling this step, never reversing it.
            float drive = motorTorque / radius, bmax = Math.Abs(brakeTorque) / radius;
            float demand = drive + Mathf.Clamp(-(vLong * mEff / dt) - drive, -bmax, bmax);
            // Grip grows with the load, less than in proportion, as a tyre's does: a wheel that the
            // car's weight shifts off keeps more of its grip, which keeps a braking car straight.
            float grip = share * (float)Math.Sqrt(fs / share);
            var ff = forwardFriction;
            float capX = ff.stiffness * grip * ff.extremumValue;
            float sx = capX > 1e-3f ? ff.extremumSlip * demand / capX : 0f;
            float fx = Math.Abs(sx) <= ff.extremumSlip ? demand : Math.Sign(demand) * ff.stiffness * grip * Curve(ff, Math.Abs(sx));

            // Across the heading grip opposes the slide (half of it each step, so that the four wheels
            // together settle rather than overshoot), up to the load times the curve at the slip angle.
            var sf = sidewaysFriction;
            float sy = (float)Math.Atan2(vLat, Math.Max(Math.Abs(vLong), 1f));
            float capY = sf.stiffness * grip * Curve(sf, Math.Max(Math.Abs(sy), sf.extremumSlip));
            float fy = Mathf.Clamp(-vLat * mEff / dt * 0.5f, -capY, capY);

            // Here rpm follows the ground speed under the wheel and keeps its last value in the
            // air, so motor torque never spins a wheel faster than the road; in Unity, rpm comes
            // from the wheel's own spin, driven by torque.
            rpm = vLong / (2f * Mathf.PI * radius) * 60f;
            spin += rpm * 6f * dt;
            grounded = true;
            hit = new WheelHit { point = point, normal = n, force = fs, forwardSlip = sx, sidewaysSlip = sy };
            rb.AddForceAtPosition(up * fs + heading * fx + side * fy, point + up * forceAppPointDistance);
        }

        // Unity's friction curve: rising to the extremum, then falling toward the asymptote.
        static float Curve(WheelFrictionCurve c, float s)
        {
            if (s <= c.extremumSlip) return c.extremumValue * s / Math.Max(c.extremumSlip, 1e-4f);
            if (s >= c.asymptoteSlip) return c.asymptoteValue;
            return Mathf.Lerp(c.extremumValue, c.asymptoteValue, (s - c.extremumSlip) / (c.asymptoteSlip - c.extremumSlip));
        }
    }

    /// <summary>
    /// Unlike Unity's public Physics class, this one is internal, and its Raycast reports only a
    /// distance and a normal instead of a RaycastHit.
    /// </summary>
    static class Physics
    {
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static bool dirty = true;
        static readonly List<BoxCollider> ground = new List<BoxCollider>();
        static readonly List<BoxCollider> triggers = new List<BoxCollider>();
        static readonly Dictionary<(int, int), List<(Vector3 a, Vector3 b, Vector3 c)>> cells = new Dictionary<(int, int), List<(Vector3, Vector3, Vector3)>>();
        static readonly HashSet<(Collider, Collider)> inside = new HashSet<(Collider, Collider)>();
        const float Cell = 10f;
        /// <summary>
        /// Gravity is fixed here, while Unity's Physics.gravity can be set.
        /// </summary>
        static readonly Vector3 Gravity = new Vector3(0, -9.81f, 0);

        internal static void Clear() { bodies.Clear(); colliders.Clear(); inside.Clear(); dirty = true; }

        internal static void Step(float dt)
        {
            bodies.RemoveAll(b => b.destroyed);
            colliders.RemoveAll(c => c.destroyed);
            if (dirty) BuildGround();
            foreach (var rb in bodies)
            {
                if (!rb.gameObject.activeInHierarchy || rb.still > 0.5f) continue;
                var wheels = rb.GetComponentsInChildren<WheelCollider>();
                foreach (var wc in wheels) wc.Simulate(rb, wheels.Length, dt);
                Integrate(rb, dt);
                Contacts(rb);
                rb.force = rb.torque = Vector3.zero;
                bool resting = wheels.Length == 0 && rb.v.sqrMagnitude < 0.01f && rb.w.sqrMagnitude < 0.01f;
                rb.still = resting ? rb.still + dt : 0f;
            }
            Triggers();
        }

        static void Integrate(Rigidbody rb, float dt)
        {
            rb.v += (rb.force / rb.mass + Gravity) * dt;
            rb.w += rb.ApplyInverseInertia(rb.torque) * dt;
            rb.v *= 1f / (1f + dt * rb.linearDamping);
            rb.w *= 1f / (1f + dt * rb.angularDamping);
            if (rb.w.magnitude > rb.maxAngularVelocity) rb.w = rb.w.normalized * rb.maxAngularVelocity;
            var t = rb.transform;
            Vector3 com = rb.WorldCenter + rb.v * dt;
            float ang = rb.w.magnitude * dt * Mathf.Rad2Deg;
            Quaternion rot = ang > 1e-6f ? Quaternion.Normalize(Quaternion.AngleAxis(ang, rb.w) * t.rotation) : t.rotation;
            t.SetPositionAndRotation(com - rot * rb.centerOfMass, rot);
        }

        // Box corners below the ground are pushed out and lose their speed into it, with friction;
        // a few passes over the corners let them share the load.
        static void Contacts(Rigidbody rb)
        {
            foreach (var bc in rb.GetComponentsInChildren<BoxCollider>())
            {
                if (bc.isTrigger) continue;
                // Only this box's own material is read, and static friction is never used; Unity
                // combines the materials of both touching colliders.
                float mu = bc.sharedMaterial ? bc.sharedMaterial.dynamicFriction : 0.6f, e = bc.sharedMaterial ? bc.sharedMaterial.bounciness : 0f;
                float lift = 0;
                var touching = new List<(Vector3 corner, Vector3 n)>();
                for (int i = 0; i < 8; i++)
                {
                    var corner = bc.transform.TransformPoint(bc.center + Vector3.Scale(bc.size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (!Raycast(corner + Vector3.up * 0.5f, Vector3.down, 0.5f, out float dist, out Vector3 n)) continue;
                    lift = Math.Max(lift, 0.5f - dist);
                    touching.Add((corner, n));
                }
                var pushed = new float[touching.Count];
                for (int pass = 0; pass < 4; pass++)
                    for (int k = 0; k < touching.Count; k++)
                    {
                        var (corner, n) = touching[k];
                        Vector3 r = corner - rb.WorldCenter, vp = rb.PointVelocity(corner);
                        float vn = Vector3.Dot(vp, n);
                        float j = Math.Max(0, pushed[k] - (pass == 0 ? 1 + e : 1) * vn / Reach(rb, r, n)) - pushed[k];
                        pushed[k] += j;
                        Vector3 vt = vp - n * vn, impulse = n * j;
                        if (vt.sqrMagnitude > 1e-8f)
                        {
                            Vector3 td = vt.normalized;
                            impulse -= td * Math.Min(vt.magnitude / Reach(rb, r, td), mu * pushed[k]);
                        }
                        rb.v += impulse / rb.mass;
                        rb.w += rb.ApplyInverseInertia(Vector3.Cross(r, impulse));
                    }
                if (lift > 0) rb.transform.position += Vector3.up * lift;
            }
        }
        static float Reach(Rigidbody rb, Vector3 r, Vector3 n) =>
            1f / rb.mass + Vector3.Dot(n, Vector3.Cross(rb.ApplyInverseInertia(Vector3.Cross(r, n)), r));

        // OnTriggerEnter once when a body's collider comes inside a trigger box, again after it left.
        static void Triggers()
        {
            // Only the centre point of each solid box collider is tested, and only OnTriggerEnter
            // is sent, only to the trigger's own object; Unity tests overlapping volumes, also
            // sends OnTriggerStay and OnTriggerExit, and notifies both objects.
            foreach (var rb in bodies)
            {
                if (!rb.gameObject.activeInHierarchy || rb.still > 0.5f) continue;
                foreach (var other in rb.GetComponentsInChildren<BoxCollider>())
                {
                    if (other.isTrigger) continue;
                    var p = other.transform.TransformPoint(other.center);
                    foreach (var trig in triggers)
                    {
                        if (!trig.gameObject.activeInHierarchy) continue;
                        if (!trig.Contains(p)) inside.Remove((trig, other));
                        else if (inside.Add((trig, other)))
                            foreach (var c in trig.gameObject.components.ToArray())
                                if (c is MonoBehaviour mb && mb.Live) mb.Send("OnTriggerEnter", other);
                    }
                }
            }
        }

        static void BuildGround()
        {
            ground.Clear(); cells.Clear(); triggers.Clear();
            foreach (var c in colliders)
            {
                if (c.isTrigger && c is BoxCollider tb) triggers.Add(tb);
                if (c.isTrigger || !c.gameObject.activeInHierarchy || c.attachedRigidbody) continue;
                if (c is BoxCollider box) ground.Add(box);
                else if (c is MeshCollider mc && mc.sharedMesh)
                {
                    var m = mc.sharedMesh;
                    for (int i = 0; i + 2 < m.triangles.Length; i += 3)
                    {
                        var tri = (mc.transform.TransformPoint(m.vertices[m.triangles[i]]), mc.transform.TransformPoint(m.vertices[m.triangles[i + 1]]),
                                   mc.transform.TransformPoint(m.vertices[m.triangles[i + 2]]));
                        float x0 = Math.Min(tri.Item1.x, Math.Min(tri.Item2.x, tri.Item3.x)), x1 = Math.Max(tri.Item1.x, Math.Max(tri.Item2.x, tri.Item3.x));
                        float z0 = Math.Min(tri.Item1.z, Math.Min(tri.Item2.z, tri.Item3.z)), z1 = Math.Max(tri.Item1.z, Math.Max(tri.Item2.z, tri.Item3.z));
                        for (int x = Key(x0); x <= Key(x1); x++)
                            for (int z = Key(z0); z <= Key(z1); z++)
                            {
                                if (!cells.TryGetValue((x, z), out var list)) cells[(x, z)] = list = new List<(Vector3, Vector3, Vector3)>();
                                list.Add(tri);
                            }
                    }
                }
            }
            dirty = false;
        }
        static int Key(float v) => (int)Math.Floor(v / Cell);

        // Nearest hit on the static ground along the ray.
        internal static bool Raycast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            dist = max; normal = Vector3.up;
            bool any = false;
            foreach (var g in ground)
                if (g.Raycast(o, d, dist, out float t, out Vector3 n) && t <= dist) { dist = t; normal = n; any = true; }
            Vector3 e = o + d * max;
            for (int x = Key(Math.Min(o.x, e.x)); x <= Key(Math.Max(o.x, e.x)); x++)
                for (int z = Key(Math.Min(o.z, e.z)); z <= Key(Math.Max(o.z, e.z)); z++)
                    if (cells.TryGetValue((x, z), out var list))
                        foreach (var (a, b, c) in list)
                            if (Triangle(o, d, a, b, c, out float t) && t <= dist)
                            {
                                dist = t; any = true;
                                normal = Vector3.Cross(b - a, c - a).normalized;
                                if (Vector3.Dot(normal, d) > 0) normal = -normal;
                            }
            return any;
        }

        static bool Triangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-9f) return false;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) / det;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) / det;
            return t >= 0;
        }
    }
}
