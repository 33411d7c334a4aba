using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;

namespace Quarador.Tests
{
    /// <summary>Starts the program as a player does, feeds it console commands and hands back what it printed.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string DataPath = Directory.CreateTempSubdirectory("quarador-test-").FullName;
        public readonly Dictionary<string, string> Environment = new();

        /// <summary>One run from start to quit with these commands.</summary>
        public string Run(params string[] commands) { using var session = Start(); return session.Do(commands) + session.Quit(); }

        /// <summary>A player of the service's isolated test world.</summary>
        public static Game For(Service service) { var game = new Game(); game.Environment["QUARADOR_TEST_BASE_URL"] = service.BaseUrl; return game; }

        /// <summary>Starts the program with these command-line arguments (a scene name, --world SCENE).</summary>
        public Session Start(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Quarador.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            foreach (var pair in Environment) start.Environment[pair.Key] = pair.Value;
            return new Session(Process.Start(start));
        }

        public void Dispose() { try { Directory.Delete(DataPath, true); } catch (IOException) { } }

        /// <summary>A running program: each Do waits until the commands are done (a `scene` line marks the end).</summary>
        public sealed class Session : IDisposable
        {
            readonly Process process;
            readonly Task<string> errors;
            /// <summary>The active scene after the last Do.</summary>
            public string Scene { get; private set; }
            internal Session(Process process) { this.process = process; errors = process.StandardError.ReadToEndAsync(); }
            public string Do(params string[] commands)
            {
                foreach (var command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("scene");
                var output = new StringBuilder();
                var read = Task.Run(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("scene ")) output.AppendLine(line); Scene = line?.Substring(6); });
                if (!read.Wait(120_000)) throw new TimeoutException("the game did not answer:\n" + output);
                return output.ToString();
            }
            /// <summary>Runs frames until the screen shows the text (about 20 seconds at most unless told) and returns that screen.</summary>
            public string WaitFor(string text, int seconds = 20)
            {
                string screen = "";
                for (int i = 0; i < seconds * 6 && !screen.Contains(text); i++) screen = Do("frames 10", "screen");
                return screen;
            }
            public const string Hero = "Player — town adventurer";
            /// <summary>The tile the `world` command shows the named object on (tail: a pattern for what follows its name, as a creature's life), rounded as the town rounds cells; "none" when it isn't there.</summary>
            public string Tile(string name = Hero, string tail = "")
            {
                var m = Regex.Match(Do("world " + name), Regex.Escape(name) + tail + @" at \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\)");
                return m.Success ? $"({R(m.Groups[1].Value)}, {R(m.Groups[2].Value)})" : "none";
                static int R(string v) => (int)Math.Round(double.Parse(v, CultureInfo.InvariantCulture));
            }
            /// <summary>Runs frames until the named object stands on the tile (about 10 seconds at most); returns where it stands.</summary>
            public string WalkTo(string tile, string name = Hero)
            {
                string at = Tile(name);
                for (int i = 0; i < 30 && at != tile; i++) { Do("frames 20"); at = Tile(name); }
                return at;
            }
            /// <summary>Presses the key and returns the hero's tile once a step's time has passed.</summary>
            public string Step(string key) { Do("key " + key, "frames 40"); return Tile(); }
            /// <summary>Where the `world` command shows the named object on the screen.</summary>
            public string PointAt(string name)
            {
                var m = System.Text.RegularExpressions.Regex.Match(Do("world " + name), @"on screen at \((-?\d+), (-?\d+)\)");
                return m.Success ? m.Groups[1].Value + " " + m.Groups[2].Value : throw new InvalidOperationException(name + " is not on screen");
            }
            /// <summary>From the title screen: a new account and mage, then Enter world; returns the screen once online.</summary>
            public string EnterWorld(string name)
            {
                WaitFor("button \"Enter Quarador\"\n"); Do("click Enter Quarador"); WaitFor("button \"Create account\"\n");
                Do("click Create account", "type Account name " + name, "type Email " + Service.Unique("player") + "@example.com",
                    "type Password riverstone2024", "type Confirm password riverstone2024", "click Create account");
                WaitFor("button \"Create character\"\n");
                Do("click Create character"); WaitFor("button \"Mage\"\n");
                Do("type Character name " + name, "click Mage", "click Create character");
                WaitFor("button \"Enter world\"\n");
                Do("click Enter world");
                return WaitFor("THE WORLD AWAITS") + WaitFor(" ms\n", 40);
            }
            /// <summary>From the character list: that character, then Enter world; returns the screen once online.</summary>
            public string EnterAs(string character)
            {
                WaitFor("button \"" + character + "\"\n"); Do("click " + character);
                WaitFor("button \"Enter world\"\n"); Do("click Enter world");
                return WaitFor(" ms\n", 40);
            }
            /// <summary>Runs frames until the scene is active (about 20 seconds at most).</summary>
            public bool WaitForScene(string scene) { for (int i = 0; i < 120 && Scene != scene; i++) Do("frames 10"); return Scene == scene; }
            public string Quit()
            {
                process.StandardInput.Close();
                string rest = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60_000)) process.Kill(true);
                return rest + "\n--- stderr ---\n" + errors.Result;
            }
            public void Dispose() { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } process.Dispose(); }
        }
    }

    /// <summary>The online service stand-in, started in this process on a free loopback port.</summary>
    public sealed class Service : IAsyncDisposable
    {
        WebApplication app;
        public readonly int Port = FreePort();
        public string BaseUrl => $"http://127.0.0.1:{Port}/api/v1";
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        public async Task Start() { app = QuaradorService.ServiceHost.Create($"http://127.0.0.1:{Port}"); await app.StartAsync(); }
        public async Task Stop() { if (app != null) { await app.StopAsync(); await app.DisposeAsync(); app = null; } }
        public ValueTask DisposeAsync() => new(Stop());
        /// <summary>A name the service has not seen: letters only, as character names must be.</summary>
        public static string Unique(string prefix) { var r = new Random(); var s = new char[8]; for (int i = 0; i < s.Length; i++) s[i] = (char)('a' + r.Next(26)); return prefix + new string(s); }
    }
}
