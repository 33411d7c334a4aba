using System;
using System.Collections.Generic;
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
    /// <summary>The location-based mode: the title screen enters the Encounter scene (--world Encounter) and its world map opens, on a phone held upright.</summary>
    public class WorldMapTests
    {
        const string Secret = "riverstone2024";

        /// <summary>Starts the game as `Quarador --world Encounter` on a portrait phone at a GPS fix, with the service's tile URL in the map's cached tile source.</summary>
        internal static Game.Session Phone(Game game, Service service, double lat, double lon)
        {
            string root = Path.Combine(game.DataPath, "local"), map = Path.Combine(root, "data", "client", "QuaradorMap");
            Directory.CreateDirectory(map);
            File.WriteAllText(Path.Combine(map, "source.txt"), $"http://127.0.0.1:{service.Port}/tiles/{{z}}/{{x}}/{{y}}.pbf");
            game.Environment["QUARADOR_TEST_BASE_URL"] = service.BaseUrl;
            game.Environment["QUARADOR_LOCAL_ROOT"] = root;
            game.Environment["QUARADOR_TEST_PREFERENCES_PATH"] = Path.Combine(root, "preferences.json");
            game.Environment["UNITY_SCREEN_SIZE"] = "1080x1920";
            game.Environment["UNITY_GPS_LATITUDE"] = lat.ToString("R", CultureInfo.InvariantCulture);
            game.Environment["UNITY_GPS_LONGITUDE"] = lon.ToString("R", CultureInfo.InvariantCulture);
            return game.Start("--world", "Encounter");
        }

        /// <summary>Registers, creates a character, enters the world and waits for the map with its creatures and quest marker.</summary>
        static string SignInToMap(Game game, Game.Session s)
        {
            s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); s.WaitFor("button \"Create account\"\n");
            s.Do("click Create account", "type Account name " + Service.Unique("Walker"), "type Email " + Service.Unique("map") + "@example.com", "type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            s.WaitFor("button \"Create character\"\n");
            s.Do("click Create character"); s.WaitFor("button \"Mage\"\n");
            s.Do("type Character name " + Service.Unique("Rover"), "click Mage", "click Create character");
            s.WaitFor("button \"Enter world\"\n");
            s.Do("click Enter world");
            Assert.True(s.WaitForScene("Encounter"));
            s.WaitFor("button \"!\"", 30);
            return Settle(game, s, double.Parse(game.Environment["UNITY_GPS_LATITUDE"], CultureInfo.InvariantCulture), double.Parse(game.Environment["UNITY_GPS_LONGITUDE"], CultureInfo.InvariantCulture));
        }

        /// <summary>Waits until the 3×3 tiles around a fix are in the map's cache, then for the creatures, placed again once the tiles are drawn.</summary>
        static string Settle(Game game, Game.Session s, double lat, double lon)
        {
            var t = ArMmo.MapTile.TilePosition(lat, lon, 14);
            string cache = Path.Combine(game.DataPath, "local", "data", "client", "QuaradorMap");
            bool Drawn() => Enumerable.Range(-1, 3).All(dx => Enumerable.Range(-1, 3).All(dy => File.Exists(Path.Combine(cache, $"14_{(int)Math.Floor(t.x) + dx}_{(int)Math.Floor(t.y) + dy}.pbf"))));
            for (int i = 0; i < 60 && !Drawn(); i++) s.Do("frames 10");
            return s.WaitFor("habitat\"", 30);
        }

        static string Locate(double lat, double lon) => FormattableString.Invariant($"location {lat:R} {lon:R}");

        /// <summary>Walks from where the quest was posted (1.5 km north, so its markers stay out of the way) to the spot, recenters and selects the creature.</summary>
        static string WalkUpAndSelect(Game game, Game.Session s, double lat, double lon, WildSpawn creature)
        {
            s.Do(Locate(lat, lon), "frames 30", "click Recenter");
            Settle(game, s, lat, lon);
            PressCreature(s, creature);
            return s.Do("frames 5", "screen");
        }

        /// <summary>
        /// Picks the creature on a closer map. Of the markers of its kind, its is the nearest to the hero's: the others stand over 100 m from it.
        /// A quest waypoint may lie over part of it: the marker is pressed at its nearest point to its middle that no waypoint covers.
        /// </summary>
        internal static void PressCreature(Game.Session s, WildSpawn creature)
        {
            string habitat = creature.Code == "skeleton" ? "Skeleton habitat" : "Goblin habitat";
            s.WaitFor($"button \"{habitat}\"");
            s.Do("click +", "click +", "click +", "frames 5");
            List<(int x, int y, int w, int h)> Parts(string name) => Regex.Matches(s.Do("world " + name), "(?m)^" + Regex.Escape(name) + @" on screen at \((\d+), (\d+)\) size (\d+)×(\d+)")
                .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value))).ToList();
            var you = Parts("You").First();
            var (x, y, w, h) = Parts(habitat).OrderBy(m => Math.Pow(m.x - you.x, 2) + Math.Pow(m.y - you.y, 2)).First();
            var waypoints = Parts("Quest waypoint");
            var spot = (from dx in Enumerable.Range(-w / 2 + 2, w - 3) from dy in Enumerable.Range(-h / 2 + 2, h - 3)
                        where waypoints.All(q => Math.Abs(x + dx - q.x) > q.w / 2 + 1 || Math.Abs(y + dy - q.y) > q.h / 2 + 1)
                        orderby dx * dx + dy * dy select (dx, dy)).First();
            Assert.Matches("pointer on (" + habitat + "|Creature portrait)", s.Do($"pointer {x + spot.dx} {y + spot.dy}"));
        }

        static int Count(string screen, string line) => screen.Split('\n').Count(l => l.StartsWith(line));

        /// <summary>
        /// A spot 40 m south of a creature that stays at least five more minutes, with no other creature within 100 m of it, and
        /// over 90 m inside its map tile (walking into another tile redraws the map, which drops the selection).
        /// </summary>
        static (double lat, double lon, WildSpawn creature) BesideACreature(double lat, double lon)
        {
            var now = DateTime.UtcNow;
            var all = WorldMapService.Spawns(lat, lon, 2000, now);
            bool Inside(WildSpawn c) { var t = ArMmo.MapTile.TilePosition(c.Latitude, c.Longitude, 14); return Math.Abs(t.x - Math.Round(t.x)) > .05 && Math.Abs(t.y - Math.Round(t.y)) > .05; }
            var creature = all.First(c => c.ExpiresAt > now.AddMinutes(5) && Inside(c) && all.All(o => o == c || WorldMapService.Distance(c.Latitude, c.Longitude, o.Latitude, o.Longitude) > 100));
            var (sLat, sLon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 40, 180);
            return (sLat, sLon, creature);
        }

        [Fact]
        public async Task MapOpensOnTheFixWithItsTilesThenPansZoomsAndRecenters()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            using var s = Phone(game, service, 40.7484, -73.9857);
            var map = SignInToMap(game, s);
            Assert.Contains("nearby creatures", map);
            Assert.Contains("button \"Recenter\"", map);
            // The 3×3 block around the fix came from the service and decodes to roads, water and buildings.
            var tiles = Directory.GetFiles(Path.Combine(game.DataPath, "local", "data", "client", "QuaradorMap"), "14_*.pbf");
            Assert.Equal(9, tiles.Length);
            var layers = tiles.SelectMany(f => { var n = Path.GetFileNameWithoutExtension(f).Split('_'); return ArMmo.MapTile.Decode(File.ReadAllBytes(f), int.Parse(n[1]), int.Parse(n[2]), 14).features; }).Select(f => f.layer).ToHashSet();
            Assert.Superset(new[] { "transportation", "water", "building", "park" }.ToHashSet(), layers);
            int shown = Count(map, "button \"Goblin habitat\"") + Count(map, "button \"Skeleton habitat\"");
            var closer = s.Do("click +", "click +", "click +", "frames 5", "screen");
            Assert.True(Count(closer, "button \"Goblin habitat\"") + Count(closer, "button \"Skeleton habitat\"") < shown);
            var wider = s.Do("click −", "click −", "click −", "click −", "click −", "frames 5", "screen");
            Assert.True(Count(wider, "button \"Goblin habitat\"") + Count(wider, "button \"Skeleton habitat\"") > shown);
            // The quest marker 60 m from the player leaves the view when the map is dragged far, and Recenter brings it back.
            // As in the engine, a drag that starts on a creature's or quest's marker does not reach the map under it, so it starts lower down until it takes the map.
            s.Do("click +", "click +", "click +", "click +", "click +");
            Assert.True(Enumerable.Range(0, 8).Select(i => 1000 + 60 * i).Any(y => s.Do($"drag 100 {y} 1060 {y}").Contains("dragged Cartoon town")));
            var panned = s.Do("frames 5", "screen");
            Assert.DoesNotContain("button \"!\"", panned);
            Assert.Contains("button \"!\"", s.Do("click Recenter", "frames 30", "screen"));
        }

        [Fact]
        public async Task ACreatureCardCountsDownTheWalkUntilTheEncounterOpens()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            var (lat, lon, creature) = BesideACreature(40.7484, -73.9857);
            using var s = Phone(game, service, lat + .0135, lon);
            SignInToMap(game, s);
            var card = WalkUpAndSelect(game, s, lat, lon, creature);
            Assert.Contains(creature.Name, card);
            Assert.Contains($"LEVEL {creature.Level} · {creature.Difficulty.ToUpperInvariant()}", card);
            Assert.Matches($@"40 m · {creature.Health} HP · \d+ min left", card);
            Assert.Matches(@"button ""Walk 3\d m closer"" \(disabled\)", card);
            var (nLat, nLon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 15, 180);
            Assert.Matches(@"button ""Walk [56] m closer"" \(disabled\)", s.Do(Locate(nLat, nLon), "frames 20", "screen"));
            var (hLat, hLon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 4, 180);
            var ready = s.Do(Locate(hLat, hLon), "frames 20", "screen");
            Assert.Contains("button \"Enter encounter\"", ready);
            Assert.DoesNotContain("button \"Enter encounter\" (disabled)", ready);
        }

        [Fact]
        public async Task TheCompassShowsTheTrueHeadingAndTheTargetFollowsTheWalk()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            // Seattle: magnetic north lies about 12° east of true north in the dipole model.
            var (lat, lon, creature) = BesideACreature(47.6062, -122.3321);
            using var s = Phone(game, service, lat + .0135, lon);
            Assert.Contains("Compass sensor unavailable", SignInToMap(game, s));
            WalkUpAndSelect(game, s, lat, lon, creature);
            s.Do("heading 90");
            var facing = s.WaitFor(creature.Name + " · 40 m · Left 102°");
            Assert.True(facing.Contains("E 102°") && facing.Contains(creature.Name + " · 40 m · Left 102°"), facing);
            // Walking 30 m east of the creature puts it behind-left of a phone now facing true north.
            var (eLat, eLon) = WorldMapService.Offset(creature.Latitude, creature.Longitude, 30, 90);
            s.Do("heading 348", Locate(eLat, eLon));
            var moved = s.WaitFor(creature.Name + " · 30 m · Left 90°");
            Assert.True(moved.Contains("N 0°") && moved.Contains(creature.Name + " · 30 m · Left 90°"), moved);
        }

        /// <summary>Reads the tracked objective's distance and bearing off the compass strip and walks there.</summary>
        static string FollowTheCompass(Game.Session s, string command, ref double lat, ref double lon)
        {
            var tracked = s.Do(command, "frames 20", "screen");
            var way = Regex.Match(tracked, @"· (\d+) m · ([NESW]+) (\d+)°");
            Assert.True(way.Success, tracked);
            Assert.Matches(@"button ""Walk \d+ m closer"" \(disabled\)", tracked);
            (lat, lon) = WorldMapService.Offset(lat, lon, double.Parse(way.Groups[1].Value), double.Parse(way.Groups[3].Value));
            return s.Do(Locate(lat, lon), "frames 20", "screen");
        }

        [Fact]
        public async Task AQuestIsTrackedItsObjectivesDoneAndItIsTurnedIn()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            double lat = 40.7484, lon = -73.9857;
            using var s = Phone(game, service, lat, lon);
            SignInToMap(game, s);
            var journal = s.Do("click Quests", "frames 20", "screen");
            Assert.Contains("1 active quest", journal);
            Assert.Contains("○ ", journal);
            for (int step = 0; step < 2; step++)
            {
                string action = step == 0 ? "Gather quest supplies" : "Interact with objective";
                Assert.Contains($"button \"{action}\"", FollowTheCompass(s, step == 0 ? "click Track" : "frames 5", ref lat, ref lon));
                s.Do("click " + action);
                s.WaitFor(step == 0 ? " m closer\"" : "Return to the notice board");
            }
            s.Do(Locate(40.7484, -73.9857), "frames 20");
            Assert.Contains("button \"Turn in & collect rewards\"", s.Do("screen"));
            s.Do("click Turn in & collect rewards");
            Assert.Contains("Quest complete! Rewards saved.", s.WaitFor("Quest complete!"));
            Assert.Contains("Completed", s.Do("click Quests", "frames 20", "screen"));
            Assert.Contains("25 gold · 40 XP · collected", s.Do("screen"));
        }

        [Fact]
        public async Task AnInteractionWithNoReplyIsRetriedFromTheJournal()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            double lat = 40.7484, lon = -73.9857;
            using var s = Phone(game, service, lat, lon);
            SignInToMap(game, s);
            s.Do("click Quests", "frames 20");
            FollowTheCompass(s, "click Track", ref lat, ref lon);
            await service.Stop();
            s.Do("click Gather quest supplies");
            Assert.Contains("button \"Open Quests to retry request\" (disabled)", s.WaitFor("Open Quests to retry request"));
            await service.Start();
            Assert.Contains("button \"Retry request\"", s.Do("click Quests", "frames 20", "screen"));
            s.Do("click Retry request");
            var done = s.WaitFor("Objective complete.");
            Assert.Contains("✓ ", done);
            Assert.DoesNotContain("button \"Retry request\"", done);
        }

        [Fact]
        public async Task TheTabsOpenTheirPagesSettingsAreSavedAndSignOutReturnsToTheTitle()
        {
            await using var service = new Service(); await service.Start();
            using var game = new Game();
            using var s = Phone(game, service, 40.7484, -73.9857);
            SignInToMap(game, s);
            Assert.Contains("GEAR  /  BACKPACK", s.Do("click Inventory", "frames 20", "screen"));
            Assert.Contains("SKILLS & PRACTICE", s.Do("click Skills", "frames 10", "screen"));
            Assert.Contains("QUEST JOURNAL", s.Do("click Quests", "frames 10", "screen"));
            var settings = s.Do("click Back to Map", "click Settings", "frames 5", "screen");
            Assert.Contains("button \"Sound effects: On\"", settings);
            var toggled = s.Do("click Sound effects: On", "click Reduced motion: Off", "frames 5", "screen");
            Assert.Contains("sound volume 0]", toggled);
            Assert.Contains("button \"Reduced motion: On\"", toggled);
            var saved = File.ReadAllText(Path.Combine(game.DataPath, "local", "preferences.json"));
            Assert.Contains("quarador.settings.sound", saved);
            Assert.Contains("quarador.settings.reducedMotion", saved);
            s.Do("click Character overview", "frames 5", "click Characters / Sign out");
            Assert.True(s.WaitForScene("QuaradorOpening"));
        }
    }
}
