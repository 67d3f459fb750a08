using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HypercarX.Tests
{
    // Starts the game as the player does, on an empty scene and a fresh prefs folder, and drives it
    // with the player's own commands.
    static class Game
    {
        public static string Config;

        public static void Start()
        {
            Config = Path.Combine(Path.GetTempPath(), "hx-test-" + Guid.NewGuid());
            Host.PrefsPath = Path.Combine(Config, "HypercarX", "prefs.json");
            Reopen();
        }

        // Starts the game again on the same prefs, as a second launch would.
        public static void Reopen()
        {
            Host.Reset();
            Player.Start();
        }

        public static string Do(params string[] lines)
        {
            var w = new StringWriter();
            foreach (var l in lines) Player.Run(l, w);
            return w.ToString();
        }

        public static string Screen() => Do("screen");

        // Runs the game until the screen matches the pattern; false if it never does.
        public static bool WaitFor(string pattern, float seconds)
        {
            for (float t = 0; t < seconds; t += 0.25f)
            {
                if (Regex.IsMatch(Screen(), pattern)) return true;
                Do("wait 0.25");
            }
            return Regex.IsMatch(Screen(), pattern);
        }

        public static CarController Car(string name) =>
            Array.Find(UnityEngine.Object.FindObjectsByType<CarController>(FindObjectsSortMode.None), c => c.name == name);

        // The player program itself, started by a user on this test's prefs folder.
        public static string Launch(string input, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(typeof(Player).Assembly.Location);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["XDG_CONFIG_HOME"] = Config;
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
