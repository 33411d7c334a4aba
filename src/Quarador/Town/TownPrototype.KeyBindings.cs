/*
 * Handles several parts of the town scene: recovering after death, dragging a corpse to a
 * neighbouring tile, giving plain creature materials a worn surface, placing Crownwatch castle art
 * from a JSON layout, and per-character remappable key bindings. For corpse drags, TickCorpseDrag
 * reads the mouse and passes it to UpdateCorpseDrag, which checks each candidate tile with
 * CorpseMoveProblem and sends the move through MoveCorpse. Every binding reader first calls
 * EnsureBindingsLoaded, which fills savedBindings for the current character. Rebinding goes
 * through TickBindingCapture and AssignBindingToken to SaveBindings. Corpse drags and binding
 * capture both set suppressWorldUntil, so the click or key that ends them does not also act on the
 * world.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Mouse = UnityEngine.InputSystem.Mouse;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Brings the player back after death. Online the server is asked to
        /// do it; offline the position, health and goblin are reset here.
        /// </summary>
        public void Recover()
        {
            // Online, the server decides whether to recover, so none of the local reset below
            // runs.
            if (networkMode) { SendWorld(new TownCommand { type = "recover" }); return; }
            if (PlayerHealth > 0) return;               // stale tap
            route.Clear();
            walking = false;
            // The grid cell and the world position are both set to the same spot, (0, -5), so the
            // route logic and the transform agree.
            Cell = new Vector2Int(0, -5);
            player.position = new Vector3(0f, 0, -5);
            PlayerHealth = 100;
            // The goblin and its name label are destroyed before SpawnGoblin makes a fresh one, so
            // the enemy comes back at full state.
            Destroy(goblin.gameObject);
            Destroy(enemyName.gameObject);
            SpawnGoblin();
        }

        /// <summary>
        /// Returns the message to show when the body cannot be moved to destination, or null when
        /// the move may be sent; MoveCorpse and the drag preview both rely on it.
        /// </summary>
        private string CorpseMoveProblem(TownCorpse corpse, Vector2Int destination)
        {
            // Moving a body needs a live connection and the server's own player state, because all
            // the distances below are measured from ownState.
            if (!networkReady || ownState == null) return "Reconnect before moving a body.";
            if (PlayerHealth <= 0) return "Recover before moving a body.";
            // A body whose expiry time has passed by the estimated server clock is treated as
            // gone, even if its object is still shown.
            if (corpse == null || corpse.expires_at_ms <= EstimatedWorldTime) return "That body has disappeared.";
            if (corpse.map_id != currentRegion?.id) return "That body is on another floor.";
            Vector2Int source = new Vector2Int(corpse.x, corpse.z);
            // Both values are Chebyshev (king-move) distances. For example, with the player at
            // (3,4) and the body at (4,5), max(1,1)=1, so a diagonal neighbour counts as beside
            // it. The 1.001 limit below absorbs float noise in ownState.
            float health = Mathf.Max(Mathf.Abs(ownState.x - source.x), Mathf.Abs(ownState.z - source.y));
            float distance = Mathf.Max(Mathf.Abs(ownState.x - destination.x), Mathf.Abs(ownState.z - destination.y));
            if (health > 1.001f || distance > 1.001f) return "Stand beside the body and its destination.";
            if (ownState.moving) return "Stop beside the body to move it.";
            // The body itself may travel only one tile per move, diagonals included.
            if (Mathf.Max(Mathf.Abs(source.x - destination.x), Mathf.Abs(source.y - destination.y)) > 1) return "Move the body one tile at a time.";
            // ownState may be between tiles, so it is rounded to the nearest cell before checking
            // steps from the player's tile.
            Vector2Int currentTile = new Vector2Int(Mathf.RoundToInt(ownState.x), Mathf.RoundToInt(ownState.z));
            // The target must be walkable, and there must be a step from body to destination and
            // from the player's tile to both. This keeps the move from passing through walls at
            // corners.
            if (!Walkable(destination) || (source != destination && !CanStep(source, destination)) ||
                (currentTile != source && !CanStep(currentTile, source)) || (currentTile != destination && !CanStep(currentTile, destination)))
                return "That tile is blocked.";
            return null;
        }

        /// <summary>
        /// Projects a screen point onto the ground plane y=0 and rounds to the nearest cell. For
        /// example, a hit at (2.6, 0, -1.4) gives cell (3, -1).
        /// </summary>
        private bool CorpseDropTile(Vector2 screen, out Vector2Int cell)
        {
            cell = default;
            if (!View) return false;
            var ray = View.ScreenPointToRay(screen);
            // The raycast fails when the ray is parallel to or points away from the ground, for
            // example above the horizon, and then no cell is given.
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float distance)) return false;
            Vector3 point = ray.GetPoint(distance);
            cell = new Vector2Int(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z));
            return true;
        }

        /// <summary>
        /// Returns true when a corpse drag used the mouse this frame, so other world clicks can be
        /// skipped.
        /// </summary>
        private bool TickCorpseDrag()
        {
            var mouse = Mouse.current;
            // With no mouse, any drag already in progress is dropped so it cannot stay open.
            if (mouse == null) { CancelCorpseDrag(); return false; }
            return UpdateCorpseDrag(
                mouse.leftButton.wasPressedThisFrame,
                mouse.leftButton.isPressed,
                mouse.leftButton.wasReleasedThisFrame,
                (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) || mouse.rightButton.wasPressedThisFrame || !Application.isFocused,
                mouse.position.ReadValue());
        }

        /// <summary>
        /// A press on a corpse only records it. Whether the gesture is a click (open loot) or a
        /// drag (move) is decided on release, based on how far the pointer moved.
        /// </summary>
        private bool UpdateCorpseDrag(bool pressed, bool held, bool released, bool cancel, Vector2 screen)
        {
            // A press starts a drag only when world clicks aren't suppressed, the pointer isn't
            // over UI, no ability drag is active, and no monster is under the pointer. Monsters
            // take priority over bodies beneath them.
            if (pressed && Time.frameCount > suppressWorldUntil && !PointerOverUi(screen) && !AbilityDragActive && WorldMonsterAt(screen) == null)
            {
                string hit = CorpseAt(screen);
                if (hit != null)
                {
                    draggedCorpse = hit;
                    corpsePress = screen;
                    corpseDragging = false;
                    // Any pointer walk is stopped so the press on the body does not also walk the
                    // player.
                    CancelPointerWalk();
                }
            }
            if (draggedCorpse == null) return false;
            if (cancel)
            {
                CancelCorpseDrag();
                // World clicks stay ignored for the next two frames, so the same input is not read
                // again as a walk or target.
                suppressWorldUntil = Time.frameCount + 2;
                return true;
            }
            // The drag starts once the pointer has moved 8 pixels (64 squared). A move of (5,6)
            // gives 61 and is still a click. The |= keeps it a drag even if the pointer later
            // comes back.
            corpseDragging |= (screen - corpsePress).sqrMagnitude >= 8f * 8f;
            worldCorpses.TryGetValue(draggedCorpse, out WorldCorpse body);
            // The body may have been removed, for example by the server, while it was being
            // dragged.
            if (body == null) { CancelCorpseDrag(); suppressWorldUntil = Time.frameCount + 2; return true; }
            bool grounded = CorpseDropTile(screen, out Vector2Int destination);
            string problem = grounded ? CorpseMoveProblem(body.state, destination) : "Choose a ground tile.";
            // The outline shows only for a real drag over ground that isn't covered by UI. It is
            // green or red depending on whether CorpseMoveProblem accepted the tile.
            if (corpseDragging && grounded && !PointerOverUi(screen)) ShowCorpseDrop(destination, problem == null);
            else if (corpseDropOutline) corpseDropOutline.enabled = false;

            if (released)
            {
                // The id and drag flag are copied first because CancelCorpseDrag clears the fields
                // they come from.
                string id = draggedCorpse;
                bool resolve = corpseDragging;
                CancelCorpseDrag();
                suppressWorldUntil = Time.frameCount + 2;
                // A release over a panel must not move a body whose half-hidden tile
                // happens to be behind that panel.
                if (PointerOverUi(screen)) return true;
                // A press and release without movement opens the body's loot. A drag either
                // explains why the move is refused or sends it.
                if (!resolve) OpenRewardLoot(id);
                else if (problem != null) ShowCastNotice(problem, true);
                else MoveCorpse(id, destination);
            }
            else if (!held) CancelCorpseDrag();
            return true;
        }

        /// <summary>
        /// Returns true only when a corpse_move command was sent. The rules are checked again here
        /// because the body's state may have changed since the preview.
        /// </summary>
        private bool MoveCorpse(string id, Vector2Int cell)
        {
            if (!worldCorpses.TryGetValue(id, out WorldCorpse corpse)) return false;
            string problem = CorpseMoveProblem(corpse.state, cell);
            if (problem != null) { ShowCastNotice(problem, true); return false; }
            // Dropping a body on its own tile sends nothing.
            if (cell == new Vector2Int(corpse.state.x, corpse.state.z)) return false;
            var message = new TownCommand
            {
                type = "corpse_move",
                event_id = id,
                x = cell.x,
                z = cell.y,
                action_id = Guid.NewGuid().ToString(),
            };
            SendWorld(message);
            return true;
        }

        /// <summary>
        /// Creates the outline object the first time it is needed, using the target ring's
        /// material, and reuses it afterwards.
        /// </summary>
        private void ShowCorpseDrop(Vector2Int cell, bool valid)
        {
            if (!corpseDropOutline)
            {
                var target = new GameObject("Corpse destination");
                target.transform.SetParent(transform);
                corpseDropOutline = target.AddComponent<LineRenderer>();
                corpseDropOutline.sharedMaterial = targetRing.sharedMaterial;
                corpseDropOutline.useWorldSpace = true;
                corpseDropOutline.loop = true;
                corpseDropOutline.positionCount = 4;
                corpseDropOutline.startWidth = corpseDropOutline.endWidth = 0.045f;
                corpseDropOutline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                corpseDropOutline.receiveShadows = false;
            }
            corpseDropOutline.enabled = true;
            // Green marks a tile that can be used, red one that is refused.
            corpseDropOutline.startColor = corpseDropOutline.endColor = valid ? new Color(.55f, .92f, .71f) : new Color(.95f, .30f, .24f);
            // The corners go (-,-), (+,-), (+,+), (-,+) around the cell centre, and loop closes
            // the square. A half-size of 0.46 stays just inside the 1-unit tile. A height of 0.07
            // keeps the line above the ground.
            for (int i = 0; i < 4; i++)
                corpseDropOutline.SetPosition(i, new Vector3(cell.x + (i is 0 or 3 ? -.46f : .46f), .07f, cell.y + (i < 2 ? -.46f : .46f)));
        }

        /// <summary>
        /// Clears every piece of drag state. It is called on cancel, on release and when the body
        /// disappears.
        /// </summary>
        private void CancelCorpseDrag()
        {
            draggedCorpse = null;
            corpseDragging = false;
            if (corpseDropOutline) corpseDropOutline.enabled = false;
        }

        /// <summary>The creature's name, followed by its level when it has one.</summary>
        private static string CreatureLevelLabel(TownGoblinState creature) =>
            creature.level > 0 ? creature.name + " [Lv " + creature.level + "]" : creature.name;

        /// <summary>
        /// Maps each original material to its worn copy, so every renderer using one source shares
        /// a single replacement.
        /// </summary>
        private readonly Dictionary<Material, Material> wornCreatureMaterials = new Dictionary<Material, Material>();

        /// <summary>
        /// Gives low-poly enemies a cheap lived-in surface without changing their
        /// silhouettes or class colors. Textured, non-Standard, eye and glow
        /// materials are left as they are.
        /// </summary>
        private void RefineCreatureSurfaces(Transform root)
        {
            // Without the worn template in Resources, creatures keep their own materials.
            Material worn = Resources.Load<Material>("TownArt/WornCreature");
            if (!worn) return;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                Material[] shared = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material source = shared[i];
                    // Only untextured Standard materials are replaced. Names containing Eye or
                    // Glow are skipped.
                    if (!source || source.shader.name != "Standard" || source.mainTexture || source.name.Contains("Eye") || source.name.Contains("Glow")) continue;
                    if (!wornCreatureMaterials.TryGetValue(source, out Material replacement))
                    {
                        replacement = new Material(worn) { name = "Quarador worn · " + source.name };
                        // The copy keeps the source's colour and metallic value. Glossiness is
                        // capped at 0.4, so a value of 0.7 becomes 0.4.
                        replacement.color = source.color;
                        replacement.SetFloat("_Metallic", source.GetFloat("_Metallic"));
                        replacement.SetFloat("_Glossiness", Mathf.Min(.4f, source.GetFloat("_Glossiness")));
                        // New copies are also added to the materials collection alongside the
                        // cache.
                        materials.Add(replacement);
                        wornCreatureMaterials.Add(source, replacement);
                    }
                    shared[i] = replacement;
                    changed = true;
                }
                // sharedMaterials returns a copy of the array, so changes take effect only when it
                // is assigned back, and only if something changed.
                if (changed) renderer.sharedMaterials = shared;
            }
        }

        /// <summary>
        /// Falls back to darkStone when the paving material is not in Resources.
        /// </summary>
        private Material CastlePaving => Resources.Load<Material>("Crownwatch/Materials/Paving") ?? darkStone;

        private CastleLayout CrownwatchLayout
        {
            get
            {
                // The layout is parsed once and cached. If the text asset is missing, it stays
                // null and loading is tried again on the next access.
                if (castleLayout != null) return castleLayout;
                TextAsset layout = Resources.Load<TextAsset>("Crownwatch/layout");
                if (layout) castleLayout = JsonUtility.FromJson<CastleLayout>(layout.text);
                return castleLayout;
            }
        }

        private void IndexCrownwatch()
        {
            // Every surface placement with visible art registers its position through
            // KingdomBucket. A missing layout means nothing is registered.
            foreach (CastlePlacement item in CrownwatchLayout?.surface ?? Array.Empty<CastlePlacement>())
                if (item.asset != "collision_only") KingdomBucket(item.x, item.z);
        }

        private void BuildCrownwatchChunk(Vector2Int key, Transform parent)
        {
            // The chunk with key (0, 444) also gets the castle's fill light. Placements are then
            // built only in the chunk their position maps to.
            if (key == KingdomKey(0, 444)) CastleFill(parent);
            foreach (CastlePlacement item in CrownwatchLayout?.surface ?? Array.Empty<CastlePlacement>())
                if (KingdomKey(item.x, item.z) == key) PlaceCastleArt(item, parent);
        }

        private void BuildCrownwatchFloor(string id, Transform parent)
        {
            // Only the upper and roof floor ids have layouts. Any other id builds nothing, not
            // even the fill light.
            CastlePlacement[] items = id == "quarador-crownwatch-upper-v1" ? CrownwatchLayout?.upper
                : id == "quarador-crownwatch-roof-v1" ? CrownwatchLayout?.roof : null;
            if (items == null) return;
            CastleFill(parent);
            Material material = CastlePaving;
            // Renderers already under parent that are named "Crypt flagstone" are repainted with
            // the castle paving.
            foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>())
                if (renderer.name == "Crypt flagstone") renderer.sharedMaterial = material;
            foreach (CastlePlacement item in items) PlaceCastleArt(item, parent);
        }

        /// <summary>
        /// Adds a shadowless, soft blue directional fill light as a child of parent.
        /// </summary>
        private void CastleFill(Transform parent)
        {
            GameObject sky = new GameObject("Crownwatch soft sky fill");
            sky.transform.SetParent(parent, false);
            sky.transform.rotation = Quaternion.Euler(38f, 138f, 0f);
            Light fill = sky.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.color = new Color(.68f, .77f, .88f);
            fill.intensity = .38f;
            fill.shadows = LightShadows.None;
        }

        private void PlaceCastleArt(CastlePlacement p, Transform parent)
        {
            // Placements marked collision_only have no art.
            if (p.asset == "collision_only") return;
            var resource = Resources.Load<GameObject>("Crownwatch/" + p.asset);
            // A placement whose prefab is not found in Resources is skipped without error.
            if (!resource) return;
            var art = Instantiate(resource, parent);
            art.name = "Crownwatch " + p.asset;
            // Position, yaw and scale are all set relative to parent.
            art.transform.localPosition = new Vector3(p.x, p.y, p.z);
            art.transform.localRotation = Quaternion.Euler(0, p.rotation, 0);
            art.transform.localScale = new Vector3(p.scale_x, p.scale_y, p.scale_z);
            // Braziers get a short-range orange point light without shadows. It is forced to
            // per-vertex lighting.
            if (p.asset == "Brazier")
            {
                var glow = new GameObject("Brazier glow");
                glow.transform.SetParent(art.transform, false);
                glow.transform.localPosition = Vector3.up * 1.5f;
                var light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, .48f, .16f);
                light.range = 4f;
                light.intensity = 1.25f;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForceVertex;
            }
        }

        // ---- player bindings ---------------------------------------------------
        // Movement, attack, the numbered spells and the panel toggles are
        // remappable. Bindings are stored per character; a chord that another
        // action already owns is refused rather than taken over.
        // ------------------------------------------------------------------------

        private string BindingsCharacterId
        {
            // The online session's character comes first, then the town profile. An empty string
            // means no owner, and bindings are then used but not saved.
            get
            {
                string id = OnlineSession.Character?.id;
                return id ?? townProfile?.character_id ?? "";
            }
        }

        /// <summary>
        /// The preferences key is BindingsVersion followed by the character id, or null when there
        /// is no owner.
        /// </summary>
        private string BindingsPrefsKey(string owner) =>
            string.IsNullOrEmpty(owner) ? null : BindingsVersion + owner;

        /// <summary>
        /// Loads bindings only when the character changes or none are loaded yet. Defaults are set
        /// first, so every early return below leaves a complete default set.
        /// </summary>
        private void EnsureBindingsLoaded()
        {
            string owner = BindingsCharacterId;
            if (bindingsOwner == owner && savedBindings != null) return;
            bindingsOwner = owner;
            savedBindings = DefaultBindings();
            if (string.IsNullOrEmpty(owner)) return;
            try
            {
                string json = Quarador.Local.LocalPreferences.GetString(BindingsPrefsKey(owner), "");
                if (json.Length == 0) return;
                var stored = JsonUtility.FromJson<SavedBindings>(json);
                // A stored file with missing arrays, or actions and keys of different lengths, is
                // ignored in favour of the defaults.
                if (stored?.actions == null || stored.keys == null || stored.actions.Length != stored.keys.Length) return;
                var merged = MergeBindings(stored);
                savedBindings = merged;
            }
            catch (ArgumentException)
            {
                // JsonUtility throws ArgumentException on malformed JSON, and the defaults are
                // used instead.
                savedBindings = DefaultBindings();
            }
        }

        /// <summary>
        /// Drops unknown actions and unparseable keys, gives a key claimed more
        /// than once to its first stored claimant, and lets actions missing from
        /// the stored file keep whichever of their defaults are still free.
        /// </summary>
        private static SavedBindings MergeBindings(SavedBindings loaded)
        {
            // Example: stored move_forward "w" and attack "w,space". move_forward keeps w, attack
            // keeps only space, and the other actions keep their defaults unless w or space was
            // among them.
            var result = DefaultBindings();
            var assigned = new HashSet<string>();
            // Keys are compared ignoring case, so "W" and "w" count as the same claim.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < loaded.actions.Length; i++)
            {
                int slot = Array.IndexOf(result.actions, loaded.actions[i]);
                if (slot < 0 || loaded.keys[i] == null) continue;
                // An entry with any invalid token is skipped as a whole, so that action falls back
                // to its defaults in the second pass. An empty string is kept and leaves the
                // action unbound.
                if (loaded.keys[i].Length > 0 && !KeyValid(loaded.keys[i])) continue;
                var kept = new List<string>();
                foreach (string raw in loaded.keys[i].Split(','))
                {
                    if (raw.Length > 0 && claimed.Add(raw.Trim())) kept.Add(raw.Trim());
                }
                result.keys[slot] = string.Join(",", kept);
                assigned.Add(loaded.actions[i]);
            }
            // Stored entries have already claimed their keys, so defaults that are now taken are
            // dropped instead of being bound twice.
            for (int i = 0; i < result.actions.Length; i++)
            {
                if (assigned.Contains(result.actions[i])) continue;
                var kept = new List<string>();
                foreach (string token in result.keys[i].Split(','))
                {
                    if (claimed.Add(token)) kept.Add(token);
                }
                result.keys[i] = string.Join(",", kept);
            }
            return result;
        }

        private static SavedBindings DefaultBindings()
        {
            // Each keys entry lines up by position with BindingActions. The 26 entries hold
            // comma-separated alternatives, such as "w,upArrow".
            return new SavedBindings
            {
                actions = BindingActions,
                keys = new[]
                {
                    "w,upArrow", "s,downArrow", "a,leftArrow", "d,rightArrow",
                    "space", "h", "i", "k", "j", "o", "enter",
                    "p", "digit1", "digit2", "digit3", "digit4", "digit5", "digit6", "digit7", "digit8", "digit9", "digit0",
                    "f6", "m", "c", "e"
                }
            };
        }

        /// <summary>
        /// Parses one stored chord token (<c>[shift+][ctrl+][alt+]&lt;key&gt;</c>)
        /// into a key plus modifiers. Rejects unknown key names, bare modifier
        /// keys, Escape, F11, and Ctrl with the numpad plus or minus.
        /// </summary>
        private static bool ParseChord(string token, out Key key, out bool shift, out bool ctrl, out bool alt)
        {
            // Example: "shift+ctrl+f5" gives F5 with shift and ctrl. The modifiers may come in any
            // order, but a second key name such as "ctrl+a+b" rejects the chord.
            key = Key.None;
            shift = ctrl = alt = false;
            foreach (string raw in token.Split('+'))
            {
                string part = raw.Trim();
                if (part.Equals("shift", StringComparison.OrdinalIgnoreCase)) shift = true;
                else if (part.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
                else if (part.Equals("alt", StringComparison.OrdinalIgnoreCase)) alt = true;
                else if (key != Key.None || !Enum.TryParse(part, true, out key)) return false;
            }
            // Ctrl alone with numpad plus or minus is refused. Adding Shift or Alt makes it
            // allowed.
            if (ctrl && !shift && !alt && (key == Key.NumpadPlus || key == Key.NumpadMinus)) return false;
            return key != Key.None && key != Key.Escape && key != Key.F11 && key != Key.LeftShift && key != Key.RightShift && key != Key.LeftCtrl && key != Key.RightCtrl && key != Key.LeftAlt && key != Key.RightAlt && key != Key.LeftMeta && key != Key.RightMeta;
        }

        /// <summary>True when every comma-separated token parses as a bindable chord.</summary>
        private static bool KeyValid(string token)
        {
            // An empty token is invalid here. MergeBindings handles empty entries separately.
            if (string.IsNullOrEmpty(token)) return false;
            foreach (string alternative in token.Split(','))
                if (!ParseChord(alternative, out _, out _, out _, out _)) return false;
            return true;
        }

        private string[] TokensForAction(string action)
        {
            EnsureBindingsLoaded();
            int slot = Array.IndexOf(savedBindings.actions, action);
            // Returns the raw, untrimmed tokens. An unknown action gives an empty array.
            // ParseChord trims each part later.
            return slot >= 0 ? savedBindings.keys[slot].Split(',') : Array.Empty<string>();
        }

        /// <summary>
        /// True when the keyboard carries exactly the named modifiers, so plain
        /// movement remains plain and Shift+D / Ctrl+P cannot also fire their
        /// neighbours.
        /// </summary>
        private static bool ChordModifiers(Keyboard kb, bool shift, bool ctrl, bool alt) =>
            kb.shiftKey.isPressed == shift && kb.ctrlKey.isPressed == ctrl
            && kb.altKey.isPressed == alt && !kb.leftMetaKey.isPressed && !kb.rightMetaKey.isPressed;

        /// <summary>
        /// With no owner nothing is persisted, and the bindings last only for this session.
        /// </summary>
        private void SaveBindings()
        {
            EnsureBindingsLoaded();
            if (string.IsNullOrEmpty(bindingsOwner)) return;
            Quarador.Local.LocalPreferences.SetString(BindingsPrefsKey(bindingsOwner), JsonUtility.ToJson(savedBindings));
            Quarador.Local.LocalPreferences.Save();
        }

        /// <summary>Restores and persists the default key assignments.</summary>
        public void ResetBindingDefaults()
        {
            // The owner is read again, so the reset applies to the current character even if
            // loading hasn't happened yet. Any pending capture is cancelled.
            bindingsOwner = BindingsCharacterId;
            savedBindings = DefaultBindings();
            SaveBindings();
            bindingCaptureAction = null;
            RefreshBindingRows();
        }

        /// <summary>
        /// True while a text field has focus or a rebind is waiting for its key,
        /// so keys typed there do not also fire bound actions.
        /// </summary>
        public bool BlocksBindingActions => TypingInUi || bindingCaptureAction != null;

        /// <summary>
        /// Only plain single-key tokens parse as Key names, so "ctrl+p" is dropped and "f6" gives
        /// F6.
        /// </summary>
        private Key[] KeysForAction(string action)
        {
            EnsureBindingsLoaded();
            int slot = Array.IndexOf(savedBindings.actions, action);
            if (slot < 0) return Array.Empty<Key>();
            var result = new List<Key>();
            foreach (string raw in savedBindings.keys[slot].Split(','))
                if (Enum.TryParse(raw.Trim(), true, out Key parsed)) result.Add(parsed);
            return result.ToArray();
        }

        /// <summary>
        /// Example: "w,upArrow" shows as "W / ↑". Modifiers always read Ctrl, Alt, Shift in that
        /// order. An action with no valid tokens shows "—".
        /// </summary>
        public string BindingLabel(string action)
        {
            var labels = new List<string>();
            foreach (string raw in TokensForAction(action))
            {
                if (!ParseChord(raw, out Key found, out bool chordShift, out bool chordCtrl, out bool chordAlt)) continue;
                labels.Add((chordCtrl ? "Ctrl+" : "") + (chordAlt ? "Alt+" : "") + (chordShift ? "Shift+" : "") + DisplayKey(found));
            }
            return labels.Count > 0 ? string.Join(" / ", labels) : "—";
        }

        private static string DisplayKey(Key key)
        {
            switch (key)
            {
                case Key.Space: return "Space";
                case Key.Enter: return "Enter";
                case Key.UpArrow: return "↑";
                case Key.DownArrow: return "↓";
                case Key.LeftArrow: return "←";
                case Key.RightArrow: return "→";
                // Digit keys lose their prefix, so Digit1 shows as "1". Other names are
                // upper-cased, so F6 shows as "F6".
                default: return key.ToString().Replace("Digit", "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// True when any token of the action was pressed this frame with exactly its modifiers
        /// held.
        /// </summary>
        public bool DownAction(string action)
        {
            if (BlocksBindingActions) return false;
            Keyboard kb = Keyboard.current;
            if (kb == null) return false;
            foreach (string raw in TokensForAction(action))
                if (ParseChord(raw, out Key key, out bool chordShift, out bool chordCtrl, out bool chordAlt)
                        && ChordModifiers(kb, chordShift, chordCtrl, chordAlt) && kb[key].wasPressedThisFrame) return true;
            return false;
        }

        /// <summary>
        /// Like DownAction, but true for every frame the key stays held.
        /// </summary>
        public bool HeldAction(string action)
        {
            if (BlocksBindingActions) return false;
            Keyboard kb = Keyboard.current;
            if (kb == null) return false;
            foreach (string raw in TokensForAction(action))
                if (ParseChord(raw, out Key key, out bool chordShift, out bool chordCtrl, out bool chordAlt)
                        && ChordModifiers(kb, chordShift, chordCtrl, chordAlt) && kb[key].isPressed) return true;
            return false;
        }

        /// <summary>
        /// Unlike MovementAxisFromBindings, this uses only tokens with no modifiers and does not
        /// check which modifiers are actually held.
        /// </summary>
        private Vector2 TurnAxisFromBindings()
        {
            // Direction actions answer plain presses only, without modifiers.
            bool Held(string action)
            {
                foreach (string raw in TokensForAction(action))
                    if (ParseChord(raw, out Key key, out bool shift, out bool ctrl, out bool alt)
                            && !shift && !ctrl && !alt && Keyboard.current[key].isPressed) return true;
                return false;
            }
            // The local Held function reads Keyboard.current, so this null check must come before
            // any call to it.
            if (BlocksBindingActions || Keyboard.current == null) return Vector2.zero;
            // Opposite keys cancel out. Holding a and d gives x = 0, and holding d and w gives (1,
            // 1).
            return new Vector2((Held("move_right") ? 1f : 0f) - (Held("move_left") ? 1f : 0f),
                (Held("move_forward") ? 1f : 0f) - (Held("move_back") ? 1f : 0f));
        }

        /// <summary>
        /// Movement axis from the bound direction keys, honouring each binding's
        /// modifiers.
        /// </summary>
        public Vector2 MovementAxisFromBindings()
        {
            // With exact modifier matching, Shift+W does not move forward unless Shift+W itself is
            // bound.
            if (BlocksBindingActions) return Vector2.zero;
            return new Vector2((HeldAction("move_right") ? 1f : 0f) - (HeldAction("move_left") ? 1f : 0f),
                (HeldAction("move_forward") ? 1f : 0f) - (HeldAction("move_back") ? 1f : 0f));
        }

        /// <summary>Binds a single key without modifiers to <paramref name="action"/>.</summary>
        private bool AssignBindingKey(string action, Key key)
        {
            EnsureBindingsLoaded();
            // The key name is lower-cased to match the stored format, so Key.F6 becomes "f6".
            return AssignBindingToken(action, key.ToString().ToLowerInvariant());
        }

        /// <summary>Stores a validated chord token, refusing invalid tokens and a chord another action already owns.</summary>
        private bool AssignBindingToken(string action, string token)
        {
            EnsureBindingsLoaded();
            // The whole token is compared, ignoring case, against every token of the other
            // actions. Any match refuses the binding.
            if (!KeyValid(token)) return false;
            for (int i = 0; i < savedBindings.actions.Length; i++)
            {
                if (savedBindings.actions[i] == action) continue;
                foreach (string raw in savedBindings.keys[i].Split(','))
                    if (raw.Trim().Equals(token, StringComparison.OrdinalIgnoreCase)) return false;
            }
            int slot = Array.IndexOf(savedBindings.actions, action);
            if (slot < 0) return false;
            // The new token replaces all of the action's alternatives. For example, "w,upArrow"
            // becomes just the new key.
            savedBindings.keys[slot] = token;
            SaveBindings();
            return true;
        }

        /// <summary>
        /// Each frame while a capture waits, uses the first key pressed as the new binding for
        /// bindingCaptureAction.
        /// </summary>
        public void TickBindingCapture()
        {
            if (bindingCaptureAction == null) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                // Enum values beyond the keyboard's key count are skipped, so kb[key] is never
                // indexed out of range.
                if (key == Key.None || (int)key > kb.allKeys.Count || !kb[key].wasPressedThisFrame) continue;
                // Escape ends the capture without changing anything.
                if (key == Key.Escape) { bindingCaptureAction = null; RefreshBindingRows(); return; }
                // A modifier pressed alone doesn't end the capture, so Ctrl can be held before the
                // main key is pressed.
                if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftMeta or Key.RightMeta) continue;
                // The chord is built in ctrl, alt, shift order. ParseChord accepts the modifiers
                // in any order.
                string chord = (kb.ctrlKey.isPressed ? "ctrl+" : "") + (kb.altKey.isPressed ? "alt+" : "")
                    + (kb.shiftKey.isPressed ? "shift+" : "") + key.ToString().ToLowerInvariant();
                // A chord held with a system (meta) key is refused, and the capture stays open.
                if (kb.leftMetaKey.isPressed || kb.rightMetaKey.isPressed) { if (bindingCaptureBanner) bindingCaptureBanner.text = "System shortcuts cannot be assigned."; return; }
                if (AssignBindingToken(bindingCaptureAction, chord))
                {
                    // The shortcuts are read after this in the frame; the press that bound the key must not also fire it.
                    bindingCaptureAction = null; suppressWorldUntil = Time.frameCount + 2;
                    RefreshBindingRows();
                    TickDesktopBindingLabels();
                    return;
                }
                // If AssignBindingToken refuses the chord, the capture stays open so another key
                // can be tried.
                if (bindingCaptureBanner) bindingCaptureBanner.text = "That shortcut is already assigned. Choose a different key or press Escape.";
                return;
            }
        }

        public void TickDesktopBindings()
        {
            // Capture runs before the labels update, so a new binding shows in the same frame.
            TickBindingCapture();
            TickDesktopBindingLabels();
        }

        public void TickDesktopBindingLabels()
        {
            // Key labels are shown only in desktop combat mode.
            if (!DesktopCombat) return;
            if (attackKeyLabel) attackKeyLabel.text = BindingLabel("attack");
            for (int i = 0; i < hotbarKeyLabels.Length; i++)
                if (hotbarKeyLabels[i]) hotbarKeyLabels[i].text = BindingLabel("spell" + (i + 1));
            if (chaseButton)
            {
                RefreshChaseControl();
                Text chaseLabel = chaseButton.GetComponentInChildren<Text>();
                // The chase button's text is cleared after RefreshChaseControl runs.
                if (chaseLabel) chaseLabel.text = "";
            }
            if (!mmoRoot) return;
            foreach (Transform child in mmoRoot)
            {
                // Menu buttons are matched by object name. Bag and Inventory both use the bag
                // action, and other names are left alone.
                string action = child.name == "Bag" || child.name == "Inventory" ? "bag" : child.name == "Skills" ? "skills" : child.name == "Journal" ? "journal" : child.name == "Social" ? "social" : child.name == "Chat" ? "chat" : null;
                if (action == null) continue;
                Text label = child.GetComponentInChildren<Text>();
                // Inventory is shown as "Bag", followed by its binding in brackets.
                if (label) label.text = (child.name == "Inventory" ? "Bag" : child.name) + "  [" + BindingLabel(action) + "]";
            }
        }

        private void BeginBindingCapture(string action)
        {
            // While this is set, BlocksBindingActions is true, so no bound action fires until the
            // capture ends.
            bindingCaptureAction = action;
            RefreshBindingRows();
        }
    }
}
