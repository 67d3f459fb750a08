/*
 * Checks the main menu drawn over an attract race and the navigation between its screens. Three AI
 * drivers race behind the menu while the chase camera, in mode 3, follows the first of them. BACK
 * returns to the menu, an unknown button name gets a plain reply, and QUIT sets Host.Quitting.
 */
using UnityEngine;
using Xunit;

namespace HypercarX.Tests
{
    public class MenuTests
    {
        [Fact]
        public void StartShowsMainMenuOverAttractRace()
        {
            Game.Start();
            var screen = Game.Screen();
            Assert.Contains("HYPERCAR-X DRIVE", screen);
            foreach (var b in new[] { "SINGLE PLAYER", "2 PLAYERS", "SPECTATE", "GARAGE", "LEADERBOARD", "SETTINGS", "QUIT" })
                Assert.Contains(b, screen);

            var drivers = Object.FindObjectsByType<AIDriver>(FindObjectsSortMode.None);
            Assert.Equal(3, drivers.Length);
            var start = drivers[0].transform.position;
            var cam = Object.FindFirstObjectByType<ChaseCamera>();
            // The leader passes 55 m/s on the straight; the film camera still holds each vantage.
            int moves = 0;
            // 360 steps of 0.0167 s cover about six seconds. A step counts as a move when the
            // camera shifts more than 1 cm, so one to five moves means it jumps between fixed
            // spots instead of tracking the car.
            for (int i = 0; i < 360; i++)
            {
                var p = cam.transform.position;
                Game.Do("wait 0.0167");
                if (Vector3.Distance(p, cam.transform.position) > 0.01f) moves++;
            }
            Assert.InRange(moves, 1, 5);
            // Over those six seconds the leader covers more than 50 m.
            Assert.True(Vector3.Distance(start, drivers[0].transform.position) > 50f);
            Assert.Equal(3, cam.mode);
            Assert.Equal(drivers[0].transform, cam.target);
        }

        [Fact]
        public void MenuButtonsOpenTheirScreensAndBackReturns()
        {
            Game.Start();
            Assert.Contains("TIME TRIAL vs YOUR GHOST", Game.Do("click SINGLE PLAYER", "screen"));
            Assert.Contains("HYPERCAR-X DRIVE", Game.Do("click BACK", "screen"));
            Assert.Contains("SPLIT-SCREEN FREE ROAM", Game.Do("click 2 PLAYERS", "screen"));
            Assert.Contains("AI vs AI RACE", Game.Do("click BACK", "click SPECTATE", "screen"));
            // A name that matches no button gets this reply instead of an exception.
            Assert.Equal("no button NOPE\n", Game.Do("click NOPE"));
            Game.Do("click BACK", "click QUIT");
            Assert.True(Host.Quitting);
        }
    }
}
