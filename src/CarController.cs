/*
 * Drives a four-wheel-drive car on four WheelColliders, turning throttle, brake, steer and
 * handbrake into motor and brake torque, steering angles, aerodynamic drag and downforce, and
 * anti-roll forces on each physics step. Setup must run first. It assigns rb and builds the
 * colliders, skid trails, rear smoke and a synthesized engine loop, then calls Apply. Apply copies
 * spec values into the rigidbody, suspension and tyre friction, and it may be called again later.
 * FixedUpdate publishes speed, motor rpm, g-force and aero telemetry, which Update reads to pose
 * the wheel models, light the brakes, tilt the wing and shape the engine sound.
 */
using System.Text;
using UnityEngine;

namespace HypercarX
{
    /// <summary>
    /// Realistic 4WD electric hypercar controller on top of Unity WheelColliders.
    /// Torque, power and speed limit are driven from the resolved spec so every
    /// car behaves differently; aero downforce grows with the square of speed and
    /// an anti-roll bar keeps the body flat through corners.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class CarController : MonoBehaviour
    {
        /// <summary>
        /// ETA scales both motor torque and motor power before they become wheel force, and RHO
        /// enters the dynamic pressure ½·ρ·v².
        /// </summary>
        private const float G = 9.81f, RHO = 1.225f, ETA = 0.92f;

        public bool audioEnabled = true;
        //  inputs ------------------------------------------------------------
        public ResolvedSpec spec;
        [HideInInspector] public float throttle;   // 0..1
        [HideInInspector] public float brake;      // 0..1
        [HideInInspector] public float steer;      // -1..1
        [HideInInspector] public float handbrake;  // 0..1
        /// <summary>
        /// When set, FixedUpdate applies zero drive torque and full service brakes, whatever the
        /// pedal inputs are.
        /// </summary>
        [HideInInspector] public bool locked;

        //  telemetry ---------------------------------------------------------
        public float SpeedKmh { get; private set; }
        public float ForwardSpeed { get; private set; }
        public float MotorRpm { get; private set; }
        public Vector3 GForce { get; private set; }      // (lat, vert, long) in g, car frame
        public bool Slipping { get; private set; }
        public float DownforceN { get; private set; }
        public float DragN { get; private set; }
        public bool Grounded { get; private set; }

        //  parts -------------------------------------------------------------
        public WheelCollider[] wheels = new WheelCollider[4];
        public Transform[] visuals = new Transform[4];
        /// <summary>
        /// Each visual's rotation relative to the car, captured at Setup and reapplied over the
        /// collider pose in Update.
        /// </summary>
        Quaternion[] visualOffset = new Quaternion[4];
        Transform[] steerVisuals = new Transform[2];
        public Renderer[] brakeLights;
        public Transform wing;
        Vector3 wingAxis = Vector3.right;
        Quaternion wingRest;
        ParticleSystem[] smoke = new ParticleSystem[2];
        TrailRenderer[] skids = new TrailRenderer[4];
        Rigidbody rb;
        AudioSource engine;
        Vector3 lastVel;
        float steerSmoothed;

        /// <summary>Builds the physical wheels and supporting VFX/audio.</summary>
        public void Setup(ResolvedSpec s, Transform[] wheelVisuals, Transform[] steerParents)
        {
            // Apply and ResetTo need rb to be assigned here, and FixedUpdate and Update skip all
            // their work until it is.
            rb = GetComponent<Rigidbody>();
            visuals = wheelVisuals;
            steerVisuals = steerParents;

            var root = new GameObject("WheelColliders").transform;
            root.SetParent(transform, false);
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("WC_" + i);
                go.transform.SetParent(root, false);
                var wc = go.AddComponent<WheelCollider>();
                wheels[i] = wc;
                Vector3 lp = transform.InverseTransformPoint(visuals[i].position);
                wc.suspensionDistance = 0.14f;
                // Raising the pivot by half the travel centres the suspension range on the
                // visual's position.
                go.transform.localPosition = lp + Vector3.up * wc.suspensionDistance * 0.5f;
                visualOffset[i] = Quaternion.Inverse(transform.rotation) * visuals[i].rotation;

                var trail = new GameObject("Skid").AddComponent<TrailRenderer>();
                trail.transform.SetParent(transform, false);
                trail.time = 8f; trail.minVertexDistance = 0.3f; trail.widthMultiplier = 0.28f;
                trail.alignment = LineAlignment.TransformZ;
                trail.material = Resources.Load<Material>("Materials/Skid");
                trail.emitting = false;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                skids[i] = trail;
            }
            // Smoke exists only for wheels 2 and 3, which is also the pair the handbrake acts on.
            for (int i = 0; i < 2; i++)
                smoke[i] = MakeSmoke(wheels[2 + i].transform);

            engine = gameObject.AddComponent<AudioSource>();
            engine.clip = EngineClip();
            engine.loop = true;
            engine.volume = 0.35f;
            engine.spatialBlend = 0f;
            engine.playOnAwake = false;
            engine.Play();

            if (wing) { wingRest = wing.localRotation; wingAxis = wing.InverseTransformDirection(transform.right).normalized; }
            Apply(s);
        }

