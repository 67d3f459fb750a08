/*
 * Runs full races through Game.Do commands and checks the HUD text and game state at each stage.
 * OneLap configures a one-lap race with a chosen number of AI opponents, FromSegment measures how
 * far a car is from the track centre line, and Time turns displayed m:ss.fff text into seconds.
 * The tests cover the countdown hold, results and leaderboard entries, checkpoint order,
 * split-screen controls, and an AI-only race.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    public class RaceTests
    {
        // Settings LAPS 1 and the given number of AI opponents (the count starts at 5).
        static void OneLap(int ai) => Game.Do(new[] { "click SETTINGS", "click LAPS", "click LAPS" }
            .Concat(Enumerable.Repeat("click AI OPPONENTS", (ai + 1) % 6)).Append("click BACK").ToArray());

        // Horizontal distance from p to the segment a-b of the centre line.
        static float FromSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Only p has its height zeroed; a and b are used as given.
            Vector3 ab = b - a, ap = new Vector3(p.x, 0, p.z) - a;
            // u is the projection along the segment, clamped so that points beyond either end
            // measure to that endpoint. For a = (0,0,0), b = (10,0,0) and p = (15,0,3), u is 1.5,
            // clamped to 1, and the distance is |(5,0,3)|, about 5.83.
            float u = Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude);
            return (ap - ab * u).magnitude;
        }

        /// <summary>
        /// For example "1" and "05.250" give 65.25 s. The invariant culture makes '.' the decimal
        /// separator whatever the machine locale.
        /// </summary>
        static float Time(string m, string s) => int.Parse(m) * 60 + float.Parse(s, CultureInfo.InvariantCulture);

        [Fact]
        public void RaceAgainstTheAiRunsToResultsAndRecordsTheTimes()
        {
            Game.Start();
            // (2 + 1) % 6 gives 3 clicks of AI OPPONENTS, taking the count from 5 round to 2.
            OneLap(2);
            Assert.Contains("3", Game.Do("click SINGLE PLAYER", "click RACE vs AI", "screen"));
            var p1 = Game.Car("P1");
            var grid = p1.transform.position;
            // W is held through the countdown, yet the car moves less than 0.3 m across x and z
            // together.
            Game.Do("press W", "wait 2.5");
            var held = p1.transform.position - grid;
            Assert.True(Math.Abs(held.x) + Math.Abs(held.z) < 0.3f, "held during the countdown");
            Assert.Contains("GO!", Game.Do("wait 0.3", "screen"));
            Game.Do("release W", "press P", "wait 0.1", "release P");

            Assert.True(Game.WaitFor("RACE RESULTS", 200));
            var results = Game.Screen();
            // The captures are the place, the name, the total time (minutes and seconds) and the
            // best lap (minutes and seconds). Two spaces separate the place from the name.
            var places = Regex.Matches(results, @"P(\d)  (.+?) +(\d+):(\d\d\.\d{3})   best lap (\d+):(\d\d\.\d{3})");
            // The player plus two AI cars give exactly three places.
            Assert.Equal(new[] { "1", "2", "3" }, places.Select(m => m.Groups[1].Value));
            var mine = places.First(m => m.Groups[2].Value == "P1");
            // A 2 ms tolerance covers the screen rounding times to milliseconds.
            Assert.Contains(Leaderboard.Top("Race", 100), e => Math.Abs(e.time - Time(mine.Groups[3].Value, mine.Groups[4].Value)) < 0.002f);
            Assert.Contains(Leaderboard.Top("Lap", 100), e => Math.Abs(e.time - Time(mine.Groups[5].Value, mine.Groups[6].Value)) < 0.002f);

            Assert.Contains("3", Game.Do("click RACE AGAIN", "screen"));
            // Escape brings up a screen offering MAIN MENU.
            Assert.Contains("HYPERCAR-X DRIVE", Game.Do("press Escape", "wait 0.1", "release Escape", "click MAIN MENU", "screen"));
        }

        [Fact]
        public void CheckpointsCountInOrderAndFinishedCarsRankAhead()
        {
            Game.Start();
            OneLap(1);
            Game.Do("click SINGLE PLAYER", "click RACE vs AI", "wait 3");
            var car = Game.Car("P1");
            // Calls OnCheckpoint directly, so checkpoint order is tested without driving.
            void Cross(params int[] cps) { foreach (var i in cps) GameManager.I.OnCheckpoint(car, i); }

            // Crossing checkpoint 0 starts the lap, so no last lap time exists yet.
            Cross(0);
            Assert.Contains("LAST --:--.---", Game.Screen());
            // Crossing 10, 11 and 0 without the earlier checkpoints does not finish the lap.
            Cross(10, 11, 0);
            Game.Do("wait 1");
            Assert.DoesNotContain("FINISHED", Game.Screen());
            Cross(1, 3, 4, 5, 6, 7, 8, 9, 10, 11, 0);
            var hud = Game.Do("wait 0.1", "screen");
            Assert.Contains("FINISHED P", hud);
            // The lap started about 1.1 s earlier, so the last lap reads 0:01 and some
            // milliseconds.
            Assert.Matches(@"LAST 0:01\.\d{3}", hud);

            Assert.True(Game.WaitFor("RACE RESULTS", 3));
            // The finished player ranks first while the AI car is still shown as racing.
            Assert.Matches(@"P1  P1 +0:0\d\.\d{3}.*\nP2  AI \S+ +racing\.\.\.", Game.Screen());
        }

        [Fact]
        public void SplitScreenRaceGivesP2TheArrowsAndEndsWhenBothFinish()
        {
            Game.Start();
            OneLap(0);
            var menu = Game.Do("click 2 PLAYERS", "screen");
            // Clicking P2 CAR and P2 PAINT changes both labels away from what the menu first
            // showed.
            var changed = Game.Do("click P2 CAR", "click P2 PAINT", "screen");
            var p2Car = Regex.Match(changed, "P2 CAR: .*").Value;
            Assert.DoesNotContain(p2Car, menu);
            Assert.DoesNotContain(Regex.Match(changed, "P2 PAINT: .*").Value, menu);

            Game.Do("click SPLIT-SCREEN RACE", "wait 3");
            var hud = Game.Screen();
            Assert.Contains("P1  ", hud);
            Assert.Contains("P2  " + p2Car.Substring("P2 CAR: ".Length), hud);
            var p1 = Game.Car("P1").transform.position;
            var p2 = Game.Car("P2").transform.position;
            // The up arrow drives only P2: P1 stays within 0.3 m while P2 moves more than 10 m.
            Game.Do("press UpArrow", "wait 2", "release UpArrow");
            Assert.True(Vector3.Distance(p1, Game.Car("P1").transform.position) < 0.3f);
            Assert.True(Vector3.Distance(p2, Game.Car("P2").transform.position) > 10f);

            // Both players' P and Slash keys are tapped, and results appear only once both have
            // finished.
            Game.Do("press P", "press Slash", "wait 0.1", "release P", "release Slash");
            Assert.True(Game.WaitFor("RACE RESULTS", 200));
            var results = Game.Screen();
            Assert.Matches(@"P\d  P1 +\d:\d\d\.\d{3}", results);
            Assert.Matches(@"P\d  P2 +\d:\d\d\.\d{3}", results);
        }

        [Fact]
        public void AiVersusAiKeepsToTheCircuitUntilEveryCarHasFinished()
        {
            Game.Start();
            OneLap(1);
            Game.Do("click SPECTATE", "click AI vs AI", "wait 3");
            Assert.Contains("AI HX-GT1", Game.Screen());
            // With two AI cars, NEXT CAR and the N key step the camera's car, so a second step
            // returns to the first car.
            Assert.Contains("AI HX-R2", Game.Do("click NEXT CAR", "screen"));
            Assert.Contains("AI HX-GT1", Game.Do("press N", "wait 0.1", "release N", "screen"));

            var track = UnityEngine.Object.FindFirstObjectByType<World>().track;
            var cars = UnityEngine.Object.FindObjectsByType<CarController>(FindObjectsSortMode.None);
            float worst = 0;
            // Polls once a second for up to 200 s and stops when the results appear.
            for (int t = 0; t < 200 && !Game.Screen().Contains("RACE RESULTS"); t++)
            {
                Game.Do("wait 1");
                foreach (var c in cars)
                {
                    var p = c.transform.position;
                    // The modulo joins the last centre-line point back to the first, so the loop
                    // is closed.
                    worst = Math.Max(worst, Enumerable.Range(0, track.Count).Min(i => FromSegment(p, track[i], track[(i + 1) % track.Count])));
                    // up.y above 0.9 allows a tilt of at most about 26 degrees.
                    Assert.True(c.transform.up.y > 0.9f && p.y < 1f, c.name + " upright on the ground");
                }
            }
            Assert.True(worst < World.RoadWidth, "furthest from the centre line: " + worst);
            var results = Game.Screen();
            // Both AI cars show a finishing time and neither is still racing.
            Assert.Equal(2, Regex.Matches(results, @"P\d  AI \S+ +\d:\d\d\.\d{3}").Count);
            Assert.DoesNotContain("racing...", results);
        }
    }
}
