/*
 * Checks the online town end to end. Each test starts a local service, launches one or two
 * programs pointed at it and enters the world with a new account. It then drives the hero by
 * pointer and keys, reading tiles, the status line and the run's log.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class OnlineTownTests
    {
        const string Hero = Game.Session.Hero, Other = "Online adventurer";
        /// <summary>
        /// Captures the player count; the ping part only has to be some whole number of
        /// milliseconds.
        /// </summary>
        static readonly Regex Online = new(@"ONLINE · (\d+) players? · \d+ ms");

        [Fact]
        public async Task EnterWorldLoadsThenShowsOnlineAtTheServiceSpawn()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            var seen = s.EnterWorld(Service.Unique("Ada"));
            Assert.Contains("THE WORLD AWAITS", seen);
            Assert.Equal("1", Online.Match(seen).Groups[1].Value);
            Assert.DoesNotContain("THE WORLD AWAITS", s.Do("screen"));
            // (0, -5) is the spawn tile that the walking tests start from.
            Assert.Equal("(0, -5)", s.Tile());
            var log = s.Quit();
            Assert.Contains("WORLD CONNECTED", log);
            // Quit returns everything printed plus stderr, so this log shows both the connect line
            // and that no exception marker appeared.
            Assert.DoesNotContain("[exception]", log);
        }

        [Fact]
        public async Task ClicksAndKeysWalkTheHeroOnTheServiceGrid()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Bram"));
            s.Do("pointer 500 300");
            Assert.Equal("(-3, -5)", s.WalkTo("(-3, -5)"));
            // W raises the second coordinate by one and Down lowers it, so the two keys undo each
            // other.
            Assert.Equal("(-3, -4)", s.Step("W"));
            Assert.Equal("(-3, -5)", s.Step("Down"));
            // (-2, -5) is a street lantern in the town's world file: the step is refused and the hero stays.
            Assert.Equal("(-3, -5)", s.Step("D"));
            // A lowers the first coordinate, and the step succeeds where D was refused.
            Assert.Equal("(-4, -5)", s.Step("A"));
        }

        [Fact]
        public async Task TwoClientsSeeEachOtherAndWatchTheOtherWalk()
        {
            await using var service = new Service(); await service.Start();
            using var first = Game.For(service);
            using var second = Game.For(service);
            using var a = first.Start();
            using var b = second.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            a.EnterWorld(nameA);
            var seen = b.EnterWorld(nameB);
            Assert.Contains(nameA, seen);
            Assert.Equal("2", Online.Match(seen).Groups[1].Value);
            // The second client spawns beside the first, at (1, -5), and sees the first as the
            // other adventurer at the spawn.
            Assert.Equal("(0, -5)", b.Tile(Other));
            Assert.Equal("(1, -5)", b.Tile());
            Assert.Contains(nameB, a.WaitFor(nameB));
            // The first client's click is watched from the second until the other adventurer
            // reaches (-3, -5); only then does the first check its own tile.
            a.Do("pointer 500 300", "frames 10");
            Assert.Equal("(-3, -5)", b.WalkTo("(-3, -5)", Other));
            Assert.Equal("(-3, -5)", a.WalkTo("(-3, -5)"));
        }

        [Fact]
        public async Task ReturningToCharacterSelectionLogsOutAndShowsTheTitle()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Cora"));
            // The large scroll brings Account into view in the menu.
            s.Do("click Menu", "frames 5", "scroll 900 360 600", "click Account", "frames 5");
            s.Do("click Return to character selection");
            Assert.True(s.WaitForScene("QuaradorOpening"));
            Assert.Contains("Your characters", s.WaitFor("Your characters"));
        }

        [Fact]
        public async Task AStoppedServiceIsRetriedThreeTimesThenRetryConnectsToItAgain()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Dunn"));
            s.Do("pointer 500 300");
            Assert.Equal("(-3, -5)", s.WalkTo("(-3, -5)"));
            await service.Stop();
            Assert.Contains("World server restarting. Reconnecting…", s.WaitFor("World server restarting. Reconnecting…"));
            Assert.Contains("World unavailable. Tap Retry.", s.WaitFor("World unavailable. Tap Retry."));
            // Six hundred frames with the service down, then 120 after it is back, must still
            // leave the unavailable message: once the retries end, the town does not reconnect on
            // its own.
            s.Do("frames 600");
            await service.Start();
            s.Do("frames 120");
            Assert.Contains("World unavailable. Tap Retry.", s.Do("screen"));
            // The loading screen's own Retry connection button, over the town's.
            s.Do("pointer 530 62");
            Assert.Matches(Online, s.WaitFor(" ms\n", 40));
            // The service put the hero back where it stood.
            Assert.Equal("(-3, -5)", s.Tile());
            var log = s.Quit();
            // Exactly four disconnect lines are expected over the whole run, counted in the log
            // that Quit returns.
            Assert.Equal(4, Regex.Matches(log, "WORLD DISCONNECTED").Count);
        }
    }
}
