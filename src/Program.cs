using System;
using ArMmo;
using Quarador.Town;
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
            Engine.RegisterScene("Town", BuildTown);
            string first = args.Length > 0 ? args[0] : "QuaradorOpening";
            if (!Application.CanStreamedLevelBeLoaded(first)) { Console.Error.WriteLine("No scene named " + first); return 2; }
            Engine.Boot(first);
            Commands.Run(Console.In, Console.Out);
            return 0;
        }

        /// <summary>The town scene: one object with the town component and the prefabs its inspector names (blank placeholders).</summary>
        static void BuildTown()
        {
            var root = new GameObject("Town");
            root.SetActive(false);
            var town = root.AddComponent<TownPrototype>();
            town.playerPrefab = Prefab("Player"); town.goblinPrefab = Prefab("Goblin"); town.skeletonPrefab = Prefab("Skeleton");
            town.ghoulPrefab = Prefab("Ghoul"); town.spiderPrefab = Prefab("Spider"); town.trollPrefab = Prefab("Troll"); town.ironOrePrefab = Prefab("Iron ore");
            town.treePrefabs = new[] { Prefab("Oak tree"), Prefab("Pine tree") };
            town.fireSpell = Prefab("Fire spell"); town.frostSpell = Prefab("Frost spell"); town.fireSpellImpact = Prefab("Fire impact");
            town.frostSpellImpact = Prefab("Frost impact"); town.healingSpell = Prefab("Healing spell");
            town.heldVisuals = new TownPrototype.HeldVisual[0];
            root.SetActive(true);
        }

        /// <summary>A prefab the scene file would reference: a blank GameObject standing in for missing art.</summary>
        static GameObject Prefab(string name) => Engine.Asset(new GameObject(name + " (placeholder prefab)"));
    }
}
