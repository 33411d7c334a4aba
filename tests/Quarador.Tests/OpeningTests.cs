/*
 * Drives the game through command scripts passed to Game.Run and checks the text screen dumps each
 * call returns. It covers the title fade, settings that must hold across Run calls sharing one
 * Game, the message shown when no service answers Enter, and the launcher ready file. Each Run
 * call starts again over the same game instance, so anything a later call checks must have been
 * carried over from an earlier one.
 */
using System;
using System.IO;
using Xunit;

namespace Quarador.Tests
{
    public class OpeningTests
    {
        [Fact]
        public void TitleScreenShowsItsActionsAfterTheFade()
        {
            using var game = new Game();
            // Five frames is still inside the fade, so no title action is listed yet; 100 frames
            // later both buttons and the region line are.
            var before = game.Run("frames 5", "screen");
            Assert.DoesNotContain("Enter Quarador", before);
            var after = game.Run("frames 100", "screen");
            Assert.Contains("button \"Enter Quarador\"", after);
            Assert.Contains("button \"Settings\"", after);
            Assert.Contains("US REGION 1", after);
        }

        [Fact]
        public void SettingsToggleAndHoldAfterARestart()
        {
            using var game = new Game();
            var first = game.Run("frames 100", "click Settings", "click Sound effects: On", "click Reduced motion: Off", "click Toggle fullscreen · F11", "screen");
            Assert.Contains("button \"Sound effects: Off\"", first);
            Assert.Contains("button \"Reduced motion: On\"", first);
            // Volume 0 follows from sound effects being off, and "fullscreen" follows from the F11
            // toggle button.
            Assert.Contains("fullscreen · sound volume 0]", first);
            // Reduced motion skips the fade, so the title actions show after a few frames.
            var second = game.Run("frames 5", "screen", "click Settings", "screen", "key F11", "click Sound effects: Off", "click Back", "screen");
            Assert.Contains("button \"Enter Quarador\"", second);
            Assert.Contains("button \"Sound effects: Off\"", second);
            Assert.Contains("button \"Reduced motion: On\"", second);
            // The new run's first screen still carries the saved fullscreen and muted state; the
            // line checked next follows F11 and sound turned back on.
            Assert.Contains("[screen 1920x1080 fullscreen · sound volume 0]", second);
            Assert.Contains("windowed · sound volume 1]", second);
            var third = game.Run("frames 5", "screen");
            // A third run starts windowed at 1280x720 with volume 1, so the last changes were
            // saved as well.
            Assert.Contains("[screen 1280x720 windowed · sound volume 1]", third);
        }

        [Fact]
        public void EnterWithoutAServiceOffersARetry()
        {
            using var game = new Game();
            var output = game.Run("frames 100", "click Enter Quarador", "frames 30", "screen");
            Assert.Contains("Service unavailable", output);
            Assert.Contains("Cannot reach the secure server", output);
            Assert.Contains("button \"Retry connection\"", output);
        }

        [Fact]
        public void LauncherReadyFileOnlyForItsOwnNonce()
        {
            using var game = new Game();
            var nonce = Guid.NewGuid().ToString();
            // This ready path embeds the nonce; the second path below does not, and no file is
            // expected there.
            var ready = Path.Combine(game.DataPath, "ready-" + nonce + ".json");
            game.Environment["QUARADOR_LAUNCH_NONCE"] = nonce;
            game.Environment["QUARADOR_LAUNCH_READY_FILE"] = ready;
            game.Run("frames 3");
            var text = File.ReadAllText(ready);
            Assert.Contains("\"nonce\":\"" + nonce + "\"", text);
            Assert.Contains("\"release_sequence\":1", text);
            Assert.Contains("\"client_version\":\"0.1.0\"", text);
            // The pattern only demands a pid that starts with a non-zero digit.
            Assert.Matches("\"pid\":[1-9]", text);
            var other = Path.Combine(game.DataPath, "ready-other.json");
            game.Environment["QUARADOR_LAUNCH_READY_FILE"] = other;
            game.Run("frames 3");
            Assert.False(File.Exists(other));
        }
    }
}
