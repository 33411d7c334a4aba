using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class OnlineTownTests
    {
        const string Hero = "Player — town adventurer", Other = "Online adventurer";
        static readonly Regex Online = new(@"ONLINE · (\d+) players? · \d+ ms");



        /// <summary>Where the `world` command shows the named object, as a tile.</summary>
        static string Tile(Game.Session s, string name)
        {
            var m = Regex.Match(s.Do("world " + name), Regex.Escape(name) + @" at \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\)");
            return m.Success ? $"({R(m.Groups[1].Value)}, {R(m.Groups[2].Value)})" : "none";
            static double R(string v) => System.Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Runs frames until the object stands on the tile (about 10 seconds at most); returns where it stands.</summary>
        static string WalkTo(Game.Session s, string name, string tile)
        {
            string at = Tile(s, name);
            for (int i = 0; i < 30 && at != tile; i++) { s.Do("frames 20"); at = Tile(s, name); }
            return at;
        }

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
            Assert.Equal("(0, -5)", Tile(s, Hero));
            var log = s.Quit();
            Assert.Contains("WORLD CONNECTED", log);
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
            Assert.Equal("(-3, -5)", WalkTo(s, Hero, "(-3, -5)"));
            string Step(string key) { s.Do("key " + key, "frames 40"); return Tile(s, Hero); }
            Assert.Equal("(-3, -4)", Step("W"));
            Assert.Equal("(-3, -5)", Step("Down"));
            // (-2, -5) is a street lantern in the town's world file: the step is refused and the hero stays.
            Assert.Equal("(-3, -5)", Step("D"));
            Assert.Equal("(-4, -5)", Step("A"));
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
            Assert.Equal("(0, -5)", Tile(b, Other));
            Assert.Equal("(1, -5)", Tile(b, Hero));
            Assert.Contains(nameB, a.WaitFor(nameB));
            a.Do("pointer 500 300", "frames 10");
            Assert.Equal("(-3, -5)", WalkTo(b, Other, "(-3, -5)"));
            Assert.Equal("(-3, -5)", WalkTo(a, Hero, "(-3, -5)"));
        }

        [Fact]
        public async Task ReturningToCharacterSelectionLogsOutAndShowsTheTitle()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Cora"));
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
            Assert.Equal("(-3, -5)", WalkTo(s, Hero, "(-3, -5)"));
            await service.Stop();
            Assert.Contains("World server restarting. Reconnecting…", s.WaitFor("World server restarting. Reconnecting…"));
            Assert.Contains("World unavailable. Tap Retry.", s.WaitFor("World unavailable. Tap Retry."));
            s.Do("frames 600");
            await service.Start();
            s.Do("frames 120");
            Assert.Contains("World unavailable. Tap Retry.", s.Do("screen"));
            // The loading screen's own Retry connection button, over the town's.
            s.Do("pointer 530 62");
            Assert.Matches(Online, s.WaitFor(" ms\n", 40));
            // The service put the hero back where it stood.
            Assert.Equal("(-3, -5)", Tile(s, Hero));
            var log = s.Quit();
            Assert.Equal(4, Regex.Matches(log, "WORLD DISCONNECTED").Count);
        }
    }
}
