/*
 * Plays quests, outfits and respawn temples against a live Service. Each test starts the service,
 * points a Game at it and enters the world with a unique character name. Screens are awaited with
 * WaitFor because the service's answers arrive some frames after a click. The outfit test starts
 * two sessions from the same Game, so the second one sees what the first saved.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class QuestTests
    {
        /// <summary>
        /// Name of the player's own character, used to point at the hero or query it.
        /// </summary>
        const string Hero = Game.Session.Hero;

        [Fact]
        public async Task TheWardenGivesAQuestWhoseTurnInRewardsTheProfile()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Ada"));
            // From the Journal far from the Warden, the service refuses the offer.
            s.Do("click Journal", "click Available");
            var offer = s.WaitFor("button \"Accept · The Missing Caravan\"");
            // The offer lists the giver at tile 2, 5 together with its reward.
            Assert.Contains("Warden Elara · 2, 5", offer);
            Assert.Contains("200 XP · 75 gold · Health Potion ×3", offer);
            s.Do("click Accept · The Missing Caravan");
            Assert.Contains("Target is out of range or blocked.", s.WaitFor("Target is out of range or blocked."));
            // A few tiles north, a click on her walks the hero up to her and opens the conversation page.
            s.Do("key Escape");
            // Five steps north, then the pointer goes on the Warden; WalkTo returns the tile
            // reached, (1, 4), next to her.
            for (int i = 0; i < 5; i++) s.Step("W");
            s.Do("pointer " + s.PointAt("Warden Elara"));
            Assert.Equal("(1, 4)", s.WalkTo("(1, 4)"));
            var talk = s.WaitFor("QUEST · Lantern Town");
            Assert.Contains("QUEST · Lantern Town", talk);
            Assert.Contains("Hear Warden Elara's account / 0 / 1", talk);
            s.Do("click Accept · The Missing Caravan");
            s.WaitFor("button \"Ask where the caravan was last seen\"");
            s.Do("click Ask where the caravan was last seen");
            Assert.Contains("Ready to turn in", s.WaitFor("button \"Turn in · The Missing Caravan\""));
            s.Do("click Turn in · The Missing Caravan");
            // 200 experience is level 3; the next assignment opens.
            Assert.Contains("Lv 3 Mage", s.WaitFor("Trophies of the Trial Ground"));
            Assert.Contains("LEVEL 3 / 200 total XP", s.Do("key Escape", "click Skills", "frames 5", "screen"));
            // 85 gold is the 75 reward on top of the 10 held before.
            Assert.Contains("85 GOLD", s.Do("key Escape", "click Bag", "frames 5", "screen"));
        }

        [Fact]
        public async Task AnAppliedOutfitIsWornAgainAfterReenteringTheWorld()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            string name = Service.Unique("Bea");
            using (var s = game.Start())
            {
                s.EnterWorld(name);
                // Right-clicking the hero opens the appearance window; the newlines around the
                // label match the whole line.
                var window = s.Do("pointer " + s.PointAt(Hero) + " right", "frames 5", "screen");
                Assert.Contains("\nAdventurer · Male\n", window);
                s.Do("click \"Adventurer   ·   Female\"", "click Apply Outfit");
                // Applying closes the window, so its title is gone by the time Updated. shows.
                Assert.DoesNotContain("CHARACTER APPEARANCE", s.WaitFor("Updated."));
                s.Quit();
            }
            // The saved session resumes; the outfit comes back from the service.
            using var again = game.Start();
            again.WaitFor("button \"Enter Quarador\"\n"); again.Do("click Enter Quarador");
            // Enters as the saved character by its list label: name, then level and class.
            again.EnterAs(name + "  ·  Lv 1 Mage");
            Assert.Contains("\nAdventurer · Female\n", again.Do("frames 30", "pointer " + again.PointAt(Hero) + " right", "frames 5", "screen"));
        }

        [Fact]
        public async Task AHeroBoundAtTheSouthgateChapelRecoversThere()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Cai"));
            // Down the road from (0, -5) to (-2, -8), beside Brother Aldric, and talk.
            foreach (var key in new[] { "S", "S", "S", "A", "A" }) s.Do("key " + key, "frames 40");
            Assert.Equal("(-2, -8)", s.Tile());
            var keeper = s.Do("key E", "frames 10", "screen");
            Assert.Contains("Current home: Lantern Shrine (default)", keeper);
            s.Do("click Set respawn · Southgate Chapel");
            Assert.Contains("Current home: Southgate Chapel", s.WaitFor("Respawn temple saved."));
            // Defeated by the brute, the hero recovers at the chapel, not at the town's spawn.
            s.Do("key Escape");
            // The brute's button label carries more text after its level, so the full label is
            // captured and clicked in quotes.
            var m = Regex.Match(s.WaitFor("Goblin Brute [Lv 4]"), "button \"(  Goblin Brute \\[Lv 4\\][^\"]*)\"");
            s.Do("click \"" + m.Groups[1].Value + "\"");
            // The defeat can take a while, so this wait is given a longer limit of 90.
            Assert.Contains("Recovery returns you to Southgate Chapel", s.WaitFor("YOU WERE DEFEATED", 90));
            s.Do("click Recover at temple");
            s.WaitFor("100 / 100");
            s.Do("frames 30");
            // (0, -11) is the tile the chapel recovery puts the hero on.
            Assert.Equal("(0, -11)", s.Tile());
        }
    }
}