        public void Apply(ResolvedSpec s)
        {
            spec = s;
            rb.mass = s.mass;
            rb.centerOfMass = new Vector3(0f, 0.32f, 0.05f);
            rb.linearDamping = 0f;
            rb.angularDamping = 0.6f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.maxAngularVelocity = 12f;

            // Spring equals sprung mass times k², so spring over mass is the same for every car
            // weight; the damper 0.76·√(spring·mass) is 0.38 of the critical 2·√(spring·mass).
            const float k = 13.823009f;
            float sprung = s.mass / 4f;
            for (int i = 0; i < 4; i++)
            {
                var wc = wheels[i];
                wc.mass = 22f;
                wc.radius = s.radius;
                wc.wheelDampingRate = 0.25f;
                wc.forceAppPointDistance = 0.12f;

                var sp = wc.suspensionSpring;
                sp.spring = sprung * Mathf.Pow(k, 2f);
                sp.damper = 0.76f * Mathf.Sqrt(sp.spring * sprung);
                sp.targetPosition = 0.5f;
                wc.suspensionSpring = sp;

                var fFric = wc.forwardFriction;
                fFric.extremumSlip = 0.35f; fFric.extremumValue = 1f;
                fFric.asymptoteSlip = 0.9f; fFric.asymptoteValue = 0.75f;
                // FixedUpdate reads this stiffness and extremumSlip back to bound the drive
                // torque.
                fFric.stiffness = s.mu;
                wc.forwardFriction = fFric;

                var sFric = wc.sidewaysFriction;
                sFric.extremumSlip = 0.22f; sFric.extremumValue = 1f;
                sFric.asymptoteSlip = 0.5f; sFric.asymptoteValue = 0.78f;
                sFric.stiffness = s.mu;
                wc.sidewaysFriction = sFric;
            }
            // A lift coefficient near zero hides the wing, which also stops Update from animating
            // it.
            if (wing) wing.gameObject.SetActive(s.cl > 0.05f);
            // Substep settings apply to the whole vehicle, so setting them on one wheel is enough:
            // 12 substeps below 5 m/s and 15 above.
            wheels[0].ConfigureVehicleSubsteps(5f, 12, 15);
        }

