/*
 * Covers two preview scenes started by name, along with the tile and document types from
 * Quarador.WorldAuthoring. The scene tests send commands through a session and read its text
 * screen, using WaitFor when a change lands some frames after the click. The authoring tests call
 * WorldLayer, WorldDocument and WorldEntity directly: painting single tiles into run-length rows,
 * bounds counted down from northZ, and named entity properties.
 */
using System.Linq;
using Quarador.WorldAuthoring;
using Xunit;

namespace Quarador.Tests
{
    public class PreviewTests
    {
        [Fact]
        public void FireAndFrostSlotsCastBoltsThatWoundTheGhoul()
        {
            using var game = new Game();
            using var s = game.Start("PresentationDemo");
            var start = s.Do("frames 10", "screen");
            Assert.Contains("GRAVE GHOUL   120/120", start);
            Assert.Contains("button \"CAST FIREBOLT\"", start);
            s.Do("click CAST FIREBOLT");
            // Firebolt takes the ghoul from 120 to 95, 25 points, and the impact text shows on
            // that same screen.
            Assert.Contains("Spell impact", s.WaitFor("GRAVE GHOUL   95/120"));
            s.Do("click FROST SHARD");
            s.WaitFor("button \"CAST FROST SHARD\"");
            s.Do("click CAST FROST SHARD");
            // Frost shard takes 95 to 55, 40 points; its cast button is awaited first because it
            // appears only some frames after the slot is picked.
            Assert.Contains("GRAVE GHOUL   55/120", s.WaitFor("GRAVE GHOUL   55/120"));
            Assert.DoesNotContain("[exception]", s.Quit());
        }

        [Fact]
        public void PotionHealsAndCampResetsThePreview()
        {
            using var game = new Game();
            using var s = game.Start("PresentationDemo");
            s.Do("frames 10", "click CAST FIREBOLT");
            // The hero's bar reads 74 / 100 once the firebolt lands; the potion then fills it and
            // is disabled.
            Assert.Contains("74 / 100", s.WaitFor("GRAVE GHOUL   95/120"));
            var healed = s.Do("click POTION", "screen");
            Assert.Contains("100 / 100", healed);
            Assert.Contains("button \"POTION\" (disabled)", healed);
            var reset = s.Do("click CAMP", "screen");
            Assert.Contains("PREVIEW RESET", reset);
            // Camp puts the ghoul back to full, sets the bar to 82, and re-enables the potion.
            Assert.Contains("82 / 100", reset);
            Assert.Contains("GRAVE GHOUL   120/120", reset);
            // Carriage returns are stripped so the button line ends in a plain newline, proving it
            // has no " (disabled)" suffix.
            Assert.Contains("button \"POTION\"\n", reset.Replace("\r", ""));
        }

        [Fact]
        public void ThreeFrostShardsFinishTheGhoulAndCastingStops()
        {
            using var game = new Game();
            using var s = game.Start("PresentationDemo");
            s.Do("frames 10", "click FROST SHARD");
            // Three shards at 40 each take 120 to 0; each cast waits for its button to come back
            // first.
            for (int i = 0; i < 3; i++) { s.WaitFor("button \"CAST FROST SHARD\""); s.Do("click CAST FROST SHARD"); }
            var screen = s.WaitFor("PREVIEW COMPLETE");
            // The 0/120 line is read from a screen two frames after the completion text, and the
            // disabled buttons from the completion screen itself.
            Assert.Contains("GRAVE GHOUL   0/120", s.Do("frames 2", "screen"));
            Assert.Contains("button \"CASTING UNAVAILABLE\" (disabled)", screen);
            Assert.Contains("button \"FIREBOLT\" (disabled)", screen);
        }

        [Fact]
        public void ReviewZoomButtonsAndSliderKeepTheCameraBetweenCloseAndFar()
        {
            using var game = new Game();
            using var s = game.Start("AssetReview");
            // The slider starts at 10.2, the midpoint of 6.8 and 13.6; Close and Far then set the
            // two ends.
            Assert.Contains("slider \"slider 1\" = 10.2 (6.8 to 13.6)", s.Do("frames 5", "screen"));
            Assert.Contains("slider \"slider 1\" = 6.8 ", s.Do("click Close", "screen"));
            Assert.Contains("slider \"slider 1\" = 13.6 ", s.Do("click Far", "screen"));
            Assert.Contains("slider \"slider 1\" = 8.5 ", s.Do("type slider 1 8.5", "screen"));
            // Typing 40 lands at 13.6, so typed values are held to the range, and Middle goes back
            // to 10.2.
            Assert.Contains("slider \"slider 1\" = 13.6 ", s.Do("type slider 1 40", "screen"));
            Assert.Contains("slider \"slider 1\" = 10.2 ", s.Do("click Middle", "screen"));
        }

