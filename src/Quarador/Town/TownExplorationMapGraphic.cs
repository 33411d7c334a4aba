/*
 * Draws a pannable, zoomable exploration map as a UI mesh. The map shows fog or terrain tiles over
 * the host's exploration region, then landmark glyphs, a quest-lead box, an objective ring, area
 * names, the player, party figures and waypoints. OnPopulateMesh rebuilds the vertices and records
 * label plans and a status string, which LateUpdate copies into the Text objects once no graphics
 * rebuild is running. Drag and scroll change Center and Radius and mark the vertices dirty so the
 * mesh is redrawn. Clicks are mapped to cells: a right click toggles a waypoint through the
 * callback, and a left click asks the host to walk there.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quarador.Town {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownExplorationMapGraphic : MaskableGraphic, IPointerClickHandler, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    public TownPrototype Host;
    public int Floor;
    public string MapId;
    /// <summary>
    /// Half-width of the local view in cells, so the view spans Radius*2+1 cells; Zoom keeps it
    /// within 8..512.
    /// </summary>
    public int Radius = 32;
    /// <summary>
    /// Receives the clicked cell's x and z on a right click. While it is null, OnPointerClick
    /// returns early, so left-click walking is also disabled.
    /// </summary>
    public System.Action<int, int> ToggleWaypoint;
    public UnityEngine.UI.Text[] Labels;
    public UnityEngine.UI.Text Status;
    /// <summary>
    /// View centre in world x and z, with z stored in the vector's y. It is rounded to whole cells
    /// when the view bounds are built.
    /// </summary>
    public Vector2 Center;
    /// <summary>
    /// When set, the whole region is shown, dragging does nothing, and landmark labels and
    /// safe-area names are suppressed.
    /// </summary>
    public bool Overview;
    private int labelCount;
    /// <summary>
    /// Screen rectangles of the labels accepted so far, kept in step with labelPlans and used to
    /// reject overlapping labels.
    /// </summary>
    private readonly Rect[] labelRects = new Rect[TownAtlasPresentation.LabelBudget];
    private bool labelsPending;
    private string pendingStatus;
    private readonly LabelPlan[] labelPlans = new LabelPlan[TownAtlasPresentation.LabelBudget];
    private struct LabelPlan { public Vector2 point, size; public string text; public Color tint; public int fontSize; }
    /// <summary>
    /// Frame in which the last drag ended, so that a click arriving in that same frame is ignored.
    /// </summary>
    private int dragEndedFrame = -1;

    private void LateUpdate() {
        // While the canvas is rebuilding graphics, labelsPending stays set and the update is
        // retried on a later frame.
        if (!labelsPending || UnityEngine.UI.CanvasUpdateRegistry.IsRebuildingGraphics()) return;
        labelsPending = false;
        if (Labels != null) {
            for (int i = 0; i < Labels.Length; i++) {
                Text label = Labels[i];
                if (!label) continue;
                // Labels beyond labelCount are hidden. Each property is compared first, so
                // unchanged labels are not reassigned every frame.
                bool visible = i < labelCount;
                if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
                if (!visible) continue;
                var plan = labelPlans[i];
                if (label.rectTransform.anchoredPosition != plan.point) label.rectTransform.anchoredPosition = plan.point;
                if (label.rectTransform.sizeDelta != plan.size) label.rectTransform.sizeDelta = plan.size;
                if (label.text != plan.text) label.text = plan.text;
                if (label.color != plan.tint) label.color = plan.tint;
                if (label.fontSize != plan.fontSize) label.fontSize = plan.fontSize;
            }
        }
        if (Status && Status.text != pendingStatus) Status.text = pendingStatus;
    }

    /// <summary>
    /// Returns null without a host or region, and the region's own bounds in overview. Otherwise it
    /// returns a square window around the rounded centre, which may reach past the region. For
    /// example, Center (10.4, 3.6) with Radius 32 gives x -22..42 and z -28..36.
    /// </summary>
    private TownPrototype.TownBounds ViewBounds() {
        var b = Host?.ExplorationRegion?.bounds;
        if (b == null || Overview) return b;
        int x = Mathf.RoundToInt(Center.x), z = Mathf.RoundToInt(Center.y);
        return new TownPrototype.TownBounds { min_x = x - Radius, max_x = x + Radius, min_z = z - Radius, max_z = z + Radius };
    }

    /// <summary>
    /// Keeps only the centre inside the region; the window edges can still extend past it.
    /// </summary>
    private void ClampCenter() {
        var b = Host?.ExplorationRegion?.bounds;
        if (b == null) return;
        Center = new Vector2(Mathf.Clamp(Center.x, b.min_x, b.max_x), Mathf.Clamp(Center.y, b.min_z, b.max_z));
    }

    /// <summary>
    /// Moves the centre to the player when one exists, always leaves overview, then clamps.
    /// </summary>
    public void Recenter() {
        var player = Host?.ExplorationPlayer;
        if (player) Center = new Vector2(player.position.x, player.position.z);
        Overview = false;
        ClampCenter();
        SetVerticesDirty();
    }

    /// <summary>
    /// A positive direction enlarges Radius, which zooms out. Leaving overview starts from Radius
    /// 64 before scaling: direction 1 gives 96, and -1 gives round(42.67) = 43.
    /// </summary>
    public void Zoom(int direction) {
        if (Overview) {
            Recenter();
            Radius = 64;
        }
        float scale = direction > 0 ? 1.5f : 2f / 3f;
        Radius = Mathf.Clamp(Mathf.RoundToInt(Radius * scale), 8, 512);
        SetVerticesDirty();
    }

    /// <summary>
    /// Scrolling up passes -1, which shrinks Radius and zooms in.
    /// </summary>
    public void OnScroll(PointerEventData e) { Zoom(e.scrollDelta.y > 0f ? -1 : 1); }
    public void OnBeginDrag(PointerEventData e) { dragged = true; }
    public void OnDrag(PointerEventData e) {
        if (Overview) return;
        var bounds = ViewBounds();
        var rect = FittedMapRect(base.rectTransform.rect, bounds);
        var canvas = GetComponentInParent<Canvas>();
        // Without a parent Canvas, a scale factor of 1 is assumed.
        Center -= TownAtlasPresentation.Pan(e.delta, canvas ? canvas.scaleFactor : 1f, rect, bounds);
        ClampCenter();
        SetVerticesDirty();
    }
    private bool dragged;
    public void OnEndDrag(PointerEventData e) { dragged = false; dragEndedFrame = Time.frameCount; }

    protected override void OnPopulateMesh(VertexHelper vh) {
        // Labels and status are reset before the early return below, so a map with no host or
        // bounds hides every label and clears the status text.
        vh.Clear();
        labelCount = 0;
        labelsPending = true;
        pendingStatus = "";
        var bounds = ViewBounds();
        if (Host == null || bounds == null) return;
        Rect map = FittedMapRect(base.rectTransform.rect, bounds);

        // Spans count cells inclusively, so min 0 and max 10 gives 11.
        float spanX = Mathf.Max(1, bounds.max_x - bounds.min_x + 1);
        float spanZ = Mathf.Max(1, bounds.max_z - bounds.min_z + 1);

        // Cells are grouped so that each axis draws about TileAxisBudget tiles at most. With a
        // span of 129 and a budget of 64, tiles are 3 cells wide, giving 43 tiles.
        int tileX = Mathf.Max(1, Mathf.CeilToInt(spanX / TownAtlasPresentation.TileAxisBudget));
        int tileZ = Mathf.Max(1, Mathf.CeilToInt(spanZ / TownAtlasPresentation.TileAxisBudget));
        for (int z = bounds.min_z; z <= bounds.max_z; z += tileZ)
        for (int x = bounds.min_x; x <= bounds.max_x; x += tileX) {
            // The last tile on each axis is clipped to the bounds. A tile shows the terrain colour
            // of its middle cell only when the whole tile is explored; otherwise it shows fog.
            int endX = Mathf.Min(bounds.max_x, x + tileX - 1), endZ = Mathf.Min(bounds.max_z, z + tileZ - 1);
            int sampleX = x + (endX - x) / 2, sampleZ = z + (endZ - z) / 2;
            Color c = Host.IsAreaFullyExplored(MapId, Floor, x, z, endX, endZ)
                ? Host.ExplorationTerrain(sampleX, sampleZ) : TownAtlasPresentation.Fog;
            AddTile(vh, map, bounds, spanX, spanZ, x, z, endX, endZ, c);
        }
        foreach (var landmark in Host.ExplorationLandmarks()) {
            // Stops adding glyphs once the mesh is near 59000 vertices, allowing up to 40 vertices
            // per glyph.
            if (vh.currentVertCount + 40 > 59000) break;
            var colour = TownMapGuidance.MarkerColor(landmark.kind);
            if (landmark.x >= bounds.min_x && landmark.x <= bounds.max_x && landmark.z >= bounds.min_z
                && landmark.z <= bounds.max_z) {
                Vector2 location = TownAtlasPresentation.Point(map, bounds, landmark.x, landmark.z);
                TownAtlasPresentation.DrawGlyph(vh, location, landmark.kind, colour);
                // Names appear only in the local view at Radius 48 or less, and never for
                // discovery landmarks. Each name is placed 64 units right of its glyph.
                if (!Overview && Radius <= 48 && landmark.kind != "discovery")
                    MapLabel(map, location + new Vector2(64f, -2f), landmark.name, colour, 11, 128f, 30f);
            }
        }
        if (Host.ExplorationQuestLead(out var lead)) {
            var leadBounds = new TownPrototype.TownBounds { min_x = lead.min_x, max_x = lead.max_x, min_z = lead.min_z, max_z = lead.max_z };
            // The lead is drawn and labelled only when LeadRect yields a marker rectangle.
            if (TownAtlasPresentation.LeadRect(map, bounds, leadBounds, out var marker)) {
                TownAtlasPresentation.DrawLead(
                    vh, marker,
                    new Color(1f, 0.86f, 0.32f)
                );
                MapLabel(
                    map, marker.center, "QUEST LEAD\n" + lead.name,
                    new Color(1f, 0.92f, 0.61f), 12,
                    220f, 46f
                );
            }
        }
        if (Host.ExplorationFocus(out Vector2 focusCell, out string focusName)
            && focusCell.x >= bounds.min_x && focusCell.x <= bounds.max_x
            && focusCell.y >= bounds.min_z && focusCell.y <= bounds.max_z) {
            Vector2 focus = TownAtlasPresentation.Point(map, bounds, focusCell.x, focusCell.y);
            // The black ring is drawn under the slightly smaller gold one, giving it an outline.
            TownAtlasPresentation.Ring(vh, focus, Color.black, 25f);
            TownAtlasPresentation.Ring(vh, focus, new Color(1f, .87f, .35f), 21f);
            MapLabel(map, focus + new Vector2(0f, 27f), "OBJECTIVE · " + focusName, new Color(1f, .9f, .5f), 11, 128f, 30f);
        }
        // Each area is named at its centre cell, and only if that cell is explored. The loop stops
        // once the label budget is used.
        foreach (var area in Host.ExplorationRegion.areas ?? Array.Empty<TownPrototype.TownArea>()) {
            if (labelCount >= TownAtlasPresentation.LabelBudget) break;
            if (Overview && area.difficulty == "safe") continue;
            int labelX = (area.min_x + area.max_x) / 2;
            int labelZ = (area.min_z + area.max_z) / 2;
            if (labelX < bounds.min_x || labelX > bounds.max_x || labelZ < bounds.min_z || labelZ > bounds.max_z)
                continue;
            if (!Host.IsExplored(MapId, Floor, labelX, labelZ)) continue;
            MapLabel(
                map, TownAtlasPresentation.Point(map, bounds, labelX, labelZ), area.name,
                new Color(.9f, .91f, .82f), 11,
                128f, 30f
            );
        }
        // For example, Radius 32 reads "65 tiles across".
        string scope = Overview ? "WORLD OVERVIEW" : "LOCAL · " + (Radius * 2 + 1) + " tiles across";
        pendingStatus = scope + "   N ↑   •   Solid fog = unexplored";
        if (Host.ExplorationPlayer != null) {
            float playerX = Host.ExplorationPlayer.position.x;
            float playerZ = Host.ExplorationPlayer.position.z;
            AddMarker(vh, map, bounds, spanX, spanZ, playerX, playerZ, new Color(.3f, 1f, .85f), 6f);
        }
        foreach (var member in Host.PartyMapMembers(MapId)) {
            if (vh.currentVertCount + 48 > 60000) break;
            if (member.x < bounds.min_x || member.x > bounds.max_x || member.z < bounds.min_z || member.z > bounds.max_z) continue;
            // Adding .5 puts the figure at the cell centre, matching AddMarker.
            Vector2 location = new Vector2(map.xMin + (member.x + .5f - bounds.min_x) / spanX * map.width,
                                           map.yMin + (member.z + .5f - bounds.min_z) / spanZ * map.height);
            TownPartyFigure.Draw(vh, location, member.dead ? new Color(.55f, .6f, .62f) : new Color(.4f, .9f, 1f), 12f);
        }
        foreach (var waypoint in Host.WaypointsForMap(MapId, Floor)) {
            if (vh.currentVertCount + 4 > 60000) break;
            AddMarker(vh, map, bounds, spanX, spanZ, waypoint.x, waypoint.z, new Color(1f, .84f, .35f), 5f);
        }
    }

    /// <summary>
    /// Rejects a label that leaves the map rectangle or overlaps an earlier one, so earlier calls
    /// win. This makes the draw order in OnPopulateMesh the priority: landmarks, then quest lead,
    /// objective and area names. The width is capped at the map width minus 8.
    /// </summary>
    private void MapLabel(Rect map, Vector2 point, string text, Color tint, int size,
        float width = 128f, float height = 30f) {
        if (Labels == null || labelCount >= Labels.Length || labelCount >= labelPlans.Length || string.IsNullOrEmpty(text)) return;
        width = Mathf.Min(width, map.width - 8f);
        var area = new Rect(point.x - width / 2f, point.y - height / 2f, width, height);
        if (area.xMin < map.xMin || area.xMax > map.xMax || area.yMin < map.yMin || area.yMax > map.yMax)
            return;
        for (int i = 0; i < labelCount; i++) if (labelRects[i].Overlaps(area)) return;
        labelRects[labelCount] = area;
        labelPlans[labelCount++] = new LabelPlan {
            point = point, size = new Vector2(width, height),
            text = text, tint = tint, fontSize = size
        };
    }

    private static Rect FittedMapRect(Rect area, TownPrototype.TownBounds bounds) {
        return TownAtlasPresentation.Fit(area, bounds);
    }

    /// <summary>
    /// The range x..endX is inclusive, so the tile's right edge is endX+1. With min_x 0, spanX 10,
    /// x 2 and endX 4, the tile covers fractions 0.2 to 0.5 of the width.
    /// </summary>
    private static void AddTile(VertexHelper vh, Rect rect, TownPrototype.TownBounds bounds, float spanX, float spanZ,
        int x, int z, int endX, int endZ, Color color) {
        // Continuous coordinates keep panned edge cells geographically aligned with overlays.
        float leftFraction = (x - bounds.min_x) / spanX;
        float rightFraction = (endX + 1f - bounds.min_x) / spanX;
        float bottomFraction = (z - bounds.min_z) / spanZ;
        float topFraction = (endZ + 1f - bounds.min_z) / spanZ;
        var a = new Vector2(rect.xMin + leftFraction * rect.width,
            rect.yMin + bottomFraction * rect.height);
        var b = new Vector2(rect.xMin + rightFraction * rect.width,
            rect.yMin + topFraction * rect.height);
        int start = vh.currentVertCount;
        vh.AddVert(a, color, Vector2.zero);
        vh.AddVert(new Vector2(a.x, b.y), color, Vector2.zero);
        vh.AddVert(b, color, Vector2.zero);
        vh.AddVert(new Vector2(b.x, a.y), color, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }

    /// <summary>
    /// Draws a square with sides of size units, centred on the cell; positions outside the bounds
    /// draw nothing.
    /// </summary>
    private static void AddMarker(VertexHelper vh, Rect rect, TownPrototype.TownBounds bounds, float spanX, float spanZ, float x, float z,
        Color color, float size) {
        if (x < bounds.min_x || x > bounds.max_x || z < bounds.min_z || z > bounds.max_z) return;
        float nx = (x + .5f - bounds.min_x) / spanX, nz = (z + .5f - bounds.min_z) / spanZ;
        var c = new Vector2(rect.xMin + nx * rect.width, rect.yMin + nz * rect.height);
        var d = new Vector2(size * .5f, size * .5f);
        int s = vh.currentVertCount;
        vh.AddVert(c - d, color, Vector2.zero);
        vh.AddVert(c + new Vector2(-d.x, d.y), color, Vector2.zero);
        vh.AddVert(c + d, color, Vector2.zero);
        vh.AddVert(c + new Vector2(d.x, -d.y), color, Vector2.zero);
        vh.AddTriangle(s, s + 1, s + 2);
        vh.AddTriangle(s, s + 2, s + 3);
    }

    public void OnPointerClick(PointerEventData eventData) {
        // Ignores clicks during a drag or in the frame a drag ended, so panning never places a
        // waypoint.
        if (dragged || dragEndedFrame == Time.frameCount) return;
        var bounds = ViewBounds();
        if (Host == null || bounds == null || ToggleWaypoint == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(base.rectTransform,
                eventData.position, eventData.pressEventCamera, out Vector2 point)) return;
        // Fails for points outside the fitted map, and then nothing happens.
        if (!TownAtlasPresentation.Cell(FittedMapRect(base.rectTransform.rect, bounds), bounds, point, out Vector2Int cell)) return;
        int x = cell.x, z = cell.y;
        if (eventData.button == PointerEventData.InputButton.Right)
            ToggleWaypoint(x, z);
        else if (eventData.button == PointerEventData.InputButton.Left)
            Host.MapWalk(new Vector2Int(x, z));
        // Redraws so that waypoint or walk changes appear at once.
        SetVerticesDirty();
    }
}
}
