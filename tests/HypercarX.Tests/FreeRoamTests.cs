/*
 * Exercises free roam through the in-process player. Standing-start timing must reset after each
 * stop. Split screen must keep the two cars' key sets apart. The touch buttons, camera cycling,
 * autopilot, reset, pause, restart and return to the menu must each work. Each test starts a fresh
 * game and checks the screen text, car inputs and transforms after scripted presses, waits and
 * releases.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    public class FreeRoamTests
    {
        /// <summary>
        /// Matches only once a 0-60 time has been measured, rather than the placeholder dashes.
        /// </summary>
        const string Timed = @"0-60 mph \d\.\d\d s";

        /// <summary>
        /// A 0.1 s press and release counts as one tap of the key.
        /// </summary>
        static void Tap(string key) => Game.Do("press " + key, "wait 0.1", "release " + key);

        [Fact]
        public void FreeRoamTimesEveryStandingStartAndShowsTheAero()
        {
            Game.Start();
            var s = Game.Do("click SINGLE PLAYER", "click FREE ROAM", "wait 1", "screen");
            Assert.Contains("Free roam: circuit, drag strip, skid pad, slalom and jump ramps", s);
            // No run has been timed yet, so both timers show dashes.
            Assert.Contains("0-60 mph --   0-100 mph --", s);

            Game.Do("press W");
            Assert.True(Game.WaitFor(Timed, 6));
            Assert.Matches(@"Downforce [1-9]\d* N   Drag [1-9]\d* N", Game.Screen());

            var car = Game.Car("P1");
            Game.Do("release W", "press S");
            // Waits up to 500 steps of 0.016 s, about 8 s, and stops early once the car drops
            // below 1 km/h.
            for (int i = 0; i < 500 && car.SpeedKmh >= 1f; i++) Game.Do("wait 0.016");
            Assert.True(car.SpeedKmh < 1f, "braked to a stop");
            // Stopping clears the timer back to dashes, ready for the next standing start.
            Assert.Contains("0-60 mph --", Game.Do("wait 0.05", "screen"));
            Game.Do("wait 1.5");
            // With S still held after the stop, the car reverses, so its forward speed turns
            // negative.
            Assert.InRange(car.ForwardSpeed, -15f, -0.5f);

            Game.Do("release S", "press W");
            // The second launch from rest is timed again.
            Assert.True(Game.WaitFor(Timed, 8));
            Game.Do("release W");
        }

        [Fact]
        public void SplitScreenFreeRoamDrivesEachCarFromItsOwnKeys()
        {
            Game.Start();
            var s = Game.Do("click 2 PLAYERS", "click SPLIT-SCREEN FREE ROAM", "wait 1", "screen");
            Assert.Equal(2, Regex.Matches(s, "0-60 mph --").Count);
            var p1 = Game.Car("P1").transform;
            var p2 = Game.Car("P2").transform;
            Vector3 a = p1.position, b = p2.position;
            Game.Do("press W", "wait 2", "release W");
            Assert.True(Vector3.Distance(a, p1.position) > 10f);
            // P2 must barely move while only W is held, because W belongs to P1.
            Assert.True(Vector3.Distance(b, p2.position) < 0.3f);
            b = p2.position;
            // The arrow keys drive P2, and RightArrow must steer it right.
            Game.Do("press UpArrow", "press RightArrow", "wait 2", "release UpArrow", "release RightArrow");
            Assert.True(Vector3.Distance(b, p2.position) > 10f);
            Assert.True(Game.Car("P2").steer > 0.5f);
        }

        [Fact]
        public void ControlsCycleTheCameraDriveByTouchAutopilotResetAndPause()
        {
            Game.Start();
            // Touch controls are turned on in settings before the free roam starts, so the
            // on-screen buttons exist.
            Game.Do("click SETTINGS", "click TOUCH", "click BACK", "click SINGLE PLAYER", "click FREE ROAM", "wait 1");
            var cam = Object.FindFirstObjectByType<ChaseCamera>();
            var car = Game.Car("P1");
            var grid = car.transform.position;

            Tap("C");
            // The C key and the CAM button step the same mode: C takes 0 to 1, two CAM clicks
            // reach 3, and a further C wraps back to 0.
            Assert.Equal(1, cam.mode);
            Game.Do("click CAM", "click CAM");
            Assert.Equal(3, cam.mode);
            Tap("C");
            Assert.Equal(0, cam.mode);

            Game.Do("press GAS", "press ▶", "press DRIFT", "wait 0.5");
            // Each held touch button drives its input to full.
            Assert.Equal((1f, 1f, 1f), (car.throttle, car.steer, car.handbrake));
            Game.Do("release ▶", "release DRIFT", "press ◀", "press BRAKE", "wait 0.1");
            // Releasing ▶ and DRIFT while holding ◀ and BRAKE flips the steer and clears the
            // handbrake.
            Assert.Equal((-1f, 0f, 1f), (car.steer, car.handbrake, car.brake));
            Game.Do("release ◀", "release BRAKE", "wait 2.5");
            Assert.True(Vector3.Distance(grid, car.transform.position) > 20f);

            Tap("P");
            var s = Game.Screen();
            Assert.Contains("AUTOPILOT", s);
            // While autopilot drives, the touch GAS button is hidden.
            Assert.DoesNotContain("GAS", s);
            Tap("P");
            s = Game.Do("wait 0.1", "screen");
            Assert.Contains("Autopilot OFF: you have control", s);
            Assert.Contains("GAS", s);
            // Throttle is zero after handing back control, even though autopilot was driving.
            Assert.Equal(0f, car.throttle);

            Game.Do("press W", "press D", "wait 4", "release W", "release D");
            var track = Object.FindFirstObjectByType<World>().track;
            Tap("R");
            var p = car.transform.position;
            // Compares in the ground plane (y set to 0), so the car's ride height does not stop a
            // match within 0.05.
            int i = track.FindIndex(q => Vector3.Distance(new Vector3(p.x, 0, p.z), q) < 0.05f);
            Assert.True(i >= 0, "reset onto a point of the circuit");
            // A dot product above 0.99 means the car faces the next circuit point within about 8
            // degrees.
            Assert.True(Vector3.Dot(car.transform.forward, (track[(i + 1) % track.Count] - track[i]).normalized) > 0.99f);

            Game.Do("press W", "wait 1", "release W", "press Escape", "wait 0.1", "release Escape");
            s = Game.Screen();
            foreach (var b in new[] { "PAUSED", "RESUME", "RESTART", "SETTINGS (applies on restart)", "MAIN MENU" }) Assert.Contains(b, s);
            p = car.transform.position;
            Game.Do("wait 2");
            // While paused, 2 s of waiting leaves the car exactly where it was.
            Assert.Equal(p, car.transform.position);
            Game.Do("click RESUME", "wait 0.5");
            Assert.DoesNotContain("PAUSED", Game.Screen());
            Assert.NotEqual(p, car.transform.position);
            Tap("Escape");
            Tap("Escape");
            // Two Escape taps pause and then unpause.
            Assert.DoesNotContain("PAUSED", Game.Screen());

            Game.Do("press Escape", "wait 0.1", "release Escape", "click RESTART", "wait 0.5");
            // Restart puts P1 back on its grid spot.
            Assert.True(Vector3.Distance(grid, Game.Car("P1").transform.position) < 0.5f);
            // The touch setting chosen before the race is still on after the restart.
            Assert.Contains("TOUCH CONTROLS: On", Game.Do("press Escape", "wait 0.1", "release Escape", "click SETTINGS", "screen"));
            Game.Do("click BACK", "click MAIN MENU");
            Assert.Contains("HYPERCAR-X DRIVE", Game.Screen());
            // Back on the main menu, exactly three AIDriver components exist.
            Assert.Equal(3, Object.FindObjectsByType<AIDriver>(FindObjectsSortMode.None).Length);
        }
    }
}
