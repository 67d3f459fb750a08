/*
 * Tests that garage picks, settings and leaderboard entries change what the game shows and persist
 * to the prefs file. Persistence is checked through a relaunch of the player process or a Reopen
 * on the same prefs. Damaged saves, out-of-range stored part indices and Leaderboard ranking and
 * trimming are also covered. Garage.Resolve is checked directly as well. Tests that change static
 * Garage state restore it in a finally block, so later tests see the same defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    public class GarageSettingsLeaderboardTests
    {
        /// <summary>
        /// Splits a screen dump into lines and keeps those matching the pattern.
        /// </summary>
        static string[] Lines(string screen, string pattern) =>
            screen.Split('\n').Where(l => Regex.IsMatch(l, pattern)).ToArray();

        [Fact]
        public void GaragePicksChangeTheStatsAndAreKeptAcrossARestart()
        {
            // Garage picks are static, so they are saved here and put back in finally.
            int variant = Garage.variant, paint = Garage.paint;
            var picked = new Dictionary<string, int>(Garage.Picked);
            try
            {
                Game.Start();
                var before = Game.Do("click GARAGE", "screen");
                var after = Game.Do("click CAR", "click TYRES", "click MOTORS", "click PAINT", "screen");
                // Four slot lines plus the one stats line containing "kg ·" make five.
                var picks = Lines(after, "^(CAR|TYRES|MOTORS|PAINT)|kg ·");
                Assert.Equal(5, picks.Length);
                // Each of the five lines must differ from the garage as first shown.
                foreach (var line in picks) Assert.DoesNotContain(line, before);
                Assert.Contains("MOTORS: Overboost +350 kW   + Sub-2 s 0-60 potential   - Traction-limited", after);

                // A separate process on the same prefs folder shows the same picks, so they were
                // saved.
                var relaunched = Game.Launch("click GARAGE\nscreen\n");
                foreach (var line in picks) Assert.Contains(line, relaunched);

                var v = Garage.Variants[Garage.variant];
                Assert.Contains("P1  " + v.id + " · " + v.name, Game.Do("click BACK", "click SINGLE PLAYER", "click FREE ROAM", "screen"));
            }
            finally
            {
                Garage.variant = variant; Garage.paint = paint;
                foreach (var kv in picked) Garage.Picked[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void SettingsCycleAreKeptAndTakeEffect()
        {
            Game.Start();
            // One click on each setting moves it from its default to these values.
            var expected = new[] { "LAPS: 5", "AI OPPONENTS: 0", "AI DIFFICULTY: Hard", "TOUCH CONTROLS: On",
                "TILT STEERING (phones): On", "UNITS: mph", "GRAPHICS: Fast (mobile)", "SOUND: Off" };
            var s = Game.Do("click SETTINGS", "click LAPS", "click AI OPPONENTS", "click AI DIFFICULTY",
                "click TOUCH", "click TILT", "click UNITS", "click GRAPHICS", "click SOUND", "screen");
            foreach (var e in expected) Assert.Contains(e, s);
            // Sound Off mutes the listener and Fast graphics turns antialiasing off at once.
            Assert.Equal(0f, AudioListener.volume);
            Assert.Equal(0, QualitySettings.antiAliasing);

            // Reopen starts over on the same prefs, so the settings must come back from storage.
            Game.Reopen();
            s = Game.Do("click SETTINGS", "screen");
            foreach (var e in expected) Assert.Contains(e, s);
            Assert.Contains("5 laps · 0 AI · Hard", Game.Do("click BACK", "click SINGLE PLAYER", "screen"));
            s = Game.Do("click RACE vs AI", "wait 1", "screen");
            // With 0 AI opponents the position is out of 1 car, and the race uses the 5 laps set.
            Assert.Contains("/1   LAP 1/5", s);
            Assert.Contains("mph", s);
            Assert.Contains("GAS", s);

            // From the pause menu, SOUND turns sound back on at once, while LAPS moves to 1 lap
            // for the next race.
            Game.Do("press Escape", "wait 0.1", "release Escape", "click SETTINGS", "click SOUND", "click LAPS");
            Assert.Equal(1f, AudioListener.volume);
            Assert.Contains("1 laps", Game.Do("click BACK", "click MAIN MENU", "click SINGLE PLAYER", "screen"));
        }

        [Fact]
        public void LeaderboardListsEachCategoryAndSurvivesARestart()
        {
            Game.Start();
            var empty = Game.Launch("click LEADERBOARD\nscreen\n");
            // On fresh prefs, each of the three categories reports it is empty.
            Assert.Equal(3, Regex.Matches(empty, "no times yet").Count);
            foreach (var h in new[] { "BEST LAPS", "RACE TIMES", "QUARTER MILE" }) Assert.Contains(h, empty);

            // Added from the test process, then read by the launched process, so Add must save to
            // prefs.
            Leaderboard.Add("Drag", "P1", "HX-T · Test Car", 1.5f);
            var kept = Game.Launch("click LEADERBOARD\nscreen\n");
            // 1.5 s is shown as 0:01.500, followed by today's date.
            Assert.Contains("1. 0:01.500  P1  HX-T · Test Car  " + DateTime.Now.ToString("yyyy-MM-dd"), kept);
            Assert.Contains("1. 0:01.500  P1  HX-T · Test Car", Game.Do("click LEADERBOARD", "screen"));
        }

        [Fact]
        public void DamagedSavesReadAsEmpty()
        {
            Game.Start();
            PlayerPrefs.SetString("hx_scores_v1", "{not json");
            PlayerPrefs.SetString("hx_ghosts_v1", "[1, 2");
            PlayerPrefs.Save();
            var s = Game.Launch("click LEADERBOARD\nscreen\nclick BACK\nclick SPECTATE\nscreen\n");
            Assert.Equal(3, Regex.Matches(s, "no times yet").Count);
            // An unreadable ghost save leaves no ghost, so the menu shows how to record one.
            Assert.Contains("GHOST DUEL (set 2 laps in Time Trial)", s);
        }

        [Fact]
        public void LeaderboardAddRanksWithinItsModeAndKeepsTen()
        {
            Game.Start();
            // Modes with GUIDs keep out entries left by earlier tests on the shared store.
            string mode = "Test" + Guid.NewGuid(), other = "Other" + Guid.NewGuid(), slowFirst = "Slow" + Guid.NewGuid();
            Assert.Equal(1, Leaderboard.Add(other, "P1", "car", 50f));
            // Add returns the 1-based rank, so each slower time lands last: 10 s is rank 1 and 19
            // s is rank 10.
            for (int i = 0; i < 10; i++) Assert.Equal(i + 1, Leaderboard.Add(mode, "P1", "car", 10f + i));
            // A full board of ten has no place for 30 s, so Add returns 0.
            Assert.Equal(0, Leaderboard.Add(mode, "P2", "car", 30f));
            // 1 s takes rank 1 and pushes 19 s off, leaving 1 to 18.
            Assert.Equal(1, Leaderboard.Add(mode, "P2", "car", 1f));
            var top = Leaderboard.Top(mode, 100);
            Assert.Equal(10, top.Count);
            Assert.Equal(1f, top[0].time);
            Assert.Equal(18f, top[9].time);
            Assert.Equal(3, Leaderboard.Top(mode, 3).Count);
            Assert.Single(Leaderboard.Top(other, 100));

            // Stored 59, 50, 58, 51 ... 54: the one to trim is not the last in the list.
            for (int i = 0; i < 10; i++) Leaderboard.Add(slowFirst, "P1", "car", i % 2 == 0 ? 59f - i / 2 : 50f + i / 2);
            // Adding 1 s must drop 59, which was stored first, not 54, which was stored last.
            Assert.Equal(1, Leaderboard.Add(slowFirst, "P2", "car", 1f));
            Assert.Equal(new[] { 1f, 50f, 51f, 52f, 53f, 54f, 55f, 56f, 57f, 58f }, Leaderboard.Top(slowFirst, 100).ConvertAll(e => e.time));
        }

        [Fact]
        public void ResolveAddsPartDeltasClampsTheVariantAndFloorsClAndCrr()
        {
            Garage.Load();
            var picked = new Dictionary<string, int>(Garage.Picked);
            // v is changed in place below, so its crr is saved and restored.
            var v = Garage.Variants[3];
            float crr = v.crr;
            try
            {
                foreach (var s in Garage.Slots) Garage.Picked[s] = 0;
                // With every slot at part 0, the resolved car matches the variant's base values.
                var stock = Garage.Resolve(3, true);
                Assert.Equal(v.mass, stock.mass);
                // Power is stored in kW and resolved in W.
                Assert.Equal(v.powerKW * 1000f, stock.powerW);

                Garage.Picked["Motors"] = 1;
                Garage.Picked["Brakes"] = 1;
                var tuned = Garage.Resolve(3, true);
                // Motors part 1 adds 35 kg and Brakes part 1 adds 20 kg on top of the variant's
                // mass.
                Assert.Equal(v.mass + 35 + 20, tuned.mass);
                Assert.Equal((v.powerKW + 350) * 1000f, tuned.powerW);
                Assert.Equal(v.torque + 300, tuned.torque);
                Assert.Equal(0.85f, tuned.brakeScale, 3);
                // Passing false leaves the parts out, so the mass stays at the variant's.
                Assert.Equal(v.mass, Garage.Resolve(3, false).mass);

                // Index 99 resolves to the last variant and -4 to the first.
                Assert.Equal(Garage.Resolve(Garage.Variants.Length - 1, false).title, Garage.Resolve(99, false).title);
                Assert.Equal(Garage.Resolve(0, false).title, Garage.Resolve(-4, false).title);

                Garage.Picked["Aero"] = 2;
                Garage.Picked["Tyres"] = 2;
                v.crr = 0.006f;
                var slick = Garage.Resolve(3, true);
                // Aero part 2 would push lift below zero, so cl is floored at 0.
                Assert.Equal(0f, slick.cl);
                // Tyres part 2 on a base crr of 0.006 would go below the floor, so crr stops at
                // 0.004.
                Assert.Equal(0.004f, slick.crr);
            }
            finally
            {
                v.crr = crr;
                foreach (var kv in picked) Garage.Picked[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void StoredPartIndicesOutOfRangeAreClamped()
        {
            Game.Start();
            // The stored indices 9 and -3 lie outside each slot's parts and must clamp to the last
            // tyre and the first brake on load.
            PlayerPrefs.SetInt("hx_part_Tyres", 9);
            PlayerPrefs.SetInt("hx_part_Brakes", -3);
            PlayerPrefs.Save();
            var s = Game.Launch("click GARAGE\nscreen\n");
            Assert.Contains("TYRES: Eco low-RR", s);
            Assert.Contains("BRAKES: Carbon-ceramic", s);
        }
    }
}
