using Xunit;

namespace Quarador.Tests
{
    public class TownTests
    {
        const string Hero = "Player — town adventurer";

        /// <summary>The tile the `world` command shows the hero on, rounded as the town rounds cells.</summary>
        static string Tile(string world)
        {
            var m = System.Text.RegularExpressions.Regex.Match(world, Hero + @" at \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\)");
            return m.Success ? $"({System.Math.Round(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture))}, {System.Math.Round(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))})" : "none";
        }

        [Fact]
        public void OfflineTownStartsWithItsHudAndToolbar()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            var screen = s.Do("frames 10", "screen");
            Assert.Contains("Adventurer  ·  town trial", screen);
            Assert.Contains("GOBLIN SCOUT / 84 / 84", screen);
            foreach (var tool in new[] { "Bag", "Skills", "Journal", "Social", "Menu", "Chat" }) Assert.Contains($"button \"{tool}\"", screen);
            Assert.DoesNotContain("[exception]", s.Quit());
        }

        [Fact]
        public void KeysStepTheHeroAndAClickWalksARoute()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            s.Do("frames 10", "pointer 500 300");
            var marker = System.Text.RegularExpressions.Regex.Match(s.Do("world Walk destination"), @"at \((-?\d+), [\d.]+, (-?\d+)\)");
            Assert.True(marker.Success);
            string goal = $"({marker.Groups[1].Value}, {marker.Groups[2].Value})", where = "";
            for (int i = 0; i < 30 && where != goal; i++) where = Tile(s.Do("frames 20", "world " + Hero));
            Assert.Equal("(-3, -5)", where);
            Assert.Equal(goal, where);
            // The rounded tile is reached a little before the step ends; a key pressed while walking waits for none.
            s.Do("frames 30");
            string Step(string key) => Tile(s.Do("key " + key, "frames 40", "world " + Hero));
            Assert.Equal("(-3, -4)", Step("W"));
            Assert.Equal("(-3, -5)", Step("Down"));
            // (-2, -5) is a house wall in the town's world file: the hero stays where it is.
            Assert.Equal("(-3, -5)", Step("D"));
            Assert.Equal("(-3, -5)", Step("Right"));
            Assert.Equal("(-4, -5)", Step("A"));
        }

        [Fact]
        public void GoblinTrialFightsDiesReturnsAndTheHeroRecovers()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            s.Do("frames 10", "pointer " + s.PointAt("Town Goblin Scout"));
            var hit = s.WaitFor("GOBLIN SCOUT / 70 / 84");
            Assert.Contains("GOBLIN SCOUT / 70 / 84", hit);
            Assert.Contains("GOBLIN DEFEATED", s.WaitFor("GOBLIN DEFEATED"));
            Assert.DoesNotContain("100 / 100", s.Do("screen"));
            Assert.Contains("GOBLIN SCOUT / 84 / 84", s.WaitFor("GOBLIN SCOUT / 84 / 84", 25));
            string screen = "";
            for (int i = 0; i < 20 && !screen.Contains("button \"Recover at temple\""); i++) { s.Do("pointer " + s.PointAt("Town Goblin Scout")); screen = s.WaitFor("button \"Recover at temple\"", 3); }
            Assert.Contains("Defeated — use Recover", screen);
            var back = s.Do("click Recover at temple", "frames 5", "screen", "world " + Hero);
            Assert.Contains("100 / 100", back);
            Assert.Contains(Hero + " at (0, 0, -5)", back);
        }

        [Fact]
        public void ToolbarWindowsOpenAndEscapeClosesThem()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            s.Do("frames 10");
            foreach (var (tool, page) in new[] { ("Bag", "Backpack"), ("Skills", "LEVEL & SKILL PROGRESS"), ("Journal", "QUEST JOURNAL"), ("Social", "SOCIAL SERVICES"), ("Menu", "Game Menu") })
            {
                Assert.Contains(page, s.Do("click " + tool, "frames 3", "screen"));
                Assert.DoesNotContain(page, s.Do("key Escape", "frames 3", "screen"));
            }
            Assert.Contains("Town map", s.Do("click Journal", "click Town map", "frames 3", "screen"));
            Assert.DoesNotContain("field \"Chat input\"", s.Do("key Escape", "click Chat", "frames 3", "screen"));
            Assert.Contains("field \"Chat input\"", s.Do("click Chat", "frames 3", "screen"));
        }
    }
}
