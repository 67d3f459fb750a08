/*
 * Checks a full run of the player program in its automated tour mode. The test launches it as a
 * separate process with a script on standard input, then reads back the capture files it writes
 * and its console log. The captures must be exactly ten named text files with the expected screen
 * content. The log must report each capture, a race sample and a drag run before ending with the
 * done line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HypercarX.Tests
{
    public class CaptureTourTests
    {
        [Fact]
        public void TheTourWritesItsTenCapturesAndLogAndQuits()
        {
            Game.Start();
            string dir = Path.Combine(Game.Config, "shots");
            // The -hxautotest flag and the folder name are passed as process arguments, and the
            // input script is fed on standard input before that input is closed.
            var log = Game.Launch("wait 300\nscreen\n", "-hxautotest", dir);

            Assert.EndsWith("[HXTEST] done", log.Trim());
            // Sorting by file name puts the numbered captures in tour order, so the comparison
            // below is against a fixed sequence.
            var shots = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "01_menu", "02_garage", "03_grid_countdown", "04_race_chase", "05_race_cinematic", "06_race_bonnet",
                "07_split_screen", "08_drag_result", "09_ai_vs_ai", "10_free_roam_touch" }.Select(n => n + ".txt"), shots);
            string Shot(string n) => File.ReadAllText(Path.Combine(dir, n + ".txt"));
            Assert.Contains("HYPERCAR-X DRIVE", Shot("01_menu"));
            Assert.Contains("GARAGE", Shot("02_garage"));
            Assert.Contains("POS ", Shot("04_race_chase"));
            // Split screen shows two HUDs, so the lap text must appear exactly twice.
            Assert.Equal(2, Regex.Matches(Shot("07_split_screen"), "LAP 1/1").Count);
            Assert.Contains("Quarter mile", Shot("08_drag_result"));
            Assert.Contains("NEXT CAR", Shot("09_ai_vs_ai"));
            Assert.Contains("GAS", Shot("10_free_roam_touch"));

            foreach (var n in shots) Assert.Contains("[HXTEST] shot " + Path.GetFileNameWithoutExtension(n), log);
            // This needs the race sample at t=35 to show P1 on lap 1 with a nonzero speed that has
            // no leading zero, at a checkpoint from 2 to 11.
            Assert.Matches(@"\[HXTEST\] race t=35 P1 v=[1-9]\d*km/h lap=1 cp=([2-9]|1[01]) ", log);
            // The best time must start with a nonzero digit, and the 0-60 time must lie between
            // 1.00 and 9.99 s.
            Assert.Matches(@"\[HXTEST\] drag P1 v=\d+km/h lap=0 cp=0 place=0 best=[1-9]\d*\.\d\d 0-60=[1-9]\.\d\d", log);
            Assert.Matches(@"\[HXTEST\] dragdiag t=\d\.\d \[w0 Fz=\d+", log);
        }
    }
}
