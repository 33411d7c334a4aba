/*
 * Drives the offline Town scene with no service: the HUD and toolbar, stepping and click-to-walk
 * across tiles, the goblin trial with defeat and recovery, and the toolbar windows. Step and
 * WalkTo return positions as tile strings, while world queries report an object's full three-part
 * position.
 */
using Xunit;

namespace Quarador.Tests
{
    public class TownTests
    {
        /// <summary>
        /// Name the hero is queried by.
        /// </summary>
        const string Hero = Game.Session.Hero;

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
            // The pointer places a Walk destination marker; the pattern takes its first and last
            // coordinates as the goal tile and skips the middle one.
            var marker = System.Text.RegularExpressions.Regex.Match(s.Do("world Walk destination"), @"at \((-?\d+), [\d.]+, (-?\d+)\)");
            Assert.True(marker.Success);
            string goal = $"({marker.Groups[1].Value}, {marker.Groups[2].Value})", where = s.WalkTo(goal);
            // The route from pointer 500 300 ends on (-3, -5).
            Assert.Equal("(-3, -5)", where);
            Assert.Equal(goal, where);
            // The rounded tile is reached a little before the step ends; a key pressed while walking waits for none.
            s.Do("frames 30");
            // W adds one to z, and Down takes it back.
            Assert.Equal("(-3, -4)", s.Step("W"));
            Assert.Equal("(-3, -5)", s.Step("Down"));
            // (-2, -5) is a house wall in the town's world file: the hero stays where it is.
            Assert.Equal("(-3, -5)", s.Step("D"));
            // Right is blocked by the same wall as D; A moves one tile west to x -4.
            Assert.Equal("(-3, -5)", s.Step("Right"));
            Assert.Equal("(-4, -5)", s.Step("A"));
        }

        [Fact]
        public void GoblinTrialFightsDiesReturnsAndTheHeroRecovers()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            s.Do("frames 10", "pointer " + s.PointAt("Town Goblin Scout"));
            // The first hit takes the scout from 84 to 70.
            var hit = s.WaitFor("GOBLIN SCOUT / 70 / 84");
            Assert.Contains("GOBLIN SCOUT / 70 / 84", hit);
            Assert.Contains("GOBLIN DEFEATED", s.WaitFor("GOBLIN DEFEATED"));
            // The hero's bar is no longer full after the fight.
            Assert.DoesNotContain("100 / 100", s.Do("screen"));
            // The scout comes back at full health within a wait of 25.
            Assert.Contains("GOBLIN SCOUT / 84 / 84", s.WaitFor("GOBLIN SCOUT / 84 / 84", 25));
            string screen = "";
            // Attacks the scout again, up to 20 times and waiting up to 3 each time, until the
            // hero is defeated and the recover button shows.
            for (int i = 0; i < 20 && !screen.Contains("button \"Recover at temple\""); i++) { s.Do("pointer " + s.PointAt("Town Goblin Scout")); screen = s.WaitFor("button \"Recover at temple\"", 3); }
            Assert.Contains("Defeated — use Recover", screen);
            var back = s.Do("click Recover at temple", "frames 5", "screen", "world " + Hero);
            Assert.Contains("100 / 100", back);
            // Recovery restores the hero's bar and places it at (0, 0, -5).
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
            // Escape closes the Journal map; the first Chat click then hides the chat input, and
            // the second click shows it again.
            Assert.DoesNotContain("field \"Chat input\"", s.Do("key Escape", "click Chat", "frames 3", "screen"));
            Assert.Contains("field \"Chat input\"", s.Do("click Chat", "frames 3", "screen"));
        }
    }
}
