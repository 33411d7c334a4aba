/*
 * Builds pieces of the town HUD: procedural meshes for slot and panel frames, hotbar slots that
 * redraw labels, cooldown fill, art and border from state passed in on each call, and pointer
 * handlers that pass drags, drops, clicks and tooltips to a TownPrototype owner. Slots and drag
 * sources keep no ability data of their own. The owner pushes state in through Render and gets
 * slot events back. Two small helpers tie lifetimes to the kingdom view: one runs delegates late
 * each frame and on destroy, the other destroys meshes and materials registered with it.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using Quarador.Town;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Quarador.Town
{
    /// <summary>
    /// Slot frame drawn as four stacked rounded rectangles; TownHotbarSlot changes Border and calls
    /// SetVerticesDirty to rebuild it.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownHotbarFrame : MaskableGraphic
    {
        public Color Border = new Color(.208f, .263f, .310f), Surface = new Color(.078f, .110f, .140f);
        /// <summary>
        /// Adds a rounded rectangle as a triangle fan: a center vertex, then 9 arc points per
        /// corner (36 rim points), counterclockwise from the top-right corner. The last triangle
        /// wraps index 35 back to 0. The straight edges come from joining one corner's last point
        /// to the next corner's first.
        /// </summary>
        private void Shape(VertexHelper v, Rect r, float radius, Color tint)
        {
            int c = v.currentVertCount; v.AddVert(r.center, tint, Vector2.zero);
            for (int corner = 0; corner < 4; corner++) for (int i = 0; i <= 8; i++)
                {
                    // Corner k sweeps k*90 to k*90+90 degrees in 11.25-degree steps, e.g. corner 1
                    // spans 90 to 180, the top-left arc.
                    float a = (corner * 90 + i * 90 / 8f) * Mathf.Deg2Rad;
                    Vector2 cornerCenter = new Vector2(corner is 0 or 3 ? r.xMax - radius : r.xMin + radius, corner < 2 ? r.yMax - radius : r.yMin + radius);
                    v.AddVert(cornerCenter + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, tint, Vector2.zero);
                }
            for (int i = 0; i < 36; i++) v.AddTriangle(c, c + 1 + i, c + 1 + (i + 1) % 36);
        }
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear(); Rect r = rectTransform.rect;
            // Later layers paint over earlier ones: a translucent shadow reaching 2 past each side
            // and 3 below but not above, the border, the surface inset by 1, and a darker wash
            // inset by 3.
            Shape(v, new Rect(r.xMin - 2, r.yMin - 3, r.width + 4, r.height + 3), 7, new Color(0, 0, 0, .35f));
            Shape(v, r, 5, Border);
            Shape(v, new Rect(r.xMin + 1, r.yMin + 1, r.width - 2, r.height - 2), 4, Surface);
            Shape(v, new Rect(r.xMin + 3, r.yMin + 3, r.width - 6, r.height - 6), 3, new Color(.030f, .047f, .066f, .5f));
        }
    }
    public sealed class TownAbilityDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public TownPrototype Owner; public string Code; public int SourceSlot = -1;
        /// <summary>
        /// Only a left press starts a drag, but move and end are forwarded without a button check.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Owner.BeginAbilityDrag(Code, SourceSlot, e); }
        public void OnDrag(PointerEventData e) { Owner.MoveAbilityDrag(e); }
        public void OnEndDrag(PointerEventData e) { Owner.EndAbilityDrag(e); }
    }
    public sealed class TownHotbarSlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IDropHandler
    {
        public TownPrototype Owner; public TownHotbarFrame Frame; public TownAbilityIcon Icon; public Image Artwork, Cooldown; public Text Key, Cost, Timer, Indicator; public int Index = -1; public bool Hovered;
        bool first = true; float flashUntil; Color flashColor; float previousCooldown;
        /// <summary>
        /// Uses unscaled time, so the 0.15 s flash still plays when the time scale is zero.
        /// </summary>
        public void Flash(Color tint) { flashColor = tint; flashUntil = Time.unscaledTime + .15f; }
        /// <summary>
        /// Each property is compared before assignment, so repeated calls with unchanged state
        /// write nothing.
        /// </summary>
        public void Render(TownPrototype.TownAbility ability, string binding, float remaining, bool unavailable, bool lowMana, bool outOfRange, bool active, string artCode = null)
        {
            if (Key.text != binding) Key.text = binding;
            // Cost precedence: potion shows 1, rune shows R, then a mana share such as 25%, then a
            // flat resource cost, else blank.
            string cost = ability == null ? "" : ability.effect == "potion" ? "1" : ability.is_rune ? "R" : ability.mana_cost_percent > 0 ? ability.mana_cost_percent + "%" : ability.resource_cost > 0 ? ability.resource_cost.ToString() : "";
            if (Cost.text != cost) Cost.text = cost;
            // Whole seconds round up and anything under one second is blank: 2.3 reads 3, 0.7
            // reads nothing.
            string timer = remaining >= 1f ? Mathf.CeilToInt(remaining).ToString() : "";
            if (Timer.text != timer) Timer.text = timer;
            // Fill is the share of cooldown left, e.g. 3 of 6 seconds gives 0.5. The 0.1 floor
            // keeps a zero cooldown from dividing by zero, and with no ability the divisor is 1.
            float progress = Mathf.Clamp01(remaining / Mathf.Max(.1f, ability != null ? ability.cooldown_seconds : 1f));
            if (Cooldown.fillAmount != progress) Cooldown.fillAmount = progress;
            // Only one marker shows, by priority: low mana, out of range, unavailable, active.
            string state = lowMana ? "MP" : outOfRange ? "!" : unavailable ? "×" : active ? "•" : "";
            if (Indicator.text != state) Indicator.text = state;
            Indicator.color = lowMana ? new Color(.40f, .65f, 1f) : outOfRange ? new Color(1f, .43f, .40f) : new Color(.64f, .74f, .78f);
            // Spell art is looked up only for indexed slots, and a missing sprite hides the
            // artwork object.
            if (Index >= 0 && Artwork)
            {
                Sprite spell = TownSpellArt.Find(ability?.code);
                if (Artwork.sprite != spell) Artwork.sprite = spell;
                if (Artwork.gameObject.activeSelf != (spell != null)) Artwork.gameObject.SetActive(spell != null);
            }
            if (Icon)
            {
                string iconCode = artCode ?? ability?.code ?? ""; Icon.Code = iconCode;
                // The icon is a fallback, shown only when there is an ability and no artwork
                // sprite; artCode overrides the ability's code.
                Icon.gameObject.SetActive(ability != null && (!Artwork || !Artwork.sprite));
                float saturation = (lowMana || unavailable) ? 0.10f : 1f; if (Icon.Saturation != saturation) { Icon.Saturation = saturation; Icon.SetVerticesDirty(); }
                Color ic = unavailable ? new Color(.35f, .40f, .46f) : lowMana ? new Color(.60f, .64f, .72f) : Color.white;
                if (Icon.color != ic) Icon.color = ic;
            }
            if (Artwork)
            {
                Material spellMaterial = lowMana || unavailable ? Resources.Load<Material>("UI/MutedSpell") : null;
                // Treats a null material as the default graphic material, so the unmuted state is
                // not reassigned on every call.
                if (Artwork.material != (spellMaterial ? spellMaterial : Graphic.defaultGraphicMaterial)) Artwork.material = spellMaterial;
                Color spell = unavailable ? new Color(.35f, .40f, .46f) : lowMana ? new Color(.55f, .64f, .74f) : Color.white;
                if (Artwork.color != spell) Artwork.color = spell;
            }
            // Flashes only on the call where the cooldown goes from positive to done, never on the
            // first render.
            if (!first && previousCooldown > 0 && remaining <= 0) Flash(new Color(.59f, .75f, .81f));
            first = false; previousCooldown = remaining;
            Color border = Hovered ? new Color(.55f, .65f, .73f) : new Color(.208f, .263f, .310f);
            // While any ability drag is active, indexed slots show a teal drop-target border that
            // overrides hover.
            if (Owner.AbilityDragActive && Index >= 0) border = new Color(.35f, .66f, .60f);
            // The weight falls from 1 to 0 over 0.15 s; at 0.05 s in it is about 0.67, fading from
            // flashColor back to the normal border.
            if (Time.unscaledTime < flashUntil) border = Color.Lerp(border, flashColor, (flashUntil - Time.unscaledTime) / .15f);
            if (Frame.Border != border) { Frame.Border = border; Frame.SetVerticesDirty(); }
        }
        public void OnPointerEnter(PointerEventData e) { Hovered = true; Owner.ShowAbilityTooltip(Index, e.position); }
        public void OnPointerExit(PointerEventData e) { Hovered = false; Owner.HideAbilityTooltip(); }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right) Owner.OpenHotbarSlotMenu(Index);
        }
        /// <summary>
        /// Inventory drags onto an indexed slot become rune shortcuts, and other drops there place
        /// the dragged ability. A slot with negative Index rejects every drop.
        /// </summary>
        public void OnDrop(PointerEventData e)
        {
            InventoryDragSlot drag = e.pointerDrag ? e.pointerDrag.GetComponent<InventoryDragSlot>() : null;
            if (drag && Index >= 0) Owner.DropRuneShortcut(drag.Owner, Index);
            else if (Index >= 0) Owner.DropAbility(Index); else Owner.RejectAbilityDrop();
        }
    }
    /// <summary>
    /// Panel frame shaped as an octagon with 4-unit clipped corners: a dark fill plus three rings,
    /// the middle one brightening when highlighted.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownHudFrame : MaskableGraphic
    {
        public bool highlighted;
        /// <summary>
        /// Returns 8 outline points shrunk by inset, counterclockwise from the bottom edge's left
        /// end, measured from the local origin rather than rect.center.
        /// </summary>
        Vector2[] Contour(float inset)
        {
            float w = rectTransform.rect.width / 2 - inset, h = rectTransform.rect.height / 2 - inset, cut = 4f;
            return new[] { new Vector2(-w + cut, -h), new Vector2(w - cut, -h), new Vector2(w, -h + cut), new Vector2(w, h - cut),
                new Vector2(w - cut, h), new Vector2(-w + cut, h), new Vector2(-w, h - cut), new Vector2(-w, -h + cut) };
        }
        /// <summary>
        /// Fills the ring between two outlines with two triangles per side. Each point pair is
        /// shaded by the outer point's height; in a 40-high frame, y = -20 gives pure bottom and y
        /// = 20 pure top.
        /// </summary>
        void Band(VertexHelper vh, float outer, float inner, Color top, Color bottom)
        {
            Vector2[] outerPoints = Contour(outer), innerPoints = Contour(inner); int b = vh.currentVertCount;
            for (int k = 0; k < 8; k++)
            {
                Color c = Color.Lerp(bottom, top, outerPoints[k].y / rectTransform.rect.height + .5f);
                vh.AddVert(outerPoints[k], c, Vector2.zero); vh.AddVert(innerPoints[k], c, Vector2.zero);
            }
            for (int k = 0; k < 8; k++)
            {
                int n = (k + 1) % 8; vh.AddTriangle(b + k * 2, b + n * 2, b + k * 2 + 1); vh.AddTriangle(b + k * 2 + 1, b + n * 2, b + n * 2 + 1);
            }
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Vector2[] body = Contour(2.5f);
            // The fan indexes from vertex 0, which holds only because Clear has just emptied the
            // helper; 6 triangles cover the 8 points.
            for (int k = 0; k < 8; k++) vh.AddVert(body[k], new Color(.018f, .025f, .032f, .94f), Vector2.zero);
            for (int k = 1; k < 7; k++) vh.AddTriangle(0, k, k + 1);
            Color front = highlighted ? new Color(.78f, .66f, .38f) : new Color(.48f, .42f, .30f);
            // Rings run from the outside in: a dark rim, the lit front bevel, then an inner lip
            // that overlaps the edge of the body fill.
            Band(vh, 0, 1, new Color(.07f, .06f, .05f), Color.black);
            Band(vh, 1, 2.5f, front, new Color(.14f, .12f, .09f));
            Band(vh, 2.5f, 3.5f, new Color(0.06f, .08f, .10f), new Color(.22f, .19f, .13f));
        }
        public void Highlight(bool value) { highlighted = value; SetVerticesDirty(); }
    }
    public sealed class TownHotbarHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public TownHudFrame frame;
        public void OnPointerEnter(PointerEventData e) { if (frame) frame.Highlight(true); }
        public void OnPointerExit(PointerEventData e) { if (frame) frame.Highlight(false); }
    }
    public sealed class TownInterfaceHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        public TownPrototype Owner; public string Page; bool hovering; float showAt;
        /// <summary>
        /// The hover must last 0.45 s of unscaled time before the hint is requested.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { hovering = true; showAt = Time.unscaledTime + .45f; }
        public void OnPointerExit(PointerEventData e) { hovering = false; Owner?.HideInterfaceHint(); }
        public void OnPointerDown(PointerEventData e) { hovering = false; Owner?.HideInterfaceHint(); }
        /// <summary>
        /// Clearing hovering asks for the hint once per hover; leaving or pressing before the delay
        /// cancels it.
        /// </summary>
        void Update() { if (hovering && Time.unscaledTime >= showAt) { hovering = false; Owner.ShowInterfaceHint(Page, (RectTransform)transform); } }
        void OnDisable() { Owner?.HideInterfaceHint(); }
    }
    /// <summary>
    /// Order 100 runs this LateUpdate after components with lower order. Other code assigns Tick
    /// and Cleanup, and either may be null.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class TownKingdomDriver : MonoBehaviour
    {
        public Action Tick, Cleanup;
        void LateUpdate() { Tick?.Invoke(); }
        void OnDestroy() { Cleanup?.Invoke(); }
    }
    public sealed class TownKingdomMeshOwner : MonoBehaviour
    {
        public readonly System.Collections.Generic.List<Mesh> Meshes = new System.Collections.Generic.List<Mesh>();
        public readonly System.Collections.Generic.List<Material> Materials = new System.Collections.Generic.List<Material>();
        /// <summary>
        /// Destroys each registered mesh and material with this object, skipping entries that
        /// Unity's null check reports as already destroyed.
        /// </summary>
        void OnDestroy() { foreach (Mesh mesh in Meshes) if (mesh) Destroy(mesh); foreach (Material material in Materials) if (material) Destroy(material); }
    }
}
