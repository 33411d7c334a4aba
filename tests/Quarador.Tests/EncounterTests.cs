using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuaradorService;
using Xunit;

namespace Quarador.Tests
{
    /// <summary>The online encounter: from the world map (`--world Encounter`) into a fight with a creature within reach, and back.</summary>
    public class EncounterTests
    {
        const string Secret = "riverstone2024";

        /// <summary>40 m south of a creature that stays ten more minutes with no other creature within 100 m; the player
        /// signs up a mage, enters the world, picks the creature on the map and enters the encounter.</summary>
        static (Game.Session s, WildSpawn creature, string fight) Fight(Game game, Service service, string character)
        {
            var (lat, lon, creature) = Beside();
            var s = WorldMapTests.Phone(game, service, lat, lon);
            s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); s.WaitFor("button \"Create account\"\n");
            s.Do("click Create account", "type Account name " + Service.Unique("Fighter"), "type Email " + Service.Unique("fight") + "@example.com", "type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            s.WaitFor("button \"Create character\"\n");
            s.Do("click Create character"); s.WaitFor("button \"Mage\"\n");
            s.Do("type Character name " + character, "click Mage", "click Create character");
            s.WaitFor("button \"Enter world\"\n");
            s.Do("click Enter world");
            Assert.True(s.WaitForScene("Encounter"));
            // The markers are built again once the map's tiles are in, which clears a selection made before.
            s.WaitFor("The surrounding lands", 30);
            WorldMapTests.PressCreature(s, creature);
            var (nLat, nLon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 4, 180);
            s.Do(FormattableString.Invariant($"location {nLat:R} {nLon:R}"));
            s.WaitFor("button \"Enter encounter\"\n");
            s.Do("click Enter encounter");
            return (s, creature, s.WaitFor("ENEMY HEALTH"));
        }

        static (double lat, double lon, WildSpawn creature) Beside()
        {
            var now = DateTime.UtcNow;
            var all = WorldMapService.Spawns(40.7484, -73.9857, 2000, now);
            // The walk from 40 m south to the creature stays inside one map tile, so the map is not drawn again and keeps the selection.
            static (int, int) Tile(double lat, double lon) { double n = 1 << 14, r = lat * Math.PI / 180; return ((int)Math.Floor((lon + 180) / 360 * n), (int)Math.Floor((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n)); }
            static bool OneTile(WildSpawn c) { var (lat, lon) = WorldMapService.Offset(c.Latitude, c.Longitude, 40, 180); return Tile(lat, lon) == Tile(c.Latitude, c.Longitude); }
            var creature = all.First(c => c.ExpiresAt > now.AddMinutes(10) && OneTile(c) && all.All(o => o == c || WorldMapService.Distance(c.Latitude, c.Longitude, o.Latitude, o.Longitude) > 100));
            var (lat, lon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 40, 180);
            return (lat, lon, creature);
        }

        static int Number(string screen, string pattern) => int.Parse(Regex.Match(screen, pattern).Groups[1].Value);

        [Fact]
        public async Task EnterAFightCastDrinkAndTakeTheCreaturesBlows()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            // A phone set to a locale with another calendar (Thai counts Buddhist-era years) still sends the fix time the service reads.
            game.Environment["LC_ALL"] = "th_TH.UTF-8";
            var (s, creature, fight) = Fight(game, service, Service.Unique("Caster"));
            using var _ = s;
            Assert.True(fight.Contains(creature.Name), fight);
            Assert.Contains($"LV {creature.Level}  ·  ENEMY HEALTH  {creature.Health} / {creature.Health}", fight);
            Assert.Contains("HEALTH  100 / 100     MANA  60 / 60", fight);
            // The creature stands on the floor in front of the camera.
            Assert.Matches(@"on screen at \(\d+, \d+\)", s.Do("world " + creature.Name));
            s.Do("click Firebolt · 8 mana");
            var hit = s.WaitFor("Firebolt hits");
            Assert.Contains($"ENEMY HEALTH  {creature.Health - 25} / {creature.Health}", hit);
            Assert.True(Number(hit, @"MANA  (\d+) / 60") < 60);
            var struck = s.WaitFor("hits you for");
            int damage = Number(struck, @"hits you for (\d+) damage"), health = Number(struck, @"\nHEALTH  (\d+) / 100");
            Assert.True(health <= 100 - damage);
            s.Do("click Potion (2)");
            var healed = s.WaitFor("The potion restores");
            Assert.Contains("button \"Potion (1)\"", healed);
            Assert.True(Number(healed, @"\nHEALTH  (\d+) / 100") > health - damage);
        }

        [Fact]
        public async Task VictoryPaysIntoTheCharacterAndTheMapReturns()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            var (s, creature, _) = Fight(game, service, Service.Unique("Victor"));
            using var session = s;
            string won = "";
            for (int i = 0; i < 12 && !won.Contains("Victory!"); i++) { s.Do("click Frost Shard · 10 mana"); won = s.WaitFor("Victory!", 2); }
            var reward = Regex.Match(won, @"Victory! \+(\d+) gold · \+(\d+) XP");
            Assert.True(reward.Success, won);
            s.Do("click Return to Map");
            s.WaitFor("nearby creatures");
            var overview = s.Do("click Settings", "click Character overview", "frames 5", "screen");
            Assert.Contains($"· {10 + int.Parse(reward.Groups[1].Value)} gold", overview);
            Assert.Contains($"{reward.Groups[2].Value} total XP", overview);
        }

        [Fact]
        public async Task AFightLeftOpenResumesAfterSignIn()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            string name = Service.Unique("Stayer");
            var (s, creature, _) = Fight(game, service, name);
            using (s)
            {
                s.Do("click Firebolt · 8 mana");
                s.WaitFor("Firebolt hits");
                s.Quit();
            }
            var (lat, lon, _) = Beside();
            using var again = WorldMapTests.Phone(game, service, lat, lon);
            again.WaitFor("button \"Enter Quarador\"\n"); again.Do("click Enter Quarador");
            again.WaitFor(name + "  ·  Lv 1 Mage"); again.Do("click " + name + "  ·  Lv 1 Mage");
            again.WaitFor("button \"Enter world\"\n");
            again.Do("click Enter world");
            var resumed = again.WaitFor("ENEMY HEALTH");
            Assert.Contains(creature.Name, resumed);
            Assert.Contains($"ENEMY HEALTH  {creature.Health - 25} / {creature.Health}", resumed);
            // Retreat takes a confirmation and ends back on the map.
            again.Do("click Retreat to Map", "click Confirm retreat");
            Assert.Contains("nearby creatures", again.WaitFor("nearby creatures"));
        }

        [Fact]
        public async Task DefeatEndsBackOnTheMap()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            var (s, creature, _) = Fight(game, service, Service.Unique("Fallen"));
            using var session = s;
            var fallen = s.WaitFor("You have fallen.", 60);
            Assert.Contains($"You have fallen. {creature.Name} remains.", fallen);
            Assert.Contains("\nHEALTH  0 / 100", fallen);
            s.Do("click Return to Map");
            Assert.Contains("nearby creatures", s.WaitFor("nearby creatures"));
        }
    }
}
