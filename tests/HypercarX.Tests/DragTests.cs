/*
 * Drives the drag race through the in-process player and checks its results. A clean launch after
 * the green light must produce a timed quarter-mile result with the rival staying in its lane. The
 * time and speed must fall within bounds, and the time must be recorded on the Drag leaderboard.
 * Holding the throttle after that must level off at the motor's top speed. Throttle before green
 * must count as a false start and must not be recorded.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    public class DragTests
    {
        [Fact]
        public void QuarterMileFromTheGreenLightIsTimedAndRecorded()
        {
            Game.Start();
            Assert.Contains("Stage... hold GAS only after GREEN", Game.Do("click SINGLE PLAYER", "click DRAG RACE", "screen"));
            // After 3.05 s of game time the countdown has reached GO, so pressing W below is a
            // legal launch.
            Assert.Contains("GO!", Game.Do("wait 3.05", "screen"));
            Game.Do("press W");
            Assert.True(Game.WaitFor("Quarter mile", 15));
            // The rival stays within its lane's x band and has travelled more than 300 m along z.
            Assert.InRange(Game.Car("AI Track Hypercar").transform.position.x, -157f, -154f);
            Assert.True(Game.Car("AI Track Hypercar").transform.position.z > 300f, "the rival runs its lane");
            var s = Game.Screen();
            Assert.Matches("YOU WIN!|Rival wins", s);
            var run = Regex.Match(s, @"Quarter mile  (\d+\.\d{3}) s @ (\d+) km/h");
            Assert.True(run.Success, s);
            float time = float.Parse(run.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(time, 7f, 12f);
            Assert.InRange(int.Parse(run.Groups[2].Value), 200, 330);
            Assert.Matches(@"0-60 mph \d\.\d\d s    0-100 mph \d\.\d\d s", s);
            var v = Garage.Variants[Garage.variant];
            Assert.Contains($"Engineering model prediction for {v.id}: 0-60 in {v.zero60:0.00} s", s);
            var rank = Regex.Match(s, @"Leaderboard rank #(\d+)");
            Assert.True(rank.Success);
            // Ranks are 1-based, so rank n is Top's entry n-1, and the stored time must equal the
            // shown one to three decimals.
            Assert.Equal(time, Leaderboard.Top("Drag", 10)[int.Parse(rank.Groups[1].Value) - 1].time, 3);

            // Held on, the car runs into its motors' top speed and stays there.
            var car = Game.Car("P1");
            float top = 0;
            // Thirty 0.2 s steps give 6 s of held throttle, keeping the highest speed seen.
            for (int i = 0; i < 30; i++) { Game.Do("wait 0.2"); top = Mathf.Max(top, car.SpeedKmh); }
            // rpmMax rev/min times 2π/60 gives rad/s, dividing by gear gives wheel rad/s, and
            // times radius times 3.6 gives km/h; for example, 20000 rpm, gear 10 and radius 0.35 m
            // give 263.9 km/h.
            float cap = car.spec.rpmMax * 2f * Mathf.PI / 60f / car.spec.gear * car.spec.radius * 3.6f;
            Assert.InRange(top, cap * 0.97f, cap * 1.01f);
        }

        [Fact]
        public void ThrottleBeforeGreenIsAFalseStartWithNoRecord()
        {
            Game.Start();
            Game.Do("click SINGLE PLAYER", "click DRAG RACE", "wait 1", "press W");
            Assert.True(Game.WaitFor(@"FALSE START \(red light\)", 20));
            var s = Game.Screen();
            Assert.DoesNotContain("Leaderboard rank", s);
            float time = float.Parse(Regex.Match(s, @"Quarter mile  (\d+\.\d{3})").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The time is shown to three decimals, so any stored entry within 0.0005 s would be
            // this run.
            Assert.DoesNotContain(Leaderboard.Top("Drag", 100), e => Mathf.Abs(e.time - time) < 0.0005f);
        }
    }
}
