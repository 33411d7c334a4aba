/*
 * Loads the bundled world map for a server region and rebuilds the scene from it, then runs the
 * region's per-frame labels, minimap, interaction prompts, remote players and rune aiming.
 * ApplyRegion checks that the authored JSON matches the region's id and revision. It then tears
 * down the previous region's objects, visitors and labels, builds geometry by region kind, spawns
 * NPC service art into serviceArt, and redraws the minimap. TickRegionInteraction uses
 * regionLabels and regionLabelTargets, two lists that share indexes, and picks the nearest NPC or
 * portal prompt. Remote players live in the visitors dictionary from AddVisitor until
 * RemoveVisitor.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Canvas = UnityEngine.Canvas;
namespace Quarador.Town
{
	public sealed partial class TownPrototype : MonoBehaviour
{
	/// <summary>
	/// True while a rune is aimed, while a rune drag is active, or during the frame a rune was
	/// used, so callers can treat that click as taken.
	/// </summary>
	public bool RuneAimConsumesClick => aimedRune != null || runeDragActive || runeUseFrame == Time.frameCount;

	void ApplyRegion(TownRegion region)
	{
		// A null region is ignored. The same id with a different map_revision still rebuilds, so a
		// revision change alone is enough to reload.
		if (region == null || (region.id == currentRegion?.id && region.map_revision == currentRegion?.map_revision)) return;
		// The resource name drops every "-v1" from the id, so "quarador-main-v1" loads
		// "World/quarador-main".
		var worldAsset = Resources.Load<TextAsset>("World/" + region.id.Replace("-v1", ""));
		AuthoredWorld world = worldAsset ? JsonUtility.FromJson<AuthoredWorld>(worldAsset.text) : null;
		// This check runs before any state is cleared, so on a missing or mismatched map the
		// previous region stays built and only FailWorld runs.
		if (world == null || world.id != region.id || world.revision != region.map_revision) { FailWorld("World map has changed. Please update Quarador before entering."); return; }
		BeginFloorTransition(region);
		atlasWater.Clear(); atlasBridges.Clear();
		foreach (var p in world.water ?? Array.Empty<TownPoint>()) atlasWater.Add(new Vector2Int(p.x, p.z));
		foreach (var p in world.bridges ?? Array.Empty<TownPoint>()) atlasBridges.Add(new Vector2Int(p.x, p.z));
		// Roads and trails share authoredRoads, and floor tiles join them only on floors other
		// than 0.
		authoredRoads.Clear();
		foreach (var point in world.roads ?? Array.Empty<TownPoint>()) authoredRoads.Add(new Vector2Int(point.x, point.z));
		foreach (var point in world.trails ?? Array.Empty<TownPoint>()) authoredRoads.Add(new Vector2Int(point.x, point.z));
		if (region.floor != 0) foreach (var point in world.floors ?? Array.Empty<TownPoint>()) authoredRoads.Add(new Vector2Int(point.x, point.z));
		// Any floor other than 0 forces kind to "dungeon" on the passed region object. This
		// happens before the kind branches below. The int.MinValue goal is a sentinel so the next
		// move goal never equals the old one.
		StopFloorEffects(); ClearWorldObjects(); ClearKingdom(); if (region.floor != 0) region.kind = "dungeon"; route.Clear(); walking = false; heldDirection = Vector2Int.zero; lastMoveGoal = new Vector2Int(int.MinValue, int.MinValue); marker.gameObject.SetActive(false);
		// ??= keeps any temples, areas and safe zones the server sent and only falls back to the
		// authored map's lists.
		region.temples ??= world.temples;
		region.areas ??= world.areas;
		region.safe_zones ??= world.safe_zones;
		currentRegion = region;
		if (minimapTitle) minimapTitle.text = region.name + "  N ↑";
		// Resetting tick and event counters makes the next snapshot count as the first for this
		// region.
		lastTick = -1; firstSnapshot = true; lastEvent = 0;
		chosenMonsterId = chosenPlayerId = null; RefreshPartyMap(); ClearWorldMonsters(); ClearVisitors(); CloseMmo(); CloseMerchant();
		// Labels and their targets are cleared together because TickRegionInteraction indexes both
		// lists with the same i.
		foreach (var l in regionLabels) if (l) Destroy(l.gameObject); regionLabels.Clear(); regionLabelTargets.Clear();
		// Destroy is deferred to the end of the frame, so the old root is hidden first to drop it
		// from view at once.
		if (regionEnvironment) { regionEnvironment.gameObject.SetActive(false); Destroy(regionEnvironment.gameObject); }
		// The shared town scenery is shown only for quarador-main-v1 when its kind is "town" or
		// "open".
		townEnvironment.gameObject.SetActive(region.id == "quarador-main-v1" && (region.kind == "town" || region.kind == "open"));
		blocked.Clear();
		foreach (TownPoint point in region.blocked ?? Array.Empty<TownPoint>()) blocked.Add(new Vector2Int(point.x, point.z));
		BeveledCube();
		// Snapshot of architectureMeshes before building. Meshes not in it at the end were made
		// for this region and go to the new root's TownKingdomMeshOwner.
		var baseMeshes = new HashSet<Mesh>(architectureMeshes);
		regionEnvironment = new GameObject(region.name).transform; regionEnvironment.SetParent(transform, false);
		// environmentParent points at the new region root until it is reset to null at the end of
		// this method.
		environmentParent = regionEnvironment; townEnvironment.Find("Meadow").gameObject.SetActive(region.kind != "open");
		// Dungeons use the province floor when floor_theme is set, otherwise authored geometry on
		// a foundation cube one tile wider than the bounds. With x bounds -10..10, the cube is
		// centred at x 0 and is 21 wide.
		if (region.kind == "open") { BuildOpenLandscape(region); ConfigureKingdom(world, regionEnvironment); }
		else if (region.kind == "dungeon") { if (!string.IsNullOrEmpty(world.floor_theme)) BuildProvinceFloor(world); else BuildAuthoredGeometry(world); if (string.IsNullOrEmpty(world.floor_theme)) Shape("Crypt foundation", PrimitiveType.Cube, new Vector3((region.bounds.min_x + region.bounds.max_x) * .5f, -.13f, (region.bounds.min_z + region.bounds.max_z) * .5f), new Vector3(region.bounds.max_x - region.bounds.min_x + 1, .15f, region.bounds.max_z - region.bounds.min_z + 1), darkStone); }
		else if (region.kind != "town")
		{
			// Any kind other than town, open or dungeon builds here. Cave gets dark stone, and
			// every other kind gets the forest floor colour.
			Mat(region.kind == "cave" ? "Cave floor" : "Forest floor", region.kind == "cave" ? new Color(.18f, .17f, .16f) : new Color(.19f, .29f, .17f));
			TerrainGround("Ground", new Vector3(0, -.055f, 0), new Vector2(52, 52), region.kind == "cave");
			foreach (TownPoint point in region.blocked ?? Array.Empty<TownPoint>())
			{
				// On forest-style maps, blocked tiles on the ±12 edge get a tree only when x+z
				// divides by 3. (12,3) gives 15 and gets a tree; (12,4) gives 16 and stays empty.
				if (region.kind == "cave") Shape("Rock wall", PrimitiveType.Cube, new Vector3(point.x, .65f, point.z), new Vector3(.98f, 1.4f, .98f), stone);
				else if ((Mathf.Abs(point.x) != 12 && Mathf.Abs(point.z) != 12) || (point.x + point.z) % 3 == 0) Tree(point.x, point.z);
			}
			// A 2.6-wide trail of 23 tiles runs along x = 0 from z -11 to 11.
			for (int z = -11; z <= 11; z++) Shape("Worn trail", PrimitiveType.Cube, new Vector3(0, -.015f, z), new Vector3(2.6f, .03f, 1.02f), region.kind == "cave" ? stone : wood);
			// i takes ten values from -18 to 18, ringing the forest with trees at ±16 on all four
			// sides.
			if (region.kind == "forest") for (int i = -18; i <= 18; i += 4) { Tree(-16, i); Tree(16, i); Tree(i, -16); Tree(i, 16); }
			// The loop runs for i = -2 and 2 only, placing a pair of braziers flanking the dais.
			if (region.kind == "cave") { Shape("Chieftain dais", PrimitiveType.Cylinder, new Vector3(0, .08f, -7), new Vector3(4, .1f, 4), stone); for (int i = -2; i <= 2; i += 4) { Shape("Brazier", PrimitiveType.Cylinder, new Vector3(i, .55f, -8), new Vector3(.5f, .55f, .5f), wood); Shape("Embers", PrimitiveType.Sphere, new Vector3(i, 1.1f, -8), new Vector3(.45f, .6f, .45f), gold); } }
		}
		// The lighting calls below run in this order. Capital lighting applies only to realm
		// "avarren" at floor 0 or above, and province lighting only when floor_theme is set.
		BuildCrownwatchFloor(region.id, regionEnvironment);
		// Objects sent with the region take precedence over the map's own objects.
		BuildWorldObjects(region.objects ?? world.objects);
		SetFloorLighting(region.floor);
		if (world.realm == "avarren" && region.floor >= 0) ApplyCapitalLighting();
		if (!string.IsNullOrEmpty(world.floor_theme)) ApplyProvinceLighting(world);
		foreach (TownPortal portal in region.portals ?? Array.Empty<TownPortal>()) BuildStairVisual(portal, region.floor);
		serviceArt.Clear();
		// Depot NPCs become chest art and every other role becomes a clone of the player model.
		// Both are stored in serviceArt under the NPC id for click hit tests.
		foreach (TownNpc npc in region.npcs ?? Array.Empty<TownNpc>())
			if (npc.role == "depot")
			{
				var art = CreateWorldObjectArt("chest", "Depot chest", npc.x, npc.z);
				serviceArt[npc.id] = art;
				// Depots whose id starts with "dunmere-depot-" (ordinal compare) get no floating
				// label.
				if (!npc.id.StartsWith("dunmere-depot-", StringComparison.Ordinal)) AddRegionLabel(art, "Depot · Bank · Mail");
			}
			else
			{
				// The clone copies the player's current hierarchy, so equipment is stripped and
				// appearance reset. Healers get cleric cloth and every other role gets warrior
				// cloth.
				var c = Instantiate(player, regionEnvironment);
				c.name = npc.name;
				serviceArt[npc.id] = c;
				StripClonedEquipment(c);
				SetNpcAppearance(c);
				TintClassCloth(c, npc.role == "healer" ? "cleric" : "warrior");
				c.position = new Vector3(npc.x, 0, npc.z); c.rotation = Quaternion.Euler(0, 180, 0);
				// Rebind clears any animation state copied from the player, such as a death pose.
				var animator = c.GetComponentInChildren<Animator>(); if (animator) { animator.Rebind(); animator.SetBool("Dead", false); animator.SetFloat("Speed", 0); }
				AddRegionLabel(c, npc.name);
			}
		var ownership = regionEnvironment.gameObject.AddComponent<TownKingdomMeshOwner>();
		foreach (var mesh in architectureMeshes) if (mesh && !baseMeshes.Contains(mesh)) ownership.Meshes.Add(mesh);
		// The int.MinValue cell never equals a real centre, which forces TickWorldMinimap to
		// redraw right away.
		environmentParent = null; minimapFollowing = true; minimapCell = new Vector2Int(int.MinValue, int.MinValue); TickWorldMinimap();
		if (interactionButton) interactionButton.gameObject.SetActive(false);
	}
	/// <summary>
	/// The first area containing the player wins; with no match it falls back to the region name,
	/// then "Quarador".
	/// </summary>
	string WorldArea => Array.Find(currentRegion?.areas ?? Array.Empty<TownArea>(), a => player.position.x >= a.min_x && player.position.x <= a.max_x && player.position.z >= a.min_z && player.position.z <= a.max_z)?.name ?? currentRegion?.name ?? "Quarador";
	void BuildOpenLandscape(TownRegion region)
	{
		// The ground plane covers the region bounds plus 3 tiles in each axis, centred on the
		// bounds.
		TerrainGround("Shared world ground", new Vector3((region.bounds.min_x + region.bounds.max_x) * .5f, -.055f, (region.bounds.min_z + region.bounds.max_z) * .5f), new Vector2(region.bounds.max_x - region.bounds.min_x + 3, region.bounds.max_z - region.bounds.min_z + 3));
		// Trees, rocks and the entrance props are added only for quarador-main-v1, and trees and
		// rocks only where z < 25.
		if (region.id != "quarador-main-v1") return;
		foreach (TownPoint t in region.trees ?? Array.Empty<TownPoint>()) if (t.z < 25) Tree(t.x, t.z);
		foreach (TownPoint t in region.rocks ?? Array.Empty<TownPoint>()) if (t.z < 25) ModernBoulder(t.x, t.z);
		// side takes -1 and 1, mirroring pillars at x ±2.5 and braziers at x ±2.
		for (int side = -1; side <= 1; side += 2) { Shape("Hollow entrance pillar", PrimitiveType.Cube, new Vector3(side * 2.5f, 1.1f, -40), new Vector3(.8f, 2.2f, 1.2f), stone); Shape("Brazier", PrimitiveType.Cylinder, new Vector3(side * 2, .55f, -60), new Vector3(.5f, .55f, .5f), wood); Shape("Embers", PrimitiveType.Sphere, new Vector3(side * 2, 1.1f, -60), new Vector3(.45f, .6f, .45f), gold); }
		Shape("Chieftain dais", PrimitiveType.Cylinder, new Vector3(0, .06f, -59), new Vector3(4, .06f, 4), stone);
	}
	void TickWorldMinimap()
	{
		if (currentRegion == null || !townMap || !player) return;
		// The title shows the area name while following, and a browsing hint otherwise.
		minimapTitle.text = minimapFollowing ? WorldArea : "BROWSING · ◎ to recenter";
		Vector2Int center = MinimapCenter;
		// Pixels are only rewritten when the centre tile changes.
		if (center == minimapCell) return;
		minimapCell = center;
		for (int px = 0; px < 65; px++) for (int pz = 0; pz < 65; pz++)
		{
			// The 65×65 texture is centred on pixel 32, and each pixel step covers
			// MinimapRadius/32 tiles. With a radius of 16, pixel 0 maps to centre-16 and pixel 48
			// to centre+8.
			Vector2Int tile = center + new Vector2Int(Mathf.RoundToInt((px - 32) * MinimapRadius / 32f), Mathf.RoundToInt((pz - 32) * MinimapRadius / 32f));
			townMap.SetPixel(px, pz, IsExplored(currentRegion.id, currentRegion.floor, tile.x, tile.y) ? ExplorationTerrain(tile.x, tile.y) : TownAtlasPresentation.Fog);
		}
		// Apply uploads all SetPixel changes to the GPU in one go.
		townMap.Apply();
	}
	void AddRegionLabel(Transform target, string name)
	{
		// Labels are children of the safe area and start hidden. TickRegionInteraction shows and
		// positions them each frame.
		Text l = UIText(UIRect(safe, "World label", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(220, 30)), name, 13);
		l.alignment = TextAnchor.MiddleCenter;
		l.supportRichText = false;
		l.raycastTarget = false;
		l.gameObject.AddComponent<Shadow>();
		// Taking mmoRoot's sibling index places the label just before mmoRoot when they share a
		// parent, so it draws beneath that panel.
		l.transform.parent.SetSiblingIndex(mmoRoot.GetSiblingIndex());
		regionLabels.Add(l);
		regionLabelTargets.Add(target);
		l.transform.parent.gameObject.SetActive(false);
	}
	TownNpc TownServiceAt(Vector2 screen)
	{
		// Picks the closest enabled, active renderer whose axis-aligned bounds the ray hits. A
		// click near a model can match its box even off its mesh.
		Ray ray = View.ScreenPointToRay(screen);
		string clicked = null;
		float nearest = float.PositiveInfinity;
		foreach (var item in serviceArt)
			if (item.Value)
				foreach (Renderer r in item.Value.GetComponentsInChildren<Renderer>())
					if (r.enabled && r.gameObject.activeInHierarchy && r.bounds.IntersectRay(ray, out float d) && d >= 0 && d < nearest)
					{
						nearest = d;
						clicked = item.Key;
					}
		// Returns null when nothing was hit, since no NPC id matches a null key.
		return Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(), n => n.id == clicked);
	}
	void InteractTownService(TownNpc npc)
	{
		if (npc == null) return;
		if (npc.role == "depot") { OpenDepotService(npc); return; }
		string id = npc.id;
		// The id is captured, and after approaching the NPC must still exist in the current region
		// before its MMO panel opens.
		ApproachInteraction(new Vector2Int(npc.x, npc.z), () => currentRegion != null && Array.Exists(currentRegion.npcs ?? Array.Empty<TownNpc>(), n => n.id == id), () => OpenMmo("NPC: " + id));
	}
	bool SelectTownServiceAt(Vector2 screen)
	{
		TownNpc npc = TownServiceAt(screen);
		if (npc == null) return false;
		InteractTownService(npc);
		return true;
	}
	void OpenTownDepot() { OpenDepotService(FindLocalService("depot")); }
	void TickRegionInteraction()
	{
		if (currentRegion == null) return;
		TickCapitalGateway();
		for (int i = 0; i < regionLabels.Count; i++)
		{
			// A label shows only when no menu is open and its target is within 18 units of the
			// player.
			bool show = !menuVisible && Vector3.Distance(player.position, regionLabelTargets[i].position) < 18;
			regionLabels[i].transform.parent.gameObject.SetActive(show);
			if (show)
			{
				Vector3 screen = View.WorldToScreenPoint(regionLabelTargets[i].position + Vector3.up * 2f);
				// Overlay canvases need a null camera for this conversion, and other render modes
				// need View.
				RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, screen, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : View, out var point);
				((RectTransform)regionLabels[i].transform.parent).anchoredPosition = point;
			}
		}
		string prompt = null;
		// NPCs must be closer than 2 units. Portals run second and need under min(nearest, 1.6),
		// so they win only if closer than both. An NPC at 1.2 and a portal at 1.0 give the portal;
		// an NPC at 1.0 and a portal at 1.2 keep the NPC.
		float nearest = 2;
		TickWorldMinimap();
		if (networkReady && PlayerHealth > 0 && !menuVisible && !MerchantOpen)
		{
			foreach (TownNpc npc in currentRegion.npcs ?? Array.Empty<TownNpc>())
			{
				float distance = Vector2.Distance(new Vector2(player.position.x, player.position.z), new Vector2(npc.x, npc.z));
				if (distance < nearest) { nearest = distance; interactionId = npc.id; interactionPortal = false; prompt = npc.role == "depot" ? "Open Depot  [" + BindingLabel("interact") + "]" : "Talk · " + npc.name; }
			}
			foreach (TownPortal portal in currentRegion.portals ?? Array.Empty<TownPortal>())
			{
				float distance = Vector2.Distance(new Vector2(player.position.x, player.position.z), new Vector2(portal.x, portal.z));
				if (distance < Mathf.Min(nearest, 1.6f)) { nearest = distance; interactionId = portal.id; interactionPortal = true; prompt = portal.name + "  [" + BindingLabel("interact") + "]"; }
			}
		}
		if (interactionButton) interactionButton.gameObject.SetActive(false);
		// The interact key acts only when some prompt was found this frame and binding actions are
		// not blocked.
		if (prompt != null && !BlocksBindingActions && DownAction("interact")) UseRegionInteraction();
	}
	RemoteAvatar AddVisitor(string id)
	{
		// The remote player is a clone of the local player model under this transform, forced
		// active and stripped of gear.
		Transform clone = Instantiate(player, transform); clone.name = "Online adventurer"; clone.gameObject.SetActive(true); StripClonedEquipment(clone);
		RemoteAvatar avatar = new RemoteAvatar { root = clone, body = clone.Find("Animated body"), animator = clone.GetComponentInChildren<Animator>() };
		if (avatar.animator) { avatar.animator.Rebind(); avatar.animator.SetBool("Dead", false); avatar.animator.SetFloat("Speed", 0); }
		// Limbs are collected in child order. AnimateVisitor's swing signs and its attack arm at
		// index 1 depend on this order.
		foreach (Transform child in avatar.body) if (child.name == "Arm" || child.name == "Leg") avatar.limbs.Add(child);
		// A property block tints Coat and Sleeve renderers without creating new materials.
		var block = new MaterialPropertyBlock(); block.SetColor("_Color", new Color(.38f, .45f, .76f));
		foreach (Renderer r in clone.GetComponentsInChildren<Renderer>()) if (r.name == "Coat" || r.name == "Sleeve") r.SetPropertyBlock(block);
		// The label is a raycast target so TownPlayerInspectClick can receive clicks on it. The
		// health bar images below turn raycasts off.
		avatar.label = Label("Online player name", Vector2.zero, new Vector2(130, 18), 10); avatar.label.rectTransform.anchorMin = avatar.label.rectTransform.anchorMax = new Vector2(.5f, .5f); avatar.label.rectTransform.pivot = new Vector2(.5f, .5f); avatar.label.alignment = TextAnchor.MiddleCenter; avatar.label.transform.SetSiblingIndex(mmoRoot.GetSiblingIndex()); avatar.label.supportRichText = false; avatar.label.color = new Color(.78f, .87f, .77f); avatar.label.raycastTarget = true;
		var inspect = avatar.label.gameObject.AddComponent<TownPlayerInspectClick>();
		inspect.Owner = this; inspect.PlayerId = id;
		var shadow = avatar.label.gameObject.AddComponent<Shadow>(); shadow.effectDistance = new Vector2(1, -1); shadow.effectColor = new Color(0, 0, 0, .85f);
		// A 48×3 bar hangs under the nameplate, and its fill stretches to the bar so
		// AnimateVisitor can scale it through anchorMax.x.
		GameObject health = new GameObject("Remote health", typeof(RectTransform), typeof(Image)); health.transform.SetParent(avatar.label.transform, false); RectTransform healthRect = (RectTransform)health.transform; healthRect.anchorMin = healthRect.anchorMax = new Vector2(.5f, 0); healthRect.sizeDelta = new Vector2(48, 3); healthRect.anchoredPosition = new Vector2(0, -2); avatar.health = health.GetComponent<Image>(); avatar.health.color = new Color(.025f, .035f, .025f, .9f);
		GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image)); fill.transform.SetParent(health.transform, false); RectTransform fillRect = (RectTransform)fill.transform; fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one; fillRect.offsetMax = fillRect.offsetMin = Vector2.zero; avatar.healthFill = fill.GetComponent<Image>(); avatar.healthFill.color = new Color(.32f, .63f, .28f); avatar.health.raycastTarget = avatar.healthFill.raycastTarget = false;
		// Dictionary.Add throws if the id is already present.
		visitors.Add(id, avatar); return avatar;
	}
	void AnimateVisitor(RemoteAvatar avatar, bool snap = false)
	{
		// The smoothing factor 1-exp(-16·dt) is about 0.23 at 60 fps and holds the same speed at
		// other frame rates. Snap jumps straight to the target.
		avatar.root.position = snap ? avatar.position : Vector3.Lerp(avatar.root.position, avatar.position, 1 - Mathf.Exp(-16 * Time.unscaledDeltaTime));
		avatar.root.rotation = Quaternion.Slerp(avatar.root.rotation, Quaternion.Euler(0, avatar.facing, 0), 1 - Mathf.Exp(-14 * Time.unscaledDeltaTime));
		// A visitor that was dead and now has hp is rebound to leave the death state. wasDead
		// remembers the last frame's state.
		if (avatar.animator) { if (avatar.wasDead && avatar.hp > 0) avatar.animator.Rebind(); avatar.animator.SetBool("Dead", avatar.hp <= 0); avatar.animator.SetFloat("Speed", avatar.moving && avatar.hp > 0 ? 1 : 0); avatar.wasDead = avatar.hp <= 0; }
		// A dead visitor's body tips 75° onto its side.
		avatar.body.localRotation = Quaternion.Euler(0, 0, avatar.hp <= 0 ? 75 : 0);
		// Swing is ±26° at sin(13t). Limbs 0 and 3 move in phase and limbs 1 and 2 move opposite.
		for (int i = 0; i < avatar.limbs.Count; i++) avatar.limbs[i].localRotation = Quaternion.Euler(avatar.moving && avatar.hp > 0 ? Mathf.Sin(Time.unscaledTime * 13) * (i < 2 ? 1 : -1) * (i % 2 == 0 ? 1 : -1) * 26 : 0, 0, 0);
		// With attackUntil 0.4 s ahead, limb 1 swings from 0 to -80° at the midpoint and back to
		// 0.
		if (Time.time < avatar.attackUntil && avatar.hp > 0 && avatar.limbs.Count > 1) avatar.limbs[1].localRotation = Quaternion.Euler(-80 * Mathf.Sin((avatar.attackUntil - Time.time) / .4f * Mathf.PI), 0, 0);
		Vector2 point;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, View.WorldToScreenPoint(avatar.root.position + Vector3.up * 2), View, out point);
		avatar.label.rectTransform.anchoredPosition = point;
		avatar.label.text = avatar.name;
		FitPlayerNameplate(avatar.label, avatar.label.rectTransform);
		// maxHp is floored at 1 to avoid dividing by zero, and the result is clamped to 0..1. For
		// example, 30 of 120 hp gives a quarter-width fill.
		avatar.healthFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01((float)avatar.hp / Mathf.Max(1, avatar.maxHp)), 1);
	}
	void RemoveVisitor(string id)
	{
		if (!visitors.TryGetValue(id, out RemoteAvatar avatar)) return;
		// The health bar is a child of the label, so destroying the label removes it too.
		Destroy(avatar.root.gameObject); Destroy(avatar.label.gameObject); visitors.Remove(id);
	}
	/// <summary>
	/// Keys are copied first because RemoveVisitor changes the dictionary during the loop.
	/// </summary>
	void ClearVisitors() { foreach (string id in new List<string>(visitors.Keys)) RemoveVisitor(id); }
	bool RoutePlanning => networkReady && PlayerHealth > 0 && routePlanningIntent.Pending(ownState);
	string RoutePlanningNotice => "Planning route to " + ownState.route_goal_x + ", " + ownState.route_goal_z + "…";
	bool ReceiveRoutePlanningError(TownPacket packet) { return routePlanningIntent.Error(packet.code, packet.seq); }
	void RenderRoutePlanningMarker()
	{
		// While planning, the marker sits on the route goal. Otherwise it is hidden only once the
		// player stops moving.
		if (RoutePlanning) { marker.position = new Vector3(ownState.route_goal_x, .04f, ownState.route_goal_z); marker.gameObject.SetActive(true); }
		else if (!ownState.moving) marker.gameObject.SetActive(false);
	}
	/// <summary>
	/// Sums quantities across all carried stacks of the code, skipping locked and favourite stacks.
	/// </summary>
	int RuneCount(string code) { int count = 0; foreach (InventoryView.Item item in CarriedItems()) if (item.item_code == code && !item.locked && !item.favorite) count += item.quantity; return count; }
	void ArmRuneHotkey(TownAbility ability)
	{
		// Uses the first unlocked, non-favourite stack with quantity above zero. A missing stack
		// or a running cooldown shows a notice and leaves no rune aimed.
		InventoryView.Item item = Array.Find(CarriedItems(), i => i.item_code == ability.code && i.quantity > 0 && !i.locked && !i.favorite);
		if (item == null) { ShowCastNotice("No usable " + ability.name + " in your backpack.", true); return; }
		if (AbilityCooldown(ability.code) > 0f) { ShowCastNotice(ability.name + " is recharging.", true); return; }
		aimedRune = item;
		ShowCastNotice("Aim " + item.name + (item.item_code == "mending_rune" ? " · Click self/ally" : " · Click a tile") + " · Esc cancels", false);
		// World clicks are suppressed until two frames ahead, so the click or key that armed the
		// rune does not also act on the world.
		suppressWorldUntil = Time.frameCount + 2;
	}
}
}