        /// <summary>
        /// Writes one bracket per grounded wheel, then longitudinal g and km/h; airborne wheels are
        /// left out.
        /// </summary>
        public string Diag()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 4; i++)
                if (wheels[i].GetGroundHit(out var h))
                    sb.Append($"[w{i} Fz={h.force:0} sx={h.forwardSlip:0.00} sy={h.sidewaysSlip:0.00} T={wheels[i].motorTorque:0} rpm={wheels[i].rpm:0}] ");
            sb.Append($"a={GForce.z:0.00}g v={SpeedKmh:0}");
            return sb.ToString();
        }

        //  physics -----------------------------------------------------------
        void FixedUpdate()
        {
            if (rb == null) return;
            Vector3 vel = rb.linearVelocity;
            float fwd = Vector3.Dot(vel, transform.forward);
            float speed = vel.magnitude;
            ForwardSpeed = fwd; SpeedKmh = speed * 3.6f;

            float R = spec.radius;
            // The motor torque as a force at the contact patch in newtons. For example, 500 N·m ×
            // gear 9 × 0.92 / 0.35 m gives about 11.8 kN.
            float fTorqueLimit = spec.torque * spec.gear * ETA / R;
            // Power as a force is P·η/v, with speed floored at 1 m/s so it never divides by zero;
            // for example, 1 MW at 50 m/s gives 18.4 kN.
            float fPowerLimit = spec.powerW * ETA / Mathf.Max(Mathf.Abs(fwd), 1f);
            // The speed at which the motor reaches rpmMax: 20000 rpm is 2094 rad/s, divided by
            // gear 9 is 232.7 rad/s, and times 0.35 m is 81.4 m/s; at or above it the drive force
            // is zero.
            float vLimit = spec.rpmMax * 2f * Mathf.PI / 60f / spec.gear * R;
            float fMax = Mathf.Min(fTorqueLimit, fPowerLimit);
            if (Mathf.Abs(fwd) >= vLimit) fMax = 0f;
            MotorRpm = Mathf.Abs(fwd) / R * spec.gear * 60f / (2f * Mathf.PI);

            float t = throttle;
            bool braking = false;
            if (locked) t = 0f;
            else if (brake > 0.1f && fwd < 1f && throttle < 0.1f) { t = -0.35f * brake; braking = true; }
            float tTarget = t * fMax * R / 4f;

            // Total brake torque for mu·g deceleration; for example, mass 1800, mu 1.2 and R 0.35
            // give 7416 N·m, or 2132 N·m per wheel before brakeScale.
            float decelTotal = (locked ? 1f : (braking ? 0f : brake)) * spec.mu * spec.mass * G * R;
            float bForce = decelTotal / 4f * 1.15f * spec.brakeScale;
            if (Mathf.Abs(fwd) > vLimit * 1.01f) bForce = Mathf.Max(bForce, 400f);

            Slipping = false; Grounded = false;
            for (int i = 0; i < 4; i++)
            {
                var wc = wheels[i];
                wc.motorTorque = 0;
                float bt = bForce;
                if (wc.GetGroundHit(out var h))
                {
                    Grounded = true;
                    float nLoad = Mathf.Max(0f, h.force);
                    // The most torque the tyre can pass under its current load; drive torque is
                    // clamped to it in both directions.
                    float fxMax = wc.forwardFriction.stiffness * nLoad * wc.radius;
                    float tq = Mathf.Clamp(tTarget, -fxMax, fxMax);
                    float over = Mathf.Abs(h.forwardSlip) - wc.forwardFriction.extremumSlip;
                    // Past peak slip the torque is trimmed: slip 0.55 against 0.35 leaves 70
                    // percent, and it never drops below 35.
                    if (over > 0) tq *= Mathf.Clamp(1f - over * 1.5f, 0.35f, 1f);
                    wc.motorTorque = tq;
                    // While the brake is pressed, a wheel slipping past 0.45 keeps only 45 percent
                    // of its brake torque.
                    if (brake > 0.1f && Mathf.Abs(h.forwardSlip) > 0.45f) bt *= 0.45f;

                    // Smoke and Slipping need more than 3 m/s, while trails need more than 4 m/s.
                    bool skid = Mathf.Abs(h.sidewaysSlip) > 0.35f || Mathf.Abs(h.forwardSlip) > 0.6f;
                    if (skid && speed > 3f) Slipping = true;
                    // The trail is raised 2 cm along the normal, and facing the normal lays it
                    // flat under TransformZ alignment.
                    skids[i].transform.position = h.point + h.normal * 0.02f;
                    skids[i].transform.rotation = Quaternion.LookRotation(h.normal, transform.forward);
                    skids[i].emitting = skid && speed > 4f;
                    if (i >= 2) { var emis = smoke[i - 2].emission; emis.rateOverTime = skid && speed > 3f ? 60f : 0f; }
                }
                else
                {
                    skids[i].emitting = false;
                    if (i >= 2) { var emis = smoke[i - 2].emission; emis.rateOverTime = 0f; }
                }
                // A held handbrake gives the rear pair at least 6000 N·m, overriding the slip cut.
                if (i >= 2 && handbrake > 0.5f) bt = Mathf.Max(bt, 1500f * 4f);
                wc.brakeTorque = bt;
            }

            for (int i = 2; i < 4; i++)
            {
                var sf = wheels[i].sidewaysFriction;
                // This is rewritten on every step, so releasing the handbrake restores the full mu
                // side grip.
                sf.stiffness = spec.mu * (handbrake > 0.5f ? 0.45f : 1f);
                wheels[i].sidewaysFriction = sf;
            }

            // Lock falls with speed squared: 34° at rest, 17° at 25.5 m/s and about 7° at 50 m/s.
            float maxSteer = 34f / (1f + speed * speed / 650f);
            steerSmoothed = Mathf.MoveTowards(steerSmoothed, steer, Time.fixedDeltaTime * 3.2f);
            float st = steerSmoothed * maxSteer;
            // For a positive angle wheel 0 gets 82 percent of the angle, and for a negative angle
            // wheel 1 does.
            float inner = st, outer = st * 0.82f;
            wheels[0].steerAngle = st > 0 ? outer : inner;
            wheels[1].steerAngle = st > 0 ? inner : outer;

            // At 80 m/s the dynamic pressure is 3920 Pa, so a cl·area of 1 m² gives 3920 N of
            // downforce.
            float q = 0.5f * RHO * speed * speed;
            DragN = q * spec.cd * spec.area;
            DownforceN = q * spec.cl * spec.area;
            // Below 0.3 m/s no resistance is applied, which avoids normalizing a near-zero vector.
            if (speed > 0.3f)
                rb.AddForce(-vel.normalized * (DragN + (Grounded ? spec.crr * spec.mass * G : 0f)));
            if (Grounded) rb.AddForce(-transform.up * DownforceN);

            AntiRoll(0, 1, 18000f);
            AntiRoll(2, 3, 14000f);

            // The finite difference excludes gravity, so a car at rest reads zero on every axis.
            Vector3 accel = (vel - lastVel) / Time.fixedDeltaTime;
            lastVel = vel;
            GForce = transform.InverseTransformDirection(accel) / G;
        }

        /// <summary>
        /// Each side's value is its suspension extension as a fraction of travel, from 0 when
        /// compressed to 1 when extended, and it is 1 when airborne.
        /// </summary>
        void AntiRoll(int a, int b, float k)
        {
            float ca = 1f, cb = 1f;
            bool ga = wheels[a].GetGroundHit(out var ha);
            bool gb = wheels[b].GetGroundHit(out var hb);
            if (ga) ca = (-wheels[a].transform.InverseTransformPoint(ha.point).y - wheels[a].radius) / wheels[a].suspensionDistance;
            if (gb) cb = (-wheels[b].transform.InverseTransformPoint(hb.point).y - wheels[b].radius) / wheels[b].suspensionDistance;
            // The more extended side is pushed down and the other up: 0.6 against 0.4 with k 18000
            // gives 3600 N each way, and an airborne wheel gets none.
            float f = (ca - cb) * k;
            if (ga) rb.AddForceAtPosition(wheels[a].transform.up * -f, wheels[a].transform.position);
            if (gb) rb.AddForceAtPosition(wheels[b].transform.up * f, wheels[b].transform.position);
        }

        void Update()
        {
            if (rb == null) return;
            for (int i = 0; i < 4; i++)
            {
                wheels[i].GetWorldPose(out var pos, out var rot);
                visuals[i].position = pos;
                visuals[i].rotation = rot * visualOffset[i];
            }
            if (brakeLights != null)
                foreach (var bl in brakeLights)
                    if (bl) bl.material.SetColor("_EmissionColor",
                        new Color(1f, 0.05f, 0.1f) * (brake > 0.1f ? 9f : 2.2f));
            if (wing && wing.gameObject.activeSelf)
            {
                // The rotation is relative to 14, the rest pose: the target is 38 when braking
                // above 60 km/h and 3 when running straight above 160 km/h.
                float target = (brake > 0.3f && SpeedKmh > 60f) ? 38f :
                               (SpeedKmh > 160f && Mathf.Abs(steer) < 0.1f) ? 3f : 14f;
                wing.localRotation = Quaternion.Slerp(wing.localRotation,
                    wingRest * Quaternion.AngleAxis(-(target - 14f), wingAxis), Time.deltaTime * 6f);
            }
            if (engine)
            {
                engine.mute = !audioEnabled || AudioListener.pause;
                // Pitch runs from 0.55 to 2.6 as rpm rises towards rpmMax.
                float n = Mathf.Clamp01(MotorRpm / spec.rpmMax);
                engine.pitch = Mathf.Lerp(0.55f, 2.6f, n);
                engine.volume = Mathf.Lerp(engine.volume, 0.12f + 0.35f * Mathf.Max(throttle, n * 0.6f), Time.deltaTime * 4f);
            }
        }

        ParticleSystem MakeSmoke(Transform parent)
        {
            var go = new GameObject("TyreSmoke");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.down * 0.3f;
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared so nothing shows until it is configured, and its
            // rate stays zero until FixedUpdate sets 60 for a skidding rear wheel.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = 1.8f; main.startSpeed = 1.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new Color(0.9f, 0.9f, 0.92f, 0.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.gravityModifier = -0.05f;
            var emis = ps.emission; emis.rateOverTime = 0;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.2f;
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 2.2f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.45f, 0), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            ps.GetComponent<ParticleSystemRenderer>().material = Resources.Load<Material>("Materials/Smoke");
            ps.Play();
            return ps;
        }

        static AudioClip EngineClip()
        {
            // Synthesize a loopable additive-harmonics motor note.
            int rate = 44100, len = rate;
            float[] d = new float[len];
            // The fixed seed makes the clip identical on every call.
            var rnd = new System.Random(7);
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)rate;
                // 220 Hz fits exactly 220 times into the one-second clip, so the sine at f0 and
                // the one at 2·f0 both join seamlessly at the loop; the detuned third is rounded
                // to whole hertz so that it joins too.
                float f0 = 220f; // loop period divides len exactly
                float v = 0.5f * Mathf.Sin(2 * Mathf.PI * f0 * t)
                        + 0.25f * Mathf.Sin(2 * Mathf.PI * f0 * 2 * t)
                        + 0.12f * Mathf.Sin(2 * Mathf.PI * Mathf.RoundToInt(f0 * 3.01f) * t)
                        + 0.08f * Mathf.Sin(345.5752f * t);
                v += ((float)rnd.NextDouble() - 0.5f) * 0.05f;
                // The harmonics peak at 0.95, plus 0.025 of noise, so scaling by 0.6 keeps samples
                // within ±0.59.
                d[i] = v * 0.6f;
            }
            var clip = AudioClip.Create("ev_motor", len, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        public void ResetTo(Vector3 pos, Quaternion rot)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            transform.SetPositionAndRotation(pos, rot);
            rb.position = pos; rb.rotation = rot;
            // Trails are cleared so no mark joins the old and new positions, and zeroing lastVel
            // keeps the next GForce reading from spiking.
            foreach (var t in skids) if (t) { t.emitting = false; t.Clear(); }
            lastVel = Vector3.zero;
        }
    }
}
