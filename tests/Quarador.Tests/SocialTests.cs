/*
 * Runs two or three games against one Service to check chat channels, party invitations, friend
 * lists and console commands between characters. Say drives the chat dock, and ChatLog pulls the
 * log field out of a screen, so a message is checked by its log text rather than anywhere on
 * screen. Each test first waits until one client sees another's name, so both are in the world
 * before any social action.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class SocialTests
    {


        /// <summary>Opens the chat dock with Enter, types the line and sends it with Enter; returns the screen.</summary>
        static string Say(Game.Session s, string text) => s.Do("key Enter", "frames 2", "type Chat input " + text, "key Enter", "frames 5", "screen");

        /// <summary>
        /// Captures the quoted value of the Chat log field; when nothing matches, the group's value
        /// is an empty string.
        /// </summary>
        static string ChatLog(string screen) => Regex.Match(screen, "field \"Chat log\" = \"([^\"]*)\"").Groups[1].Value;

        [Fact]
        public async Task ChatReachesItsChannelAndARefusedLineReturnsToTheDraft()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service); using var gc = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start(); using var c = gc.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma"), nameC = Service.Unique("Wren");
            // A and B wait for C's name so that all three are in the world before anyone speaks.
            a.EnterWorld(nameA); b.EnterWorld(nameB); c.EnterWorld(nameC); a.WaitFor(nameC); b.WaitFor(nameC);
            // Local: everyone nearby hears it; once sent, the field is empty and its counter says so.
            Assert.Contains("0/240  ·  Enter: send", Say(a, "hello there"));
            // B sees the line prefixed by A's name.
            Assert.Contains(nameA + ": hello there", b.WaitFor("hello there"));
            // Too fast: the client keeps the line and says so; too long: the field stops at 240.
            var fast = Say(a, "again");
            Assert.Contains("Please wait a moment — message kept.", fast);
            Assert.Contains("field \"Chat input\" (\"Press Enter to chat\") = \"again\"", fast);
            // After 70 frames a 300-character line is typed, and the field holds only the first
            // 240.
            Assert.Contains("= \"" + new string('x', 240) + "\"", a.Do("frames 70", "type Chat input " + new string('x', 300), "screen"));
            // Whisper: C picks A in Social; A hears it under Whisper, B does not.
            // (The dock is minimised first, so "Whisper" is the first player row's button, not the dock's tab.)
            c.Do("click –", "click Social", "frames 5", "click Whisper", "frames 5");
            Say(c, "psst");
            // A's Whisper tab shows one unread line.
            Assert.Contains("Whisper · 1", a.WaitFor("Whisper · 1"));
            Assert.Contains(nameC + ": psst", ChatLog(a.Do("click Whisper · 1", "frames 3", "screen")));
            // B opens the dock and its Whisper tab 30 frames later and still finds no trace of the
            // whisper.
            Assert.DoesNotContain("psst", b.Do("frames 30", "key Enter", "frames 2", "click Whisper", "frames 3", "screen"));
            // Party: A invites B, B accepts; a party line reaches B and not C.
            a.Do("click Social", "frames 5", "click Invite");
            b.WaitFor("invited you to a party"); b.Do("click Accept", "frames 5");
            // B's row at 100 / 100 in A's party list shows the accept went through; A then
            // switches the dock to Party.
            Assert.Contains(nameB + "   100 / 100", a.WaitFor(nameB + "   100 / 100")); a.Do("click Party", "frames 3");
            Say(a, "to the party");
            b.WaitFor("Party · 1");
            Assert.Contains(nameA + ": to the party", ChatLog(b.Do("click Party · 1", "frames 3", "screen")));
            // C, outside the party, finds nothing under its Party tab.
            Assert.DoesNotContain("to the party", c.Do("frames 30", "click Party", "frames 3", "screen"));
            // A refused line (its target left) comes back into the draft.
            a.Quit();
            // C still whispers to A, who has quit; the outputs are joined, and the draft is
            // checked only in the last screen so it reflects the state after the refusal.
            var refused = c.Do("frames 120") + Say(c, "are you there") + c.Do("frames 30", "screen");
            Assert.Contains("= \"are you there\"", refused.Substring(refused.LastIndexOf("[screen")));
            Assert.Contains("That player is not online.", refused);
        }

        [Fact]
        public async Task APartyInviteIsDeclinedCancelledThenAcceptedAndLeft()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            a.EnterWorld(nameA); b.EnterWorld(nameB); a.WaitFor(nameB);
            a.Do("click Social", "frames 5", "click Invite");
            Assert.Contains(nameA + " invited you to a party", b.WaitFor("invited you to a party"));
            b.Do("click Decline");
            // The decline clears A's pending invitation.
            Assert.DoesNotContain("Invitation pending", a.Do("frames 20", "screen"));
            a.Do("click Invite");
            Assert.Contains("Invitation pending", a.WaitFor("Invitation pending"));
            Assert.Contains("button \"Accept\"", b.WaitFor("button \"Accept\""));
            a.Do("click Cancel");
            // Cancelling removes the Accept button from B's screen.
            Assert.DoesNotContain("button \"Accept\"", b.Do("frames 30", "screen"));
            a.Do("click Invite"); b.WaitFor("invited you to a party"); b.Do("click Accept");
            // In B's list the star marks A, who sent the invite; A's own view names itself Leader.
            Assert.Contains(nameA + " ★   100 / 100", b.WaitFor(" ★   100 / 100"));
            var shown = a.WaitFor(nameB + "   100 / 100");
            Assert.Contains(nameB + "   100 / 100", shown);
            Assert.Contains(nameA + " · Leader", shown);
            b.Do("click Social", "frames 5", "click Leave party");
            // Once B leaves, A's panel shows exploring solo and B's screen loses the star.
            Assert.Contains("EXPLORING SOLO", a.WaitFor("EXPLORING SOLO"));
            Assert.DoesNotContain(" ★ ", b.Do("frames 10", "screen"));
        }

        [Fact]
        public async Task AFriendRequestIsAcceptedOnBothListsThenRemoved()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            a.EnterWorld(nameA); b.EnterWorld(nameB); a.WaitFor(nameB);
            a.Do("click Social", "frames 5", "click Friends", "frames 5", "click Add friend");
            Assert.Contains("Request sent", a.WaitFor("Request sent"));
            // B gets a notice of the request before opening its own Friends page.
            Assert.Contains(nameA + " updated a friend request", b.WaitFor("updated a friend request"));
            b.Do("click Social", "frames 5", "click Friends", "frames 5");
            Assert.Contains("Friend request received", b.WaitFor("Friend request received"));
            b.Do("click Accept");
            // Accepting puts each player on the other's list as Online.
            Assert.Contains(nameA + "\nOnline", b.WaitFor(nameA + "\nOnline"));
            Assert.Contains(nameB + "\nOnline", a.WaitFor(nameB + "\nOnline"));
            b.Do("click Remove");
            // After B removes A, A's page falls back to the plain friends heading.
            Assert.Contains("YOUR FRIENDS", a.WaitFor("YOUR FRIENDS"));
            Assert.DoesNotContain(nameA + "\nOnline", b.Do("frames 10", "screen"));
        }

        [Fact]
        public async Task ConsoleCommandsAnswerAsConsoleLinesAndGodmodeShowsItsBanner()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            a.EnterWorld(nameA); b.EnterWorld(nameB);
            // The world's first character in is its operator.
            Say(a, "/who");
            // /who from A lists B at level 1, shown as a Console line in the chat log.
            Assert.Contains("Console: " + nameB + " · level 1", ChatLog(a.WaitFor("level 1")));
            Say(a, "/godmode on");
            Assert.Contains("TEST MODE · INVULNERABLE", a.WaitFor("INVULNERABLE"));
            Assert.Contains("Console: Godmode on.", ChatLog(a.Do("screen")));
            // 70 frames pass before the next command, like the pause in the chat test after a line
            // sent too fast.
            a.Do("frames 70"); Say(a, "/godmode off");
            Assert.DoesNotContain("INVULNERABLE", a.WaitFor("Godmode off."));
            Say(b, "/godmode on");
            var refused = b.WaitFor("not available");
            // B is not the operator, so it is refused and gets no banner.
            Assert.Contains("Console: The console is not available to this character.", ChatLog(refused));
            Assert.DoesNotContain("INVULNERABLE", refused);
            // The refusal settled the command: the next one is sent, not held for /retryadmin.
            Assert.DoesNotContain("awaiting confirmation", ChatLog(Say(b, "/who")));
        }
    }
}
