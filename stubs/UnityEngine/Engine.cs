// Stand-in for the Unity engine: time, keyboard input, application, resources, PlayerPrefs,
// JsonUtility, Debug and ScreenCapture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeD, fixedTimeD, unscaledD;
        static float delta;
        static bool inFixed;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static float time => (float)(inFixed ? fixedTimeD : timeD);
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)unscaledD;

        internal static void Advance(float dt) { unscaledD += dt; delta = dt * timeScale; timeD += delta; }
        internal static void BeginFixed() { fixedTimeD += fixedDeltaTime; inFixed = true; }
        internal static void EndFixed() => inFixed = false;
        internal static void Reset() { timeD = fixedTimeD = unscaledD = 0; delta = 0; inFixed = false; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public enum KeyCode
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Space, Escape, Return, UpArrow, DownArrow, LeftArrow, RightArrow, LeftShift, RightShift, Comma, Period, Slash
    }

    public static class Input
    {
        public static bool multiTouchEnabled;
        public static bool touchSupported => false;
        public static Vector3 acceleration => Vector3.zero;
        public static bool GetKey(KeyCode k) => Host.Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Host.Down.Contains(k);
        public static float GetAxis(string axis)
        {
            if (axis == "Horizontal") return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
            if (axis == "Vertical") return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
            throw new ArgumentException("Input Axis " + axis + " is not setup.");
        }
        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;
    }

    public enum RuntimePlatform { LinuxPlayer, WebGLPlayer }
    public static class SleepTimeout { public const int NeverSleep = -1; }
    public static class Screen { public static int sleepTimeout; }

    public static class Application
    {
        public static int targetFrameRate;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static void Quit() => Host.Quitting = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class ScreenCapture
    {
        // No renderer here: the capture holds the visible UI text, one text a line.
        public static void CaptureScreenshot(string path)
        {
            var lines = new List<string>();
            var canvas = Object.FindFirstObjectByType<Canvas>();
            if (canvas) foreach (var t in canvas.GetComponentsInChildren<UI.Text>()) if (Host.Shown(t) is string s) lines.Add(s);
            File.WriteAllLines(Path.ChangeExtension(path, ".txt"), lines);
        }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public class Font : Object { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        // Reads Resources/<path>.json|.txt, .mat or .prefab beside the program; null when missing.
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (cache.TryGetValue(key, out var o)) return (T)o;
            string file = Path.Combine(Root, path);
            if (typeof(T) == typeof(TextAsset))
            {
                string f = File.Exists(file + ".json") ? file + ".json" : file + ".txt";
                if (File.Exists(f)) o = new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(f) };
            }
            else if (typeof(T) == typeof(Material) && File.Exists(file + ".mat"))
                o = new Material(Material.Default) { name = Path.GetFileName(path) };
            else if (typeof(T) == typeof(GameObject) && File.Exists(file + ".prefab"))
                o = Prefab.Read(File.ReadAllText(file + ".prefab"));
            return (T)(cache[key] = o);
        }

        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    // The subset of Unity's YAML prefab that the placeholder car uses: GameObjects with names,
    // Transforms (local pose, children in order), built-in meshes and mesh renderers.
    static class Prefab
    {
        internal static GameObject Read(string yaml)
        {
            var docs = new Dictionary<string, (string type, Dictionary<string, string> f, Dictionary<string, List<string>> lists)>();
            string id = null, key = null;
            foreach (var raw in yaml.Split('\n'))
            {
                string line = raw.TrimEnd();
                var m = Regex.Match(line, @"^--- !u!\d+ &(\d+)");
                if (m.Success) { id = m.Groups[1].Value; continue; }
                if (id == null || line == "") continue;
                if (!line.StartsWith(" ")) { docs[id] = (line.TrimEnd(':'), new Dictionary<string, string>(), new Dictionary<string, List<string>>()); continue; }
                var d = docs[id];
                m = Regex.Match(line, @"^  - (.*)$");
                if (m.Success) { d.lists[key].Add(Ref(m.Groups[1].Value)); continue; }
                m = Regex.Match(line, @"^  (\w+):\s*(.*)$");
                if (m.Success) { key = m.Groups[1].Value; d.f[key] = m.Groups[2].Value; d.lists[key] = new List<string>(); }
            }
            var objects = new Dictionary<string, GameObject>();
            foreach (var (k, d) in docs)
                if (d.type == "GameObject") objects[k] = new GameObject(d.f["m_Name"]);
            GameObject root = null;
            foreach (var (k, d) in docs)
            {
                if (!d.f.TryGetValue("m_GameObject", out var owner)) continue;
                var go = objects[Ref(owner)];
                if (d.type == "Transform")
                {
                    var t = go.transform;
                    t.localPosition = Vec(d.f["m_LocalPosition"]);
                    t.localScale = Vec(d.f["m_LocalScale"]);
                    var q = Map(d.f["m_LocalRotation"]);
                    t.localRotation = new Quaternion(q["x"], q["y"], q["z"], q["w"]);
                    if (Ref(d.f["m_Father"]) == "0") root = go;
                }
                else if (d.type == "MeshFilter") go.AddComponent<MeshFilter>().sharedMesh = Mesh.Builtin(Ref(d.f["m_Mesh"]));
                else if (d.type == "MeshRenderer") go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            }
            foreach (var (k, d) in docs)
                if (d.type == "Transform")
                    foreach (var child in d.lists["m_Children"])
                        objects[Ref(docs[child].f["m_GameObject"])].transform.SetParent(objects[Ref(d.f["m_GameObject"])].transform, false);
            // The prefab is an asset, not part of the scene.
            foreach (var go in objects.Values) Host.Objects.Remove(go);
            return root;
        }

        static Dictionary<string, float> Map(string s)
        {
            var r = new Dictionary<string, float>();
            foreach (Match m in Regex.Matches(s, @"(\w+): ([^,}]+)"))
                if (float.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) r[m.Groups[1].Value] = v;
            return r;
        }
        static Vector3 Vec(string s) { var m = Map(s); return new Vector3(m["x"], m["y"], m["z"]); }
        static string Ref(string s) => Regex.Match(s, @"fileID: (-?\d+)").Groups[1].Value;
    }

    public static class PlayerPrefs
    {
        class Store { public Dictionary<string, int> ints = new Dictionary<string, int>(); public Dictionary<string, string> strings = new Dictionary<string, string>(); }
        static Store store;
        static Store S => store ??= File.Exists(Host.PrefsPath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(Host.PrefsPath)) : new Store();
        internal static void Unload() => store = null;

        public static int GetInt(string key, int fallback = 0) => S.ints.TryGetValue(key, out var v) ? v : fallback;
        public static void SetInt(string key, int value) => S.ints[key] = value;
        public static string GetString(string key, string fallback = "") => S.strings.TryGetValue(key, out var v) ? v : fallback;
        public static void SetString(string key, string value) => S.strings[key] = value;
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Host.PrefsPath)));
            File.WriteAllText(Host.PrefsPath, JsonConvert.SerializeObject(S, Formatting.Indented));
        }
    }

    // Public fields only, as Unity's serializer sees them; the JSON itself is Newtonsoft's.
    public static class JsonUtility
    {
        class Fields : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization ms)
            {
                return new List<JsonProperty>(base.CreateProperties(type, MemberSerialization.Fields)).FindAll(p => p.DeclaringType.GetField(p.UnderlyingName)?.IsPublic == true);
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new Fields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
    }
}
