using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class CombatTests
    {
        const string Hero = Game.Session.Hero;

        /// <summary>Clicks the creature's row in the Battle list (its label carries health and distance).</summary>
        internal static string Row(Game.Session s, string creature)
        {
            var m = Regex.Match(s.WaitFor(creature), "button \"(  " + Regex.Escape(creature) + "[^\"]*)\"");
            return s.Do("click \"" + m.Groups[1].Value + "\"");
        }

        /// <summary>The chat's Combat channel (its tab counts unread lines).</summary>
        internal static string CombatLog(Game.Session s)
        {
            s.Do("click \"" + Regex.Match(s.Do("screen"), "button \"(Combat[^\"]*)\"").Groups[1].Value + "\"");
            return Regex.Match(s.Do("frames 3", "screen"), "field \"Chat log\" = \"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>Back to the character selection and into the world again with that character; returns the screen once online.</summary>
        static string EnterAgain(Game.Session s, string character)
        {
            s.Do("click Menu", "frames 5", "scroll 900 360 600", "click Account", "frames 5", "click Return to character selection");
            return s.EnterAs(character);
        }

        [Fact]
        public async Task AttackingACreatureFightsItToDeathForExperienceAndAttackAgainStops()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Ada"));
            Row(s, "Goblin Scout [Lv 1]");
            Assert.Contains("WEAPON ATTACK ON", s.WaitFor("WEAPON ATTACK ON"));
            // Its health falls in the Battle list, then it dies and the experience floats up.
            Assert.Matches(@"Goblin Scout \[Lv 1\]  [1-3]?\d/40", s.WaitFor("/40  1m"));
            Assert.Contains("+30 exp", s.WaitFor("+30 exp", 40));
            var log = CombatLog(s);
            Assert.Contains("You lose ", log);
            Assert.Contains("Defeated Goblin Scout [Lv 1]. You gained 30 experience.", log);
            // A second creature: selecting it attacks, the attack key stops it.
            Row(s, "Goblin Lookout [Lv 2]");
            s.Do("frames 10");
            Assert.Contains("Attack stopped.", s.Do("key Space", "frames 2", "screen"));
        }

        [Fact]
        public async Task HotbarSpellsHitTheTargetForManaUntilTheManaRunsOut()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Cass"));
            // Empty slots open the spellbook for them: Firebolt (8 mana) on 1, Frost Shard (10 mana) on 2.
            s.Do("click 1", "click Assign to 1", "key Escape", "click 2", "type Find ability Frost", "frames 5", "click Assign to 2", "key Escape");
            Row(s, "Goblin Brute [Lv 4]");
            // Fighting, no mana returns: 50 − 8 − 10 − 8 − 10 − 8 leaves 6.
            int mana = 50;
            foreach (var (key, cost) in new[] { ("Digit1", 8), ("Digit2", 10), ("Digit1", 8), ("Digit2", 10), ("Digit1", 8) })
            {
                mana -= cost;
                // A slot still recharging says so; the key is pressed again until the cast goes out.
                for (int i = 0; i < 30 && !s.Do("key " + key, "frames 10", "screen").Contains($"\n{mana} / 50\n"); i++) { }
            }
            Assert.Contains("\n6 / 50\n", s.Do("screen"));
            // The last Firebolt's effect stands, its materials found.
            Assert.Contains("Elemental corona at", s.Do("world Elemental corona"));
            var log = CombatLog(s);
            Assert.Matches(@"Your firebolt deals (1[4-9]|20) damage\.", log);
            Assert.Matches(@"Your frost shard deals (1[2-8]) damage\.", log);
            string refused = "";
            for (int i = 0; i < 30 && !refused.Contains("Not enough mana."); i++) refused = s.Do("key Digit1", "frames 2", "screen", "frames 8");
            Assert.Contains("Not enough mana.", refused);
        }

        [Fact]
        public async Task EnoughExperienceAdvancesTheHeroALevel()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            string name = Service.Unique("Dara");
            s.EnterWorld(name);
            // The lookout gives 60 experience; level 2 starts at 50.
            Row(s, "Goblin Lookout [Lv 2]");
            var seen = s.WaitFor("TO LEVEL 2!", 40);
            Assert.Contains("YOU HAVE ADVANCED / TO LEVEL 2!", seen);
            Assert.Contains("Lv 2 Mage", s.Do("screen"));
            Assert.Contains("Congratulations! You have advanced to level 2.", CombatLog(s));
            // Entering again, the hero has the maximums of its level.
            Assert.Contains("\n110 / 110\n55 / 55\n", EnterAgain(s, name + "  ·  Lv 2 Mage"));
        }

        [Fact]
        public async Task AHeroDefeatedByACreatureRecoversAtTheTemple()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            string name = Service.Unique("Bram");
            s.EnterWorld(name);
            s.Do("pointer 500 300");
            s.WalkTo("(-3, -5)");
            Row(s, "Goblin Brute [Lv 4]");
            var seen = s.WaitFor("YOU WERE DEFEATED", 60);
            Assert.Contains("RETURN TO TOWN", seen);
            Assert.Contains("0 / 100", seen);
            // Entering again, the hero is still down where it fell.
            Assert.Contains("\n0 / 100\n", EnterAgain(s, name + "  ·  Lv 1 Mage"));
            s.Do("click Recover at temple");
            Assert.Contains("100 / 100", s.WaitFor("100 / 100"));
            s.Do("frames 30");
            Assert.Equal("(0, -5)", s.Tile());
            Assert.DoesNotContain("YOU WERE DEFEATED", s.Do("screen"));
        }

        /// <summary>Kills the Goblin Scout beside the hero; the Battle list then shows its body.</summary>
        static void KillScout(Game.Session s)
        {
            s.Do("click All");
            Row(s, "Goblin Scout [Lv 1]");
            s.WaitFor("+30 exp", 40);
        }

        [Fact]
        public async Task ABodyIsDraggedATileThenLootedAnItemAtATimeAndAllIntoTheBagAndGold()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Gil"));
            KillScout(s);
            // The scout fell beside the hero: its body is dragged onto the hero's tile.
            string hero = s.Tile();
            s.Do("drag " + s.PointAt("Goblin Scout · death") + " " + s.PointAt(Hero), "frames 30");
            Assert.Equal(hero, s.Tile("Goblin Scout · death", @"\S*"));
            // One item from the body, then the rest with Loot All (the bag window covers the Battle list, so it is closed between).
            Row(s, "☠ Goblin Scout [Lv 1]");
            s.WaitFor("button \"Loot All\"");
            var one = s.Do("click Loot item mending_rune", "frames 30", "key Escape", "click Bag", "frames 30", "screen");
            Assert.Contains("10 / 12 slots", one);
            Assert.Contains("button \"Mending Rune\"", one);
            s.Do("click Bag", "frames 5");
            Row(s, "☠ Goblin Scout [Lv 1]");
            Assert.Contains("Loot collected.", s.WaitFor("button \"Loot All\"") + s.Do("click Loot All", "frames 60", "screen"));
            // The potion joins its stack (Bread ×3 is the other); the rune, perhaps an ear, and the scout's 2–5 gold.
            var bag = s.Do("key Escape", "click Bag", "frames 30", "screen");
            Assert.Matches(@"1[12] / 12 slots", bag);
            Assert.Matches(@"1[2-5] GOLD", bag);
            Assert.Equal(2, Regex.Matches(bag, "button \"×3\"").Count);
        }

        [Fact]
        public async Task AnAttackRuneStrikesATileTheMendingRuneHealsTheHeroAndAPotionRaisesHealth()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Hale"));
            KillScout(s);
            Row(s, "☠ Goblin Scout [Lv 1]");
            s.WaitFor("button \"Loot All\"");
            s.Do("click Loot All", "frames 60", "key Escape", "click Bag", "frames 30");
            // The scout comes back; the attack rune is fired at its tile and, hit, it comes for the hero until health is down to 60.
            s.WaitFor("\nGoblin Scout [Lv 1]\n", 30);
            s.Do("click Light Magic Missile Rune", "frames 5", "pointer " + s.PointAt("Goblin Scout · goblin"), "frames 30");
            Assert.Matches(@"Your light magic missile rune deals 1[0-6] damage\.", CombatLog(s));
            for (int i = 0; i < 90 && int.Parse(Regex.Match(s.Do("frames 20", "screen"), @"\n(\d+) / 100\n").Groups[1].Value) > 60; i++) { }
            // The mending rune aimed at the hero heals it and is used up.
            var mended = s.Do("click Mending Rune", "frames 5", "pointer " + s.PointAt(Hero), "frames 30", "screen");
            Assert.DoesNotContain("button \"Mending Rune\"", mended);
            Assert.Matches(@"Recovered (2[5-9]|3[0-5]) health\.", CombatLog(s));
            // A health potion from the action bar restores health too.
            s.Do("click 2", "type Find ability Health", "frames 5", "click Assign to 2", "key Escape", "key Digit2", "frames 30");
            Assert.Equal(2, Regex.Matches(CombatLog(s), @"Recovered \d+ health\.").Count);
        }

        [Fact]
        public async Task BreadEatenAfterAFightBringsHealthBackOutOfCombat()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Bree"));
            KillScout(s);
            int Health() => int.Parse(Regex.Match(s.Do("frames 30", "screen"), @"\n(\d+) / 100\n").Groups[1].Value);
            int hurt = Health();
            Assert.True(hurt < 100);
            // A right click on Bread ×3 in the compact backpack eats one; health then returns a point at a time.
            var eaten = s.Do("click Bag", "frames 30", "pointer 1045 423 right", "frames 10", "screen");
            Assert.Contains("Updated.", eaten);
            Assert.DoesNotContain("button \"×3\"", eaten);
            for (int i = 0; i < 20 && Health() <= hurt + 2; i++) { }
            Assert.True(Health() > hurt + 2);
        }

        [Fact]
        public async Task OpenPvpLetsAHeroAttackAnotherOutsideTheSafeZoneAndRefusesItInside()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameB = Service.Unique("Kai");
            a.EnterWorld(Service.Unique("Jory")); b.EnterWorld(nameB); a.WaitFor(nameB);
            // The skull beside the chase button turns player targeting on; a click on the other's nameplate attacks.
            Assert.Contains("PvP targeting ON", a.Do("pointer 684 86", "frames 3", "screen"));
            var at = a.PointAt("Online adventurer").Split(' ');
            string plate = null;
            for (int dy = 0; dy < 120 && plate == null; dy += 6)
                if (a.Do($"scroll {at[0]} {int.Parse(at[1]) + dy} 0").Contains("Online player name")) plate = $"{at[0]} {int.Parse(at[1]) + dy}";
            a.Do("pointer " + plate, "frames 200");
            Assert.Contains("Your attack deals", CombatLog(a));
            Assert.Contains("You lose ", CombatLog(b));
            // Inside the safe zone the world refuses a spell at that player.
            for (int i = 0; i < 14; i++) b.Do("key W", "frames 20");
            a.Do("click 1", "click Assign to 1", "key Escape", "frames 30");
            Assert.Contains("Attacker and target must both be outside safe zones.", a.Do("key Digit1", "frames 5", "screen"));
        }
    }
}
