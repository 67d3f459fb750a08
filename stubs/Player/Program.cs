// Stand-in for the Unity player: creates the scene's GameManager, as a scene would, then runs the
// commands read from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using HypercarX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Player
{
    static void Main()
    {
        Host.PrefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "HypercarX", "prefs.json");
        Start();
        string line;
        while (!Host.Quitting && (line = Console.ReadLine()) != null && Run(line, Console.Out)) { }
    }

    public static void Start() => new GameObject("GameManager").AddComponent<GameManager>();

    // Runs one command line; false once it says quit.
    public static bool Run(string line, TextWriter output)
    {
        var parts = line.Trim().Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "": break;
            case "quit": return false;
            case "wait":
                if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) { output.WriteLine("wait needs seconds, not '" + arg + "'"); break; }
                for (int i = 0; i < s * 60 && !Host.Quitting; i++) Host.Frame();
                break;
            case "click":
                var b = Find<Button>(arg);
                if (b == null) { output.WriteLine("no button " + arg); break; }
                b.onClick.Invoke();
                Host.Frame();
                break;
            case "press":
            case "release":
                bool down = parts[0] == "press";
                if (Enum.TryParse(arg, out KeyCode k) && Enum.IsDefined(k)) { if (down) Host.Press(k); else Host.Release(k); break; }
                var pad = Find<HoldButton>(arg);
                if (pad == null) { output.WriteLine("no key or pad " + arg); break; }
                var e = new PointerEventData(UnityEngine.Object.FindFirstObjectByType<EventSystem>());
                if (down) pad.OnPointerDown(e); else pad.OnPointerUp(e);
                break;
            case "screen":
                foreach (var t in Canvas().GetComponentsInChildren<Text>())
                    if (Host.Shown(t) is string shown) output.WriteLine(shown);
                break;
            default: output.WriteLine("unknown command " + parts[0]); break;
        }
        return true;
    }

    static Canvas Canvas() => UnityEngine.Object.FindFirstObjectByType<Canvas>();

    // The first active control whose label starts with the text.
    static T Find<T>(string label) where T : Component
    {
        if (label == "") return null;
        foreach (var c in Canvas().GetComponentsInChildren<T>())
        {
            var t = c.GetComponentInChildren<Text>();
            if (t != null && Host.Shown(t) is string shown && shown.StartsWith(label)) return c;
        }
        return null;
    }
}
