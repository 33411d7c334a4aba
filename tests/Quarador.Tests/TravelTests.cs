/*
 * Takes a game session from Lantern Town through the portal to Dunmere and back. It checks the
 * floor-change screen, who appears on each side, and the starting guide banner. Each test starts
 * its own service and game and enters with a name from Service.Unique. ToDunmere and UsePortal are
 * shared, so both tests follow the same route.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class TravelTests
    {
        const string Banner = "button \"Begin: First Patrol / Open guide · hide with × · replay from Help\"";

        /// <summary>The interaction key beside a portal, then a screen after each of the next frames.</summary>
        static string UsePortal(Game.Session s) => s.Do(new[] { "key E" }.Concat(Enumerable.Repeat(new[] { "frames 1", "screen" }, 60).SelectMany(c => c)).ToArray());

        /// <summary>From the spawn beside Lantern Town's road to Dunmere, and through it.</summary>
        static string ToDunmere(Game.Session s)
        {
            s.Do("pointer 490 122");
            // WalkTo returns the cell reached, so each assert stops the route as soon as the hero
            // misses a waypoint.
            Assert.Equal("(-5, -9)", s.WalkTo("(-5, -9)"));
            // The camera settles on the hero before the next click.
            s.Do("frames 60", "pointer 400 275");
            Assert.Equal("(-10, -9)", s.WalkTo("(-10, -9)"));
            return UsePortal(s);
        }

        [Fact]
        public async Task ThePortalLeadsThroughTheFloorChangeScreenToDunmereAndBack()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Wren"));
            // The floor-change screen, the frozen view drawn first, names the region being entered.
            Assert.Matches(@"\[screen [^\n]*\n(Entering · )?Dunmere\n", ToDunmere(s));
            Assert.Equal("(-9, 0)", s.WalkTo("(-9, 0)"));
            var dunmere = s.Do("frames 30", "screen");
            Assert.Contains("Warden Maelis", dunmere);
            Assert.DoesNotContain("Goblin Scout", dunmere);
            s.Do("key A", "frames 40");
            Assert.Equal("(-10, 0)", s.WalkTo("(-10, 0)"));
            Assert.Matches(@"\[screen [^\n]*\n(Entering · )?Lantern Town\n", UsePortal(s));
            Assert.Equal("(-9, -9)", s.WalkTo("(-9, -9)"));
            // WaitFor is used because the scout may appear only after some frames back in Lantern
            // Town.
            Assert.Contains("Goblin Scout", s.WaitFor("Goblin Scout"));
        }

        [Fact]
        public async Task TheStartingGuideShowsInDunmereWithItsNextStepAndHidesWithTheCross()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Lark"));
            ToDunmere(s);
            Assert.Contains(Banner, s.WaitFor(Banner));
            var guide = s.Do("pointer 623 648", "frames 20", "screen");
            Assert.Contains("NEXT · Begin: First Patrol", guide);
            Assert.Contains("button \"Walk to Warden Maelis\"", guide);
            Assert.Contains("button \"Journal · objectives and rewards\"", guide);
            s.Do("key Escape");
            // After Escape closes the guide the banner is still expected; only the pointer move
            // below removes it.
            Assert.Contains(Banner, s.WaitFor(Banner));
            Assert.DoesNotContain(Banner, s.Do("pointer 805 659", "frames 40", "screen"));
        }
    }
}
