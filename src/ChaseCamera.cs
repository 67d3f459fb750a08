using UnityEngine;

namespace HypercarX
{
    /// <summary>
    /// Three gameplay cameras (cycled with C) plus a cinematic “film” camera that
    /// periodically pops to an action framing of the car.
    /// </summary>
    public class ChaseCamera : MonoBehaviour
    {
        /// <summary>
        /// The number of entries sets the mode cycle. Index 3 and beyond fall to the cinematic
        /// branch.
        /// </summary>
        static public readonly string[] Names = { "Chase", "Far chase", "Bonnet", "Cinematic" };
        public Transform target;
        public int mode;
        Camera cam;
        Vector3 vel;
        Vector3 cinePoint;
        float cineTimer;

        private void Awake() { cam = GetComponent<Camera>(); }

        public void Next() { mode = (mode + 1) % Names.Length; cineTimer = 0f; }

        private void LateUpdate()
        {
            if (!target) return;
            var rb = target.GetComponent<Rigidbody>();
            float speed = rb ? rb.linearVelocity.magnitude : 0f;
            // Heading is flattened to the horizontal so the chase cams do not pitch with the car.
            // When the car points straight up, the camera falls back to world forward.
            Vector3 fwd = Vector3.ProjectOnPlane(target.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            switch (mode)
            {
                case 0: case 1:
                {
                    float back = mode == 0 ? 6.8f : 11f;
                    float up = mode == 0 ? 2.1f : 3.6f;
                    Vector3 want = target.position - fwd * back + Vector3.up * up;
                    // SmoothDamp's velocity is shared between both chase modes, so switching
                    // between them glides instead of snapping.
                    transform.position = Vector3.SmoothDamp(transform.position, want, ref vel, 0.06f);
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(target.position + Vector3.up * 0.9f + fwd * 3f - transform.position), Time.deltaTime * 10f);
                    break;
                }
                case 2:
                    transform.position = target.position + target.up * 1.22f + target.forward * 0.9f;
                    transform.rotation = Quaternion.LookRotation(target.forward, target.up);
                    break;
                default: // cinematic film camera
                    cineTimer -= Time.deltaTime;
                    // A new vantage is picked every 4 s or whenever the car gets more than 70 m
                    // away. It is placed ahead of the car, farther at speed but within 60 m so that
                    // it starts inside those 70 m, on a random side.
                    if (cineTimer <= 0f || (cinePoint - target.position).magnitude > 70f)
                    {
                        Vector3 across = Vector3.Cross(Vector3.up, fwd);
                        cinePoint = target.position + fwd * Mathf.Min(25f + speed * 0.8f, 60f)
                            + across * (Random.value > 0.5f ? 9f : -9f) + Vector3.up * (1f + Random.value * 4f);
                        cineTimer = 4f;
                    }
                    transform.position = cinePoint;
                    transform.rotation = Quaternion.LookRotation(target.position + Vector3.up * 0.6f - transform.position);
                    break;
            }
            if (cam)
                cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, (mode == 3 ? 40f : 62f) + Mathf.Min(22f, speed * 0.22f), Time.deltaTime * 3f);
        }
    }
}
