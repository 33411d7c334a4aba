using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class ObjectTests
    {
        const string Hero = Game.Session.Hero;

        /// <summary>Where the screen shows the named part that stands at the given place, e.g. ("Door panel", "(-2, ").</summary>
        static string Spot(Game.Session s, string name, string at)
        {
            var m = Regex.Match(s.Do("world " + name), Regex.Escape(name + " at " + at) + @"[^\n]* on screen at \((\d+), (\d+)\)");
            return m.Groups[1].Value + " " + m.Groups[2].Value;
        }

        /// <summary>Runs frames until the named part stands at the place (about 10 seconds at most).</summary>
        static bool WaitAt(Game.Session s, string name, string at)
        {
            for (int i = 0; i < 30; i++) if (s.Do("frames 20", "world " + name).Contains(name + " at " + at)) return true;
            return false;
        }

        [Fact]
        public async Task DoorsChestKeyAndGroundItemsAnswerThePlayer()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Ada"));
            // South of the spawn the closed South Road Gate stands on (0, -9): the hero stops before it until it is opened.
            s.Step("S"); s.Step("S");
            Assert.Equal("(0, -8)", s.Step("S"));
            Assert.Equal("(0, -8)", s.Step("S"));
            s.Do("pointer " + Spot(s, "Door right jamb", "(0.5, ") + " right");
            Assert.True(WaitAt(s, "Door panel", "(-0.36, "));
            Assert.Equal("(0, -9)", s.Step("S"));
            // The Storehouse Door is locked: a plain use is refused; Look tells what it is.
            Assert.Contains("The Storehouse Door is locked.", s.Do("pointer " + Spot(s, "Door left jamb", "(-2.5, ") + " right", "frames 10") + s.WaitFor("is locked."));
            string door = Spot(s, "Door left jamb", "(-2.5, ");
            s.Do("drag " + door + " " + door + " right shift", "frames 5", "click Look");
            Assert.Contains("Storehouse Door / An iron-bound door with a heavy lock.", s.WaitFor("An iron-bound door"));
            // The Supply Chest gives its key; Use With the key opens the lock.
            s.Do("pointer " + Spot(s, "Chest lid", "(2, ") + " right");
            Assert.Contains("Updated.", s.WaitFor("Updated."));
            door = Spot(s, "Door left jamb", "(-2.5, ");
            Assert.Contains("button \"Use Storehouse Key\"", s.Do("drag " + door + " " + door + " right shift", "frames 5", "click Use With…", "frames 5", "screen"));
            s.Do("click Use Storehouse Key");
            Assert.True(WaitAt(s, "Door panel", "(-2.36, "));
            // Away from the doors, bread dragged from the bag lies on the hero's tile; a tap picks it up again.
            s.Step("W");
            string here = s.Step("W");
            var dropped = s.Do("click Bag", "frames 10", "drag 1040 420 " + s.PointAt(Hero), "frames 60", "screen");
            Assert.DoesNotContain("button \"×3\"", dropped);
            Assert.Equal(here, s.Tile("Ground item · Bread", @"[^\n]*"));
            s.Do("pointer " + s.PointAt("Ground item · Bread"));
            // It joins the other bread: 3 + 2.
            Assert.Contains("button \"×5\"", s.WaitFor("button \"×5\""));
            Assert.Equal("none", s.Tile("Ground item · Bread", @"[^\n]*"));
        }
    }
}
