/*
 * Builds parts of the town interface and streams the kingdom's world geometry around the player.
 * Preference rows and the spell browser are added as rows through SpellRow, and the browser keeps
 * a list of ability rows that FilterSpellBrowser shows or hides from the current filter index and
 * search text. Navigation hints are attached as components to named children of mmoRoot and drive
 * ShowInterfaceHint and HideInterfaceHint. ConfigureKingdom sorts a world definition's points and
 * props into 32-unit grid buckets, then a driver component calls TickKingdom, which builds chunks
 * near the player within a per-frame budget and destroys chunks outside a wider retain window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype
    {
        /// <summary>
        /// The toggle state lives in the captured value parameter, so each click flips that copy,
        /// reports it through change, saves preferences and repaints the button's label and colour.
        /// </summary>
        private void PreferenceToggle(string label, bool value, Action<bool> change)
        {
            RectTransform row = SpellRow(label, 52);
            Text text = UIText(UIRect(row, "Preference", Vector2.zero, Vector2.zero, new Vector2(14, 0), new Vector2(280, 52)), label, 14);
            text.alignment = TextAnchor.MiddleLeft;
            // Stretches the label's rect across the row, 14 units in from the left and 94 from the
            // right, which leaves room for the 66-wide button placed 12 in from the right edge.
            RectTransform label_rect = text.transform.parent.GetComponent<RectTransform>();
            label_rect.anchorMax = Vector2.one;
            label_rect.offsetMin = new Vector2(14, 0);
            label_rect.offsetMax = new Vector2(-94, 0);
            Button button = UIButton(row, value ? "On" : "Off", Vector2.right, Vector2.right, new Vector2(-12, 12), new Vector2(66, 28), () => { });
            // Drops what UIButton registered for the empty action, so a click runs only the toggle
            // handler below.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                value = !value;
                change(value);
                Quarador.Local.LocalPreferences.Save();
                button.GetComponentInChildren<Text>().text = value ? "On" : "Off";
                button.GetComponent<Image>().color = value ? BattleRowSelected : HudFace;
            });
            // Uses the same on/off colour mapping as the click handler so the first paint matches
            // the state.
            button.GetComponent<Image>().color = value ? BattleRowSelected : HudFace;
        }
        /// <summary>
        /// Builds a slider from plain RectTransforms: a dark track, a fill stretched over it and a
        /// 12-wide handle. It returns the slider and its value text so callers can adjust them
        /// later.
        /// </summary>
        private (Slider slider, Text number) PreferenceSlider(string label, float value, float min, float max, Action<float> change, Func<float, string> format)
        {
            RectTransform row = SpellRow(label, 78);
            UIText(UIRect(row, "Preference", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -8), new Vector2(240, 25)), label, 14);
            Text number = UIText(UIRect(row, "Value", Vector2.one, Vector2.one, new Vector2(-12, -8), new Vector2(60, 25)), format(value), 14);
            number.alignment = TextAnchor.MiddleRight;
            number.color = BattleTeal;
            RectTransform track = global::ArMmo.InventoryWidgets.Rect(row, "Slider", Vector2.zero, new Vector2(1, 0), new Vector2(18, 18), new Vector2(-18, 34));
            track.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.14f, 0.18f);
            RectTransform fill = global::ArMmo.InventoryWidgets.Rect(track, "Fill", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            fill.gameObject.AddComponent<Image>().color = BattleTeal;
            RectTransform handle = global::ArMmo.InventoryWidgets.Rect(track, "Handle", Vector2.zero, Vector2.zero, new Vector2(-6, -5), new Vector2(6, 21));
            Image handle_image = handle.gameObject.AddComponent<Image>(); handle_image.color = Paper;
            Slider slider = track.gameObject.AddComponent<Slider>(); slider.fillRect = fill; slider.handleRect = handle; slider.targetGraphic = handle_image;
            // Min and max are set before value because a Slider clamps its value to its range,
            // which would otherwise still be the default 0 to 1.
            slider.minValue = min; slider.maxValue = max; slider.value = value;
            // The listener is added after the initial value is set, so building the row neither
            // calls change nor saves preferences.
            slider.onValueChanged.AddListener(v => { change(v); number.text = format(v); Quarador.Local.LocalPreferences.Save(); });
            return (slider, number);
        }
        /// <summary>
        /// SpellCard is expected to append exactly one child to mmoContent per ability, because the
        /// row registered for each ability is whatever child was added last.
        /// </summary>
        private void PopulateSpellBrowser(int assign = -1)
        {
            // Snapshots the profile's abilities and runes, or null when no profile is loaded.
            interfaceKnownAbilities = townProfile?.abilities;
            interfaceKnownRunes = townProfile?.runes;
            // Rows are rebuilt on each call, so the previous row list is discarded first.
            spellBrowserRows.Clear();
            RectTransform tools = SpellRow("Spell browser tools", 90);
            InputField finder = MerchantInput(tools, "Find ability", "Search known spells and runes…", new Vector2(0, 1), Vector2.one, new Vector2(10, -40), new Vector2(-10, -8));
            finder.SetTextWithoutNotify(spellSearch);
            finder.onValueChanged.AddListener(v => { spellSearch = v; FilterSpellBrowser(); });
            string[] names = { "All", "Spells", "Runes", "Supplies" };
            // Copies i into filter so each button's closure keeps its own index; the "Spell filter
            // N" names are how FilterSpellBrowser finds the buttons to highlight.
            for (int i = 0; i < 4; i++) { int filter = i; UIButton(tools, names[i], Vector2.zero, Vector2.zero, new Vector2(10 + i * 80, 8), new Vector2(74, 28), () => { spellFilter = filter; FilterSpellBrowser(); }).gameObject.name = "Spell filter " + i; }
            foreach (TownAbility ability in HotbarActions)
            {
                SpellCard(ability, assign);
                spellBrowserRows.Add((ability, (RectTransform)mmoContent.GetChild(mmoContent.childCount - 1)));
            }
            // The empty-state row comes after all cards; its message is written and its visibility
            // set by FilterSpellBrowser.
            RectTransform empty = SpellRow("No matches", 80);
            spellBrowserEmpty = UIText(empty, "", 14); spellBrowserEmpty.alignment = TextAnchor.MiddleCenter;
            // Reapplies the stored filter and search so a rebuilt browser keeps the player's
            // previous choices.
            FilterSpellBrowser();
        }
        private void FilterSpellBrowser()
        {
            int shown = 0;
            foreach (var row in spellBrowserRows)
            {
                // Filter 0 shows everything, 1 shows non-rune abilities whose effect is not
                // "potion", 2 shows runes and 3 shows potions; a potion, for example, is hidden
                // under filter 1.
                bool filter_match = spellFilter == 0
                    || (spellFilter == 1 && !row.ability.is_rune && row.ability.effect != "potion")
                    || (spellFilter == 2 && row.ability.is_rune)
                    || (spellFilter == 3 && row.ability.effect == "potion");
                // Matches case-insensitively on the name, or on the code when the name is null,
                // after trimming the search; a search of " fire " matches "Fireball", and a blank
                // search matches every row.
                bool search_match = string.IsNullOrWhiteSpace(spellSearch) || (row.ability.name ?? row.ability.code).IndexOf(spellSearch.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
                bool visible = filter_match && search_match;
                row.row.gameObject.SetActive(visible);
                if (visible) shown++;
            }
            if (spellBrowserEmpty)
            {
                // The message tells apart having no abilities at all from having abilities that
                // the current filter hides.
                spellBrowserEmpty.text = HotbarActions.Length == 0 ? "Known abilities appear when your character loads." : "No matching abilities. Try another search or filter.";
                spellBrowserEmpty.transform.parent.gameObject.SetActive(shown == 0);
            }
            // Finds the tools row by name and colours the active filter button as selected and the
            // rest as plain.
            foreach (Transform child in mmoContent)
            {
                if (child.name != "Spell browser tools") continue;
                for (int i = 0; i < 4; i++)
                {
                    Transform button = child.Find("Spell filter " + i);
                    if (button) button.GetComponent<Image>().color = i == spellFilter ? BattleRowSelected : HudFace;
                }
            }
        }

        /// <summary>
        /// Adds a hint component to each mmoRoot child that stands for a page, treating the child
        /// named "Minimap" as the "Map" page.
        /// </summary>
        private void AttachInterfaceHints()
        {
            foreach (Transform child in mmoRoot)
            {
                string page = child.name == "Minimap" ? "Map" : child.name;
                // Only these seven pages receive a hint; other children are skipped.
                if (page != "Map" && page != "Inventory" && page != "Skills" && page != "Journal" && page != "Social" && page != "More" && page != "Chat") continue;
                TownInterfaceHint hint = child.gameObject.AddComponent<TownInterfaceHint>();
                hint.Owner = this; hint.Page = page;
            }
        }
        public void HideInterfaceHint()
        { if (interfaceHint) interfaceHint.gameObject.SetActive(false); }
        /// <summary>
        /// Builds the hint panel once under the safe area and reuses it, then rewrites its title
        /// and body and places it beside the anchor on every call.
        /// </summary>
        public void ShowInterfaceHint(string page, RectTransform anchor)
        {
            // Both the safe area and the anchor are needed to position the panel; without either
            // the call does nothing.
            if (!safe || !anchor) return;
            if (!interfaceHint)
            {
                interfaceHint = UIRect(safe, "Navigation hint", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(224, 64));
                Plate(interfaceHint, Ink);
                // The panel ignores pointer raycasts so it does not catch clicks meant for the
                // controls beneath it.
                interfaceHint.GetComponent<Image>().raycastTarget = false;
                interfaceHintTitle = MerchantText(interfaceHint, "Title", "", 15, Vector2.zero, Vector2.one, new Vector2(12, 32), new Vector2(-12, -8));
                interfaceHintBody = MerchantText(interfaceHint, "Description", "", 12, Vector2.zero, Vector2.one, new Vector2(12, 8), new Vector2(-12, -36));
                interfaceHintBody.color = Muted;
            }
            // Maps a page to the input action whose binding appears in the title; Inventory shows
            // the "bag" binding, and pages without an action get no bracket.
            string action = page == "Inventory" ? "bag" : page == "Skills" ? "skills" : page == "Journal" ? "journal" : page == "Social" ? "social" : page == "Chat" ? "chat" : page == "Map" ? "map" : null;
            interfaceHintTitle.text = InterfaceTitle(page) + (action == null ? "" : "  [" + BindingLabel(action) + "]");
            // Pages not named in this chain, such as "More", fall through to the final general
            // description.
            interfaceHintBody.text = page == "PvP" ? "Green: inspect. Red: attack players.\nYou can still be attacked outside safe zones." : page == "Inventory" ? "Items and carried containers." : page == "Skills" ? "Track practice and your next skill advance." : page == "Journal" ? "Review quest objectives and rewards." : page == "Social" ? "Friends, invitations and your party." : page == "Battle" ? "Nearby creatures · click to show or hide." : page == "Chat" ? "Show / hide chat. Enter to type." : page == "Map" ? "Click to walk. Double-click for the map. Scroll or use + / − to zoom." : "Character tools, town services and preferences.";
            // Converts the midpoint of the anchor's left edge into the safe area's local space.
            Vector3 point = safe.InverseTransformPoint(anchor.TransformPoint(new Vector3(anchor.rect.xMin, anchor.rect.center.y, 0)));
            // Subtracting the rect minimums makes the point relative to the safe area's
            // bottom-left corner; the panel is then centred on it by moving left half of its 224
            // width and raised 24.
            float x = point.x - safe.rect.xMin - 112, y = point.y - safe.rect.yMin + 24;
            // Clamps so the 224 by 64 panel stays inside the safe area, and the Max keeps each
            // upper bound non-negative when the area is smaller than the panel; an x of -50
            // becomes 0.
            interfaceHint.anchoredPosition = new Vector2(Mathf.Clamp(x, 0, Mathf.Max(0, safe.rect.width - 224)), Mathf.Clamp(y, 0, Mathf.Max(0, safe.rect.height - 64)));
            // Moving it to the last sibling draws the hint above the rest of the safe area's
            // children.
            interfaceHint.gameObject.SetActive(true); interfaceHint.SetAsLastSibling();
        }
        /// <summary>
        /// Filter 0 shows accepted, active and ready quests, 1 shows available ones, and any other
        /// value shows completed ones.
        /// </summary>
        private bool JournalShows(string state) => journalFilter == 0 ? state == "accepted" || state == "active" || state == "ready" : journalFilter == 1 ? state == "available" : state=="completed";
        private void JournalTabs()
        {
            RectTransform row = SpellRow("Journal filters", 30); row.GetComponent<Image>().color = Color.clear;
            string[] names = { "Active", "Available", "Completed" };
            // Each tab's anchors cover one third of the row with a 2-unit gap per side; a click
            // stores the filter and reopens the Journal page so it is rebuilt.
            for (int i = 0; i < names.Length; i++) { int index = i; var button = UIButton(row, names[i], Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, () => { journalFilter = index; OpenMmo("Journal"); }); RectTransform rect = (RectTransform)button.transform; rect.anchorMin = new Vector2(i / 3f, 0); rect.anchorMax = new Vector2((i + 1) / 3f, 1); rect.offsetMin = new Vector2(2, 0); rect.offsetMax = new Vector2(-2, 0); button.GetComponent<Image>().color = journalFilter == i ? BattleRowSelected : HudFace; }
        }
        /// <summary>
        /// Only one quest can be expanded at a time: choosing the open quest collapses it, choosing
        /// another replaces it.
        /// </summary>
        private void JournalDetailToggle(string code) => Setting(expandedQuest == code ? "Hide story details" : "Story details", () => { expandedQuest = expandedQuest == code ? null : code; OpenMmo("Journal"); });
        /// <summary>
        /// Flooring after dividing by 32 keeps negative cells correct: x of -1 maps to -1, 31 to 0
        /// and 32 to 1.
        /// </summary>
        private static Vector2Int KingdomKey(int x,int z)=>new Vector2Int(Mathf.FloorToInt(x/32f),Mathf.FloorToInt(z/32f));
        /// <summary>
        /// Returns the bucket for the cell holding (x, z), creating and storing an empty one on
        /// first use.
        /// </summary>
        private KingdomData KingdomBucket(int x,int z){Vector2Int key=KingdomKey(x,z);KingdomData data;if(!kingdomData.TryGetValue(key,out data)){data=new KingdomData();kingdomData.Add(key,data);}return data;}
        private void ConfigureKingdom(AuthoredWorld definition,Transform parent)
        {
            // Destroys any previous kingdom first, so the buckets and chunks hold only this
            // definition.
            ClearKingdom();
            // A nonzero floor sends every chunk down the province-floor path in BuildKingdomChunk.
            kingdomFloorDefinition=definition.floor!=0?definition:null;
            kingdomIsCapital=definition.realm=="avarren";
            capitalRiverCells.Clear(); capitalBridgeCells.Clear();
            // Water and bridge cells are also kept as whole-world sets here, besides the
            // per-bucket lists filled below.
            foreach(TownPoint point in definition.water??Array.Empty<TownPoint>())capitalRiverCells.Add(new Vector2Int(point.x,point.z));
            foreach(TownPoint point in definition.bridges??Array.Empty<TownPoint>())capitalBridgeCells.Add(new Vector2Int(point.x,point.z));
            kingdomRoot=new GameObject(kingdomIsCapital?"Dunmere city streaming":"Northern kingdom streaming").transform;
            kingdomRoot.SetParent(parent,false);
            // Outside the capital, roads, floors and scenery with z below 25 are skipped, while
            // trails, water and bridges are kept. Roads and scenery have no empty fallback, so the
            // definition must supply them.
            foreach(TownPoint point in definition.roads) if(kingdomIsCapital||point.z>=25) KingdomBucket(point.x,point.z).roads.Add(point);
            foreach(TownPoint point in definition.trails??Array.Empty<TownPoint>()) KingdomBucket(point.x,point.z).trails.Add(point);
            foreach(TownPoint point in definition.floors??Array.Empty<TownPoint>()) if(kingdomIsCapital||point.z>=25) KingdomBucket(point.x,point.z).floors.Add(point);
            foreach(AuthoredProp prop in definition.scenery) if(kingdomIsCapital||prop.z>=25) KingdomBucket(prop.x,prop.z).props.Add(prop);
            foreach(TownPoint point in definition.water??Array.Empty<TownPoint>()) KingdomBucket(point.x,point.z).water.Add(point);
            foreach(TownPoint point in definition.bridges??Array.Empty<TownPoint>()) KingdomBucket(point.x,point.z).bridges.Add(point);
            ConfigureUnityPaintedWorld(definition);
            ConfigureLocalAmbience(definition);
            ConfigureMarketFestival(definition);
            if(!kingdomIsCapital&&definition.floor==0) IndexCrownwatch();
            // The driver lives on kingdomRoot, so it is destroyed with the root in ClearKingdom
            // and stops calling TickKingdom.
            TownKingdomDriver driver=kingdomRoot.gameObject.AddComponent<TownKingdomDriver>();
            driver.Tick=TickKingdom;
            driver.Cleanup=ReleaseKingdomMeshes;
            // Runs the first tick at once so chunks nearest the player start building right away.
            TickKingdom();
        }
        private void ClearKingdom()
        {
            // Chunks are deactivated before Destroy because Destroy only takes effect at the end
            // of the frame.
            foreach(GameObject chunk in kingdomChunks.Values)if(chunk){chunk.SetActive(false);Destroy(chunk);}
            kingdomChunks.Clear(); kingdomData.Clear(); localAmbientChunks.Clear(); localAmbientPrefabs.Clear(); festivalChunks.Clear(); festivalPrefabs.Clear(); kingdomFloorDefinition=null;
            // Resetting these forces the next tick to recompute its windows instead of taking the
            // early return.
            kingdomWindowReady=false; kingdomCell=new Vector2Int(int.MinValue,int.MinValue);
            if(kingdomRoot){kingdomRoot.gameObject.SetActive(false);Destroy(kingdomRoot.gameObject);}
            kingdomRoot=null;
        }
        private void ReleaseKingdomMeshes()
        {
            // Prunes meshes and materials that have been destroyed from the shared lists that
            // BuildKingdomChunk snapshots.
            architectureMeshes.RemoveAll(mesh=>!mesh);materials.RemoveAll(mat=>!mat);
        }
        private void TickKingdom()
        {
            if(!player||!kingdomRoot)return;
            // Chunks are built only inside the load window but destroyed only outside the larger
            // retain window, so small moves near an edge do not rebuild the same chunks.
            RectInt load=TownViewStreaming.Window(View,player.position,10f);
            RectInt retain=TownViewStreaming.Window(View,player.position,22f);
            // The early return needs the previous pass to have finished; an unfinished pass keeps
            // building even when the windows are unchanged.
            if(kingdomWindowReady&&load==kingdomLoadWindow&&retain==kingdomRetainWindow)return;
            kingdomLoadWindow=load;kingdomRetainWindow=retain;
            // The build counter resets on each new frame, so several ticks in one frame share one
            // BuildsPerFrame budget.
            if(kingdomBuildFrame!=Time.frameCount){kingdomBuildFrame=Time.frameCount;kingdomBuildCount=0;}
            var missing=new List<Vector2Int>();
            // Collects load-window cells that have data but no chunk yet; cells without data are
            // never built.
            for(int x=load.xMin;x<load.xMax;x++)for(int z=load.yMin;z<load.yMax;z++){Vector2Int key=new Vector2Int(x,z);if(!kingdomChunks.ContainsKey(key)&&kingdomData.ContainsKey(key))missing.Add(key);}
            Vector2Int focus=KingdomKey(Mathf.RoundToInt(player.position.x),Mathf.RoundToInt(player.position.z));
            // Orders the missing cells by squared grid distance from the player's cell, so the
            // nearest build first.
            missing.Sort((a,b)=>{Vector2Int da=a-focus,db=b-focus;return (da.sqrMagnitude).CompareTo(db.sqrMagnitude);});
            bool changed=false;
            // Iterates a copy of the keys because chunks are removed from the dictionary inside
            // the loop.
            foreach(Vector2Int key in new List<Vector2Int>(kingdomChunks.Keys)) if(!retain.Contains(key)){kingdomChunks[key].SetActive(false);Destroy(kingdomChunks[key]);kingdomChunks.Remove(key);changed=true;}
            // Builds no more than the frame's remaining budget; with 2 left and 5 missing, the 2
            // nearest are built and the window stays not ready, so later ticks continue.
            int finish=Math.Min(TownViewStreaming.BuildsPerFrame-kingdomBuildCount,missing.Count);
            for(int i=0;i<finish;i++){BuildKingdomChunk(missing[i],kingdomData[missing[i]]);changed=true;}
            kingdomBuildCount+=finish;kingdomWindowReady=finish==missing.Count;
            // After any build or removal, interiors are cleared, destroyed meshes pruned and the
            // occlusion root reset.
            if(changed){ClearBuildingInteriors();ReleaseKingdomMeshes();occlusionRoot=null;}
        }
        /// <summary>
        /// Builder helpers parent new objects under environmentParent, so it points at the chunk
        /// while building and is restored in the finally even when a step throws.
        /// </summary>
        private void BuildKingdomChunk(Vector2Int key,KingdomData data)
        {
            var chunk=new GameObject($"Kingdom chunk {key.x},{key.y}");chunk.transform.SetParent(kingdomRoot,false);kingdomChunks.Add(key,chunk);
            Transform old=environmentParent;environmentParent=chunk.transform;
            // Called before the snapshots so what it adds to the shared lists counts as
            // pre-existing and is not owned by this chunk.
            BeveledCube();
            // Meshes and materials missing from these snapshots when building ends were created
            // for this chunk.
            var ownedMeshes=new HashSet<Mesh>(architectureMeshes);
            var ownedMaterials=new HashSet<Material>(materials);
            try{
            BuildUnityPaintedChunk(key);
            BuildLocalAmbientChunk(key);
            BuildMarketFestivalChunk(key);
            if(kingdomFloorDefinition!=null)BuildProvinceFloorChunk(kingdomFloorDefinition,data);
            else
            {
                if(kingdomIsCapital)
                {
                    if(!capitalWater)capitalWater=Resources.Load<Material>("DunmereCivic/River");
                    KingdomTiles("River Hert",data.water,capitalWater,-0.025f);
                    // Bridge tiles with z from 3198 to 3202 inclusive are paved in cobble as the
                    // old bridge; the rest are wood.
                    var oldBridge=data.bridges.FindAll(p=>p.z>=3198&&p.z<=3202);
                    KingdomTiles("Old Hert Bridge",oldBridge,cobble,0.055f);
                    KingdomTiles("Hert bridges and harbor piers",data.bridges.FindAll(p=>p.z<3198||p.z>3202),wood,0.055f);
                    BuildCapitalRiverEdges(data.water,data.bridges);
                }
                KingdomTiles(kingdomIsCapital?"Dunmere cobbled streets":"Kingdom road",data.roads,cobble,0.008f);
                KingdomTiles("Riverlands packed-earth trails",data.trails,ProvinceTrailMaterial(),0.012f);
                // Outside the capital, chunk rows 13 to 15, world z 416 to 511, use castle paving
                // and other rows use dark stone.
                KingdomTiles("Castle courtyard stone",data.floors,kingdomIsCapital?CastlePaving:key.y>=13&&key.y<=15?CastlePaving:darkStone,-0.012f);
                // Prop kinds not listed below are ignored.
                foreach(AuthoredProp item in data.props){switch(item.kind){
                case "tree":Tree(item.x,item.z);break;
                case "fountain":ModernFountain(item.x,item.z);break;
                case "lantern":if(kingdomIsCapital)CapitalLantern(item);else ModernLantern(item.x,item.z);break;
                case "rock":ModernBoulder(item.x,item.z);break;
                case "wall":KingdomWall(item.x,item.z);break;
                // int.MinValue marks a second door that is absent.
                case "house":if(item.enterable)EnterableHouse(item.name,item.x,item.z,item.width,item.depth,roof,item.door_x,item.door_z,item.has_second_door?item.second_door_x:int.MinValue,item.has_second_door?item.second_door_z:int.MinValue);else House(item.name,item.x,item.z,item.width,item.depth,roof);break;
                case "landmark":PlaceProvinceLandmark(item);break;
                case "market_stall":case "bench":case "planter":case "statue":BuildCapitalStreetProp(item);break;}}
                if(kingdomIsCapital)BuildCapitalLandmarks(data.props);
                else BuildCrownwatchChunk(key,chunk.transform);
            }
            // Batches are flushed before ownership is recorded so meshes they create are included.
            FlushVisualBatches();
            TownKingdomMeshOwner owner=chunk.AddComponent<TownKingdomMeshOwner>();
            foreach(Mesh mesh in architectureMeshes) if(mesh&&!ownedMeshes.Contains(mesh)) owner.Meshes.Add(mesh);
            foreach(Material material in materials)
            {
                if(!material||ownedMaterials.Contains(material))continue;
                // Only new materials with these names are handed to the chunk's owner; other new
                // materials stay in the shared list unowned.
                if(material.name=="Town Stone"||material.name=="Town Plaster"||material.name=="Town Slate"||material.name=="Town Shingles"||
                    material.name=="Town Timber"||material.name=="Town Cobble"||material.name=="Westmere woven indigo"||
                    material.name=="Heraldic antique brass"||material.name=="Worn woven rug"||material.name=="Worn rug"||
                    material.name=="Glazed merchant vessels"||material.name=="Tavern pewter"){owner.Materials.Add(material);}
            }
            }finally{environmentParent=old;}
        }
        /// <summary>
        /// Draws a wall cell as two columns of five stone courses, a coping slab at 1.65 and a
        /// crenellation on cells whose x+z is even, so (3,5) gets one and (3,4) does not.
        /// </summary>
        private void KingdomWall(int x,int z)
        {
            // Courses sit at 0.18 plus 0.32 per level, the top at 1.46; the noise term varies each
            // stone's shade slightly from cell to cell.
            for(int levels=0;levels<5;levels++)for(int side=0;side<2;side++)BatchStone("Northern masonry",new Vector3(x+(side-.5f)*.48f,.18f+levels*.32f,z),new Vector3(.46f,.3f,.94f),darkStone,.92f+VisualNoise(x,z,levels)*.12f,0);
            BatchStone("Northern coping",new Vector3(x,1.65f,z),new Vector3(1.03f,.18f,1.03f),stone,1,0);
            if((x+z)%2==0)BatchStone("Northern crenellation",new Vector3(x,1.94f,z),new Vector3(.48f,.42f,.9f),stone,1,0);
        }
    }
}
