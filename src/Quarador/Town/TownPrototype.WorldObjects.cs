/*
 * Keeps the town's interactive world in step with server snapshots and turns pointer input into
 * actions on it. ApplyWorldObjects copies incoming state onto the matching worldObjects entries,
 * poses door, chest and lever art, and updates the blocked door tiles. It also builds or destroys
 * ground-item art so groundArt matches the latest items array. Right clicks go through
 * ReadWorldContextInput to HandleWorldRightClick, where holding shift opens a choice menu instead
 * of running the default action. Object actions first walk the player into range through
 * ApproachInteraction and only then send a request through AlphaAction. All menus share the single
 * worldContext panel, and each one sets suppressWorldUntil two frames ahead.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
    /// <summary>
    /// A null objects array skips the object pass. A null items array returns before ground items
    /// are touched, so groundItems and its art stay as they were. An incoming object whose id is
    /// absent from worldObjects still has its art posed; only its stored state is left out.
    /// </summary>
    void ApplyWorldObjects(TownWorldObject[] objects, TownGroundItem[] items)
    {
        if (objects != null)
            foreach (TownWorldObject object_ in objects)
            {
                TownWorldObject current = Array.Find(worldObjects, o => o.id == object_.id);
                if (current != null)
                {
                    current.open = object_.open;
                    current.opened = object_.opened;
                    current.locked = object_.locked;
                    current.activated = object_.activated;
                    current.used = object_.used;
                    current.available = object_.available;
                    current.state = object_.state;
                }
                // Objects with no art entry, or whose art has been destroyed (Unity's bool check),
                // skip the posing and tile blocking.
                if (!objectArt.TryGetValue(object_.id, out Transform art) || !art) continue;
                // Any of three signals counts as open. For example, state "open" with both bools
                // false still swings the leaf and unblocks the tile.
                bool open = object_.open || object_.opened || object_.state == "open";
                Transform leaf = art.Find("Door leaf");
                if (leaf)
                {
                    // A leaf with a TownCivicDoorMotion is handed the flag. Otherwise it is
                    // snapped to 85 degrees when open or 0 when closed.
                    var motion = leaf.GetComponent<TownCivicDoorMotion>();
                    if (motion) motion.Open = open;
                    else leaf.localRotation = Quaternion.Euler(0, open ? 85 : 0, 0);
                }
                Transform lid = art.Find("Chest lid");
                if (lid) lid.localRotation = Quaternion.Euler(open ? -65 : 0, 0, 0);
                Transform lever = art.Find("Lever handle");
                // The lever tilts to 35 when used, activated or open, and to -35 otherwise.
                if (lever) lever.localRotation = Quaternion.Euler(object_.used || object_.activated || open ? 35 : -35, 0, 0);
                if (object_.kind == "door")
                {
                    // Door tiles are keyed by integer x,z. Opening removes the tile from blocked
                    // and closing adds it back, so door passability follows each snapshot.
                    Vector2Int key = new(object_.x, object_.z);
                    if (open) blocked.Remove(key);
                    else blocked.Add(key);
                }
            }
        if (items == null) return;
        groundItems = items;
        // Gathers this snapshot's ids so the sweep at the end can drop art for items that are no
        // longer present.
        HashSet<string> liveItems = new();
        foreach (TownGroundItem item in items)
        {
            liveItems.Add(item.id);
            // Art is only built for new ids. An existing entry keeps the position and icon it was
            // created with.
            if (groundArt.TryGetValue(item.id, out Transform art) && art) continue;
            Transform root = new GameObject("Ground item · " + item.name).transform;
            // Parents under regionEnvironment when it exists, otherwise under this component. The
            // world position is set afterwards.
            root.SetParent(regionEnvironment ? regionEnvironment : transform, false);
            root.position = new Vector3(item.x, .12f, item.z);
            Shape("Dropped item", PrimitiveType.Cube, Vector3.zero, new Vector3(.38f, .1f, .38f), wood, root);
            SpriteRenderer icon = new GameObject("Item icon").AddComponent<SpriteRenderer>();
            icon.transform.SetParent(root, false);
            // If the catalog or the code is not found, the sprite stays null and the default .65
            // scale is kept.
            icon.sprite = Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find(item.item_code);
            icon.transform.localPosition = new Vector3(0, .18f, 0);
            // The icon copies the camera rotation once, at creation.
            icon.transform.rotation = View.transform.rotation;
            icon.transform.localScale = Vector3.one * .65f;
            if (icon.sprite)
            {
                // Scales the sprite to .55 world units tall. For example, a sprite 1.1 units high
                // gets a scale of .5. The .01 floor avoids dividing by zero height.
                float scale = .55f / Mathf.Max(.01f, icon.sprite.bounds.size.y);
                icon.transform.localScale = Vector3.one * scale;
            }
            groundArt[item.id] = root;
        }
        // The keys are copied first because removing dictionary entries while enumerating its keys
        // would throw.
        foreach (string id in new List<string>(groundArt.Keys))
            if (!liveItems.Contains(id))
            {
                if (groundArt[id]) Destroy(groundArt[id].gameObject);
                groundArt.Remove(id);
            }
    }

    /// <summary>
    /// Picks the nearest renderer bounds hit across both maps, and the winner clears the other id,
    /// so at most one out value is non-null. Bounds are axis-aligned boxes, so a hit can land in
    /// empty space around a mesh.
    /// </summary>
    bool HitObject(Vector2 screen, out string objectId, out string groundId)
    {
        objectId = groundId = null;
        float best = float.PositiveInfinity;
        Ray ray = View.ScreenPointToRay(screen);
        foreach (var pair in objectArt)
        {
            if (!pair.Value) continue;
            foreach (Renderer renderer in pair.Value.GetComponentsInChildren<Renderer>())
                if (renderer.bounds.IntersectRay(ray, out float distance) && distance >= 0 && distance < best)
                {
                    best = distance; objectId = pair.Key; groundId = null;
                }
        }
        // Ground items share best with objects, so an item must be strictly nearer than the
        // closest object hit to win. On equal distance the object keeps it.
        foreach (var pair in groundArt)
        {
            if (!pair.Value) continue;
            foreach (Renderer renderer in pair.Value.GetComponentsInChildren<Renderer>())
                if (renderer.bounds.IntersectRay(ray, out float distance) && distance >= 0 && distance < best)
                {
                    best = distance; groundId = pair.Key; objectId = null;
                }
        }
        return objectId != null || groundId != null;
    }

    /// <summary>
    /// Destroys the shared menu panel and forgets which object or ground item it was opened for.
    /// </summary>
    void CloseWorldContext()
    {
        if (worldContext) Destroy(worldContext.gameObject);
        worldContext = null;
        contextObject = contextGround = null;
    }

    /// <summary>
    /// Returns true when input was consumed this frame. Escape counts only while a menu is open.
    /// Right clicks over UI elements are left to the UI. Either shift key selects menu mode.
    /// </summary>
    bool ReadWorldContextInput()
    {
        if ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) && worldContext)
        {
            CloseWorldContext();
            suppressWorldUntil = Time.frameCount + 2;
            return true;
        }
        var mouse = Mouse.current;
        if (mouse == null || !mouse.rightButton.wasPressedThisFrame) return false;
        if (EventSystem.current?.IsPointerOverGameObject() ?? false) return false;
        Vector2 position = mouse.position.ReadValue();
        return HandleWorldRightClick(position, (Keyboard.current?.leftShiftKey.isPressed ?? false) || (Keyboard.current?.rightShiftKey.isPressed ?? false));
    }

    /// <summary>
    /// The order of checks sets priority: self, other players, town services, objects and ground
    /// items, monsters, corpses, then portals. For example, a click covering both the player and a
    /// portal opens outfits.
    /// </summary>
    bool HandleWorldRightClick(Vector2 screen, bool choices)
    {
        CloseWorldContext();
        suppressWorldUntil = Time.frameCount + 2;
        if (SelfAt(screen))
        {
            if (choices) OpenSelfContext(screen); else OpenOutfits();
            return true;
        }
        string otherId = PlayerAt(screen);
        if (otherId != null)
        {
            if (choices) OpenPlayerContext(otherId, screen); else InspectPlayer(otherId);
            return true;
        }
        TownNpc service = TownServiceAt(screen);
        if (service != null)
        {
            if (choices) ShowPointerChoices(service.name, screen,
                (service.role == "depot" ? "Open depot" : service.role == "merchant" ? "Trade" : "Talk", () => InteractTownService(service)),
                ("Look", () => ShowCastNotice(service.name, false)));
            else InteractTownService(service);
            return true;
        }
        if (HitObject(screen, out string hit, out string hitGround))
        {
            if (choices) ShowWorldContext(hit, hitGround, screen);
            else DefaultWorldObjectAction(hit, hitGround);
            return true;
        }
        // In menu mode, monsters offer Attack or Look, and corpses offer loot or Look. Without
        // shift, a monster is targeted directly, and corpses are handled by SelectCorpseAt.
        if (choices)
        {
            TownGoblinState monster = WorldMonsterAt(screen);
            if (monster != null)
            {
                ShowPointerChoices(monster.name, screen,
                    ("Attack", () => SelectCombatTarget(monster)),
                    ("Look", () => ShowCastNotice(monster.name + " · " + monster.hp + " / " + monster.max_hp + " HP", false)));
                return true;
            }
            string corpse = CorpseAt(screen);
            if (corpse != null)
            {
                ShowPointerChoices("Remains", screen,
                    ("Open loot", () => OpenRewardLoot(corpse)),
                    ("Look", () => ShowCastNotice("Fallen creature · open to see its remaining loot", false)));
                return true;
            }
        }
        else
        {
            TownGoblinState monster = WorldMonsterAt(screen);
            if (monster != null) { SelectCombatTarget(monster); return true; }
            if (SelectCorpseAt(screen)) return true;
        }
        TownPortal portal = PortalAt(screen);
        if (portal != null)
        {
            // The action walks to the portal tile with a predicate that holds only while the
            // portal is still listed in currentRegion. The final step sets interactionId and
            // interactionPortal before calling UseRegionInteraction.
            Action use = () => ApproachInteraction(new Vector2Int(portal.x, portal.z), () => currentRegion != null && Array.Exists(currentRegion.portals ?? Array.Empty<TownPortal>(), p => p.id == portal.id), () =>
            {
                interactionId = portal.id;
                interactionPortal = true;
                UseRegionInteraction();
            });
            if (choices) ShowPointerChoices(portal.name, screen, ("Use", use));
            else use();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Casts onto the ground plane at y=0 and returns the first portal within .6 on both x and z.
    /// For example, point (3.5, 0, 7.2) matches a portal at (3, 7), since its offsets are .5 and
    /// .2.
    /// </summary>
    TownPortal PortalAt(Vector2 screen)
    {
        Ray ray = View.ScreenPointToRay(screen);
        if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float distance)) return null;
        Vector3 point = ray.GetPoint(distance);
        return Array.Find(currentRegion?.portals ?? Array.Empty<TownPortal>(), p => Mathf.Abs(point.x - p.x) < .6f && Mathf.Abs(point.z - p.z) < .6f);
    }

    /// <summary>
    /// A matching ground item means picking up its whole quantity. Otherwise it is a plain use of
    /// objectId with quantity 1.
    /// </summary>
    void DefaultWorldObjectAction(string objectId, string groundId)
    {
        TownGroundItem groundItem = Array.Find(groundItems, i => i.id == groundId);
        WorldObjectAction(groundItem != null ? "pickup" : "use", objectId, groundItem != null ? groundItem.id : null, groundItem != null ? groundItem.quantity : 1);
    }

    bool SelectWorldObjectAt(Vector2 screen)
    {
        if (!HitObject(screen, out string hit, out string hitGround)) return false;
        DefaultWorldObjectAction(hit, hitGround);
        return true;
    }

    /// <summary>
    /// Height is 32 plus 30 per row, capped at 310 and at the safe area height minus 20. For
    /// example, 3 choices give 122, while 12 would give 392 and are capped to 310, leaving the rows
    /// to scroll. The panel's top-left pivot sits at the click, clamped so the 218-wide panel stays
    /// inside horizontally and its full height fits above the bottom edge.
    /// </summary>
    void ShowPointerChoices(string title, Vector2 screen, params (string label, Action action)[] choices)
    {
        CancelApproachInteraction();
        CloseWorldContext();
        float height = Mathf.Min(32 + choices.Length * 30, Mathf.Min(310f, safe.rect.height - 20));
        // Overlay canvases pass a null camera, as RectTransformUtility expects for that mode;
        // other modes use View.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, screen, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : View, out Vector2 local);
        worldContext = UIRect(safe, "Interaction choices", new Vector2(.5f, .5f), new Vector2(0, 1),
            new Vector2(Mathf.Clamp(local.x, safe.rect.xMin, safe.rect.xMax - 218f), Mathf.Clamp(local.y, safe.rect.yMin + height, safe.rect.yMax)),
            new Vector2(218, height));
        Plate(worldContext, Ink); Stone(worldContext, true);
        UIText(UIRect(worldContext, "Name", Vector2.up, Vector2.up, new Vector2(10, -4), new Vector2(198, 24)), title, 12).supportRichText = false;
        // The viewport fills the panel minus 5 px margins and the 30 px title strip, and
        // RectMask2D clips rows scrolled outside it.
        RectTransform viewport = UIRect(worldContext, "Choices", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(5, 5);
        viewport.offsetMax = new Vector2(-5, -30);
        viewport.gameObject.AddComponent<RectMask2D>();
        RectTransform content = UIRect(viewport, "Rows", Vector2.up, Vector2.up, Vector2.zero, new Vector2(208, choices.Length * 30));
        content.anchorMax = Vector2.one;
        content.sizeDelta = new Vector2(0, choices.Length * 30);
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        for (int i = 0; i < choices.Length; i++)
        {
            // Declared inside the loop, so each button's lambda captures its own choice.
            var choice = choices[i];
            // Closing first lets an action open a new menu of its own, such as Use With….
            UIButton(content, choice.label, Vector2.up, Vector2.up, new Vector2(1, -i * 30), new Vector2(206, 27), () => { CloseWorldContext(); choice.action(); });
        }
        worldContext.SetAsLastSibling();
        suppressWorldUntil = Time.frameCount + 2;
    }

    /// <summary>
    /// Offers only unlocked keys or tools with a quantity above zero. The id is copied so each
    /// lambda keeps its own item.
    /// </summary>
    void ShowUseWithChoices(string objectId, Vector2 screen)
    {
        List<(string label, Action action)> choices = new();
        foreach (InventoryView.Item item in CarriedItems())
            if (!item.locked && item.quantity > 0 && (item.kind == "tool" || item.kind == "key"))
            {
                string itemId = item.id;
                choices.Add(("Use " + item.name, () => WorldObjectAction("use_with", objectId, itemId)));
            }
        if (choices.Count == 0) ShowCastNotice("Carry a key or tool to use with this object.", false);
        else ShowPointerChoices("Use with", screen, choices.ToArray());
    }

    /// <summary>
    /// Look asks the server to describe an object, or shows a ground item's name and count locally.
    /// The third row is Pick up one when more than one item lies there, otherwise Use With… for an
    /// object. The context ids are stored after ShowPointerChoices because it calls
    /// CloseWorldContext, which clears them.
    /// </summary>
    void ShowWorldContext(string objectId, string groundId, Vector2 screen)
    {
        TownWorldObject obj = Array.Find(worldObjects, o => o.id == objectId);
        TownGroundItem item = Array.Find(groundItems, i => i.id == groundId);
        List<(string, Action)> choices = new()
        {
            ("Look", () => { if (obj != null) AlphaAction("object_look", JsonUtility.ToJson(new AlphaObjectId { object_id = obj.id })); else ShowCastNotice($"{item?.name} ×{item?.quantity}", false); }),
            (item != null ? "Pick up ×" + item.quantity : "Use", () => DefaultWorldObjectAction(objectId, groundId))
        };
        // When item is null, the lifted comparison is false, so it falls through to the object
        // branch.
        if (item?.quantity > 1) choices.Add(("Pick up one", () => WorldObjectAction("pickup", null, item.id, 1)));
        else if (obj != null) choices.Add(("Use With…", () => ShowUseWithChoices(obj.id, screen)));
        ShowPointerChoices(obj?.name ?? item?.name ?? "World", screen, choices.ToArray());
        contextObject = objectId;
        contextGround = groundId;
    }

    /// <summary>
    /// Pickup needs a known ground item, and other operations need a known object; anything else
    /// does nothing. Each existence predicate checks again by id once the player arrives.
    /// </summary>
    void WorldObjectAction(string operation, string target, string item = null, int quantity = 1)
    {
        TownWorldObject obj = Array.Find(worldObjects, o => o.id == target);
        TownGroundItem groundItem = Array.Find(groundItems, i => i.id == item);
        if (operation == "pickup")
        {
            if (groundItem == null) return;
            ApproachInteraction(new Vector2Int(groundItem.x, groundItem.z), () => Array.Exists(groundItems, i => i.id == item), () => SendWorldObjectAction(operation, target, item, quantity));
        }
        else if (obj != null)
            ApproachInteraction(new Vector2Int(obj.x, obj.z), () => Array.Exists(worldObjects, o => o.id == target), () => SendWorldObjectAction(operation, target, item, quantity));
    }

    void SendWorldObjectAction(string operation, string target, string item = null, int quantity = 1)
    {
        // Requests are dropped while the network is not ready or the player has no health.
        if (!networkReady || PlayerHealth <= 0) return;
        if (operation == "pickup") AlphaAction("ground_pickup", JsonUtility.ToJson(new AlphaPickup { ground_id = item, quantity = quantity }));
        else AlphaAction(operation == "use_with" ? "object_use_with" : "object_use",
            operation == "use_with" ? JsonUtility.ToJson(new AlphaObject { object_id = target, item_id = item }) : JsonUtility.ToJson(new AlphaObjectId { object_id = target }));
    }

    /// <summary>
    /// "Use With: " is 10 characters long, so Substring(10) yields the object id. This page lists
    /// every carried item without the tool or key filter, and it closes the menu after queuing the
    /// action.
    /// </summary>
    bool PopulateWorldObjectPage(string page)
    {
        if (!page.StartsWith("Use With: ")) return false;
        string id = page.Substring(10);
        TownWorldObject obj = Array.Find(worldObjects, o => o.id == id);
        Card(obj?.name ?? "World object", "Choose a carried key or tool. The server checks the item and your proximity.");
        foreach (InventoryView.Item item in CarriedItems())
        {
            string itemId = item.id;
            Setting("Use " + item.name, () => { WorldObjectAction("use_with", id, itemId); CloseMmo(); });
        }
        return true;
    }

    /// <summary>
    /// Empties both art maps and state arrays, so the next ApplyWorldObjects rebuilds ground art
    /// from nothing.
    /// </summary>
    void ClearWorldObjects()
    {
        CloseWorldContext();
        foreach (Transform art in objectArt.Values) if (art) Destroy(art.gameObject);
        objectArt.Clear();
        foreach (Transform art in groundArt.Values) if (art) Destroy(art.gameObject);
        groundArt.Clear();
        worldObjects = Array.Empty<TownWorldObject>();
        groundItems = Array.Empty<TownGroundItem>();
    }

    /// <summary>
    /// Built once and cached in actionDisc. Alpha is 63.5 minus the pixel's distance from the
    /// centre, clamped to 0–1, so pixels within 62.5 are opaque and the rim fades over one pixel.
    /// For example, a distance of 63 gives an alpha of .5.
    /// </summary>
    Sprite ActionDisc()
    {
        if (actionDisc) return actionDisc;
        actionTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Action disc", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(64, 64));
                pixels[y * 128 + x] = new Color(1, 1, 1, Mathf.Clamp01(63.5f - distance));
            }
        actionTexture.SetPixels(pixels);
        actionTexture.Apply();
        return actionDisc = Sprite.Create(actionTexture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100);
    }

    /// <summary>
    /// A round tint using the shared disc sprite. raycastTarget is off, so the disc never catches
    /// clicks meant for elements beneath it.
    /// </summary>
    Image Disc(Transform parent, string name, float size, Color color)
    {
        Image image = UIRect(parent, name, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size)).gameObject.AddComponent<Image>();
        image.sprite = ActionDisc(); image.color = color; image.raycastTarget = false;
        return image;
    }
    }
}
