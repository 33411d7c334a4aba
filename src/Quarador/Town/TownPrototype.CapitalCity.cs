/*
 * Builds the capital city's civic scenery: a prefab belfry and waygates with added point lights,
 * primitive columns, banners, crates and furniture, per-building interiors chosen by exact name,
 * street props, and the chase and PvP HUD buttons. Required prefabs and materials come from
 * Resources and throw InvalidOperationException when absent, while optional prefabs are simply
 * skipped. Every added civic light is handed to a TownCivicLightRange focused on the player.
 * TickCapitalGateway matches the local player's position against gateway portals and uses
 * touchedCapitalGateway as a latch, so each arrival fires the region interaction once.
 * BuildChaseControl creates the chase button, then lays it out, refreshes it and builds the PvP
 * control, which LayoutChaseControl later positions beside it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Quarador.Local;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Searches the whole hierarchy under root, root included, and returns the first transform
        /// whose name matches exactly, so when names repeat the first in hierarchy order wins.
        /// GetComponentsInChildren without arguments skips inactive objects. When nothing matches
        /// it throws rather than returning null, so callers can use the result directly.
        /// </summary>
        private Transform CapitalAnchor(Transform root, string name)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>())
                if (candidate.name == name) return candidate;
            throw new InvalidOperationException("Civic anchor missing: " + name);
        }

        /// <summary>
        /// Attaches a TownCivicLightRange next to the light and gives it the light and the player
        /// as its focus. Callers do this only after the light is fully configured.
        /// </summary>
        private void BudgetCapitalLight(Light light)
        {
            var budget = light.gameObject.AddComponent<TownCivicLightRange>();
            budget.Light = light;
            budget.Focus = player;
        }

        /// <summary>
        /// Places the belfry prefab 7 units along x and 6 along z from the authored prop, so a prop
        /// at (10, 20) puts the belfry at (17, 0, 26). The warm point light is parented to the
        /// belfry with local values kept and then moved to the anchor's world position, so it sits
        /// on the lantern and moves with the belfry.
        /// </summary>
        private void CapitalTemple(AuthoredProp p)
        {
            var prefab = Resources.Load<GameObject>("DunmereCivic/Belfry");
            if (!prefab) throw new InvalidOperationException("Dunmere belfry prefab missing");
            GameObject belfry = Instantiate(prefab, environmentParent);
            belfry.name = "Temple lantern belfry";
            belfry.transform.position = new Vector3(p.x + 7, 0, p.z + 6);
            Transform lantern = CapitalAnchor(belfry.transform, "LanternBelfry_LanternLightAnchor");
            var light = new GameObject("Sanctuary lantern glow").AddComponent<Light>();
            light.transform.SetParent(belfry.transform, false);
            light.transform.position = lantern.position;
            light.type = LightType.Point;
            light.color = new Color(1f, .73f, .36f);
            light.range = 5f;
            light.intensity = 1.3f;
            light.shadows = LightShadows.None;
            BudgetCapitalLight(light);
        }

        /// <summary>
        /// Column x offsets run -6, -3, 0, 3, 6, and the Abs &gt; 1 test drops 0. That leaves four
        /// colonnade columns with the centre open, all set 0.2 units in from the authored door
        /// line.
        /// </summary>
        private void CapitalCrownHall(AuthoredProp p)
        {
            float doorZ = p.door_z - .2f;
            for (int column = -6; column <= 6; column += 3)
                if (Mathf.Abs(column) > 1)
                {
                    Shape("Crown Hall column foot", PrimitiveType.Cylinder, new Vector3(p.x+column,.12f,doorZ), new Vector3(.65f,.12f,.65f), stone);
                    Shape("Crown Hall column", PrimitiveType.Cylinder, new Vector3(p.x+column,1.5f,doorZ), new Vector3(.32f,1.3f,.32f), stone);
                    BatchStone("Crown Hall capital", new Vector3(p.x+column,2.85f,doorZ), new Vector3(.65f,.22f,.65f), stone);
                }
            // side takes -1 and 1, giving one standard pole at x ± 7. Each flag is shifted +0.45
            // on x on both sides, so both flags hang toward +x.
            for (int side = -1; side <= 1; side += 2)
            {
                Shape("Royal standard pole", PrimitiveType.Cylinder, new Vector3(p.x + side*7,3.7f,p.z), new Vector3(.05f,1.4f,.05f),steel);
                Shape("Avarren royal standard", PrimitiveType.Cube, new Vector3(p.x + side*7 + .45f,4.4f,p.z), new Vector3(.85f,1.1f,.035f),teal);
                // A cylinder's axis is Y, so the 90 degree turn about X lays the thin crest disc
                // flat against the flag's face.
                Shape("Royal standard crest", PrimitiveType.Cylinder, new Vector3(p.x + side*7 + .45f,4.45f,p.z-.035f), new Vector3(.3f,.025f,.3f),CapitalBrass()).transform.rotation=Quaternion.Euler(90,0,0);
            }
        }

        /// <summary>
        /// Builds two stacks of two crates, one on each side, 0.7 inside the half-width and 0.65 in
        /// front of the door line. A width of 10 gives x offsets of ±4.3 and crate centres at
        /// heights 0.25 and 0.73.
        /// </summary>
        private void CapitalWarehouse(AuthoredProp p)
        {
            var door = p.door_z - .65f;
            foreach (int layer in new[]{-1,1}) for (int i=0;i<2;i++)
                Shape("Riverward cargo stack", PrimitiveType.Cube, new Vector3(p.x + layer*(p.width*.5f-.7f), .25f + i*.48f, door), new Vector3(.65f,.46f,.65f), wood);
        }

        private void TickCapitalGateway()
        {
            // While any blocking condition holds, or the network or own state is not ready, the
            // latch is cleared and nothing fires.
            if (!networkReady || ownState == null || PlayerHealth <= 0 || menuVisible || MerchantOpen) { touchedCapitalGateway = null; return; }
            // Null region or portal lists are treated as empty. A match needs both x and z within
            // 0.25 of a gateway portal, which is a square test and not a radius.
            var touched=Array.Find(currentRegion?.portals ?? Array.Empty<TownPortal>(),p=>p.kind=="gateway"&&Mathf.Abs(ownState.x-p.x)<.25f&&Mathf.Abs(ownState.z-p.z)<.25f);
            // Leaving every gateway clears the latch, so walking back onto the same gateway can
            // fire it again.
            if (touched==null) { touchedCapitalGateway=null; return; }
            // Firing waits until the player stops, route planning ends and the stair cooldown has
            // passed. The latch check stops a gateway the player is still standing on from firing
            // again every tick.
            if (ownState.moving || RoutePlanning || Time.unscaledTime < nextStairUse || touchedCapitalGateway == touched.id) return;
            // The latch is set first, then the interaction target is marked as this portal, before
            // UseRegionInteraction is called.
            touchedCapitalGateway=touched.id;
            interactionId=touched.id;
            interactionPortal=true;
            UseRegionInteraction();
        }

        /// <summary>
        /// The waygate root sits at the portal's ground position, and the prefab, veil, light and
        /// label all hang under it. The veil quad is placed at the prefab's effect anchor and its
        /// default collider is destroyed, so only the prefab's own geometry keeps colliders.
        /// </summary>
        private void BuildCapitalGateway(TownPortal portal)
        {
            var root = new GameObject("Waygate · "+portal.id).transform;
            root.SetParent(environmentParent,false);
            root.position=new Vector3(portal.x,0,portal.z);
            var prefab = Resources.Load<GameObject>("DunmereCivic/Waygate");
            if(!prefab) throw new InvalidOperationException("Dunmere waygate prefab missing");
            GameObject instance = Instantiate(prefab, root);
            var plaque = CapitalAnchor(instance.transform, "DunmereWaygate_PortalEffectAnchor");
            var effectMaterial=Resources.Load<Material>("DunmereCivic/Waygate");
            if(!effectMaterial) throw new InvalidOperationException("Waygate material missing. Run TownCapitalBuilder.Prepare.");
            var plane=GameObject.CreatePrimitive(PrimitiveType.Quad);
            plane.name="Living waygate veil";
            plane.transform.SetParent(root,false);
            plane.transform.position=plaque.position;
            plane.transform.localScale=new Vector3(2.6f,3.1f,1);
            plane.GetComponent<Renderer>().sharedMaterial=effectMaterial;
            Destroy(plane.GetComponent<Collider>());
            var light = new GameObject("Waygate teal light").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = new Vector3(0, 1.5f, -.4f);
            light.type = LightType.Point;
            light.range = 4f;
            light.intensity = 1.4f;
            light.color = new Color(.13f,.7f,.63f);
            light.shadows = LightShadows.None;
            // TownFirelight is given the same 1.4 base intensity as the light, and the portal's x
            // serves as its seed.
            var cycle=light.gameObject.AddComponent<TownFirelight>();
            cycle.Light=light;cycle.BaseIntensity=1.4f;cycle.Seed=portal.x;
            BudgetCapitalLight(light);
            AddRegionLabel(root,portal.name+" · Enter the gate");
        }

        private Material CapitalCloth()
        {
            // Lazy cache. If the load returns null, the field stays null and the load is tried
            // again on the next call.
            if (!capitalCloth) capitalCloth = Resources.Load<Material>("DunmereCivic/Cloth");
            return capitalCloth;
        }

        private Material CapitalBrass()
        {
            // Created once through Mat and then reused. _Metallic and _Glossiness are the Standard
            // shader's property names.
            if (!capitalBrass) { capitalBrass = Mat("Dunmere aged bronze", new Color(.38f,.29f,.15f)); capitalBrass.SetFloat("_Metallic",.62f); capitalBrass.SetFloat("_Glossiness",.28f); }
            return capitalBrass;
        }

        /// <summary>
        /// Only these exact names count, with matching case and punctuation included.
        /// </summary>
        private bool IsCapitalInterior(string name) => name is "Temple of the First Lantern" or "The Crown Hall" or "The Bridgeward Library" or "The Copper Lantern Inn" or "Adventurers Guild" or "Dunmere Exchange and Vault" or "Stone & Steel · Dunmere Forge";

        /// <summary>
        /// The temple returns early to its own builder. For the others, door is one unit inside the
        /// far half-depth edge: z = 0 and d = 12 give 5. Names that match no branch build nothing.
        /// </summary>
        private void BuildCapitalInterior(string name, int x, int z, int w, int d)
        {
            if(name=="Temple of the First Lantern"){BuildCapitalSanctuaryInterior(x,z);return;}
            float door = z + d * .5f - 1f;
            if (name == "The Crown Hall")
            {
                // The runner spans depth d - 2, leaving a one-unit margin at each end.
                Shape("Crown Hall patterned runner", PrimitiveType.Cube, new Vector3(x,.14f,z), new Vector3(2.2f,.025f,d-2),CapitalCloth());
                foreach (int side in new[]{-1,1})
                {
                    Shape("Royal dais", PrimitiveType.Cube, new Vector3(x+side*3,.21f,door-1), new Vector3(2.1f,.42f,1.9f),stone);
                    Shape("Council oak chair", PrimitiveType.Cube, new Vector3(x+side*3,.76f,door-1), new Vector3(.85f,.15f,.75f),wood);
                    Shape("Council carved chair back", PrimitiveType.Cube, new Vector3(x+side*3,1.35f,door-.7f), new Vector3(.9f,1.4f,.14f),wood);
                    Shape("Council chair velvet", PrimitiveType.Cube, new Vector3(x+side*3,1.36f,door-.79f), new Vector3(.6f,.85f,.06f),CapitalCloth());
                    // Uses z - 2 and z + 1 on each side at x ± 5, giving four tables.
                    foreach (int table in new[]{-2,1}) CapitalTable(x+side*5,z+table);
                }
            }
            else if (name == "The Bridgeward Library")
            {
                // Three bookcases per side wall at z - 2, z and z + 2, one unit in from each wall
                // and turned ±90 degrees.
                foreach (int side in new[]{-1,1}) for (int i=0;i<3;i++) CapitalBookcase(x+side*(w*.5f-1f), z+ -2+i*2, side*90);
                CapitalTable(x,z+2);
                Shape("Library reading runner", PrimitiveType.Cube, new Vector3(x,.14f,z-1), new Vector3(2.3f,.02f,3f),CapitalCloth());
            }
            else if (name == "Adventurers Guild")
            {
                CapitalTable(x-3,z+2); CapitalBookcase(x+3,door,0);
                var guild=Resources.Load<GameObject>("Crownwatch/WeaponRack");
                // The weapon rack is optional and is skipped when its prefab is missing.
                if(guild) Instantiate(guild,environmentParent).transform.position=new Vector3(x-4,0,door);
                Shape("Guild training mat", PrimitiveType.Cube, new Vector3(x,.14f,z-2), new Vector3(3f,.025f,3f),CapitalCloth());
            }
            else if (name == "Dunmere Exchange and Vault")
            {
                Shape("Exchange central runner", PrimitiveType.Cube, new Vector3(x,.14f,z), new Vector3(2f,.025f,d-2),CapitalCloth());
                foreach (int side in new[]{-1,1})
                {
                    // i runs -7 to 7 in steps of 2, giving eight brass inlays per side.
                    for (int i=-7;i<=7;i+=2) Shape("Depot station brass inlay", PrimitiveType.Cube, new Vector3(x+side*6,.15f,z+i), new Vector3(3.2f,.025f,1.4f),CapitalBrass());
                    WorldFlame(new Vector3(x+side*8,1.4f,z+8),null,.4f);
                }
            }
            else if (name == "Stone & Steel · Dunmere Forge")
            {
                Shape("Forge stone hearth", PrimitiveType.Cube, new Vector3(x-4,.45f,door-1), new Vector3(2.3f,.9f,1.5f),darkStone);
                // The two masonry cheeks sit at x - 5 and x - 3, one on each side of the hearth.
                foreach (int side in new[]{-1,1}) Shape("Forge masonry cheek", PrimitiveType.Cube, new Vector3(x-4+side*1,.9f,door-1), new Vector3(.3f,1.8f,1.6f),stone);
                WorldFlame(new Vector3(x-4,.92f,door-1),null,2f);
                Shape("Anvil stone block", PrimitiveType.Cube, new Vector3(x+3,.33f,z), new Vector3(.8f,.66f,.7f),darkStone);
                Shape("Forged anvil top", PrimitiveType.Cube, new Vector3(x+3,.78f,z), new Vector3(1.1f,.26f,.55f),steel);
                Shape("Anvil horn", PrimitiveType.Sphere, new Vector3(x+3.6f,.78f,z), new Vector3(.7f,.25f,.4f),steel);
                CapitalTable(x-3,z-2);
            }
            else if (name == "The Copper Lantern Inn")
            {
                // Uses table offsets -2 and 1 on each side at x ± 3, giving four tables.
                foreach (int side in new[]{-1,1}) for (int table=-2;table<=1;table+=3) CapitalTable(x+side*3,z+table);
                Shape("Inn serving bar", PrimitiveType.Cube, new Vector3(x,.62f,door-1), new Vector3(5f,1.1f,.8f),wood);
                Shape("Inn copper bar top", PrimitiveType.Cube, new Vector3(x,1.22f,door-1), new Vector3(5.2f,.1f,1f),CapitalBrass());
                CapitalBookcase(x+4,door,0);
            }
        }

        /// <summary>
        /// Works in world space. It builds a tabletop at 0.77, two trestles, two benches at z ±
        /// 0.85 with two feet each, a folio and a candlestick whose small flame sits just above its
        /// top.
        /// </summary>
        private void CapitalTable(float x, float z)
        {
            Shape("Carpenter's table", PrimitiveType.Cube, new Vector3(x,.77f,z), new Vector3(1.8f,.13f,.9f),wood);
            foreach (int side in new[]{-1,1})
            {
                Shape("Table trestle", PrimitiveType.Cube, new Vector3(x+side*.65f,.4f,z), new Vector3(.12f,.74f,.76f),wood);
                Shape("Oak bench seat", PrimitiveType.Cube, new Vector3(x,.43f,z+side*.85f), new Vector3(1.6f,.12f,.4f),wood);
                foreach (int foot in new[]{-1,1}) Shape("Bench foot", PrimitiveType.Cube, new Vector3(x+foot*.57f,.22f,z+side*.85f), new Vector3(.12f,.42f,.34f),wood);
            }
            Shape("Parchment folio", PrimitiveType.Cube, new Vector3(x-.35f,.85f,z), new Vector3(.42f,.025f,.5f),plaster);
            Shape("Table bronze candlestick", PrimitiveType.Cylinder, new Vector3(x+.5f,.94f,z), new Vector3(.14f,.1f,.14f),CapitalBrass());
            WorldFlame(new Vector3(x+.5f,1.08f,z),null,.28f);
        }

        /// <summary>
        /// The root carries the position and yaw, so all parts are given in local space. Four
        /// shelves of eight books make 32 volumes, with height and material both cycling by book %
        /// 3.
        /// </summary>
        private void CapitalBookcase(float x, float z, float angle)
        {
            var root=new GameObject("Carved library bookcase").transform;root.SetParent(environmentParent,false);root.position=new Vector3(x,0,z);root.rotation=Quaternion.Euler(0,angle,0);
            foreach (float o in new[]{-.72f,.72f}) Shape("Bookcase upright", PrimitiveType.Cube, new Vector3(o,1.1f,0), new Vector3(.12f,2.2f,.43f),wood,root);
            for (int shelf=0;shelf<4;shelf++)
            {
                Shape("Bookcase shelf", PrimitiveType.Cube, new Vector3(0,.22f+shelf*.54f,0), new Vector3(1.5f,.09f,.43f),wood,root);
                for (int book=0;book<8;book++) Shape("Bound library volume", PrimitiveType.Cube, new Vector3(-.6f+book*.17f,.46f+shelf*.54f,0), new Vector3(.13f,.34f+book%3*.025f,.3f),book%3==0?CapitalCloth():book%3==1?wood:plaster,root);
            }
        }

        /// <summary>
        /// The leaf pivot sits at local x -0.39, so its six bars at 0.06 to 0.71 span roughly -0.33
        /// to 0.32 under the root. The latch sits on the far side of the leaf. The click bounds
        /// cover the whole gate, piers included.
        /// </summary>
        private void BuildCapitalCargoGate(Transform root)
        {
            foreach (int side in new[]{-1,1})
            {
                Shape("Cargo gate limestone pier",PrimitiveType.Cube,new Vector3(side*.5f,1.25f,0),new Vector3(.18f,2.5f,.4f),stone,root);
                Shape("Cargo pier cap",PrimitiveType.Cube,new Vector3(side*.5f,2.52f,0),new Vector3(.3f,.16f,.5f),curb,root);
            }
            var leaf=new GameObject("Door leaf").transform;leaf.SetParent(root,false);leaf.localPosition=new Vector3(-.39f,0,-.12f);
            for (int i=0;i<6;i++) Shape("Wrought iron cargo grille",PrimitiveType.Cube,new Vector3(.06f+i*.13f,1.15f,0),new Vector3(.045f,2.16f,.055f),WroughtIron(),leaf);
            foreach (float h in new[]{.25f,1.05f,2.08f}) Shape("Cargo gate rail",PrimitiveType.Cube,new Vector3(.39f,h,0),new Vector3(.86f,.08f,.08f),WroughtIron(),leaf);
            Shape("Gate brass latch",PrimitiveType.Cube,new Vector3(.7f,1.1f,-.06f),new Vector3(.13f,.22f,.09f),CapitalBrass(),leaf);
            AddClickBounds(root,new Vector3(0,1.1f,0),new Vector3(1,2.4f,.5f));
        }

        private string CapitalSignLabel(string name) => TownMapGuidance.SignLabel(name);

        private void BuildCapitalStreetProp(AuthoredProp p)
        {
            // A placed mesh prop takes priority. Only when PlaceMeshyStreetProp returns false is a
            // primitive version built.
            if (PlaceMeshyStreetProp(p)) return;
            var root=new GameObject(p.name).transform;root.SetParent(environmentParent,false);root.position=new Vector3(p.x,0,p.z);
            // An unrecognised kind leaves an empty named root in the scene.
            if (p.kind=="bench")
            {
                foreach (float x in new[]{-.31f,.31f})
                {
                    Shape("Cast iron bench leg",PrimitiveType.Cube,new Vector3(x,.25f,0),new Vector3(.06f,.48f,.45f),WroughtIron(),root);
                    Shape("Bench back iron",PrimitiveType.Cube,new Vector3(x,.61f,.18f),new Vector3(.05f,.68f,.05f),WroughtIron(),root);
                }
                for (int slat=0;slat<4;slat++) Shape("Oiled oak seat slat",PrimitiveType.Cube,new Vector3(0,.5f,-.18f+slat*.11f),new Vector3(.92f,.055f,.09f),wood,root);
                for (int slat=0;slat<3;slat++) Shape("Oiled oak back slat",PrimitiveType.Cube,new Vector3(0,.66f+slat*.105f,.2f),new Vector3(.92f,.075f,.045f),wood,root);
                foreach (float x in new[]{-.42f,.42f}) Shape("Bench iron arm",PrimitiveType.Cube,new Vector3(x,.68f,-.01f),new Vector3(.06f,.05f,.42f),WroughtIron(),root);
            }
            else if (p.kind=="planter")
            {
                Shape("Limestone planter foot",PrimitiveType.Cube,new Vector3(0,.08f,0),new Vector3(.93f,.16f,.93f),darkStone,root);
                Shape("Limestone planting urn",PrimitiveType.Cube,new Vector3(0,.36f,0),new Vector3(.76f,.5f,.76f),stone,root);
                Shape("Carved planter lip",PrimitiveType.Cube,new Vector3(0,.61f,0),new Vector3(.92f,.14f,.92f),stone,root);
                Shape("Rich planter soil",PrimitiveType.Cube,new Vector3(0,.69f,0),new Vector3(.73f,.025f,.73f),wood,root);
                // LeafCluster takes no parent argument, so environmentParent is pointed at this
                // prop for the call and restored right after. The seed p.x * 19 + p.z gives each
                // planter its own foliage.
                var plantParent=environmentParent;environmentParent=root;
                LeafCluster("Rosemary and ivy", new Vector3(0,.83f,0), new Vector3(.52f,.28f,.52f), 180, p.x * 19 + p.z);
                environmentParent=plantParent;
                for (int i=0;i<7;i++)
                {
                    // 2.399 radians is close to the golden angle, which spreads the seven flowers
                    // unevenly around a ring of radius 0.26.
                    float angle=i*2.399f;
                    Shape("Small cream flowers",PrimitiveType.Sphere,new Vector3(Mathf.Sin(angle)*.26f,1+Mathf.Cos(angle)*.06f,Mathf.Cos(angle)*.26f),Vector3.one*.075f,plaster,root);
                }
            }
            else if (p.kind=="statue")
            {
                Shape("Memorial foundation",PrimitiveType.Cube,new Vector3(0,.1f,0),new Vector3(.98f,.2f,.98f),darkStone,root);
                var prefab=Resources.Load<GameObject>("Crownwatch/GuardianStatue");
                // The statue is optional. It is scaled to 0.58 and set on top of the 0.2-high
                // foundation.
                if(prefab){var instance=Instantiate(prefab,root);instance.transform.localPosition=new Vector3(0,.2f,0);instance.transform.localScale=Vector3.one*.58f;}
                Shape("Bronze memorial plate",PrimitiveType.Cube,new Vector3(0,.45f,-.49f),new Vector3(.42f,.23f,.025f),CapitalBrass(),root);
            }
            else if (p.kind=="market_stall")
            {
                // One upright at each of the four corners.
                foreach (float x in new[]{-1.05f,1.05f}) foreach (float z in new[]{-.78f,.78f})
                    Shape("Market carved upright",PrimitiveType.Cube,new Vector3(x,1.08f,z),new Vector3(.1f,2.15f,.1f),wood,root);
                Shape("Market counter",PrimitiveType.Cube,new Vector3(0,.82f,-.32f),new Vector3(2.28f,.15f,1.24f),wood,root);
                Shape("Counter front oak planks",PrimitiveType.Cube,new Vector3(0,.43f,-.89f),new Vector3(2.25f,.72f,.09f),wood,root);
                // Stripes alternate between cloth and ivory cloth. The ivory material is loaded
                // from Resources each time instead of being cached.
                for (int canvas=0;canvas<7;canvas++) { var material=canvas%2==0?CapitalCloth():Resources.Load<Material>("DunmereCivic/IvoryCloth");
                    Shape("Striped canvas canopy",PrimitiveType.Cube,new Vector3(-1.08f+canvas*.36f,2.25f,0),new Vector3(.36f,.07f,2.13f),material,root);
                    Shape("Canvas scalloped valance",PrimitiveType.Cube,new Vector3(-1.08f+canvas*.36f,2.1f,-1.05f),new Vector3(.35f,.24f,.04f),material,root); }
                foreach (float x in new[]{-.7f,0,.7f})
                {
                    Shape("Produce tray",PrimitiveType.Cube,new Vector3(x,.94f,-.35f),new Vector3(.61f,.1f,.65f),wood,root);
                    // i % 3 - 1 gives -1, 0, 1, -1, 0 and i / 3 gives rows 0, 0, 0, 1, 1, so each
                    // tray holds three fruit in front and two behind. Stalls whose name contains
                    // "Cloth" use the cloth material instead.
                    for (int i=0;i<5;i++) Shape("Market fruit",PrimitiveType.Sphere,new Vector3(x+(i%3-1)*.16f,1.05f,-.5f+i/3*.24f),new Vector3(.15f,.16f,.15f),p.name.Contains("Cloth")?CapitalCloth():plaster,root);
                }
                Shape("Market storage sack",PrimitiveType.Sphere,new Vector3(.62f,.32f,.48f),new Vector3(.62f,.6f,.48f),plaster,root);
            }
        }

        private void CapitalSquareInlay(float x,float z)
        {
            var prefab=Resources.Load<GameObject>("Crownwatch/FloorMedallion");
            // Optional. The medallion is flattened to a quarter of its height and raised slightly
            // above the ground.
            if(prefab){GameObject instance=Instantiate(prefab,environmentParent);instance.name="Dunmere civic compass inlay";instance.transform.position=new Vector3(x,.035f,z);instance.transform.localScale=new Vector3(1f,.25f,1f);}
        }

        /// <summary>
        /// Defaults to 1, so manual walking stops chase unless the preference is set otherwise.
        /// </summary>
        bool ManualWalkDisablesChase => LocalPreferences.GetInt("quarador.combat.manualWalkStopsChase", 1) == 1;

        private void BuildChaseControl()
        {
            // Chase starts off unless the preference is stored as 1.
            chaseEnabled=LocalPreferences.GetInt("quarador.combat.chase",0)==1;
            // The initial offset of 104 or 134 is replaced by LayoutChaseControl below. The button
            // label is blanked so only the icon shows.
            chaseButton=UIButton(mmoRoot,"",new Vector2(.5f,0),new Vector2(.5f,0),new Vector2(0,DesktopCombat ? 104 : 134),new Vector2(28,28),ToggleChase);
            chaseButton.GetComponentInChildren<Text>().text="";
            var icon=UIRect(chaseButton.transform,"Chase mode icon",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(22,22));
            chaseIcon=icon.gameObject.AddComponent<TownChaseIcon>();
            // Raycasts are turned off on the icon so clicks and hover reach the button underneath.
            chaseIcon.raycastTarget=false;
            chaseButton.gameObject.AddComponent<TownChaseHover>().Owner=this;
            LayoutChaseControl();
            RefreshChaseControl();
            // The PvP control is built last. LayoutChaseControl places the skull only when it
            // exists, so a later layout call positions it.
            BuildPvpControl();
        }

        private void LayoutChaseControl()
        {
            // Does nothing until BuildChaseControl has created the button.
            if(!chaseButton)return;
            var button=(RectTransform)chaseButton.transform;
            button.anchorMin=button.anchorMax=new Vector2(.5f,0);
            button.pivot=new Vector2(.5f,.5f);
            // With the modern hotbar, the button sits at its right edge, half the width minus 14,
            // and 18 units above its top, all scaled. A 600-wide hotbar at scale 1 gives x = 286.
            // Without it, the button is centred at y = 104.
            button.anchoredPosition = modernHotbar ? new Vector2((modernHotbar.sizeDelta.x*.5f-14)*ModernHotbarScale,modernHotbar.anchoredPosition.y+(modernHotbar.sizeDelta.y+18)*ModernHotbarScale):new Vector2(0,104f);button.sizeDelta=new Vector2(28,28);button.localScale=Vector3.one*(modernHotbar ? ModernHotbarScale : 1);
            if(pvpSkullButton){
              // The skull copies the chase button's anchors and scale and sits 34 scaled units to
              // its left.
              var skull=(RectTransform)pvpSkullButton.transform;skull.anchorMin=skull.anchorMax=new Vector2(.5f,0);skull.pivot=new Vector2(.5f,.5f);skull.anchoredPosition=button.anchoredPosition+Vector2.left*34*(modernHotbar?ModernHotbarScale:1);skull.localScale=button.localScale;}
        }
    }
}
