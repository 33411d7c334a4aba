/*
 * Builds the desktop action bar as one weapon slot followed by a row of spell slots. It refreshes
 * the bar every tick from server state, and handles drag-and-drop reassignment of abilities and
 * rune shortcuts plus a hover tooltip. BuildModernSlots creates the layout and wires
 * ConfigureModernSlot's TownHotbarSlot nodes into parallel arrays (modernSlots, skillButtons,
 * abilityIcons and others) that TickModernHotbar reads by index. TickModernHotbar rebuilds first
 * whenever the visible slot count or HotbarOwner changes, so those arrays always match the visible
 * slots. The frame counters hotbarDragSuppress and suppressWorldUntil are pushed two frames ahead
 * after drags and menu opens, so a release does not also count as a click. Nameplate sizing and a
 * noise-deformed boulder mesh also live here.
 */
using System;
using ArMmo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        private void BuildModernSlots()
        {
            // Without a UI root or outside desktop combat mode the existing hotbar, if any, is
            // left untouched.
            if (!mmoRoot || !DesktopCombat) return;
            HideAbilityTooltip();
            // The weapon button is moved out to mmoRoot first because it may be a child of the old
            // hotbar that is about to be destroyed.
            action.transform.SetParent(mmoRoot, false);
            // Destroy is deferred to the end of the frame, so the old bar is deactivated first and
            // cannot render or take input meanwhile.
            if (modernHotbar) { modernHotbar.gameObject.SetActive(false); Destroy(modernHotbar.gameObject); }
            int visibleCount = VisibleSpellSlots;
            modernVisible = visibleCount;
            modernHotbarOwner = HotbarOwner;
            // Each of the visibleCount + 1 slots is 54 wide, with a 6 gap after the weapon slot
            // and between spell slots. For 8 spells: 9*54 + 8*6 = 534.
            float width = (visibleCount + 1) * 54f + visibleCount * 6f;
            modernHotbar = UIRect(mmoRoot, "Modern ability hotbar", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,36), new Vector2(width, 54));
            modernHotbar.localScale = Vector3.one * ModernHotbarScale;
            // The frame extends 5 units past each side and 4.5 below and above the 54-high bar,
            // giving width + 10 by 63.
            RectTransform frame = UIRect(modernHotbar, "Forged dashboard", Vector2.zero, Vector2.zero, new Vector2(-5,-4.5f), new Vector2(width + 10,63));
            frame.SetAsFirstSibling(); var stone = frame.gameObject.AddComponent<TownStoneFrame>(); stone.modern = stone.slim = true; stone.raycastTarget = false;
            // The half-width is multiplied by ModernHotbarScale because localScale shrinks or
            // grows the bar visually while width stays in unscaled units.
            float hotbarVisualHalf = width * ModernHotbarScale / 2f, vitalsDrop = 22f;
            float vitalsGap = 68f;
            // Health and mana bars are pushed 68 units beyond the bar's scaled edges, on the left
            // and the right.
            if (healthBar) healthBar.rectTransform.anchoredPosition = new Vector2(-(hotbarVisualHalf + vitalsGap), vitalsDrop);
            if (manaBar) manaBar.rectTransform.anchoredPosition = new Vector2(hotbarVisualHalf + vitalsGap, vitalsDrop);
            RectTransform weaponSlotRect = (RectTransform)action.transform; weaponSlotRect.SetParent(modernHotbar, false);
            // An x of 27 centres the 54-wide weapon slot in the first slot cell.
            weaponSlotRect.anchorMin = weaponSlotRect.anchorMax = new Vector2(0,.5f); weaponSlotRect.pivot = new Vector2(.5f,.5f); weaponSlotRect.anchoredPosition = new Vector2(27,0); weaponSlotRect.sizeDelta = new Vector2(54,54);
            // Children, old TownHotbarSlot components and Outlines left from an earlier build are
            // removed so rebuilding does not stack duplicate layers.
            foreach (Transform existing in weaponSlotRect) if (existing) { existing.gameObject.SetActive(false); Destroy(existing.gameObject); }
            foreach(var legacy in weaponSlotRect.GetComponents<TownHotbarSlot>()) Destroy(legacy);
            foreach(var outline in weaponSlotRect.GetComponents<Outline>()) Destroy(outline);
            // A click is ignored while Time.frameCount is still within hotbarDragSuppress, so
            // releasing a drag over the weapon slot does not fire an attack.
            Image attackImage = weaponSlotRect.GetComponent<Image>(); attackImage.color = Color.clear; action.transition = Selectable.Transition.None; action.onClick.RemoveAllListeners(); action.onClick.AddListener(() => { if (Time.frameCount > hotbarDragSuppress) { weaponSlot.Flash(new Color(.82f,.85f,.86f)); NetworkAction(); } });
            // Index -1 marks the weapon slot. RefreshAbilityTooltip and OpenHotbarSlotMenu treat
            // any negative index as the weapon or settings.
            weaponSlot = ConfigureModernSlot(weaponSlotRect, -1); attackCooldown = weaponSlot.Cooldown; attackFace = attackImage; attackKeyLabel = weaponSlot.Key;
            // Every entry up to MaxSpellSlots is cleared, so slots beyond the new visible count
            // hold null rather than destroyed objects.
            for (int i = 0; i < MaxSpellSlots; i++) { modernSlots[i] = null; skillButtons[i] = null; hotbarKeyLabels[i] = null; }
            // The loop variable is copied into captured so each click listener keeps its own
            // index.
            for (int index = 0; index < visibleCount; index++) { int captured = index;
                // The x of 87 is the 54-wide weapon cell plus a 6 gap plus half a slot. Each
                // further slot adds 54 + 6 = 60, so index 7 is centred at 507 and ends at 534.
                RectTransform slotRoot = UIRect(modernHotbar, "Ability slot " + (index + 1), new Vector2(0,.5f), new Vector2(.5f,.5f), new Vector2(87 + index * 60,0), new Vector2(54,54));
                Button spellButton = slotRoot.gameObject.AddComponent<Button>(); spellButton.transition = Selectable.Transition.None;
                TownHotbarSlot node = ConfigureModernSlot(slotRoot, index); modernSlots[index] = node; spellButton.targetGraphic = node.Frame;
                spellButton.onClick.AddListener(() => ClickHotbar(captured)); skillButtons[index] = spellButton;
                // Compatibility controllers address abilities' icon, cooldown, key, cost and timer conventions.
                abilityIcons[index] = node.Icon; skillCooldowns[index] = node.Cooldown; hotbarKeyLabels[index] = node.Key; skillBadges[index] = node.Cost; skillLabels[index] = node.Timer;
                // The drag component's Code is set each tick by TickModernHotbar, not here.
                TownAbilityDrag drag = slotRoot.gameObject.AddComponent<TownAbilityDrag>(); drag.Owner = this; drag.SourceSlot = index;
            }
            // The settings button is anchored at the bar's top-right corner with a bottom pivot,
            // so it sits just above the bar, 72 units in from the right.
            RectTransform gear = UIRect(modernHotbar, "Hotbar settings", new Vector2(1,1), new Vector2(1,0), new Vector2(-72,4), new Vector2(24,24)); var gearFrame = gear.gameObject.AddComponent<TownHotbarFrame>(); var gearButton = gear.gameObject.AddComponent<Button>(); gearButton.targetGraphic = gearFrame; gearButton.onClick.AddListener(() => OpenMmo("Hotbar settings"));
            Text gearIcon = UIText(gear, "⋯", 14); gearIcon.alignment = TextAnchor.MiddleCenter; gearIcon.rectTransform.offsetMin = gearIcon.rectTransform.offsetMax = Vector2.zero;
            LayoutChaseControl();
            // The hint label is created once and reused. Its parent frame is re-laid on every
            // build below.
            if (!attackHint) attackHint = UIText(UIRect(mmoRoot, "Weapon mode", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,12), new Vector2(320,18)), "", 11);
            RectTransform hintFrame = (RectTransform)attackHint.rectTransform.parent; hintFrame.anchorMin = hintFrame.anchorMax = new Vector2(.5f,0); hintFrame.pivot = new Vector2(.5f,0); hintFrame.anchoredPosition = new Vector2(0,10); hintFrame.sizeDelta = new Vector2(200,18); attackHint.fontSize = 9; attackHint.alignment = TextAnchor.MiddleCenter;
        }

        // A compact recreation of WoW's icon/barrel hierarchy. Cooldown sweep, artwork, indicator
        // and text live in child layers so a ready spell is not washed out and never changes size.
        private TownHotbarSlot ConfigureModernSlot(RectTransform root, int index)
        {
            // Child layers are added in drawing order. The surface is at the back, then the icon,
            // the equipped artwork, the cooldown sweep and the labels, so later layers draw over
            // earlier ones.
            TownHotbarSlot slot = root.gameObject.AddComponent<TownHotbarSlot>(); slot.Owner = this; slot.Index = index;
            RectTransform surfaceRect = UIRect(root, "Slot surface", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // The surface stretches over the whole slot and is the only raycast target among the
            // slot's image layers. BuildModernSlots uses it as the spell button's target graphic.
            surfaceRect.anchorMax = Vector2.one; surfaceRect.offsetMax = Vector2.zero; slot.Frame = surfaceRect.gameObject.AddComponent<TownHotbarFrame>(); slot.Frame.raycastTarget = true;
            RectTransform iconRect = UIRect(root, "Ability artwork", new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(46,46));
            slot.Icon = iconRect.gameObject.AddComponent<TownAbilityIcon>(); slot.Icon.raycastTarget = false;
            RectTransform artRect = UIRect(root, "Equipped artwork", new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(46,46));
            // The equipped-weapon image starts hidden. TickModernHotbar shows it only when an
            // artwork sprite is found.
            slot.Artwork = artRect.gameObject.AddComponent<Image>(); slot.Artwork.raycastTarget = false; slot.Artwork.preserveAspect = true; slot.Artwork.gameObject.SetActive(false);
            RectTransform radialRect = UIRect(root, "Radial recovery", new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(50,50));
            // The 50-unit sweep is slightly larger than the 46-unit art so it covers the art's
            // edges. It starts at fillAmount 0, which means no cooldown shade.
            slot.Cooldown = radialRect.gameObject.AddComponent<Image>(); slot.Cooldown.sprite = ActionDisc(); slot.Cooldown.color = new Color(.005f,.01f,.02f,.76f); slot.Cooldown.raycastTarget = false; slot.Cooldown.type = Image.Type.Filled; slot.Cooldown.fillMethod = Image.FillMethod.Radial360; slot.Cooldown.fillOrigin = 2; slot.Cooldown.fillClockwise = false; slot.Cooldown.fillAmount = 0;
            Text Label(string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, int font)
            {
                // The text is stretched to fill its own rect, so size and position come only from
                // the rect passed in.
                Text label = UIText(UIRect(root, name, anchor, pivot, pos, size), "", font); label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
                label.color = Color.white; label.gameObject.AddComponent<Shadow>().effectColor = new Color(0,0,0,.95f);
                return label;
            }
            // The key label shrinks from 9 down to 7 point to fit long bindings into 46 units.
            slot.Key = Label("Shortcut", new Vector2(0,1), new Vector2(0,1), new Vector2(4,-3), new Vector2(46,12), 9); slot.Key.alignment = TextAnchor.UpperLeft; slot.Key.resizeTextForBestFit = true; slot.Key.resizeTextMinSize = 7; slot.Key.resizeTextMaxSize = 9;
            slot.Cost = Label("Mana cost", new Vector2(1,0), new Vector2(1,0), new Vector2(-4,3), new Vector2(36,12), 10); slot.Cost.alignment = TextAnchor.LowerRight; slot.Cost.color = new Color(.69f,.82f,.95f);
            slot.Timer = Label("Cooldown seconds", new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, new Vector2(48,24), 18); slot.Timer.alignment = TextAnchor.MiddleCenter;
            slot.Indicator = Label("State", new Vector2(0,0), new Vector2(0,0), new Vector2(4,3), new Vector2(25,12), 9); slot.Indicator.alignment = TextAnchor.LowerLeft;
            return slot;
        }

        private void TickModernHotbar()
        {
            // Rebuilding here before any indexing keeps modernSlots and skillButtons filled for
            // every index below VisibleSpellSlots.
            if (modernVisible != VisibleSpellSlots || modernHotbarOwner != HotbarOwner) BuildModernSlots();
            if (!weaponSlot) return;
            // The bar is treated as offline when the network is not ready or health is not above
            // zero, including a NaN health.
            bool offline = !networkReady || !(PlayerHealth > 0);
            // The server's ready time is compared with an estimate of current server time: the
            // last snapshot time plus real seconds since it, in ms. With ready_at 10500, server
            // time 10000 and 0.2 s elapsed: (10500 - 10200) / 1000 = 0.3 s. Negative results clamp
            // to 0, and without ownState it is 0.
            TownAbility attack = EquippedAttack; float attackReady = ownState == null ? 0 : Mathf.Max(0,(float)((ownState.basic_ready_at_ms - (worldServerTime + (Time.realtimeSinceStartup - lastSnapshot) * 1000)) / 1000d));
            // Art is picked by the first match: arcane_bolt visual, fist skill, a main-hand code
            // containing "staff", sword, distance, and finally the inventory catalog icon. With no
            // main-hand item this yields null.
            string equipped = townProfile?.loadout?.equipment?.main_hand?.item_code; Sprite attackArt = attack?.attack_visual == "arcane_bolt" ? TownSpellArt.Find("staff_strike") : attack?.training_skill == "fist" ? TownSpellArt.Find("fist_strike") : equipped != null && equipped.Contains("staff") ? TownSpellArt.Find("staff_strike") : attack?.training_skill == "sword" ? TownSpellArt.Find("sword_strike") : attack?.training_skill == "distance" ? TownSpellArt.Find("aimed_shot") : string.IsNullOrEmpty(equipped) ? null : Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find(equipped);
            // The sprite is reassigned only on change, and a null sprite hides the artwork object.
            if (weaponSlot.Artwork.sprite != attackArt) { weaponSlot.Artwork.sprite = attackArt; weaponSlot.Artwork.gameObject.SetActive(attackArt); }
            weaponSlot.Render(attack, BindingLabel("attack"), attackReady, offline, false, HasCombatTarget && TargetOutsideWeaponRange, selected, attack?.attack_visual == "arcane_bolt" ? "staff_strike" : attack?.training_skill == "club" ? "staff_strike" : null);
            // While dead the weapon button stays clickable without a target, matching the RETURN
            // TO TOWN hint below.
            action.interactable = networkReady && (PlayerHealth <= 0 || HasCombatTarget);
            // Mana shortage and range only apply to non-rune abilities, and missing ownState
            // counts as 0 mana. Runes and potions with no stock are drawn as offline. An empty
            // slot stays clickable, while a bound one needs to be online with no cooldown left.
            for (int i = 0; i < VisibleSpellSlots; i++) { TownAbility ability = BoundAbility(i); float cooldown = ability == null ? 0 : AbilityCooldown(ability.code); bool short_ = ability != null && !ability.is_rune && (ownState?.mana ?? 0) < ability.resource_cost; bool range = ability != null && !ability.is_rune && HotbarOutOfRange(ability), noRune = ability != null && (ability.is_rune || ability.effect == "potion") && !(RuneCount(ability.code) > 0); modernSlots[i].Render(ability, BindingLabel("spell" + (i+1)), cooldown, offline || noRune, short_, range, false, null); skillButtons[i].interactable = ability == null || (!offline && cooldown <= 0); modernSlots[i].GetComponent<TownAbilityDrag>().Code = ability != null ? ability.code : null; }
            // The hint is chosen by priority: death, then no target, then the selected weapon
            // states (approaching, out of range, on), and otherwise a prompt with the attack
            // binding.
            attackHint.text = PlayerHealth <= 0 ? "RETURN TO TOWN" : !HasCombatTarget ? "NO TARGET" : selected ? (pursuing ? "APPROACHING" : TargetOutsideWeaponRange ? "OUT OF RANGE · MOVE CLOSER" : "WEAPON ATTACK ON") : BindingLabel("attack") + " · WEAPON ATTACK";
            // A tooltipSlot of -2 means hidden, so only the weapon (-1) or a spell slot triggers a
            // refresh.
            if (tooltipSlot >= -1 && abilityTooltip && abilityTooltip.gameObject.activeSelf) RefreshAbilityTooltip();
        }
        /// <summary>
        /// Range is not flagged for self-targeted, facing-line or self-area shapes, frost_nova,
        /// abilities neither damaging, interrupting nor enemy-targeted, or when there is no state
        /// or target. The range is range_m, else 6 for abilities with a resource cost, else
        /// BasicAttackRange, compared on the x/z plane.
        /// </summary>
        private bool HotbarOutOfRange(TownAbility ability) { if(ability.target_mode == "self" || ability.shape == "facing_line" || ability.shape == "self_area" || ability.code == "frost_nova" || !(ability.effect == "damage" || ability.effect == "interrupt" || ability.target_mode == "enemy") || ownState == null || !HasCombatTarget)return false; float range = ability.range_m > 0 ? ability.range_m : ability.resource_cost > 0 ? 6 : BasicAttackRange; return Vector2.Distance(new Vector2(ownState.x, ownState.z), CombatTargetPosition) > range; }
        /// <summary>
        /// Every visible slot bound to the code flashes, so an ability placed twice flashes twice.
        /// Null entries beyond the visible count are skipped.
        /// </summary>
        private void FlashAbility(string code) { foreach(TownHotbarSlot slot in modernSlots) if(slot && BoundAbility(slot.Index)?.code == code)slot.Flash(AbilityFlashTint(code)); }
        /// <summary>
        /// Checks run in order, so a code containing both "frost" and "fire" gets the frost tint.
        /// </summary>
        private static Color AbilityFlashTint(string code) { if(ElementalHuntingSpell(code)) return HuntingElementColor(code); if(code=="heal"||code=="light_heal"||code=="renew")return new Color(.63f,.94f,.59f); if(code.Contains("frost"))return new Color(.65f,.88f,1f); if(code.Contains("fire")||code.Contains("flame"))return new Color(1,.65f,.37f); return new Color(.82f,.86f,1); }
        /// <summary>
        /// Menus cannot open mid-drag. A negative index opens the settings menu, and otherwise the
        /// menu name is 1-based, so index 0 opens "Hotkey 1".
        /// </summary>
        public void OpenHotbarSlotMenu(int index) { if(AbilityDragActive)return; suppressWorldUntil = Time.frameCount + 2; if(index < 0) OpenMmo("Hotbar settings"); else OpenMmo("Hotkey " + (index + 1)); HideAbilityTooltip(); }
        public void BeginAbilityDrag(string code, int source, PointerEventData e)
        {
            // Only codes present in HotbarActions can be dragged, and the check runs before any
            // drag state changes.
            if (string.IsNullOrEmpty(code) || Array.Find(HotbarActions, a => a.code == code) == null) return;
            dragAbilityCode = code; dragAbilitySource = source; abilityDropAccepted = false; HideAbilityTooltip();
            // The ghost is 46 units, the same size as slot artwork, and is positioned in mmoRoot's
            // local space.
            abilityGhost = UIRect(mmoRoot, "Dragged ability", Vector2.zero, new Vector2(.5f,.5f), Vector2.zero, new Vector2(46,46));
            // Reuse the slot's artwork where one exists; the rest remain generated.
            Sprite ghostArt = TownSpellArt.Find(code); if(ghostArt){Image image = abilityGhost.gameObject.AddComponent<Image>(); image.sprite = ghostArt; image.color = new Color(1,1,1,.65f); image.raycastTarget = false;}
            else {TownAbilityIcon ghost = abilityGhost.gameObject.AddComponent<TownAbilityIcon>(); ghost.Code = code; ghost.color = new Color(1,1,1,.65f); ghost.raycastTarget = false;}
            // Raising the ghost to the last sibling draws it above the rest of the UI. Calling
            // MoveAbilityDrag immediately places it under the pointer on the first frame.
            abilityGhost.SetAsLastSibling(); MoveAbilityDrag(e); hotbarDragSuppress = Time.frameCount + 2; suppressWorldUntil = Time.frameCount + 2;
        }
        /// <summary>
        /// The suppression frames are renewed on every move, so they stay ahead for the whole drag.
        /// </summary>
        public void MoveAbilityDrag(PointerEventData e) { if(!abilityGhost)return; RectTransformUtility.ScreenPointToLocalPointInRectangle(mmoRoot,e.position,e.pressEventCamera ?? View,out Vector2 p); abilityGhost.anchoredPosition=p;hotbarDragSuppress=Time.frameCount+2;suppressWorldUntil=Time.frameCount+2; }
        /// <summary>
        /// The slot must be visible. BindDraggedRune assigns through the callback, and only a
        /// successful bind clears rune aiming and shows the confirmation.
        /// </summary>
        public bool DropRuneShortcut(InventoryView bag, int slot) { if(!bag || slot<0||slot>=VisibleSpellSlots)return false; bool ok = bag.BindDraggedRune(code=>AssignHotbar(slot,code)); if(ok){aimedRune=null;runeDragActive=false;HideRuneAim();modernSlots[slot]?.Flash(new Color(.53f,.86f,.72f));hotbarDragSuppress=suppressWorldUntil=Time.frameCount+2;ShowCastNotice("Supply shortcut assigned. Your item stays in the bag.",false);} return ok; }
        /// <summary>
        /// The target's old code is saved first, so dragging from another visible slot swaps the
        /// two bindings. Dragging slot 2 onto slot 5 writes slot 5's code back into slot 2, or null
        /// if slot 5 was empty. A negative source writes nothing back.
        /// </summary>
        public bool DropAbility(int slot) { if(!AbilityDragActive || slot<0 || slot>=VisibleSpellSlots)return false; string replaced=BoundAbility(slot)?.code; if(!AssignHotbar(slot,dragAbilityCode))return false; if(dragAbilitySource>=0&&dragAbilitySource!=slot)AssignHotbar(dragAbilitySource,replaced); abilityDropAccepted=true; modernSlots[slot]?.Flash(new Color(.53f,.86f,.72f)); return true; }
        /// <summary>
        /// A red flash on the weapon slot signals a drop that was refused.
        /// </summary>
        public void RejectAbilityDrop() { if(AbilityDragActive)weaponSlot?.Flash(new Color(.84f,.39f,.38f)); }
        public void EndAbilityDrag(PointerEventData e)
        {
            // abilityDropAccepted must be set by DropAbility before this runs. Otherwise the
            // kept-assignments notice appears.
            if (!AbilityDragActive) return;
            if (!abilityDropAccepted) ShowCastNotice("Drop onto an ability slot. Your assignments were kept.", false);
            if (abilityGhost) Destroy(abilityGhost.gameObject);
            // Resetting dragAbilitySource to -1 leaves no source slot for a later drop to write
            // back to.
            abilityGhost = null; dragAbilityCode = null; dragAbilitySource = -1; hotbarDragSuppress = Time.frameCount + 2; suppressWorldUntil = Time.frameCount + 2;
        }
        public void ShowAbilityTooltip(int slot, Vector2 screen)
        {
            // No tooltip is shown while dragging, and the slot is recorded before any lookup so
            // the refresh reads the right ability.
            if (AbilityDragActive) return; tooltipSlot = slot;
            if (!abilityTooltip)
            {
                // The tooltip is built once, on first use, and then reused.
                abilityTooltip = UIRect(mmoRoot, "Ability tooltip", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(232,100));
                TownHotbarFrame surface = abilityTooltip.gameObject.AddComponent<TownHotbarFrame>(); surface.raycastTarget = false; surface.Surface = new Color(.055f,.075f,.10f,.97f);
                // The CanvasGroup stops the tooltip from blocking raycasts, so it cannot steal
                // hover or drops from the slots beneath it.
                CanvasGroup group = abilityTooltip.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false; group.interactable = false;
                tooltipHeading = UIText(UIRect(abilityTooltip, "Heading", new Vector2(0,1), new Vector2(0,1), new Vector2(10,-7), new Vector2(212,22)), "", 13);
                tooltipHeading.fontStyle = FontStyle.Bold; tooltipHeading.raycastTarget = false; tooltipHeading.horizontalOverflow = HorizontalWrapMode.Overflow;
                tooltipBody = UIText(UIRect(abilityTooltip, "Details", new Vector2(0,1), new Vector2(0,1), new Vector2(10,-32), new Vector2(212,58)), "", 11);
                tooltipBody.alignment = TextAnchor.UpperLeft; tooltipBody.supportRichText = false; tooltipBody.raycastTarget = false;
            }
            abilityTooltip.gameObject.SetActive(true); abilityTooltip.SetAsLastSibling(); RefreshAbilityTooltip();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(mmoRoot, screen, View, out Vector2 local);
            Rect bounds = mmoRoot.rect;
            // The tooltip goes to the side opposite the pointer's half of mmoRoot: xMin + 10 on
            // the left, or xMax - 242 (232 width plus a 10 margin) on the right. It sits 10 above
            // yMin.
            abilityTooltip.anchoredPosition = new Vector2(local.x < bounds.center.x ? bounds.xMin + 10 : bounds.xMax - 242, bounds.yMin + 10);
        }
        /// <summary>
        /// -2 is the hidden marker that TickModernHotbar's tooltipSlot &gt;= -1 check excludes.
        /// </summary>
        public void HideAbilityTooltip() { tooltipSlot=-2; if(abilityTooltip) abilityTooltip.gameObject.SetActive(false); }
        private void RefreshAbilityTooltip()
        {
            // Any negative slot describes the equipped weapon attack.
            TownAbility ability = tooltipSlot < 0 ? EquippedAttack : BoundAbility(tooltipSlot);
            string heading = ability?.name?.ToUpperInvariant() ?? "EMPTY SLOT";
            float cooldown = ability == null ? 0 : AbilityCooldown(ability.code);
            // Self-targeted abilities with no range read "Self". Otherwise the range_m value is
            // used, else BasicAttackRange for basic_attack, else 6, formatted with "0.#", so 6
            // gives "6 tiles" and 2.5 gives "2.5 tiles".
            string reach = ability == null ? "" : ability.target_mode == "self" && ability.range_m <= 0 ? "Self" : (ability.range_m > 0 ? ability.range_m : ability.code == "basic_attack" ? BasicAttackRange : 6f).ToString("0.#") + " tiles";
            // Damage takes precedence over healing, then potions and runes. Anything else leaves
            // the effect empty.
            string effect = ability == null ? "" : ability.damage > 0 ? DamagePreview(ability) + " " + ability.damage_type + " damage" : ability.healing > 0 ? HealingPreview(ability) + " healing" : ability.effect == "potion" ? "1 potion" : ability.is_rune ? "1 rune" : "";
            // Runes and potions show "No mana" in place of a cost. The third line shows the
            // binding and the remaining cooldown, or "Ready".
            string body = ability == null ? "Drag a spell, rune or potion here.\nRight-click to assign a shortcut." :
                (ability.is_rune || ability.effect == "potion" ? "No mana" : ManaCostLabel(ability)) + " · " + ability.cooldown_seconds.ToString("0.#") + "s cooldown\n" + reach + (effect.Length > 0 ? " · " + effect : "") + "\n" + BindingLabel(tooltipSlot < 0 ? "attack" : "spell" + (tooltipSlot + 1)) + " · " + (cooldown > 0 ? cooldown.ToString("0.0") + "s remaining" : "Ready");
            if (tooltipHeading.text != heading) tooltipHeading.text = heading;
            if (tooltipBody.text != body) tooltipBody.text = body;
        }

        private void FitPlayerNameplate(Text label, RectTransform container)
        {
            // Overflow in both directions keeps long names from being clipped before the container
            // is sized to fit.
            label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = false; label.resizeTextForBestFit = false;
            // Insets apply only when the label is a separate child of the container.
            if (label.rectTransform != container) { label.rectTransform.offsetMin = new Vector2(3,1); label.rectTransform.offsetMax = new Vector2(-3,-1); }
            // The width is the text width rounded up plus 12, at least 24. A preferred width of
            // 57.3 gives 70, and 5 gives 24.
            container.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(24,Mathf.Ceil(label.preferredWidth)+12));
        }
        private void ModernBoulder(int x,int z)
        {
            // One boulder material is created lazily and shared by all boulders.
            if(!boulderMaterial) boulderMaterial = TownMaterial("Boulder", new Color(.72f,.75f,.72f), Vector2.one);
            GameObject o = Shape("Weathered fieldstone", PrimitiveType.Sphere, new Vector3(x,.31f,z), new Vector3(.96f,.78f,.88f), boulderMaterial, null);
            // The sphere mesh is copied so deforming it does not change the shared primitive mesh
            // used by other spheres.
            Mesh mesh = Instantiate(o.GetComponent<MeshFilter>().sharedMesh); mesh.name="Weathered fieldstone · " + x + ":" + z;
            Vector3[] v = mesh.vertices;
            // Noise is seeded by the tile's x and z, so the same tile always gets the same shape.
            // The first noise scales each vertex by about .9 to 1.12. A sine wobble shifts x, and
            // the second noise shifts y by up to about ±.0275, floored at -.395 so the base is
            // flattened.
            for(int i=0;i<v.Length;i++) { Vector3 p=v[i]; float a=Mathf.PerlinNoise(p.x*4+x*13,p.z*4+z*7),b=Mathf.PerlinNoise(p.y*7+x*9,p.x*5+z*17); p*=.9f+a*.22f; p.x+=Mathf.Sin(p.y*9)*.045f; p.y=Mathf.Max(-.395f,p.y+(b-.5f)*.055f); v[i]=p; }
            // Normals, tangents and bounds are recomputed after moving vertices. The mesh is kept
            // in architectureMeshes.
            mesh.vertices=v; mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); architectureMeshes.Add(mesh);
            // A yaw from VisualNoise gives each tile its own fixed rotation.
            o.GetComponent<MeshFilter>().sharedMesh=mesh; o.transform.localRotation=Quaternion.Euler(0,VisualNoise(x,z,0)*360,0);
        }
    }
}
