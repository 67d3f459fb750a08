/*
 * Covers ghost laps from start to finish. Time Trial submits a finished lap to GhostBank, a
 * GhostPlayer replays the stored lap, and the bank keeps the two fastest and saves them to
 * PlayerPrefs. Ghost Duel stays locked until two laps exist. The tests also check how
 * GhostLap.Sample interpolates between recorded samples. Every test that reads or submits laps
 * runs inside WithEmptyBank, so the laps it starts with are known.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    // GhostBank keeps its laps for the process: each test puts back what it found.
    public class GhostTests
    {
        /// <summary>
        /// Runs the test against an empty bank and restores the earlier laps afterwards.
        /// </summary>
        static void WithEmptyBank(System.Action test)
        {
            // The copy is taken before clearing, because Clear empties the same list that would
            // otherwise be restored.
            var saved = new List<GhostLap>(GhostBank.Laps);
            GhostBank.Laps.Clear();
            // Restoring in finally means a failed assertion still leaves the bank as it was for
            // the next test.
            try { test(); }
            finally { GhostBank.Laps.Clear(); GhostBank.Laps.AddRange(saved); }
        }

        // A lap driven straight up the start straight, one sample a metre.
        static GhostLap Straight(float lapTime, float x)
        {
            var lap = new GhostLap { lapTime = lapTime, car = "HX-T · Test Car" };
            // One transform is reused: it is moved before each Add, so each sample holds the pose
            // at that moment.
            var t = new GameObject("sample").transform;
            // Forty samples run from z = -100 to -61 at a fixed x, so two laps with different x
            // run side by side.
            for (int i = 0; i < 40; i++) { t.position = new Vector3(x, 0, -100 + i); lap.Add(t); }
            return lap;
        }

        [Fact]
        public void TimeTrialSavesTheTwoBestLapsAndReplaysTheRecord() => WithEmptyBank(() =>
        {
            Game.Start();
            Assert.Contains("No ghost yet: set a lap!", Game.Do("click SINGLE PLAYER", "click TIME TRIAL", "wait 3", "screen"));
            Game.Do("press P", "wait 0.1", "release P");
            Assert.True(Game.WaitFor("NEW RECORD", 150));
            var first = GhostBank.Laps.Single();
            // More than 200 samples fits 20 samples a second over a lap longer than ten seconds.
            Assert.True(first.Count > 10 * 20, "sampled at 20 Hz over the lap");
            // Fmt must match the HUD's time text exactly, for example 70 s gives 1:10.000.
            Assert.Contains("GHOST (your record) " + Fmt(first.lapTime), Game.Do("wait 0.1", "screen"));
            var ghost = Object.FindFirstObjectByType<GhostPlayer>();
            // The replay uses the very lap object held in the bank, not a copy.
            Assert.Same(first, ghost.lap);
            var from = ghost.transform.position;
            Game.Do("wait 2");
            Assert.True(Vector3.Distance(from, ghost.transform.position) > 20f, "the ghost replays the lap");

            // Reaching LAP 3 means a second lap was submitted, so the bank now holds two laps with
            // the fastest first.
            Assert.True(Game.WaitFor("LAP 3", 150));
            Assert.Equal(2, GhostBank.Laps.Count);
            Assert.True(GhostBank.Laps[0].lapTime <= GhostBank.Laps[1].lapTime);
            // The laps are saved as text under this key that contains a lapTime field.
            Assert.Contains("\"lapTime\"", PlayerPrefs.GetString("hx_ghosts_v1"));
            Assert.Contains("SESSION BEST " + Fmt(GhostBank.Laps[0].lapTime), Game.Screen());
        });

        [Fact]
        public void GhostDuelNeedsTwoLapsThenRacesThem() => WithEmptyBank(() =>
        {
            Game.Start();
            GhostBank.Submit(Straight(70f, 2f));
            Assert.Contains("GHOST DUEL (set 2 laps in Time Trial)", Game.Do("click SPECTATE", "screen"));
            // With only one lap the duel shows this message and the main menu stays up.
            var s = Game.Do("click GHOST DUEL", "screen");
            Assert.Contains("Set two laps in Time Trial first", s);
            Assert.Contains("HYPERCAR-X DRIVE", s);

            GhostBank.Submit(Straight(75f, -2f));
            // The button label now carries both times, 70 s and 75 s formatted as 1:10.000 and
            // 1:15.000.
            s = Game.Do("click SPECTATE", "click GHOST DUEL · 1:10.000 vs 1:15.000", "screen");
            Assert.Contains("GHOST DUEL", s);
            Assert.Contains("Ghost duel: best 1:10.000 (HX-T · Test Car) vs 1:15.000 (HX-T · Test Car)", s);
            var ghosts = Object.FindObjectsByType<GhostPlayer>(FindObjectsSortMode.None);
            Assert.Equal(2, ghosts.Length);
            var at = ghosts.Select(g => g.transform.position.z).ToArray();
            Game.Do("wait 1");
            // Samples are a metre apart and 0.05 s apart (see the Sample test), so replay runs at
            // about 20 m/s, and one second moves each ghost roughly 20 m.
            Assert.All(ghosts.Select((g, i) => g.transform.position.z - at[i]), d => Assert.InRange(d, 15f, 25f));
            Assert.Equal(ghosts[0].transform, Object.FindFirstObjectByType<ChaseCamera>().target);
        });

        [Fact]
        public void SubmitKeepsTheTwoFastestAndATieIsNoRecord() => WithEmptyBank(() =>
        {
            Game.Start();
            // The first lap into an empty bank always counts as a record.
            Assert.True(GhostBank.Submit(Straight(80f, 0)));
            // An equal time returns false, so only a strictly faster lap is a record.
            Assert.False(GhostBank.Submit(Straight(80f, 0)));
            Assert.True(GhostBank.Submit(Straight(70f, 0)));
            Assert.False(GhostBank.Submit(Straight(90f, 0)));
            // 90 s is slower than both kept laps, so the bank ends with only 70 and 80.
            Assert.Equal(new[] { 70f, 80f }, GhostBank.Laps.Select(l => l.lapTime));
        });

        [Fact]
        public void SampleInterpolatesAndHoldsBothEnds()
        {
            var lap = new GhostLap();
            var t = new GameObject("sample").transform;
            t.SetPositionAndRotation(Vector3.zero, Quaternion.identity); lap.Add(t);
            t.SetPositionAndRotation(new Vector3(0, 0, 2), Quaternion.Euler(0, 90, 0)); lap.Add(t);
            t.SetPositionAndRotation(new Vector3(0, 0, 4), Quaternion.Euler(0, 90, 0)); lap.Add(t);

            // Samples sit 0.05 s apart, so 0.025 s lies halfway between the first two: z is 1, and
            // the turn is half of 90, which is 45 degrees.
            lap.Sample(0.025f, out var p, out var r);
            Assert.Equal(1f, p.z, 3);
            Assert.Equal(45f, Vector3.Angle(Vector3.forward, r * Vector3.forward), 1);
            // A time before the start holds the first sample, and one past the end holds the last
            // (z = 4).
            lap.Sample(-3f, out p, out _);
            Assert.Equal(0f, p.z, 3);
            lap.Sample(30f, out p, out _);
            Assert.Equal(4f, p.z, 1);
        }

        static string Fmt(float t) => string.Format("{0}:{1:00.000}", (int)(t / 60), t - (int)(t / 60) * 60);
    }
}
