/*
 * Records and replays laps. GhostLap packs each sampled pose as seven floats and blends between
 * neighbouring samples, GhostBank keeps the two quickest laps as JSON in PlayerPrefs, and
 * GhostPlayer moves its object along a lap by elapsed time. Sample treats consecutive samples as
 * 1/Hz seconds apart, so laps must be recorded at that rate for replay timing to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HypercarX
{
    // A lap of telemetry: transform position+rotation sampled at 20 Hz.
    // Stored as a flat float list.
    [Serializable]
    public class GhostLap
    {
        public List<float> d = new List<float>(); // 7 floats per sample: px,py,pz,qx,qy,qz,qw
        public float lapTime;
        public string car;
        public string date;
        public const float Hz = 20f;

        public void Add(Transform t)
        {
            var p = t.position;
            var r = t.rotation;
            d.Add(p.x); d.Add(p.y); d.Add(p.z);
            d.Add(r.x); d.Add(r.y); d.Add(r.z); d.Add(r.w);
        }

        /// <summary>
        /// Integer division, so 70 floats give 10 samples and any incomplete trailing group is
        /// ignored.
        /// </summary>
        public int Count => d.Count / 7;

        // Interpolated pose at time seconds.
        public void Sample(float time, out Vector3 pos, out Quaternion rot)
        {
            // At 1.23 s, f = 24.6, so i = 24 and u = 0.6: 60% of the way from sample 24 to 25. The
            // upper bound keeps i + 1 inside the list: with 100 samples f stops at 98.999,
            // blending 98 and 99.
            float f = Mathf.Clamp(time * Hz, 0, Count - 1.001f);
            int i = Mathf.FloorToInt(f);
            float u = f - i;
            pos = Vector3.Lerp(P(i), P(i + 1), u);
            rot = Quaternion.Slerp(Q(i), Q(i + 1), u);
        }
        /// <summary>
        /// Clamped before multiplying by 7, so an out-of-range index reads the first or last pose.
        /// </summary>
        Vector3 P(int i) { i = Mathf.Clamp(i, 0, Count - 1) * 7; return new Vector3(d[i], d[i + 1], d[i + 2]); }
        Quaternion Q(int i) { i = Mathf.Clamp(i, 0, Count - 1) * 7; return new Quaternion(d[i + 3], d[i + 4], d[i + 5], d[i + 6]); }
    }

    [Serializable] class GhostStore { public List<GhostLap> laps = new List<GhostLap>(); }

    // Keeps the two fastest laps in PlayerPrefs.
    public static class GhostBank
    {
        const string Key = "hx_ghosts_v1";
        static GhostStore store;
        /// <summary>
        /// Loaded from PlayerPrefs on first use and then kept in memory.
        /// </summary>
        static GhostStore S => store != null ? store : (store = Load());
        /// <summary>
        /// A stored string that is empty, fails to parse or parses to null gives an empty store
        /// rather than an exception.
        /// </summary>
        static GhostStore Load() { var s = PlayerPrefs.GetString(Key, ""); GhostStore r; try { r = string.IsNullOrEmpty(s) ? new GhostStore() : JsonUtility.FromJson<GhostStore>(s); } catch { r = new GhostStore(); } return r ?? new GhostStore(); }
        public static List<GhostLap> Laps => S.laps;

        public static bool Submit(GhostLap lap)
        {
            // Decided before the new lap is added, against the current fastest at index 0.
            bool isBest = S.laps.Count == 0 || lap.lapTime < S.laps[0].lapTime;
            S.laps.Add(lap);
            // Ascending by time, then everything after the first two is dropped, so a lap slower
            // than both kept laps is discarded at once.
            S.laps.Sort((a, b) => a.lapTime.CompareTo(b.lapTime));
            while (S.laps.Count > 2) S.laps.RemoveAt(S.laps.Count - 1);
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(S));
            PlayerPrefs.Save();
            return isBest;
        }
    }

    public class GhostPlayer : MonoBehaviour
    {
        public GhostLap lap;
        public float startTime = -1f;
        public bool loop = true;
        void Update()
        {
            if (lap == null || lap.Count < 2) return;
            // A negative startTime holds the ghost on its first pose.
            float t = startTime < 0 ? 0 : Time.time - startTime;
            // When looping, passing the lap time restarts the clock from this frame.
            if (loop && t > lap.lapTime) { startTime = Time.time; t = 0f; }
            Vector3 p; Quaternion r; lap.Sample(t, out p, out r);
            transform.SetPositionAndRotation(p, r);
        }
    }
}
