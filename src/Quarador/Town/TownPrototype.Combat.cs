/*
 * Runs a local combat trial against one spawned goblin, plus the chase toggle and the chat dock's
 * Enter key, caret and background opacity handling. BuildCombat creates the goblin, its ring and
 * label, the status text and the action button once. After that, each TickCombat call refreshes
 * those visuals and runs pursuit, the goblin's single-tile steps, and timed attack-then-impact
 * pairs for both sides. In network mode the action button, world clicks, target selection and
 * chase changes go through NetworkAction, NetworkAttack, SelectWorldMonsterAt and a combat_mode
 * command instead of the local simulation. Chase mode and chat opacity persist through
 * LocalPreferences. Pending impacts use a timestamp of -1 to mean that none is queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArMmo;
using Quarador.Local;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town {
/// <summary>
/// Combat is a replaceable playground encounter. Persistent traits belong in
/// the avatar view; this file owns only the transient world interaction.
/// </summary>
public sealed partial class TownPrototype : MonoBehaviour {
    /// <summary>
    /// The first part of the text follows chaseEnabled. The key hint is looked up through
    /// BindingLabel("chase") each time the property is read, so it reflects the current binding.
    /// </summary>
    public string ChaseTooltip => (chaseEnabled ? "Chase target" : "Stand your ground") + "  [" + BindingLabel("chase") + "]\nClick to toggle automatic pursuit";

    /// <summary>
    /// The caption is blanked so only the chase icon shows the state. The background is teal while
    /// chasing and near-black otherwise. SetVerticesDirty makes the icon graphic rebuild its mesh
    /// with the new Chasing flag.
    /// </summary>
    private void RefreshChaseControl()
    {
        if (!chaseButton)
            return;
        chaseButton.GetComponentInChildren<Text>().text = "";
        chaseButton.GetComponent<Image>().color = chaseEnabled
            ? new Color(0.16f, 0.24f, 0.22f, 0.98f)
            : new Color(0.045f, 0.065f, 0.075f, 0.98f);
        if (chaseIcon)
        {
            chaseIcon.Chasing = chaseEnabled;
            chaseIcon.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Cancels any pending busy-move retry. When ManualWalkDisablesChase is set, a player-issued
    /// move also switches chase off, so TickCombat's pursuit step does not redirect the walk
    /// afterwards.
    /// </summary>
    private void ManualMovementIntent()
    {
        CancelBusyMoveRetry();
        if (chaseEnabled && ManualWalkDisablesChase)
            SetChaseMode(false);
    }

    /// <summary>
    /// Stores the mode as 1 or 0 under "quarador.combat.chase" and saves at once. Online, the
    /// server is told through RequestChaseMode. Offline, disabling stops any pursuit and clears the
    /// route. Enabling does not start a pursuit by itself; that happens on the next SelectGoblin.
    /// </summary>
    private void SetChaseMode(bool enabled)
    {
        chaseEnabled = enabled;
        LocalPreferences.SetInt("quarador.combat.chase", chaseEnabled ? 1 : 0);
        LocalPreferences.Save();
        if (networkMode)
        {
            RequestChaseMode();
        }
        else if (!chaseEnabled)
        {
            pursuing = false;
            route.Clear();
        }
        RefreshChaseControl();
    }

    /// <summary>
    /// chaseModeSequence is read from commandSequence after SendWorld returns, so it holds whatever
    /// value SendWorld left there for this request.
    /// </summary>
    private void RequestChaseMode()
    {
        SendWorld(new TownCommand { type = "combat_mode", chase_enabled = chaseEnabled });
        chaseModeSequence = commandSequence;
    }

    /// <summary>
    /// suppressWorldUntil is stamped two frames ahead, the same stamp the chat options window sets
    /// through its callback.
    /// </summary>
    private void ToggleChase()
    {
        SetChaseMode(!chaseEnabled);
        RefreshChaseControl();
        suppressWorldUntil = Time.frameCount + 2;
    }

    /// <summary>
    /// Ignores null, dead or zero-HP creatures. Clears any chosen player so a single monster is the
    /// target, then copies its HP into GoblinHealth and binds its visual when one is known. The
    /// local selected and pursuing flags are reset because the attack itself goes through
    /// NetworkAttack.
    /// </summary>
    private void SelectCombatTarget(TownGoblinState creature)
    {
        if (creature == null || creature.dead || creature.hp <= 0)
            return;
        if (menuVisible && townPage == "Loot")
            // Comparing equipment is not a modal combat context. Selecting a
            // goblin should dismiss it so the player can immediately fight.
            CloseMmo();

        chosenPlayerId = null;
        chosenMonsterId = creature.id;
        monsterState = creature;
        GoblinHealth = creature.hp;
        if (worldMonsters.TryGetValue(creature.id, out var visual))
            BindMonster(visual);
        selected = pursuing = false;
        NetworkAttack();
    }

    /// <summary>
    /// Includes inactive buttons, but only those parented directly to the dock or to an object
    /// named "Compose". Each label gets a 12pt centered font with a 2px side and 1px top/bottom
    /// inset, and stone faces lose their corner studs.
    /// </summary>
    private void FormatChatHeaderButtons()
    {
        foreach (var button in chatDock.GetComponentsInChildren<Button>(true))
        {
            if (button.transform.parent != chatDock
                && button.transform.parent.name != "Compose")
                continue;
            var label = button.GetComponentInChildren<Text>();
            if (label)
            {
                label.fontSize = 12;
                label.alignment = TextAnchor.MiddleCenter;
                label.rectTransform.offsetMin = new Vector2(2, 1);
                label.rectTransform.offsetMax = new Vector2(-2, -1);
            }
            var face = button.GetComponentInChildren<TownStoneFrame>();
            if (face)
            {
                face.showCornerStuds = false;
                face.SetVerticesDirty();
            }
        }
    }

    /// <summary>
    /// Records the unscaled color of every Image and TownStoneFrame in the dock, inactive ones
    /// included, so ApplyChatOpacity always scales from these originals. For example, an original
    /// alpha of 0.9 at opacity 0.5 gives 0.45, and applying 0.5 again still gives 0.45 rather than
    /// 0.225.
    /// </summary>
    private void CaptureChatBackgrounds()
    {
        foreach (var g in chatDock.GetComponentsInChildren<Graphic>(true))
        {
            if (g is Image || g is TownStoneFrame)
                chatBackgrounds[g] = g.color;
        }
    }

    /// <summary>
    /// The preference defaults to 1 and is clamped to 0..1. Graphics destroyed since capture fail
    /// Unity's bool check and are skipped. Text is never captured, so only backgrounds fade.
    /// </summary>
    private void ApplyChatOpacity()
    {
        float opacity = Mathf.Clamp01(LocalPreferences.GetFloat(ChatOpacityPreference, 1f));
        foreach (var item in chatBackgrounds)
        {
            if (!item.Key)
                continue;
            var color = item.Value;
            color.a *= opacity;
            item.Key.color = color;
        }
        // Setting the value without notify keeps SetChatOpacity from being called back in a loop.
        // The percentage is rounded, so 0.456 shows as 46%.
        if (chatOpacitySlider)
            chatOpacitySlider.SetValueWithoutNotify(opacity);
        if (chatOpacityValue)
            chatOpacityValue.text = Mathf.RoundToInt(opacity * 100f) + "%";
    }

    /// <summary>
    /// The clamped value is written before ApplyChatOpacity reads it back, and the preferences are
    /// saved afterwards.
    /// </summary>
    private void SetChatOpacity(float value)
    {
        LocalPreferences.SetFloat(ChatOpacityPreference, Mathf.Clamp01(value));
        ApplyChatOpacity();
        LocalPreferences.Save();
    }

    /// <summary>
    /// The caret is remembered only while the field is focused. The pending caret coroutine is
    /// stopped so it cannot refocus a field that is about to be hidden. The options window is
    /// hidden along with the dock.
    /// </summary>
    private void MinimizeChatDock()
    {
        if (chatInput && chatInput.isFocused)
            chatSavedCaret = chatInput.caretPosition;
        if (chatCaretRoutine != null)
            StopCoroutine(chatCaretRoutine);
        chatCaretRoutine = null;
        BlurChat();
        if (chatDock)
            chatDock.gameObject.SetActive(false);
        if (chatOptions)
            chatOptions.gameObject.SetActive(false);
    }

    /// <summary>
    /// A saved caret below zero means none was kept, so the end of the text is used. Either value
    /// is clamped to the current text length: a saved position of 40 with 12 characters of text
    /// becomes 12.
    /// </summary>
    private void QueueChatCaret()
    {
        if (chatCaretRoutine != null)
            StopCoroutine(chatCaretRoutine);
        chatCaretRoutine = StartCoroutine(RestoreChatCaret(Mathf.Clamp(chatSavedCaret < 0 ? chatInput.text.Length : chatSavedCaret, 0, chatInput.text.Length)));
    }

    /// <summary>
    /// Waits one frame, then acts only if the dock is still active and the chat input is the
    /// selected object. After activation it waits a further frame and, if focused, sets the caret,
    /// anchor and focus to the same index, which collapses any selection. The handle is cleared on
    /// every exit path.
    /// </summary>
    private IEnumerator RestoreChatCaret(int position)
    {
        yield return null;
        if (chatDock && chatDock.gameObject.activeSelf
            && EventSystem.current?.currentSelectedGameObject == chatInput.gameObject)
        {
            chatInput.ActivateInputField();
            yield return null;
            if (chatInput.isFocused)
            {
                chatInput.caretPosition = position;
                chatInput.selectionAnchorPosition = position;
                chatInput.selectionFocusPosition = position;
            }
        }
        chatCaretRoutine = null;
    }

    /// <summary>
    /// Returns early when there is no keyboard, while a key binding is being captured, when Enter
    /// was already handled this frame, or when neither Enter key went down. While another UI field
    /// has focus, Enter is left to that field.
    /// </summary>
    private void ReadChatShortcut()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null || bindingCaptureAction != null
            || chatEnterHandledFrame == Time.frameCount
            || (!keyboard.enterKey.wasPressedThisFrame
                && !keyboard.numpadEnterKey.wasPressedThisFrame))
            return;
        if (TypingInUi &&
            EventSystem.current.currentSelectedGameObject
                != chatInput?.gameObject &&
            EventSystem.current.currentSelectedGameObject
                != chatHistoryInput?.gameObject)
            return;
        // When the dock is closed, the frame is stamped before opening it, so the same Enter press
        // is not also treated as a send by HandleChatEnter in this frame.
        if (chatDock && chatDock.gameObject.activeSelf && chatInput.isFocused)
            HandleChatEnter();
        else
        {
            chatEnterHandledFrame = Time.frameCount;
            OpenChatDock(true);
        }
    }

    /// <summary>
    /// The frame stamp turns a second call within the same frame into a no-op.
    /// </summary>
    private void HandleChatEnter()
    {
        if (chatEnterHandledFrame == Time.frameCount)
            return;
        chatEnterHandledFrame = Time.frameCount;

        // Enter dismisses an empty focused field, otherwise it uses the same
        // send path as the visible button.
        if (!chatInput || string.IsNullOrWhiteSpace(chatInput.text))
        {
            MinimizeChatDock();
            return;
        }
        SendChatDraft();
    }

    /// <summary>
    /// Later calls only flip visibility and bring the window to the front. The first call builds
    /// the window, which starts visible. Its default position is 20px right of the dock and the
    /// dock's height plus 24px above it, and its layout is kept under the
    /// "quarador.window.chat-options.v1" key.
    /// </summary>
    private void ToggleChatOptions()
    {
        if (chatOptions)
        {
            chatOptions.gameObject.SetActive(!chatOptions.gameObject.activeSelf);
            if (chatOptions.gameObject.activeSelf)
                chatOptions.SetAsLastSibling();
            return;
        }

        chatOptions = UIRect(safe, "Chat options window", Vector2.zero, Vector2.zero,
            Vector2.zero, new Vector2(290f, 160f));
        Plate(chatOptions, Ink);
        Stone(chatOptions, true);
        UIText(UIRect(chatOptions, "Title", Vector2.up, Vector2.up,
            new Vector2(12f, -8f), new Vector2(190f, 28f)), "CHAT OPTIONS", 14).fontStyle = FontStyle.Bold;
        UIButton(chatOptions, "×", Vector2.one, Vector2.one,
            new Vector2(-8f, -8f), new Vector2(28f, 26f), () => chatOptions.gameObject.SetActive(false));
        var optionsWindow = chatOptions.gameObject.AddComponent<TownDesktopWindow>();
        optionsWindow.Minimum = new Vector2(270f, 156f);
        optionsWindow.DefaultSize = new Vector2(300f, 164f);
        optionsWindow.DefaultPosition = chatDock.anchoredPosition
            + new Vector2(20f, chatDock.rect.height + 24f);
        optionsWindow.TitleDragHeight = 36f;
        optionsWindow.Initialize("quarador.window.chat-options.v1", () =>
            suppressWorldUntil = Time.frameCount + 2);

        UIText(UIRect(chatOptions, "Opacity title", Vector2.up, Vector2.up,
            new Vector2(14f, -52f), new Vector2(190f, 24f)), "Background opacity", 13);
        chatOpacityValue = UIText(UIRect(chatOptions, "Opacity value", Vector2.one, Vector2.one,
            new Vector2(-14f, -52f), new Vector2(48f, 24f)), "", 13);
        chatOpacityValue.alignment = TextAnchor.MiddleRight;
        chatOpacityValue.color = BattleTeal;
        // The track stretches horizontally with 18px insets on each side. The fill stretches
        // across the track, and the handle is a 12x21 rect anchored at the track's lower left,
        // which the Slider then moves.
        var track = ArMmo.InventoryWidgets.Rect(chatOptions, "Background opacity",
            Vector2.zero, Vector2.right, new Vector2(18f, 51f), new Vector2(-18f, 62f));
        track.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.14f, 0.18f);
        var fill = ArMmo.InventoryWidgets.Rect(track, "Fill", Vector2.zero, Vector2.one,
            Vector2.zero, Vector2.zero);
        fill.gameObject.AddComponent<Image>().color = BattleTeal;
        var sliderHandle = ArMmo.InventoryWidgets.Rect(track, "Handle",
            Vector2.zero, Vector2.zero, new Vector2(-6f, -5f), new Vector2(6f, 16f));
        var handleImage = sliderHandle.gameObject.AddComponent<Image>();
        handleImage.color = Paper;
        chatOpacitySlider = track.gameObject.AddComponent<Slider>();
        chatOpacitySlider.fillRect = fill;
        chatOpacitySlider.handleRect = sliderHandle;
        chatOpacitySlider.targetGraphic = handleImage;
        // The slider range 0..1 matches the clamp in SetChatOpacity. The closing ApplyChatOpacity
        // call sets the initial slider position and percentage text.
        chatOpacitySlider.minValue = 0f;
        chatOpacitySlider.maxValue = 1f;
        chatOpacitySlider.onValueChanged.AddListener(SetChatOpacity);
        UIText(UIRect(chatOptions, "Opacity hint", Vector2.zero, Vector2.zero,
            new Vector2(14f, 12f), new Vector2(260f, 26f)), "Text stays readable over the world.", 11).color = Muted;
        ApplyChatOpacity();
    }

    /// <summary>
    /// This is the offline selection flag only; network targets are tracked through
    /// chosenMonsterId.
    /// </summary>
    public bool Targeted => selected;
    /// <summary>
    /// This is the player's reach only. The goblin's own attack and approach checks always use the
    /// fixed 1.55.
    /// </summary>
    private float AttackRange => Ranged ? 4.2f : 1.55f;
    /// <summary>
    /// Offline play, or any class other than these three, counts as melee.
    /// </summary>
    private bool Ranged => OnlineSession.Active &&
        (OnlineSession.Character.@class == "mage" ||
         OnlineSession.Character.@class == "cleric" ||
         OnlineSession.Character.@class == "ranger");
    /// <summary>
    /// A living goblin blocks its current cell and, while mid-step, its destination cell too, so
    /// both tiles of a move stay reserved.
    /// </summary>
    private bool Occupied(Vector2Int cell) =>
        ActorOccupies(cell) || (goblin && GoblinHealth > 0
            && (cell == goblinCell || (goblinWalking && cell == goblinGoal)));
    /// <summary>
    /// A straight move needs only its target cell free. A diagonal move also needs at least one of
    /// the two orthogonal cells it passes between to be walkable and free. For example, (0,0) to
    /// (1,1) requires (1,0) or (0,1) to be open.
    /// </summary>
    private bool PlayerCanStep(Vector2Int from, Vector2Int to) {
        var move = to - from;
        // Creature occupancy is strict for adjacent and diagonal movement.
        if (!CanStep(from, to) || Occupied(to))
            return false;
        if (move.x == 0 || move.y == 0)
            return true;
        var horizontal = from + new Vector2Int(move.x, 0);
        var vertical = from + new Vector2Int(0, move.y);
        return (Walkable(horizontal) && !Occupied(horizontal)) || (Walkable(vertical) && !Occupied(vertical));
    }

    /// <summary>
    /// Throws without a prefab, since the spawned goblin is required. The status text is pinned
    /// top-right, and the 240x70 action button bottom-right. Offline, a click either recovers a
    /// dead player, stops an active auto-attack, or selects the goblin.
    /// </summary>
    private void BuildCombat() {
        if (!goblinPrefab)
            throw new InvalidOperationException("Town goblin reference missing");
        tint = new MaterialPropertyBlock();
        SpawnGoblin();

        // Keep this status above combat trial metrics. A separate lower-right
        // action replaces world clicking as the immediate way to start/stop.
        fightStatus = Label("Combat status", new Vector2(-24, -84), new Vector2(350, 72), 19);
        var statusRect = fightStatus.rectTransform;
        statusRect.anchorMin = statusRect.anchorMax = new Vector2(1, 1); fightStatus.rectTransform.pivot = new Vector2(1, 1);
        fightStatus.alignment = TextAnchor.UpperRight;
        var actionObject = new GameObject("Combat action",
            typeof(RectTransform), typeof(Image), typeof(Button));
        var actionRect = actionObject.GetComponent<RectTransform>();
        actionRect.SetParent(safe, false);
        actionRect.anchorMin = actionRect.anchorMax = new Vector2(1, 0);
        actionRect.pivot = new Vector2(1, 0);
        actionRect.anchoredPosition = new Vector2(-24, 28);
        actionRect.sizeDelta = new Vector2(240, 70);
        actionObject.GetComponent<Image>().color = new Color(0.05f, 0.2f, 0.21f, 0.95f);
        action = actionObject.GetComponent<Button>();
        var textObject = new GameObject("Caption", typeof(RectTransform), typeof(Text));
        textObject.transform.SetParent(actionRect, false);
        var textRect = textObject.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one;
        textRect.offsetMax = textRect.offsetMin = Vector2.zero;
        var buttonText = textObject.GetComponent<Text>();
        buttonText.font = BodyFont; buttonText.fontSize = 21; buttonText.alignment = TextAnchor.MiddleCenter;
        buttonText.color = new Color(.98f, .9f, .71f); buttonText.raycastTarget = false;
        action.onClick.AddListener(() => {
            if (networkMode)
                NetworkAction();
            else if (PlayerHealth <= 0)
                Recover();
            else if (selected) {
                selected = pursuing = false;
                route.Clear();
            }
            else SelectGoblin();
        });
    }

    /// <summary>
    /// Every spawn resets the goblin to cell (2,-1) with 84 HP. Its colliders are removed because
    /// hit testing is done by screen distance in SelectAt. Root motion is disabled so that only
    /// TickCombat moves the transform.
    /// </summary>
    private void SpawnGoblin() {
        goblinCell = new Vector2Int(2, -1); goblinGoal = goblinCell; goblinWalking = false; GoblinHealth = 84;
        goblin = Instantiate(goblinPrefab, transform).transform; goblin.name = "Town Goblin Scout";
        goblin.position = new Vector3(goblinCell.x, 0, goblinCell.y);
        foreach (var receivedCollider in goblin.GetComponentsInChildren<Collider>())
            Destroy(receivedCollider);
        goblinAnimator = goblin.GetComponentInChildren<Animator>();
        if (goblinAnimator) {
            goblinAnimator.applyRootMotion = false;
            goblinAnimator.SetBool("Dead", false);
            goblinAnimator.SetFloat("Speed", 0);
        }
        goblinRenderers = goblin.GetComponentsInChildren<Renderer>();
        goblin.position += Vector3.up * FitCreatureAtRest(goblin, 1.6f);

        // The ring uses 32 world-space points in a loop and is drawn with an emissive red
        // material. It stays hidden until TickCombat enables it for a selected, living goblin.
        var ringObject = new GameObject("Selected target"); ringObject.transform.SetParent(goblin, false);
        targetRing = ringObject.AddComponent<LineRenderer>(); targetRing.useWorldSpace = true; targetRing.loop = true;
        targetRing.positionCount = 32; targetRing.startWidth = targetRing.endWidth = 0.08f;
        var red = Mat("Enemy target red", new Color(0.9f, 0.025f, 0.035f));
        red.EnableKeyword("_EMISSION"); red.SetColor("_EmissionColor", new Color(0.65f, 0.01f, 0.015f));
        targetRing.sharedMaterial = red; targetRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        targetRing.receiveShadows = false; targetRing.enabled = false;

        // The label is parented to the safe area, not to the goblin, which is why the respawn code
        // destroys it separately.
        var nameObject = new GameObject("Goblin label", typeof(RectTransform), typeof(Text));
        nameObject.transform.SetParent(safe, false); enemyName = nameObject.GetComponent<Text>();
        enemyName.font = BodyFont; enemyName.fontSize = 17; enemyName.alignment = TextAnchor.MiddleCenter;
        enemyName.color = new Color(1f, .8f, .5f); enemyName.raycastTarget = false;
        enemyName.rectTransform.sizeDelta = new Vector2(230, 48); nameObject.AddComponent<Shadow>();
        engaged = selected = pursuing = false; enemyImpactAt = playerImpactAt = -1;
        // First swing/strike never occur immediately; both threats are telegraphed.
        playerAttackAt = enemyAttackAt = Time.time + 1;
    }

    /// <summary>
    /// Online, selection is handed to NetworkAttack. Offline, it does nothing while either side is
    /// dead; otherwise it sets engaged as well, which also starts the goblin's own chase and
    /// attacks.
    /// </summary>
    public void SelectGoblin() {
        if (networkMode) {
            NetworkAttack();
            return;
        }
        if (GoblinHealth <= 0 || PlayerHealth <= 0)
            return;
        selected = pursuing = engaged = true;
    }
    /// <summary>
    /// Tests the click against a point 0.8 above the goblin. A positive z means that point is in
    /// front of the camera. The hit radius is the larger of 38px and 6.5% of screen height, about
    /// 70px on a 1080px screen.
    /// </summary>
    private bool SelectAt(Vector2 screen) {
        if (networkMode)
            return SelectWorldMonsterAt(screen);
        if (!goblin || GoblinHealth <= 0)
            return false;
        var screenPoint = View.WorldToScreenPoint(goblin.position + Vector3.up * 0.8f);
        if (screenPoint.z > 0 && Vector2.Distance(screen, screenPoint) < Mathf.Max(38, Screen.height * 0.065f)) {
            SelectGoblin();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Samples as many points as the larger axis distance by rounding a lerp between the two cells,
    /// and each change of cell must pass CanStep. From (0,0) to (3,1) it checks (1,0), then (2,1),
    /// then (3,1). When both are in the same cell the loop never runs and the result is true.
    /// </summary>
    private bool ClearLine() {
        var from = Cell;
        var to = goblinCell;
        var steps = Mathf.Max(Mathf.Abs(to.x-from.x),Mathf.Abs(to.y-from.y));
        var current = from;
        // Every adjacent and diagonal step must be walkable.
        for (var s=1;s<=steps;s++) {
            var next = new Vector2Int(Mathf.RoundToInt(Mathf.Lerp(from.x,to.x,(float)s/steps)),Mathf.RoundToInt(Mathf.Lerp(from.y,to.y,(float)s/steps)));
            if (next!=current && !CanStep(current,next))
                return false;
            current=next;
        }
        return true;
    }

    /// <summary>
    /// Order matters here. Visuals come first, then the dead-goblin and dead-player early exits,
    /// disengage, goblin movement, player pursuit, goblin stepping, the player's swing and impact,
    /// the hit flash, and finally the goblin's attack.
    /// </summary>
    private void TickCombat() {
        if (!goblin)
            return;
        // The label sits 2 units above the goblin, converted into the safe area's local space.
        var goblinPoint = View.WorldToScreenPoint(goblin.position + Vector3.up * 2.0f);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(safe, goblinPoint, View, out var label);
        enemyName.rectTransform.anchoredPosition = label;
        enemyName.text = GoblinHealth > 0
            ? "GOBLIN SCOUT\n" + GoblinHealth + " / 84"
            : "GOBLIN DEFEATED";
        targetRing.enabled = selected && GoblinHealth > 0;
        // The step is pi/16, so 32 points span a full circle of radius 0.7 just above the ground.
        // The points are updated even while the ring is hidden.
        for (var i=0;i<32;i++) {
            var angle = i * Mathf.PI / 16;
            targetRing.SetPosition(i, new Vector3(goblin.position.x + Mathf.Cos(angle) * .7f,
                .06f, goblin.position.z + Mathf.Sin(angle) * .7f));
        }

        action.GetComponentInChildren<Text>().text = PlayerHealth <= 0 ? "RECOVER"
            : selected ? "AUTO · STOP" : "ATTACK";
        fightStatus.text = "HEALTH  " + PlayerHealth + " / 100\n"
            + (PlayerHealth <= 0 ? "Defeated — recover to retry"
             : GoblinHealth <= 0
                ? "Goblin returns in " + Mathf.CeilToInt(respawnAt - Time.time) + "s"
             : enemyImpactAt > 0 ? "Goblin winding up — step away!"
             : selected ? "Target selected · auto attack"
             : "Combat trial · no XP or loot");
        // A dead goblin loses its flash tint and respawns only after respawnAt, and only while the
        // player is alive. The early return skips all movement and attacks meanwhile.
        if (GoblinHealth <= 0) {
            foreach (var renderer in goblinRenderers) renderer.SetPropertyBlock(null);
            if (Time.time >= respawnAt && PlayerHealth > 0) {
                // The label is a sibling under the safe area, not a child of the
                // goblin, so both instances must be removed during replacement.
                Destroy(goblin.gameObject);
                Destroy(enemyName.gameObject);
                SpawnGoblin();
            }
            return;
        }
        if (PlayerHealth <= 0)
            return;

        // Distance is measured on the ground plane only, ignoring height.
        var distance = Vector2.Distance(new Vector2(player.position.x, player.position.z),
            new Vector2(goblin.position.x, goblin.position.z));
        var clear = ClearLine();
        // Moving more than 8 units away drops the fight and cancels any queued impacts on both
        // sides.
        if (engaged && distance > 8) {
            engaged = selected = pursuing = false;
            enemyImpactAt = playerImpactAt = -1;
        }
        // The goblin moves at 2.4 units per second and commits to its new cell only when it is
        // within 0.001 of it.
        if (goblinWalking) {
            var scoutTarget = new Vector3(goblinGoal.x, goblin.position.y, goblinGoal.y);
            goblin.position = Vector3.MoveTowards(goblin.position, scoutTarget, 2.4f * Time.deltaTime);
            if (Vector3.Distance(goblin.position, scoutTarget) < .001f) {
                goblinCell = goblinGoal;
                goblinWalking=false;
            }
        }
        goblinAnimator?.SetFloat("Speed", goblinWalking ? 1f : 0f);

        // Chase remembers the target but must not steal ordinary movement.
        if (chaseEnabled && pursuing && !Moving && distance > AttackRange) {
            // Walks toward the first free neighbor of the goblin, in the order of directions,
            // whose GoTo succeeds. It runs only while chase is on, the player is idle and out of
            // range.
            foreach (var offset in directions) {
                var next = goblinCell + offset; if (Walkable(next) && !Occupied(next) && GoTo(next)) break;
            }
        }
        // The goblin only steps when it is not winding up and is beyond its 1.55 reach. route[0]
        // is taken as its next tile, and it will not step onto the player's current cell or the
        // cell the player is walking to.
        if (engaged && !goblinWalking && enemyImpactAt<0f && distance > 1.55f) {
            var route = FindRoute(goblinCell,Cell,false);
            if (route!=null && route.Count>1) {
                var next=route[0];
                var playerDestination = walking ? new Vector2Int(Mathf.RoundToInt(destination.x),Mathf.RoundToInt(destination.z)) : Cell;
                // Step-only AI: pursue when the player is not on the goblin's
                // next tile.
                if (next!=Cell && next!=playerDestination) {
                    goblinGoal=next;
                    goblinWalking=true;
                    goblin.rotation=Quaternion.LookRotation(new Vector3(next.x-goblinCell.x,0,next.y-goblinCell.y));
                }
            }
        }

        // Starting a swing ends pursuit. The next swing can come 1.1s later, the hit lands after
        // 0.25s, and the arm animation lasts 0.4s.
        if (selected && !Moving && distance <= AttackRange && clear && Time.time>=playerAttackAt && playerImpactAt<0f) {
            pursuing = false;
            player.rotation=Quaternion.LookRotation(new Vector3(goblin.position.x-player.position.x,0,goblin.position.z-player.position.z));
            playerAttackAt=Time.time+1.1f;
            playerImpactAt=Time.time+0.25f;
            playerSwingUntil=Time.time+0.4f;
        }
        // The arm angle is -80 times a sine over the 0.4s swing. It is 0 at the start and end and
        // reaches -80 degrees at 0.2s remaining.
        if (Time.time<playerSwingUntil) limbs[1].localRotation=Quaternion.Euler(-80*Mathf.Sin((playerSwingUntil-Time.time)/0.4f*Mathf.PI),0,0);
        if (playerImpactAt>0 && Time.time>=playerImpactAt) {
            playerImpactAt=-1;
            // Re-evaluate at impact so moving away produces an honest miss.
            if (selected && distance<=AttackRange && clear) {
                // Each hit does 14 damage, so the 84 HP goblin falls on the sixth hit. A kill
                // clears every combat flag and schedules a respawn 15s later.
                GoblinHealth=Mathf.Max(0,GoblinHealth-14);
                flashUntil=Time.time+.12f;
                StartCoroutine(Strike(player.position+Vector3.up,goblin.position+Vector3.up));
                if (GoblinHealth==0) {
                    goblinAnimator?.SetBool("Dead",true);
                    goblinAnimator?.SetFloat("Speed",0);
                    goblinWalking=selected=pursuing=engaged=false;
                    enemyImpactAt=-1;
                    respawnAt=Time.time+15;
                    route.Clear();
                }
                else goblinAnimator?.SetTrigger("Hit");
            }
        }
        // A hit tints the goblin orange for 0.12s through the shared property block. Passing null
        // afterwards restores the renderers' own material values.
        tint.SetColor("_Color",Time.time<flashUntil?new Color(1,.6f,.35f):Color.white);
        foreach (var renderer in goblinRenderers) {
            if (Time.time < flashUntil)
                renderer.SetPropertyBlock(tint);
            else
                renderer.SetPropertyBlock(null);
        }

        if (GoblinHealth<=0)
            return;
        // The goblin telegraphs for 0.65s before impact and cannot start another attack for 2s.
        // Like the player's swing, the hit is re-checked at impact, so stepping out of reach
        // dodges it.
        if (engaged && !goblinWalking && distance<=1.55f && clear && Time.time>=enemyAttackAt && enemyImpactAt<0f) {
            goblin.rotation=Quaternion.LookRotation(new Vector3(player.position.x-goblin.position.x,0,player.position.z-goblin.position.z));
            goblinAnimator?.SetTrigger("Attack");
            enemyImpactAt=Time.time+0.65f;
            enemyAttackAt=Time.time+2f;
        }
        if (enemyImpactAt>0 && Time.time>=enemyImpactAt) {
            enemyImpactAt=-1;
            if (distance<=1.55f && clear) {
                // Each goblin hit does 18 damage, so 100 HP drops to 10 after five hits and to 0
                // on the sixth. On death the walk stops and the player snaps to the nearest cell.
                PlayerHealth=Mathf.Max(0,PlayerHealth-18);
                StartCoroutine(Strike(goblin.position+Vector3.up,player.position+Vector3.up));
                if (PlayerHealth==0) {
                    route.Clear();
                    walking=false;
                    Cell=new Vector2Int(Mathf.RoundToInt(player.position.x),Mathf.RoundToInt(player.position.z));
                    player.position=new Vector3(Cell.x,0,Cell.y);
                    selected=pursuing=engaged=false;
                    playerImpactAt=-1;
                }
            }
        }
    }
}
}