        [Fact]
        public void ReviewButtonsRebuildTheCopiesAndStatisticsFollow()
        {
            using var game = new Game();
            using var s = game.Start("AssetReview");
            Assert.Contains("Player reference - ", s.Do("frames 5", "world Player reference"));
            Assert.Contains("Forced candidate detail: LOD1", s.Do("click LOD1", "screen"));
            // Rebuilding with 16 copies keeps the forced LOD1 detail, and the last copy is named
            // Candidate 16.
            var sixteen = s.Do("click 16", "screen", "world Candidate");
            Assert.Contains("16 copies;", sixteen);
            Assert.Contains("Candidate 16 - ", sixteen);
            Assert.Contains("Forced candidate detail: LOD1", sixteen);
            Assert.Contains("Candidate 144 - ", s.Do("click 144", "world Candidate 144"));
            // With a single copy there is no Candidate 2.
            Assert.Contains("nothing named \"Candidate 2\"", s.Do("click 1", "world Candidate 2"));
            // Walking sets every copy's Speed, references included; the triggers reach the candidates alone.
            var toggled = s.Do("click Animate Walk / Speed", "click Attack", "click Hit", "click Shoot", "frames 150", "screen", "world Candidate 1", "world Player reference");
            Assert.Contains("toggle \"Animate Walk / Speed\" = on", toggled);
            Assert.Matches(@"Candidate 1 - [^\n]* · Speed 1 · Attack · Hit · Shoot on screen", toggled);
            Assert.Matches(@"Player reference - [^\n]* · Speed 1 on screen", toggled);
            // After 150 frames the statistics must show a non-zero mean, p95 and sample count.
            Assert.Matches(@"Frame mean: [1-9][\d.]* ms \| p95: [1-9][\d.]* ms / Samples: [1-9]", toggled);
            // Turning the references off removes the Player reference object from the world query.
            var hidden = s.Do("click Show player, tree and civic references", "screen", "world Player reference");
            Assert.Contains("toggle \"Show player, tree and civic references\" = off", hidden);
            Assert.Contains("nothing named \"Player reference\"", hidden);
            Assert.Contains("button \"Show controls\"", s.Do("click Hide controls", "screen"));
            Assert.DoesNotContain("[exception]", s.Quit());
        }

        /// <summary>
        /// One run of five tiles with gid 7 on row z 5, covering x 2 to 6.
        /// </summary>
        static WorldLayer Row() => new() { tiles = true, runs = { new WorldTileRun { x = 2, z = 5, count = 5, gid = 7 } } };

        [Fact]
        public void PaintingATileSplitsTheRunUnderIt()
        {
            var layer = Row();
            layer.Paint(4, 5, 9);
            Assert.Equal(new[] { 7, 7, 9, 7, 7 }, Enumerable.Range(2, 5).Select(x => layer.TileAt(x, 5)));
            // Painting x 4 splits the run into 2..3 and 5..6 with gid 7, plus a one-tile run of 9;
            // sorting by gid then x gives a fixed order to compare.
            Assert.Equal(new[] { (2, 2, 7), (5, 2, 7), (4, 1, 9) }, layer.runs.Select(r => (r.x, r.count, r.gid)).OrderBy(r => r.gid).ThenBy(r => r.x));
            layer.Paint(2, 5, 3); layer.Paint(6, 5, 3);
            // x 1 and x 7 lie outside every run and read 0, as does any tile on another row.
            Assert.Equal(new[] { 0, 3, 7, 9, 7, 3, 0 }, Enumerable.Range(1, 7).Select(x => layer.TileAt(x, 5)));
            Assert.Equal(0, layer.TileAt(4, 4));
        }

        [Fact]
        public void GidZeroErasesOnlyThatTile()
        {
            var layer = Row();
            // x 3 is erased from the run, while x 9 is outside it and changes nothing, leaving 4
            // tiles and no run stored with gid 0.
            layer.Paint(3, 5, 0); layer.Paint(9, 5, 0);
            Assert.Equal(new[] { 7, 0, 7, 7, 7 }, Enumerable.Range(2, 5).Select(x => layer.TileAt(x, 5)));
            Assert.Equal(4, layer.runs.Sum(r => r.count));
            Assert.DoesNotContain(layer.runs, r => r.gid == 0);
        }

        [Fact]
        public void ContainsCountsRowsDownFromNorthZAndEntityPropertiesAreKept()
        {
            var document = new WorldDocument { originX = -4, width = 8, northZ = 10, height = 3 };
            // x spans -4 to 3 (originX plus width 8) and z spans 10 down to 8 (three rows from
            // northZ), so each false case sits one past an edge.
            Assert.True(document.Contains(-4, 10) && document.Contains(3, 8));
            Assert.False(document.Contains(4, 9) || document.Contains(-5, 9) || document.Contains(0, 11) || document.Contains(0, 7));
            var entity = new WorldEntity { name = "Gate" };
            // Property returns the given default when the name is missing; setting the same name
            // twice replaces the value rather than adding a second entry.
            Assert.Equal("closed", entity.Property("state", "closed"));
            entity.SetProperty("state", "string", "open"); entity.SetProperty("state", "string", "locked");
            Assert.Equal("locked", entity.Property("state"));
            Assert.Single(entity.properties);
        }
    }
}
