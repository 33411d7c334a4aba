using System;
using ArMmo;
using UnityEngine;
using UnityEngine.StandIn;

namespace Quarador
{
    /// <summary>
    /// The start. It does what the engine and the scene files do: registers each scene by the name the code loads it
    /// with and builds its root objects with the real components, then runs the player loop with the console on standard
    /// input. The first scene is QuaradorOpening, or the one named on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Engine.RegisterScene("QuaradorOpening", () => new GameObject("Quarador opening").AddComponent<QuaradorOpening>());
            string first = args.Length > 0 ? args[0] : "QuaradorOpening";
            if (!Application.CanStreamedLevelBeLoaded(first)) { Console.Error.WriteLine("No scene named " + first); return 2; }
            Engine.Boot(first);
            Commands.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
