using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    /// <summary>The town's controls and settings: offline (the town started by name), and online where a job needs the world.</summary>
    public class ControlsTests
    {
        const string Hero = Game.Session.Hero;

        /// <summary>Opens a page of the Game Menu's Client section; the menu window stands at the right, its list scrolls under (1034, 400).</summary>
        static string Client(Game.Session s, string page) => s.Do("click Menu", "scroll 1034 400 50", "click " + page, "scroll 1034 400 -50", "frames 3", "screen");

        static string Camera(Game.Session s) { Client(s, "Settings"); return s.Do("scroll 1034 400 10", "screen"); }

        /// <summary>What the pointer meets at a screen point, without acting on it.</summary>
        static string Probe(Game.Session s, int x, int y) => s.Do($"scroll {x} {y} 0").Trim();

        [Fact]
        public void DefaultKeysActAndTheKeyBindingsPageRebindsRefusesCancelsAndResets()
        {
            Quarador.Town.TownDesktopBindingsFixture.Validate();
            using var game = new Game();
            using var s = game.Start("Town");
            s.Do("frames 10");
            Assert.Contains("BACKPACK · EXAMPLE", s.Do("key I", "frames 3", "screen"));
            s.Do("key Escape", "frames 3");
            Assert.Equal("(0, -4)", s.Step("W"));
            var page = Client(s, "Settings");
            page = s.Do("click Keyboard", "frames 3", "screen");
            Assert.Contains("Move forward\nbutton \"W / ↑\"", page);
            Assert.Contains("Chase / Hold\nbutton \"H\"", page);
            Assert.Contains("button \"Press a key…\"", s.Do("click H", "screen"));
            Assert.Contains("That shortcut is already assigned.", s.Do("key I", "frames 2", "screen"));
            var cancelled = s.Do("key Escape", "frames 2", "screen");
            Assert.Contains("Chase / Hold\nbutton \"H\"", cancelled);
            Assert.Contains("Keyboard Shortcuts", cancelled);
            var bound = s.Do("click H", "key G", "frames 2", "screen");
            Assert.Contains("Chase / Hold\nbutton \"G\"", bound);
            // The bag's row is further down the list: rebound to B, B opens the bag and I no longer does.
            s.Do("scroll 1034 400 4", "click I", "key B", "frames 2");
            Assert.Contains("Bag\nbutton \"B\"", s.Do("screen"));
            Assert.Contains("BACKPACK · EXAMPLE", s.Do("key B", "frames 3", "screen"));
            Assert.DoesNotContain("BACKPACK · EXAMPLE", s.Do("key Escape", "frames 3", "key I", "frames 3", "screen"));
            Client(s, "Settings");
            s.Do("click Keyboard", "frames 3", "scroll 1034 400 50", "click Reset all bindings to defaults", "scroll 1034 400 -50", "frames 2");
            Assert.Contains("Chase / Hold\nbutton \"H\"", s.Do("screen"));
            Assert.DoesNotContain("[exception]", s.Quit());
        }

        [Fact]
        public void CtrlWithNumpadStepsTheCameraDistanceWithinItsLimitsAndItIsSaved()
        {
            using var game = new Game();
            using (var s = game.Start("Town"))
            {
                s.Do("frames 10", "key NumpadPlus ctrl", "key NumpadPlus ctrl", "key NumpadPlus ctrl", "key NumpadPlus");
                Assert.Contains("Camera distance\n1.3×", Camera(s));
                s.Do("key Escape");
                for (int i = 0; i < 12; i++) s.Do("key NumpadPlus ctrl");
                Assert.Contains("Camera distance\n2.0×", Camera(s));
                s.Do("key Escape", "key NumpadMinus ctrl");
                Assert.Contains("Camera distance\n1.9×", Camera(s));
            }
            using (var s = game.Start("Town"))
            {
                s.Do("frames 10");
                Assert.Contains("Camera distance\n1.9×", Camera(s));
                s.Do("key Escape");
                for (int i = 0; i < 12; i++) s.Do("key NumpadMinus ctrl");
                Assert.Contains("Camera distance\n1.0×", Camera(s));
            }
        }

        [Fact]
        public void WindowsMoveResizeLockResetAndHoldAfterARestart()
        {
            using var game = new Game();
            using (var s = game.Start("Town"))
            {
                s.Do("frames 10", "click Menu", "frames 3");
                // The Game Menu stands at x 804–1264, y 150–710; its title strip is at the top.
                Assert.Equal("scrolled the world", Probe(s, 550, 400));
                s.Do("drag 900 690 600 690");
                Assert.StartsWith("scrolled ", Probe(s, 550, 400));
                Assert.NotEqual("scrolled the world", Probe(s, 550, 400));
                Assert.Equal("scrolled the world", Probe(s, 450, 400));
                s.Do("drag 505 400 405 400");
                Assert.NotEqual("scrolled the world", Probe(s, 450, 400));
                // Its lock stands at the top right, where the title strip was taken.
                Assert.Equal("scrolled Lock window", Probe(s, 900, 690));
                s.Do("pointer 900 690", "drag 700 690 400 690");
                Assert.Equal("scrolled Unlock window", Probe(s, 900, 690));
                Assert.NotEqual("scrolled the world", Probe(s, 900, 400));
            }
            using (var s = game.Start("Town"))
            {
                s.Do("frames 10", "click Menu", "frames 3");
                Assert.NotEqual("scrolled the world", Probe(s, 450, 400));
                Assert.Equal("scrolled Unlock window", Probe(s, 900, 690));
                // Settings opens its own window at its default place; moved, Reset puts it back.
                s.Do("scroll 700 400 10", "click Settings", "frames 3", "drag 900 690 600 690");
                Assert.NotEqual("scrolled the world", Probe(s, 550, 400));
                s.Do("scroll 700 400 50", "click Reset open window positions", "frames 3");
                Assert.Equal("scrolled the world", Probe(s, 550, 400));
                Assert.Contains("Reset open window positions", s.Do("screen"));
            }
        }

        [Fact]
        public void SettingsChangeTheTownAndAreSaved()
        {
            using var game = new Game();
            using (var s = game.Start("Town"))
            {
                var before = s.Do("frames 10", "screen");
                Assert.Contains("Ping   Offline", before);
                Assert.DoesNotContain("FPS   ", before);
                Client(s, "Settings");
                // Show FPS, Show latency and the tile highlight at the top of the page; sound, then the
                // reduced spell effects, damage numbers and 30 FPS mode further down.
                s.Do("pointer 1193 492", "pointer 1193 432", "pointer 1193 260", "scroll 1034 400 10", "pointer 1034 240", "pointer 1193 182",
                    "scroll 1034 400 50", "pointer 1193 608", "pointer 1193 544", "frames 120");
                var after = s.Do("screen");
                Assert.Contains("[screen 1280x720 windowed · sound volume 0.5]", after);
                Assert.DoesNotContain("Ping   Offline", after);
                var fps = Regex.Match(after, @"FPS   (\d+)");
                Assert.True(fps.Success && int.Parse(fps.Groups[1].Value) <= 35, after);
                Assert.Contains("Floating damage numbers\nbutton \"Off\"\nReduced performance mode · 30 FPS\nbutton \"On\"", after);
            }
            using (var s = game.Start("Town"))
            {
                var again = s.Do("frames 10", "screen");
                Assert.Contains("sound volume 0.5]", again);
                Assert.Contains("FPS   ", again);
                Assert.DoesNotContain("Ping   ", again);
                var page = Client(s, "Settings");
                Assert.Contains("Show FPS\nbutton \"On\"\nShow latency\nbutton \"Off\"", page);
                Assert.Contains("Highlight tile under mouse\nbutton \"Off\"", page);
                Assert.Contains("Reduced spell effects\nbutton \"On\"", s.Do("scroll 1034 400 10", "screen"));
            }
        }

        [Fact]
        public void MinimapClickWalksScrollZoomsAndRightDragBrowses()
        {
            using var game = new Game();
            using var s = game.Start("Town");
            // The minimap's tiles centre on the hero at (1168, 608), 35 tiles to their 70-pixel edge.
            Assert.Contains("pointer on Circular map viewport", s.Do("frames 10", "pointer 1174 608"));
            Assert.Equal("(3, -5)", s.WalkTo("(3, -5)"));
            // Zoomed out to 55 tiles, the same 10 pixels north reach 8 tiles instead of 5.
            s.Do("scroll 1168 608 1", "pointer 1168 618");
            Assert.Equal("(3, 3)", s.WalkTo("(3, 3)"));
            // Zoomed back in, a right drag 10 pixels down browses 5 tiles north; the centre then walks there.
            s.Do("scroll 1168 608 -1", "drag 1168 608 1168 598 right", "pointer 1168 608");
            Assert.Equal("(3, 8)", s.WalkTo("(3, 8)"));
        }

        [Fact]
        public async Task ARebindingHoldsForTheCharacterAfterARestart()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            // The isolated test mode keeps preferences in memory unless told where to save them.
            game.Environment["QUARADOR_TEST_PREFERENCES_PATH"] = System.IO.Path.Combine(game.DataPath, "preferences.json");
            string name = Service.Unique("Rhea");
            using (var s = game.Start())
            {
                s.EnterWorld(name);
                Client(s, "Settings");
                Assert.Contains("Chase / Hold\nbutton \"G\"", s.Do("click Keyboard", "frames 3", "click H", "key G", "frames 2", "screen"));
            }
            using (var s = game.Start())
            {
                s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); s.WaitFor("Lv 1 Mage\"\n");
                s.Do("click " + name + "  ·  Lv 1 Mage"); s.WaitFor("button \"Enter world\"\n");
                s.Do("click Enter world"); s.WaitFor(" ms\n");
                Client(s, "Settings");
                Assert.Contains("Chase / Hold\nbutton \"G\"", s.Do("click Keyboard", "frames 3", "screen"));
            }
        }

        [Fact]
        public async Task MapPageZoomsMarksWaypointsAndWalksTheHero()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Tamsin"));
            // The atlas fills the Map window's left part around (800, 330), about 4.8 pixels a tile, the hero's tile (0, -5) at (800, 325);
            // its −, + and Recenter stand below it at y 520.
            var atlas = s.Do("key M", "frames 10", "screen");
            Assert.Contains("LOCAL · 65 tiles across", atlas);
            Assert.Contains("· -3, -5", s.Do("pointer 786 325 right", "frames 3", "screen"));
            Assert.Contains("No markers yet.", s.Do("pointer 786 325 right", "frames 3", "screen"));
            var zoomed = s.Do("pointer 548 520", "frames 3", "screen");
            Assert.DoesNotContain("LOCAL · 65 tiles across", zoomed);
            Assert.Contains("LOCAL · 65 tiles across", s.Do("pointer 590 520", "pointer 666 520", "frames 3", "screen"));
            s.Do("pointer 786 325");
            Assert.Equal("(-3, -5)", s.WalkTo("(-3, -5)"));
        }

        [Fact]
        public async Task ShiftClickReportsTheTileAndHoldingTheButtonSteersTheHeroUntilRelease()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Ulric"));
            var report = s.Do("drag 700 360 700 360 shift", "frames 30", "screen");
            Assert.Contains("Tile X=1, Z=-5, Floor=0, Map=quarador-main-v1", report);
            Assert.Equal("(0, -5)", s.Tile());
            s.Do("hold 900 360 250", "frames 60");
            string stopped = s.Tile();
            Assert.NotEqual("(0, -5)", stopped);
            s.Do("frames 60");
            Assert.Equal(stopped, s.Tile());
        }

        /// <summary>Where the console places the interface parts of that name ("x y"), in their order.</summary>
        static string[] Spots(Game.Session s, string name) =>
            Regex.Matches(s.Do("world " + name), Regex.Escape(name) + @"[^\n]* on screen at \((\d+), (\d+)\)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();

        static string Current(Game.Session s, string slot) => Regex.Match(s.Do("key Escape", "frames 2", "pointer " + slot + " right", "frames 3", "screen"), "Current: ([^/]*) /").Groups[1].Value;

        [Fact]
        public async Task HotbarAssignmentsByDragSwapClearAndSlotCountHoldForTheCharacterAfterARestart()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            game.Environment["QUARADOR_TEST_PREFERENCES_PATH"] = System.IO.Path.Combine(game.DataPath, "preferences.json");
            string name = Service.Unique("Wynn");
            string[] slots;
            using (var s = game.Start())
            {
                Assert.DoesNotContain("button \"4\"", s.EnterWorld(name));
                slots = Spots(s, "Ability slot");
                // Firebolt and Frost Shard dragged from the Spellbook onto slots 1 and 3, then slot 1 dragged onto 3 swaps them.
                s.Do("click Menu", "frames 3", "click Spellbook", "frames 5");
                var spells = Spots(s, "Spell icon well");
                s.Do($"drag {spells[0]} {slots[0]}", $"drag {spells[1]} {slots[2]}", "key Escape", "frames 2", $"drag {slots[0]} {slots[2]}", "frames 3");
                Assert.Equal("Frost Shard", Current(s, slots[0]));
                Assert.Equal("Firebolt", Current(s, slots[2]));
                s.Do("click Clear slot", "frames 3");
                Assert.Equal("Empty", Current(s, slots[2]));
                s.Do("key Escape", "frames 3");
                var more = s.Do("click Menu", "scroll 1034 400 50", "click Action Bar", "frames 3", "click Show 5 total slots", "frames 3", "screen");
                Assert.Contains("button \"5\"", more);
                Assert.Contains("button \"Show 7 total slots\"", more);
            }
            using (var s = game.Start())
            {
                s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); s.WaitFor("Lv 1 Mage\"\n");
                s.Do("click " + name + "  ·  Lv 1 Mage"); s.WaitFor("button \"Enter world\"\n");
                s.Do("click Enter world");
                Assert.Contains("button \"5\"", s.WaitFor(" ms\n"));
                Assert.Equal("Frost Shard", Current(s, Spots(s, "Ability slot")[0]));
                Assert.Equal("Empty", Current(s, Spots(s, "Ability slot")[2]));
            }
        }
    }
}
