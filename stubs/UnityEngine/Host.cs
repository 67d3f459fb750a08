// Stand-in for the Unity player loop. Host is not Unity API: the player stand-in and the tests
// drive the game through it, one frame of 1/60 s at a time.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        internal static int FrameCount;
        static string prefsPath = "prefs.json";

        public static bool Quitting;
        public static string PrefsPath { get => prefsPath; set { prefsPath = value; PlayerPrefs.Unload(); } }

        // What a UI text shows, rich-text tags taken out; null when it shows nothing.
        public static string Shown(UI.Text t) =>
            t.enabled && t.text != "" && t.gameObject.activeInHierarchy ? Regex.Replace(t.text, @"</?(b|i|color|size)(=[^>]*)?>", "") : null;

        public static void Press(KeyCode k) { if (Held.Add(k)) Down.Add(k); }
        public static void Release(KeyCode k) { Held.Remove(k); }

        public static void Frame()
        {
            Flush();
            FrameCount++;
            Time.Advance(1f / 60f);
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-6)
            {
                Time.BeginFixed();
                Run("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.EndFixed();
            }
            Run("Update");
            Resume(false);
            Run("LateUpdate");
            Resume(true);
            Flush();
            Down.Clear();
        }

        static void Run(string message)
        {
            Scripts.RemoveAll(s => s.destroyed);
            foreach (var s in Scripts.ToArray()) if (s.Live) s.Send(message);
        }

        static void Resume(bool endOfFrame)
        {
            Coroutines.RemoveAll(c => c.done || !c.owner);
            foreach (var co in Coroutines.ToArray()) if (co.Ready(endOfFrame)) co.Step();
        }

        static void Flush()
        {
            while (Doomed.Count > 0)
            {
                var all = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in all)
                    if (o is GameObject go) go.Kill(); else if (o is Component c) c.Kill();
            }
        }

        // Ends every object and clears input and time, so that a test starts from an empty scene.
        public static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go.transform.parent is null) go.Kill();
            Objects.Clear(); Scripts.Clear(); Coroutines.Clear(); Doomed.Clear(); Held.Clear(); Down.Clear();
            Physics.Clear();
            Time.Reset();
            Quitting = false;
        }
    }
}
