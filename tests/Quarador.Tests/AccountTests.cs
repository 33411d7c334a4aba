/*
 * Drives the game's account flow end to end. Each test builds its own Service, creates a Game
 * bound to it and starts a session, then sends it text commands through Do. It then blocks on
 * WaitFor until a given button or message appears in the returned screen text, and asserts on that
 * text. The helpers chain the usual path: from the title button, to the sign-in form, through
 * registration, to a created character. Each helper ends on a WaitFor for the next screen's
 * button, so the following step runs only once that screen is up. The last test starts two
 * sessions from one Game to check that session.json under DataPath is written, resumed and then
 * removed on sign-out.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// This password passes the rule asserted below (12–72 characters with a letter and a
        /// number), so every helper that registers with it reaches the character screen.
        /// </summary>
        const string Secret = "riverstone2024";


        static string SignInForm(Game.Session s) { s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); return s.WaitFor("button \"Create account\"\n"); }

        static string Register(Game.Session s, string email)
        {
            SignInForm(s);
            // The first click opens the registration form and the last one submits it. The email
            // is the caller's, so a test can later sign in again with it.
            s.Do("click Create account", "type Account name " + Service.Unique("Tester"), "type Email " + email, "type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            // Registration lands signed in on the character list, and this waits for that list's
            // Create character button.
            return s.WaitFor("button \"Create character\"\n");
        }

        static string CreateCharacter(Game.Session s, string name)
        {
            // Waiting for Mage makes sure the class buttons are shown before the name is typed and
            // Mage is chosen.
            s.Do("click Create character"); s.WaitFor("button \"Mage\"\n");
            s.Do("type Character name " + name, "click Mage", "click Create character");
            return s.WaitFor("button \"Enter world\"\n");
        }

        [Fact]
        public async Task ServiceCheckWaitsForTheServiceAndRetries()
        {
            await using var service = new Service();
            using var game = Game.For(service);
            using var s = game.Start();
            s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador");
            // The service was constructed but not started, so the game shows the unreachable
            // message and a retry button instead of the form.
            var down = s.WaitFor("button \"Retry connection\"\n");
            Assert.Contains("We couldn’t reach the account service", down);
            Assert.Contains("button \"Retry connection\"", down);
            // The service is started only after the failure, which shows that Retry connection,
            // not the first attempt, reaches the sign-in form.
            await service.Start();
            s.Do("click Retry connection");
            var up = s.WaitFor("field \"Email\"");
            Assert.Contains("Sign in", up);
            Assert.Contains("field \"Email\"", up);
            Assert.Contains("ISOLATED TEST SERVER", up);
        }

        [Fact]
        public async Task RegisterSignsInAndRefusesBadPasswordsAndTakenEmails()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            string email = Service.Unique("reg") + "@example.com";
            SignInForm(s);
            // Appending screen makes Do return the current text for the assertion. The password
            // shortpass1 has 10 characters, below the 12-character minimum.
            var weak = s.Do("click Create account", "type Account name Tester", "type Email " + email,
                "type Password shortpass1", "type Confirm password shortpass1", "click Create account", "screen");
            Assert.Contains("Use 12–72 characters with a letter and a number for your password.", weak);
            // The password longpasswordonly has 16 characters but no digit, so the same message
            // now comes from the number rule. Only the password fields are retyped, so the rest of
            // the form is kept between attempts.
            var digitless = s.Do("type Password longpasswordonly", "type Confirm password longpasswordonly", "click Create account", "screen");
            Assert.Contains("Use 12–72 characters with a letter and a number for your password.", digitless);
            s.Do("type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            var created = s.WaitFor("button \"Sign out\"\n");
            Assert.Contains("Your characters", created);
            Assert.Contains("Your adventure begins here. Create your first character.", created);
            s.Do("click Sign out"); s.WaitFor("button \"Create account\"\n");
            // After signing out, the same email is submitted under another account name, and the
            // form must refuse it.
            s.Do("click Create account", "type Account name Other", "type Email " + email, "type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            var again = s.WaitFor("That email is already registered.");
            Assert.Contains("That email is already registered.", again);
        }

        [Fact]
        public async Task SignInRefusesAWrongPasswordAndRemembersTheEmail()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            string email = Service.Unique("sign") + "@example.com";
            Register(s, email);
            s.Do("click Sign out");
            Assert.Contains("Signed out.", s.WaitFor("button \"Sign in\"\n"));
            // Only the password is typed, because the form keeps the email; the assertion below
            // checks that the Email field line ends with the registered address.
            s.Do("type Password wrongpassword99", "click Sign in");
            var wrong = s.WaitFor("The email or password is incorrect.");
            Assert.Contains("The email or password is incorrect.", wrong);
            Assert.Contains("field \"Email\" (\"you@example.com\") = \"" + email + "\"", wrong);
            s.Do("type Password " + Secret, "click Sign in");
            var right = s.WaitFor("button \"Sign out\"\n");
            Assert.Contains("Your characters", right);
        }

        [Fact]
        public async Task CreateCharacterChecksTheNameAndSelectsIt()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            Register(s, Service.Unique("char") + "@example.com");
            s.Do("click Create character");
            var form = s.WaitFor("button \"Mage\"\n");
            Assert.Contains("button \"Warrior\"", form);
            Assert.Contains("button \"Mage\"", form);
            // A one-letter name is below the 3–24 limit, so the refusal message appears instead of
            // the Enter world button.
            var refused = s.Do("type Character name x", "click Create character", "frames 5", "screen");
            Assert.Contains("Use 3–24 letters, spaces or hyphens, starting with a letter.", refused);
            string name = Service.Unique("Mira");
            s.Do("type Character name " + name, "click Mage", "click Create character");
            var made = s.WaitFor("button \"Enter world\"\n");
            Assert.Contains("Ready for adventure", made);
            Assert.Contains("Mage  ·  Level 1", made);
            Assert.Contains(name, made);
        }

        [Fact]
        public async Task EnterWorldLoadsTheCharacterAndStartsTheWorldScene()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            Register(s, Service.Unique("enter") + "@example.com");
            string name = Service.Unique("Oren");
            CreateCharacter(s, name);
            // The character list labels each entry with its name, level and class, so the button
            // text is built from the name that was created.
            s.Do("click Characters"); s.WaitFor("button \"" + name + "  ·  Lv 1 Mage\"\n");
            s.Do("click " + name + "  ·  Lv 1 Mage");
            Assert.Contains("Ready for adventure", s.WaitFor("button \"Enter world\"\n"));
            s.Do("click Enter world");
            Assert.True(s.WaitForScene("Town"));
        }

        [Fact]
        public async Task SignOutForgetsTheSessionAndASavedSessionResumes()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            string email = Service.Unique("resume") + "@example.com";
            // The first session registers and quits inside its own using block, so it is disposed
            // before the second session starts against the same DataPath.
            using (var first = game.Start()) { Register(first, email); first.Quit(); }
            Assert.True(File.Exists(Path.Combine(game.DataPath, "session.json")));
            using var second = game.Start();
            second.WaitFor("button \"Enter Quarador\"\n"); second.Do("click Enter Quarador");
            // Sign out appears right after Enter Quarador, with no credentials typed, which shows
            // the saved session was resumed.
            var resumed = second.WaitFor("button \"Sign out\"\n");
            Assert.Contains("Your characters", resumed);
            second.Do("click Sign out");
            var signedOut = second.WaitFor("Signed out.");
            Assert.Contains("Signed out.", signedOut);
            Assert.Contains("Sign in", signedOut);
            // Signing out removes the saved session file that the first session left behind.
            Assert.False(File.Exists(Path.Combine(game.DataPath, "session.json")));
        }
    }
}
