using System;
using System.Collections.Generic;
using UnityEngine;

namespace HypercarX
{
    [Serializable]
    public class ScoreEntry { public string mode; public string who; public string car; public string date; public float time; }

    [Serializable] class ScoreStore { public List<ScoreEntry> s = new List<ScoreEntry>(); }

    public static class Leaderboard
    {
        const string Key = "hx_scores_v1";
        static ScoreStore store;
        static ScoreStore S => store != null ? store : (store = LoadS());
        static ScoreStore LoadS()
        {
            // If parsing fails, store stays null and is replaced below, so a bad save gives an
            // empty table.
            try { store = JsonUtility.FromJson<ScoreStore>(PlayerPrefs.GetString(Key, "{}")); } catch { }
            if (store == null) store = new ScoreStore();
            return store;
        }

        /// <summary>Records a score and returns its rank (1-10), or 0 when not top 10.</summary>
        public static int Add(string mode, string who, string car, float time)
        {
            var e = new ScoreEntry { mode = mode, who = who, car = car, time = time, date = DateTime.Now.ToString("yyyy-MM-dd") };
            S.s.Add(e);
            // IndexOf compares by reference, so the new entry finds its own place even if an equal
            // time already exists; entries with equal times keep no fixed order because the sort
            // is unstable.
            int rank = Top(mode, 100).IndexOf(e) + 1;
            // Only this mode's list is trimmed to ten; other modes are left alone. The ten are
            // taken first, as RemoveAll moves entries while it runs.
            var top = Top(mode, 10);
            S.s.RemoveAll(x => x.mode == mode && !top.Contains(x));
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(S)); PlayerPrefs.Save();
            // The new entry may already be trimmed at this point, but its rank was taken before
            // that, so any rank above ten is reported as 0.
            return rank > 10 ? 0 : rank;
        }

        public static List<ScoreEntry> Top(string mode, int n)
        {
            var l = S.s.FindAll(x => x.mode == mode);
            l.Sort((a, b) => a.time.CompareTo(b.time));
            if (l.Count > n) l.RemoveRange(n, l.Count - n);
            return l;
        }
    }
}
