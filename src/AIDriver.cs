/*
 * Drives a CarController each physics step, either flat out along a straight strip in drag mode or
 * around the world's track point list. In track mode it keeps a running nearest-point index and
 * steers at a point some samples ahead, shifted sideways by laneOffset. It also caps speed from
 * the tightest curve it finds ahead, and sets throttle and brake from the gap between that cap and
 * the current speed. A car that is far off the line, slow for over three seconds or tipped over is
 * slowed or reset onto the track.
 */
using UnityEngine;

namespace HypercarX
{
    /// <summary>Pure-pursuit + preview path controller for AI cars.
    /// Samples the upcoming track spline; corner preview speed adapts to mu and CL.</summary>
    public class AIDriver : MonoBehaviour
    {
        public World world;
        public float laneOffset;
        public bool dragMode;

        CarController car;
        int lastIndex = -1;
        float stuckTimer;
        public float skill = 0.9f;

        void Awake() { car = GetComponent<CarController>(); }

        void FixedUpdate()
        {
            if (car == null || world == null || car.locked) return;

            if (dragMode)
            {
                // Full throttle down the strip, brake once past the end.
                bool stop = transform.position.z > 430f;
                car.throttle = stop ? 0f : 1f;
                car.brake = stop ? 1f : 0f;
                car.handbrake = 0f;
                car.steer = SteerTo(new Vector3(laneOffset, 0f, transform.position.z + 60f));
                return;
            }

            var t = world.track;
            int n = t.Count;
            int idx = lastIndex < 0 ? world.ClosestTrackIndex(transform.position)
                                    : LocalClosest(lastIndex);
            lastIndex = idx;
            float speed = car.SpeedKmh / 3.6f;

            // pick preview target ahead (speed-scaled)
            int look = Mathf.Clamp(2 + Mathf.RoundToInt(speed / 9f), 2, 9);
            Vector3 tgt = t[(idx + look) % n];
            Vector3 tgt2 = t[(idx + look + 1) % n];
            Vector3 fwd = (tgt2 - tgt).normalized;
            // lane offset laterally
            Vector3 left = Vector3.Cross(Vector3.up, fwd);
            Vector3 aim = tgt + left * laneOffset;

            float steer = SteerTo(aim);

            // speed plan: find min corner-safe speed over horizon
            float desired = 95f;
            for (int k = 2; k < 14; k += 2)
            {
                Vector3 a = t[(idx + k) % n];
                Vector3 b = t[(idx + k + 3) % n];
                Vector3 c = t[(idx + k + 6) % n];
                float ang = Vector3.Angle(b - a, c - b) * Mathf.Deg2Rad;
                float seg = Vector3.Distance(a, b);
                if (ang < 0.01f) continue;
                // Radius is estimated as chord length over turn angle, so a 20 m chord turning 0.2
                // rad gives R = 100 m.
                float R = seg / ang;
                float vC = Mathf.Sqrt(car.spec.mu * 9.81f * R * (1 + car.spec.cl * 0.15f)) * skill;
                // brake envelope back to now
                float dist = Vector3.Distance(t[idx], a);
                // Fastest speed now that can still brake down to vC over dist, assuming
                // deceleration of 0.8 × mu × g.
                float vAllow = Mathf.Sqrt(vC * vC + 2f * car.spec.mu * 9.81f * 0.8f * dist);
                desired = Mathf.Min(desired, vAllow);
            }

            // recovery: badly misaligned -> pull to next point
            float off = Vector3.Distance(Vector3.ProjectOnPlane(transform.position - t[idx], Vector3.up), Vector3.zero);
            if (off > 9f)
            {
                desired = Mathf.Min(desired, 16f);
                steer = SteerTo(t[(idx + 4) % n]);
            }

            float err = desired - speed;
            // Throttle reaches full at 4 m/s under the target and is cut by up to 60% at full
            // steering lock.
            car.throttle = Mathf.Clamp01(err * 0.25f) * (1f - Mathf.Abs(steer) * 0.6f);
            // Braking starts only beyond 2 m/s over the target and is full at about 8.3 m/s over.
            car.brake = err < -2f ? Mathf.Clamp01(-err * 0.12f) : 0f;
            car.handbrake = 0f;
            car.steer = steer;

            // anti-stuck
            if (speed < 1.5f) stuckTimer += Time.fixedDeltaTime; else stuckTimer = 0f;
            // A dot product below 0.2 means the car is tilted more than about 78 degrees from
            // upright.
            if (stuckTimer > 3f || Vector3.Dot(transform.up, Vector3.up) < 0.2f)
            {
                stuckTimer = 0f;
                Vector3 p = t[idx] + Vector3.up * 0.8f;
                car.ResetTo(p, Quaternion.LookRotation(t[(idx + 1) % n] - t[idx]));
            }
        }

        float SteerTo(Vector3 target)
        {
            Vector3 local = transform.InverseTransformPoint(target);
            float ang = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // Full lock is reached at 22 degrees off the car's forward axis.
            return Mathf.Clamp(ang / 22f, -1f, 1f);
        }

        int LocalClosest(int from)
        {
            var t = world.track;
            int n = t.Count;
            int best = from; float bd = float.MaxValue;
            // Searches from 4 points behind to 12 ahead of the last index, wrapping around the
            // loop.
            for (int k = -4; k <= 12; k++)
            {
                int i = (from + k + n) % n;
                float d = (t[i] - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            // 900 is 30 m squared, so a nearest point farther than that triggers a search of the
            // whole track.
            if (bd > 900f) best = world.ClosestTrackIndex(transform.position);
            return best;
        }
    }
}
