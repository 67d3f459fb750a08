using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HypercarX.Tests
{
    // Starts the game as the player does, on an empty scene and a fresh prefs file, and drives it
    // with the player's own commands.
    static class Game
    {
        public static void Start()
        {
            Host.Reset();
            Host.PrefsPath = Path.Combine(Path.GetTempPath(), "hx-test-" + Guid.NewGuid() + ".json");
            Player.Start();
        }

        public static string Do(params string[] lines)
        {
            var w = new StringWriter();
            foreach (var l in lines) Player.Run(l, w);
            return w.ToString();
        }

        public static string Screen() => Do("screen");
    }
}
