using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Quarador.Tests
{
    /// <summary>Starts the program as a player does, feeds it console commands and hands back what it printed.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string DataPath = Directory.CreateTempSubdirectory("quarador-test-").FullName;
        public readonly Dictionary<string, string> Environment = new();

        public string Run(params string[] commands) => RunScene(null, commands);

        public string RunScene(string scene, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Quarador.dll"));
            if (scene != null) start.ArgumentList.Add(scene);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            foreach (var pair in Environment) start.Environment[pair.Key] = pair.Value;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.WriteLine(string.Join("\n", commands));
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("the game did not quit:\n" + output); }
            return output + "\n--- stderr ---\n" + error.Result;
        }

        public void Dispose() { try { Directory.Delete(DataPath, true); } catch (IOException) { } }
    }
}
