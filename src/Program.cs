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
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            // --world SCENE names the scene the title screen enters after sign-in, as the opening's inspector field does (default Town).
            var rest = new System.Collections.Generic.List<string>(args); string world = "Town";
            int option = rest.IndexOf("--world"); if (option >= 0 && option + 1 < rest.Count) { world = rest[option + 1]; rest.RemoveRange(option, 2); }
            Engine.RegisterScene("QuaradorOpening", () => { var opening = new GameObject("Quarador opening"); opening.SetActive(false); opening.AddComponent<QuaradorOpening>().worldScene = world; opening.SetActive(true); });
            Engine.RegisterScene("Town", BuildTown);
            Engine.RegisterScene("Encounter", BuildEncounter);
            Engine.RegisterScene("PresentationDemo", BuildPresentationDemo);
            Engine.RegisterScene("AssetReview", BuildAssetReview);
            Engine.Resource("OutfitCatalog", OutfitCatalog());
            string first = rest.Count > 0 ? rest[0] : "QuaradorOpening";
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
            town.playerPrefab = Prefab("Player"); town.goblinPrefab = Creature("Goblin"); town.skeletonPrefab = Prefab("Skeleton");
            town.ghoulPrefab = Prefab("Ghoul"); town.spiderPrefab = Prefab("Spider"); town.trollPrefab = Prefab("Troll"); town.ironOrePrefab = Prefab("Iron ore");
            town.treePrefabs = new[] { Prefab("Oak tree"), Prefab("Pine tree") };
            town.fireSpell = Prefab("Fire spell"); town.frostSpell = Prefab("Frost spell"); town.fireSpellImpact = Prefab("Fire impact");
            town.frostSpellImpact = Prefab("Frost impact"); town.healingSpell = Prefab("Healing spell");
            town.heldVisuals = new TownPrototype.HeldVisual[0];
            root.SetActive(true);
        }

        /// <summary>The town's outfit catalog asset (Resources/OutfitCatalog): each outfit's placeholder model carries its outfit visual, as the outfit prefabs do, and a body, so a townsperson wearing it can be clicked.</summary>
        static TownOutfitCatalog OutfitCatalog()
        {
            TownOutfitCatalog.Entry Outfit(string code, string name, string variant)
            {
                var model = Creature(name + " " + variant);
                model.AddComponent<TownOutfitVisual>().Code = code;
                return new TownOutfitCatalog.Entry { code = code, name = name, variant = variant, prefab = model };
            }
            var catalog = new TownOutfitCatalog();
            catalog.entries = new[] { Outfit("male_adventurer", "Adventurer", "Male"), Outfit("female_adventurer", "Adventurer", "Female") };
            return catalog;
        }

        /// <summary>A prefab the scene file would reference: a blank GameObject standing in for missing art.</summary>
        static GameObject Prefab(string name) => Engine.Asset(new GameObject(name + " (placeholder prefab)"));

        /// <summary>A creature's or person's placeholder with a body (a capsule) where its model's renderers would be, so it can be clicked, and a fallen creature picked and dragged.</summary>
        static GameObject Creature(string name)
        {
            var prefab = Prefab(name);
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = name + " body"; body.transform.SetParent(prefab.transform, false); body.transform.localPosition = Vector3.up;
            return prefab;
        }
    }
}
