/*
 * Runs the town chat dock, procedurally built combat sounds and floating damage numbers, container
 * (bag) windows, and the reconstruction of creature corpses from server snapshots. AddChatLine
 * appends to a capped history and sets chatDirty, and TickChatDock rebuilds the tab labels and
 * history text only when that flag is set, then queues a single LayoutChatHistory pass.
 * SendChatDraft keeps the sent text in chatPendingDraft so that ChatSendError can put it back.
 * CombatFeedbackAt writes combat-channel lines through AddChatLine. Container windows are keyed by
 * id in containerWindows until CloseContainerWindow removes them. SyncWorldCorpses,
 * ApplyMovedCorpse and ExpireWorldCorpses keep worldCorpses in step with server time, estimated
 * through EstimatedWorldTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArMmo;
using Quarador.Local;
using Quarador.Town;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype
    {
        /// <summary>
        /// Add one line to the chat history and mark its channel unread when it is not on screen.
        /// </summary>
        private void AddChatLine(string channel, string name, string text)
        {
            // If this channel is currently visible, record whether the viewer was already at  
            // bottom BEFORE the new row grows content — so new messages only auto-follow readers  
            // who were following.  
            if (chatDock && chatDock.gameObject.activeSelf && channel == chatChannel)  
                chatFollowBottom = chatScroll.verticalNormalizedPosition <= 0.03f || chatHistory.Count == 0;

            // The timestamp is the local clock, which TickChatDock later formats as HH:mm.
            chatHistory.Add(new() { channel = channel, name = name, text = text, time = DateTime.Now });
            // The cap is 500 entries across all channels. Each add removes at most one entry, so
            // the 501st line drops the oldest one and the count stays at 500.
            if (chatHistory.Count > 500) chatHistory.RemoveAt(0);
            // A channel counts as unread when it is not the selected channel or the dock is
            // hidden. The count stops at 99, so a tab shows at most "· 99".
            if (channel != chatChannel || !chatDock || !chatDock.gameObject.activeSelf)
                chatUnread[channel] = Math.Min(99, chatUnread.GetValueOrDefault(channel) + 1);
            // Setting this flag makes the next TickChatDock rebuild the tabs and the history text.
            chatDirty = true;
        }

        /// <summary>
        /// Copies only the selected channel, without the HH:mm prefix that the on-screen history
        /// adds. Lines with an empty name, such as combat lines, get no "name: " prefix.
        /// </summary>
        private void CopyChatChannel()
        {
            var lines = new List<string>();
            foreach (var line in chatHistory)
                if (line.channel == chatChannel)
                    lines.Add((string.IsNullOrEmpty(line.name) ? "" : line.name + ": ") + line.text);
            // An empty channel leaves the clipboard untouched.
            if (lines.Count == 0) { chatHint.text = "No messages to copy."; return; }
            GUIUtility.systemCopyBuffer = string.Join("\n", lines);
            chatHint.text = "Channel history copied to clipboard.";
        }

        private void ChatSendError(TownPacket packet)
        {
            // Only these server codes are handled. Any other code leaves both the pending draft
            // and the hint as they were.
            if (packet.code is "invalid_message" or "chat_rate_limited" or "not_in_party" or
                "player_offline" or "invalid_channel" or "player_blocked")
            {
                // Only restore the draft when nothing new was typed during the round trip.  
                if (chatInput && string.IsNullOrEmpty(chatInput.text) && chatPendingDraft != null)
                    chatInput.text = chatPendingDraft;
                // The pending draft is cleared even when it was not restored, so a later error
                // cannot bring back an older message.
                chatPendingDraft = null;
                // When there is no message, the code is shown with spaces, so "chat_rate_limited"
                // becomes "chat rate limited", passed through SafeChat.
                if (chatHint) chatHint.text = SafeChat(packet.message ?? packet.code.Replace("_", " "));
            }
        }

        private void SendChatDraft()
        {
            // Blank input is ignored. The combat channel is never sent to, because its lines come
            // only from CombatFeedbackAt.
            if (!chatInput || string.IsNullOrWhiteSpace(chatInput.text) || chatChannel == "combat") return;
            // SendAdminDraft sees the trimmed text first. When it returns true, nothing is sent as
            // chat.
            if (SendAdminDraft(chatInput.text.Trim())) return;
            // Each early return before the throttle leaves the typed text in the input, so nothing
            // is lost.
            if (!networkReady) { chatHint.text = "Not connected — message kept. Reconnect to send."; OpenChatDock(true); return; }
            if (chatChannel == "party" && townParty == null) { chatHint.text = "Join a party first — message kept."; OpenChatDock(true); return; }
            if (chatChannel == "private" && string.IsNullOrEmpty(whisperTarget)) { chatHint.text = "Choose a player to whisper in Social."; return; }
            // The throttle uses unscaled time, so time scale does not change it. A send at 10.0 s
            // blocks an attempt at 10.9 s, and one at 11.1 s passes.
            if (Time.unscaledTime - chatSentAt < 1.05f) { chatHint.text = "Please wait a moment — message kept."; return; }
            chatSentAt = Time.unscaledTime;
            // Keep the text where a server validation failure puts it back.  
            chatPendingDraft = chatInput.text;
            // With no whisper target, target_id goes out as an empty string. The server gets the
            // trimmed text, while chatPendingDraft keeps the untrimmed original.
            SendWorld(new TownCommand { type = "chat", channel = chatChannel,
                target_id = whisperTarget ?? "", text = chatInput.text.Trim() });
            // Clearing chatObservedDraft makes the next tick rewrite the hint with the character
            // count.
            chatInput.text = ""; chatObservedDraft = null; OpenChatDock(true);
        }

        private void TickChatDock()
        {
            // The admin console ticks even when no chat dock exists.
            TickAdminConsole();
            if (!chatDock) return;
            ReadChatShortcut();
            // UGUI deselects an InputField while its text is rebuilt after a channel  
            // switch or history refresh, which also moves a subsequent Return key from  
            // its submit path into Update(). Preserve the viewer's local caret even  
            // after focus has already been lost in that transition.  
            if (chatInput.isFocused) chatSavedCaret = chatInput.caretPosition;
            // A resized dock marks the history dirty so that its height is measured again.
            if (chatDock.rect.size != chatLastSize) { chatLastSize = chatDock.rect.size; chatDirty = true; }
            // This fires only on the frame the input gains focus. In network mode it sends
            // stop_movement so that a held direction does not keep the character walking while the
            // player types.
            if (chatInput.isFocused && !chatWasFocused && networkMode && heldDirection != Vector2Int.zero)
            {
                SendWorld(new() { type = "stop_movement" });
                heldDirection = Vector2Int.zero;
            }
            chatWasFocused = chatInput.isFocused;
            // Esc leaves either the draft input or the history view.
            if ((chatInput.isFocused || chatHistoryInput.isFocused) && Keyboard.current != null
                && Keyboard.current.escapeKey.wasPressedThisFrame) BlurChat();
            // The hint is rewritten only when the draft changes, for example "hello" gives "5/240
            // · …". Typing therefore replaces any error hint shown earlier.
            if (chatInput.text != chatObservedDraft)
            {
                chatObservedDraft = chatInput.text;
                chatHint.text = $"{chatInput.text.Length}/240  ·  Enter: send  ·  Esc: return to game";
            }
            // While the dock is visible, the selected channel's unread count is reset on every
            // tick.
            if (chatDock.gameObject.activeSelf) chatUnread[chatChannel] = 0;
            if (!chatDirty) return;
            chatDirty = false;
            foreach (var item in chatTabs)
            {
                int n = chatUnread.GetValueOrDefault(item.Key);
                // "private" is labelled Whisper, and other keys get a capital first letter, so
                // "party" with 3 unread becomes "Party · 3". This indexing needs non-empty keys.
                item.Value.text = (item.Key == "private" ? "Whisper" : char.ToUpper(item.Key[0]) + item.Key[1..]) + (n > 0 ? " · " + n : "");
                item.Value.color = item.Key == chatChannel ? Paper : Muted;
                item.Value.fontStyle = item.Key == chatChannel ? FontStyle.Bold : FontStyle.Normal;
            }
            var lines = new List<string>();
            foreach (var line in chatHistory)
                if (line.channel == chatChannel)
                    lines.Add($"{line.time:HH:mm} {(string.IsNullOrEmpty(line.name) ? "" : line.name + ": ")}{line.text}");
            // Each line counts one extra character for its newline.
            int chars = 0;
            foreach (var line in lines) chars += line.Length + 1;
            // Oldest lines are dropped until the text fits in 12000 characters, but at least one
            // line is kept even if it is longer on its own.
            while (chars > 12000 && lines.Count > 1) { chars -= lines[0].Length + 1; lines.RemoveAt(0); }
            // When the reader is focused in the history, the selection is saved here and clamped
            // after the rebuild, because trimming can shorten the text.
            bool readingOld = chatHistoryInput.isFocused;
            int anchor = chatHistoryInput.selectionAnchorPosition, focus = chatHistoryInput.selectionFocusPosition;
            // SetTextWithoutNotify replaces the text without raising change callbacks. An empty
            // channel shows placeholder text instead.
            chatHistoryInput.SetTextWithoutNotify(lines.Count > 0 ? string.Join("\n", lines)
                : chatChannel == "combat" ? "Combat events appear here."
                : chatChannel == "whisper" || chatChannel == "private" ? "No conversation with this player yet."
                : chatChannel == "party" ? "No party messages yet."
                : chatChannel == "guild" ? "No guild messages yet."
                : chatChannel == "arena" ? "Rated arena results and arranged/random duels appear here."
                : chatChannel == "ooc" ? "OOC is a placeholder — nothing is sent here yet."
                : "No messages in this channel yet.");
            if (readingOld)
            {
                chatHistoryInput.selectionAnchorPosition = Mathf.Min(anchor, chatHistoryInput.text.Length);
                chatHistoryInput.selectionFocusPosition = Mathf.Min(focus, chatHistoryInput.text.Length);
            }
            // StartCoroutine runs LayoutChatHistory up to its first yield straight away, so
            // chatRefreshQueued is already true here and further dirty ticks do not start more
            // passes.
            if (!chatRefreshQueued) StartCoroutine(LayoutChatHistory());
        }
        private IEnumerator LayoutChatHistory()
        {
            chatRefreshQueued = true;
            // The input refreshes its preferred height from the newly assigned text in  
            // `LateUpdate`. Coalesce the resulting feedback loop so one new message creates  
            // one measurement pass and the viewport follows that pass exactly once.  
            yield return null;
            Canvas.ForceUpdateCanvases();
            // The height is at least the viewport height, so a short history still fills the body.
            // The 4 units are padding below the measured text.
            chatHistoryHeight.preferredHeight = Mathf.Max(chatBody.rect.height, chatHistoryText.preferredHeight + 4f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(chatHistoryRoot);
            // The view snaps to the bottom only when AddChatLine found the viewer already at the
            // bottom and the history is not focused for reading.
            if (chatFollowBottom && !chatHistoryInput.isFocused)
                chatScroll.verticalNormalizedPosition = 0;
            chatRefreshQueued = false;
        }
        private AudioClip CombatTone(bool heal)
        {
            // The clip is mono at 22050 Hz. A heal lasts 0.18 s (3969 samples) and a hit 0.09 s
            // (1984 samples).
            int rate = 22050, n = (int)(rate * (heal ? .18f : .09f));
            var data = new float[n];
            // A fixed seed gives the same noise every time the clip is built.
            var rng = new System.Random(2197);
            float noise = 0f, phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // The cube of the remaining fraction gives a fast fade: halfway through, the
                // amplitude is 0.125.
                float progress = i / (float)n, decay = Mathf.Pow(1f - progress, 3f);
                // Each step moves 28% toward a new random value, which smooths the white noise
                // into a softer rumble.
                noise = Mathf.Lerp(noise, (float)rng.NextDouble() * 2f - 1f, .28f);
                // Phase is accumulated sample by sample so that the gliding frequency stays
                // continuous. Heals rise from 600 to 950 Hz and hits fall from 180 to 75 Hz.
                phase += 2f * Mathf.PI * (heal ? 600f + progress * 350f : 180f - progress * 105f) / rate;
                data[i] = (Mathf.Sin(phase) * (heal ? .12f : .17f) + noise * (heal ? .015f : .11f))
                    * decay * Mathf.Min(1f, t * 1500f); // about 0.7 ms envelope attack, not a click.
            }
            // The final argument false builds a fixed clip that holds the computed samples, not a
            // streamed one.
            var clip = AudioClip.Create(heal ? "Restoration" : "Impact", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// A short magical spell impact, distinct from the physical impact tone.
        /// </summary>
        private AudioClip MagicImpactTone()
        {
            const int rate = 22050;
            // 3308 samples at 22050 Hz last about 0.15 s.
            int n = 3308;
            var data = new float[n];
            var rng = new System.Random(813);
            float noise = 0f, phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float progress = i / (float)n;
                // A bright chime that glides downward, over a little airy noise.  
                phase += 2f * Mathf.PI * Mathf.Lerp(1050f, 190f, progress) / rate;
                noise = Mathf.Lerp(noise, (float)rng.NextDouble() * 2f - 1f, .18f);
                // The amplitude ramps up over the first 44 samples (about 2 ms) and then decays by
                // the 2.5 power of the remaining fraction.
                data[i] = (Mathf.Sin(phase) * .12f + noise * .20f)
                    * Mathf.Pow(1f - progress, 2.5f) * Mathf.Min(1f, i / 44f);
            }
            var clip = AudioClip.Create("Arcane impact", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void CombatFeedback(TownEvent evt, Transform target)
        {
            // A missing or destroyed target gives no feedback at all.
            if (target) CombatFeedbackAt(evt, target.position);
        }

        private void CombatFeedbackAt(TownEvent evt, Vector3 point)
        {
            // Zero or negative amounts produce no chat line, no sound and no number.
            if (evt.amount <= 0) return;
            bool heal = evt.type == "player_heal";
            // Only events that involve worldSelf reach the combat channel. A heal wins first, then
            // damage taken, then damage dealt. For example, "flame_wave" for 12 gives "Your flame
            // wave deals 12 damage."
            if (evt.source_id == worldSelf || evt.target_id == worldSelf)
            {
                string source = string.IsNullOrEmpty(evt.ability_code) ? "attack" : evt.ability_code.Replace("_", " ");
                AddChatLine("combat", "", heal ? $"Recovered {evt.amount} health."
                    : evt.target_id == worldSelf ? $"You lose {evt.amount} health."
                    : $"Your {source} deals {evt.amount} damage.");
            }
            // The audio source and all three clips are created on the first feedback.
            // DestroyCombatFeedback releases the clips.
            if (!combatAudio)
            {
                combatAudio = gameObject.AddComponent<AudioSource>();
                combatAudio.playOnAwake = false;
                combatAudio.spatialBlend = 0f;
                hitSound = CombatTone(false);
                healSound = CombatTone(true);
                spellHitSound = MagicImpactTone();
            }

            // A hit counts as magical when it has the arcane_bolt visual or any ability other than
            // basic_attack.
            bool magically = evt.attack_visual == "arcane_bolt"
                || !string.IsNullOrEmpty(evt.ability_code) && evt.ability_code != "basic_attack";
            // No tone plays here for lightning_bolt or for abilities that TownSpellcraftEffect
            // supports.
            if (evt.ability_code != "lightning_bolt" && !TownSpellcraftEffect.Supports(evt.ability_code))
                combatAudio.PlayOneShot(heal ? healSound : magically ? spellHitSound : hitSound, .5f);
            // The first match wins, so ability colours come before heal and self-damage. For
            // example, death_rune damage on the player shows purple, not red.
            Color color = 
                    // Lightning itself is pale, so its impact deliberately uses a stronger electric blue.  
                    evt.ability_code == "lightning_bolt" ? new Color(.55f, .83f, 1f)
                    : evt.ability_code == "death_rune" ? new Color(.72f, .40f, .86f)
                    : heal ? new Color(.40f, 1f, .60f)
                    : evt.target_id == worldSelf ? new Color(1f, .42f, .30f)
                    : evt.attack_visual == "arcane_bolt" ? new Color(.6f, .82f, 1f)
                    : evt.ability_code?.Contains("frost") == true ? new Color(.42f, .83f, 1f)
                    : evt.ability_code?.Contains("fire") == true || evt.ability_code == "flame_wave" ? new Color(1f, .67f, .32f)
                    : new Color(1f, .9f, .65f);
            // At most 24 numbers are on screen at once. The preference defaults to 1 (shown), and
            // damage uses the Unicode minus sign.
            if (activeNumbers < 24 && LocalPreferences.GetInt("quarador.damageNumbers", 1) == 1)
                StartCoroutine(DamageNumber(point + Vector3.up * 1.6f, (heal ? "+" : "−") + evt.amount, color));
        }

        private IEnumerator DamageNumber(Vector3 position, string number, Color color)
        {
            // The counter goes up here and back down when the number is destroyed, which is what
            // CombatFeedbackAt's cap of 24 reads.
            activeNumbers++;
            var root = UIRect(safe, "Combat number", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(110f, 42f));
            var text = UIText(root, number, 25);
            text.alignment = TextAnchor.MiddleCenter;
            text.fontStyle = FontStyle.Bold;
            text.gameObject.AddComponent<Shadow>();
            float time = 0f;
            while (time < .8f)
            {
                // The point is projected again every frame, so the number follows the camera while
                // rising one world unit per second. Overlay canvases need a null camera for this
                // conversion.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safe,
                    View.WorldToScreenPoint(position + Vector3.up * time),
                    canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : View, out var local);
                root.anchoredPosition = local;
                // The number pops from 0.72 to 1.17 scale over 65 ms, then settles to 1 over the
                // next 130 ms.
                float emphasis = time < .065f ? Mathf.Lerp(.72f, 1.17f, time / .065f)
                    : Mathf.Lerp(1.17f, 1f, Mathf.Clamp01((time - .065f) / .13f));
                root.localScale = Vector3.one * emphasis;
                // Alpha stays at 1 until 0.3 s and then fades out linearly; at 0.55 s it is 0.5.
                text.color = new(color.r, color.g, color.b, Mathf.Clamp01((.8f - time) / .5f));
                yield return null; time += Time.unscaledDeltaTime;
            }
            Destroy(root.gameObject); activeNumbers--;
        }

        /// <summary>
        /// Only the generated clips are destroyed here. The AudioSource stays a component of this
        /// object.
        /// </summary>
        private void DestroyCombatFeedback()
        {
            if (hitSound) Destroy(hitSound);
            if (healSound) Destroy(healSound);
            if (spellHitSound) Destroy(spellHitSound);
        }

        public void OpenContainerWindow(string containerId)
        {
            // A null or empty id opens the backpack.
            if (string.IsNullOrEmpty(containerId)) containerId = "backpack";
            // Refocusing an already-open bag only brings it to the front.  
            if (containerWindows.TryGetValue(containerId, out var existing) && existing)
            {
                existing.SetAsLastSibling();
                return;
            }
            // Windows cascade from the bottom-right corner. With two windows already open, the
            // offset is 56 and the rise 48, so the new window sits at (-72, 198).
            int offset = 28 * containerWindows.Count, rise = 24 * containerWindows.Count;
            var window = UIRect(safe, "Container · " + containerId,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-16 - offset, 150 + rise),
                new Vector2(320f, 400f));
            Plate(window, Ink);
            Stone(window, false);
            // The lambdas below capture this local id.
            string id = containerId;
            var heading = UIText(UIRect(window, "Container title", new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(12, -10), new Vector2(id == "backpack" ? 190 : 244, 30)),
                id == "backpack" ? "Backpack" : id == "depot" ? LocalDepotCaption() : "Bag", 16);
            // If the font resource is missing, the current font is kept.
            heading.font = Resources.Load<Font>("UI/Cinzel") ?? heading.font;
            heading.resizeTextForBestFit = true; heading.resizeTextMinSize = 10; heading.resizeTextMaxSize = 16;
            UIButton(window, "×", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10, -10), new Vector2(30, 28), () => CloseContainerWindow(id));
            var content = UIRect(window, "Container contents", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            content.anchorMax = Vector2.one; content.offsetMin = new Vector2(4,2); content.offsetMax = new Vector2(-4,-46);
            var view = new GameObject("Inventory", typeof(RectTransform)).AddComponent<InventoryView>();
            view.Initialize(content);
            ((RectTransform)view.transform).offsetMin = new Vector2(10, 10);
            view.ConfigureBag(); view.ConfigureContainer(id); ConfigureRuneBag(view);
            // Bags nested inside this view open their own windows through this same method.
            view.ContainerOpenRequested = OpenContainerWindow;
            // The depot title always comes from LocalDepotCaption, whatever name the view reports.
            view.ContainerTitleChanged = (_, name) => { if (heading) heading.text = id == "depot" ? LocalDepotCaption() : name; };
            view.ItemLookRequested = item => ShowCastNotice(item.name + "\n" + item.description, false);
            view.ItemUseRequested = item =>
            {
                // Use is routed in this order: containers, runes, potions, gear, food, and
                // otherwise a hint about dragging.
                if (item.is_container || item.container_capacity > 0) { OpenContainerWindow(item.id); return; }
                if (InventoryView.IsRune(item)) { ArmCarriedRune(item); return; }
                if (IsPotion(item.item_code)) { UseQuickPotion(item.item_code); return; }
                if (item.kind == "gear") { OpenMmo("Equipment"); return; }
                if (item.kind == "food") { AlphaAction("food_eat", JsonUtility.ToJson(new AlphaFood { item_id = item.id })); return; }
                ShowCastNotice("Drag a key or tool onto a world object; drag runes onto their target.", false);
            };
            // The view's existing drop handler is kept and still handles runes.
            var runeDrop = view.WorldItemDrop;
            view.WorldItemDrop = (item, screen) =>
            {
                if (InventoryView.IsRune(item)) { runeDrop?.Invoke(item, screen); return; }
                // Prefer a world object under the drop point — same gesture as keys and tools.  
                if (HitObject(screen, out var objectId, out _) && objectId != null)
                {
                    WorldObjectAction("use_with", objectId, item.id, 1);
                    return;
                }
                var ray = View.ScreenPointToRay(screen);
                // Drops hit the ground plane at y = 0.
                if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float hit)) return;
                var p = ray.GetPoint(hit);
                // The distance is counted in tiles and diagonals count as 1. With Cell (5,5), a
                // drop at (6.4, 3.6) rounds to (6,4) and is allowed, while (7,5) is refused. The
                // whole stack quantity is dropped.
                if (Mathf.Max(Mathf.Abs(Mathf.RoundToInt(p.x) - Cell.x), Mathf.Abs(Mathf.RoundToInt(p.z) - Cell.y)) > 1)
                { ShowCastNotice("Drop items on your tile or beside you.", true); return; }
                AlphaAction("ground_drop", JsonUtility.ToJson(new AlphaQuantity { item_id = item.id, quantity = item.quantity }));
            };
            // ContainerAction reports true when AlphaAction returns non-null. The completion
            // callback first checks that the view still exists.
            view.ContainerAction = (operation, payload, actionId) => AlphaAction(operation, payload,
                (success, message) => { if (view) view.CompleteContainerAction(actionId, success, message); }, actionId) != null;
            var desktopWindow = window.gameObject.AddComponent<TownDesktopWindow>();
            desktopWindow.Minimum = new Vector2(230, 220);
            desktopWindow.DefaultSize = new Vector2(320, 400);
            // The default position matches the initial placement: the safe-area width minus 336
            // (320 width plus 16 margin) minus the cascade offset, never below 0.
            desktopWindow.DefaultPosition = new Vector2(Mathf.Max(0f, safe.rect.width - 336 - offset), 150 + rise);
            desktopWindow.LockButtonPosition = new Vector2(id == "backpack" ? -110 : -52, -10);
            desktopWindow.HeaderButtonsWidth = id == "backpack" ? 150 : 102;
            // Let title clicks travel to their controls, while the whole front frame brings  
            // the independent player window forward.  
            var titleBar = (RectTransform)heading.transform.parent;
            titleBar.anchorMax = Vector2.one;
            titleBar.offsetMin = new Vector2(12, -40);
            titleBar.offsetMax = new Vector2(id == "backpack" ? -142 : -88, -10);
            // Each container gets its own key for storing window state. The callback pushes
            // suppressWorldUntil two frames ahead.
            desktopWindow.Initialize(id == "backpack" ? "quarador.window.bag.v2" : "quarador.window.container." + id,
                () => suppressWorldUntil = Time.frameCount + 2);
            if (id == "depot")
            {
                UIButton(window, "Bank", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10, -39), new Vector2(80, 26), () => OpenMmo("Bank"));
                UIButton(window, "Mail", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(94, -39), new Vector2(80, 26), () => OpenMmo("Mail"));
                // The depot's contents start lower to make room for the Bank and Mail row.
                content.offsetMax = new Vector2(-4, -78);
            }
            if (id == "backpack")
            {
                // inventoryDock points at the backpack window until CloseContainerWindow clears
                // it.
                inventoryDock = window;
                UIButton(window, "Gear", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-48f, -10f),
                    new Vector2(54, 28), () => OpenMmo("Equipment"));
            }
            // The window is registered before binding and opening, and suppressWorldUntil is then
            // pushed two frames past the current frame.
            containerWindows[id] = window;
            BindContainerSource(id);
            view.Open("Bag");
            window.SetAsLastSibling();
            suppressWorldUntil = Time.frameCount + 2;
        }

        private void CloseContainerWindow(string id)
        {
            // Unknown ids are ignored. A window that is already destroyed still has its dictionary
            // entries removed.
            if (!containerWindows.TryGetValue(id, out var window)) return;
            if (window)
            {
                // The window's stored state is saved before the object is destroyed.
                window.GetComponent<TownDesktopWindow>()?.Save();
                Destroy(window.gameObject);
            }
            containerWindows.Remove(id);
            containerSources.Remove(id);
            if (id == "backpack") inventoryDock = null;
            suppressWorldUntil = Time.frameCount + 2;
        }

        private bool IsCarriedContainer(string id)
        {
            // A direct depot window is a secure-vault view, not carried inventory.  
            var loadout = townProfile?.loadout;
            var containers = loadout?.containers ?? Array.Empty<InventoryView.Container>();
            var seen = new HashSet<string>();
            // This walks up the parent_id chain, and the seen set ends any cycle. A bag inside a
            // bag inside the backpack returns true, a chain that reaches the depot returns false,
            // and an unknown id or empty parent returns false.
            while (!string.IsNullOrEmpty(id) && seen.Add(id))
            {
                if (id == "backpack") return true;
                if (id == "depot") return false; // secure vault
                var next = Array.Find(containers, container => container.id == id);
                if (next == null) return false; // hidden nested bag
                id = next.parent_id;
            }
            return false;
        }

        private InventoryView.Item[] CarriedItems()
        {
            // Items across the carried backpack tree. Never expose secure-depot contents behind  
            // a hidden nested bag, because that would bypass the vault/container permission model.  
            var loadout = townProfile?.loadout;
            var items = new List<InventoryView.Item>();
            var seen = new HashSet<string>();
            // Top-level loadout items come first. Duplicates by item id keep their first
            // occurrence, and null entries are skipped.
            foreach (var item in loadout?.items ?? Array.Empty<InventoryView.Item>())
                if (item != null && seen.Add(item.id)) items.Add(item);
            foreach (var container in loadout?.containers ?? Array.Empty<InventoryView.Container>())
            {
                // Containers are included only when their chain leads to the backpack.
                if (!IsCarriedContainer(container.id)) continue;
                foreach (var item in container.items ?? Array.Empty<InventoryView.Item>())
                    if (item != null && seen.Add(item.id)) items.Add(item);
            }
            return items.ToArray();
        }

        /// <summary>
        /// This is server time plus the real time since the last snapshot, in milliseconds, never
        /// going backward. worldServerTime 50000 plus 0.25 s gives 50250.
        /// </summary>
        private double EstimatedWorldTime => worldServerTime + Math.Max(0f, Time.realtimeSinceStartup - lastSnapshot) * 1000f;

        private void SyncWorldCorpses(TownCorpse[] corpses)
        {
            var seen = new HashSet<string>();
            foreach (var corpse in corpses)
            {
                // An empty map_id is treated as the current map.
                if (!string.IsNullOrEmpty(corpse.map_id) && corpse.map_id != currentRegion?.id) continue;
                if (string.IsNullOrEmpty(corpse.event_id) || corpse.expires_at_ms <= EstimatedWorldTime) continue;
                seen.Add(corpse.event_id);
                // Corpses that are already shown only take position and revision updates.
                if (worldCorpses.TryGetValue(corpse.event_id, out var corpseActor)) { ApplyMovedCorpse(corpse); continue; }
                // Adopt the live creature of the same life when it is still present; only a fresh  
                // reconstruction jumps straight to the end of the death animation.  
                WorldMonster? adopted = null;
                bool justDied = true;
                // The monster is adopted only when its life id matches the death event. It is
                // removed from worldMonsters so it is no longer handled as alive.
                if (worldMonsters.TryGetValue(corpse.creature_id, out var live) && live.life == corpse.event_id)
                {
                    adopted = live; worldMonsters.Remove(corpse.creature_id); justDied = false;
                }
                var state = new TownGoblinState
                {
                    id = corpse.creature_id, life_id = corpse.event_id, death_event_id = corpse.event_id,
                    creature_code = corpse.creature_code, name = corpse.name, level = corpse.level, xp = corpse.xp,
                    x = corpse.x, z = corpse.z, facing = corpse.facing, dead = true
                };
                // Without a live creature, an actor is built from the synthetic dead state.
                var actor = adopted ?? CreateWorldMonster(state);
                actor.state = state; actor.died = true;
                actor.root.position = new((float)corpse.x, actor.groundY, (float)corpse.z);
                actor.root.rotation = Quaternion.Euler(0, corpse.facing, 0);
                actor.label.gameObject.SetActive(false);
                if (actor.animator)
                {
                    actor.animator.SetFloat("Speed", 0);
                    actor.animator.SetBool("Dead", true);
                    // Playing Death at normalized time 1 and calling Update(0) shows the final
                    // pose at once, with no animation.
                    if (justDied && actor.animator.HasState(0, Animator.StringToHash("Death")))
                    { actor.animator.Play("Death", 0, 1); actor.animator.Update(0); }
                }
                // The body settles flat regardless of which player reconstructs it.  
                GroundFallenCreature(actor);
                worldCorpses[corpse.event_id] = new WorldCorpse { actor = actor, state = corpse };
            }
            // Corpses missing from this snapshot are destroyed. The keys are copied because
            // removing entries while enumerating a Dictionary throws.
            foreach (var expired in new List<string>(worldCorpses.Keys))
                if (!seen.Contains(expired)) { DestroyMonster(worldCorpses[expired].actor); worldCorpses.Remove(expired); }
        }

        /// <summary>
        /// Corpses from another map, expired corpses, and corpses without an event id are ignored.
        /// </summary>
        private void ApplyMovedCorpse(TownCorpse? corpse)
        {
            if (corpse == null || corpse.map_id != currentRegion?.id || corpse.expires_at_ms <= EstimatedWorldTime
                || string.IsNullOrEmpty(corpse.event_id)) return;
            if (worldCorpses.TryGetValue(corpse.event_id, out var existing))
            {
                // An old snapshot must not undo a server event this client accepted a moment earlier.  
                if (corpse.move_revision < existing.state.move_revision) return;
                bool moved = corpse.x != existing.state.x || corpse.z != existing.state.z;
                existing.state = corpse;
                // The body is repositioned and settled again only when x or z changed.
                if (moved)
                {
                    existing.actor.root.position = new((float)corpse.x, existing.actor.groundY, (float)corpse.z);
                    existing.actor.root.GetComponent<TownCorpseGrounding>()?.Settle();
                }
            }
            // Move a death drop's reward prompt with its body; an independent respawn can use the  
            // same death event id later and must not receive this movement.  
            foreach (var reward in townRewards)
                if (reward.event_id == corpse.event_id && reward.move_revision <= corpse.move_revision)
                { reward.x = corpse.x; reward.z = corpse.z; reward.move_revision = corpse.move_revision; }
        }

        private void GroundFallenCreature(WorldMonster actor)
        {
            // Avatar geometry can load after this reconstruction, so a component on the root  
            // settles the body once it is there.  
            var grounding = actor.root.GetComponent<TownCorpseGrounding>();
            // The grounding component is reused if the root already has one, so only one exists
            // per root.
            if (!grounding) grounding = actor.root.gameObject.AddComponent<TownCorpseGrounding>();
            grounding.Begin();
        }

        /// <summary>
        /// Removes corpses that expire between snapshots, using the estimated server time.
        /// </summary>
        private void ExpireWorldCorpses()
        {
            foreach (var id in new List<string>(worldCorpses.Keys))
                if (worldCorpses[id].state.expires_at_ms <= EstimatedWorldTime)
                { DestroyMonster(worldCorpses[id].actor); worldCorpses.Remove(id); }
        }

        /// <summary>
        /// Returns true when a corpse was hit and its loot opened, so the caller can stop handling
        /// the click.
        /// </summary>
        private bool SelectCorpseAt(Vector2 screen)
        {
            var id = CorpseAt(screen);
            if (id == null) return false;
            OpenRewardLoot(id);
            return true;
        }

        /// <summary>
        /// Returns the event id of the nearest body renderer hit along the ray. Distances below
        /// zero, behind the camera, are ignored.
        /// </summary>
        private string? CorpseAt(Vector2 screen)
        {
            var ray = View.ScreenPointToRay(screen);
            string? selected = null;
            float nearest = float.PositiveInfinity;
            // Pick the nearest creature body of a corpse that has not expired yet.  
            foreach (var pair in worldCorpses)
            {
                if (pair.Value.state.expires_at_ms <= EstimatedWorldTime) continue;
                foreach (var renderer in pair.Value.actor.root.GetComponentsInChildren<Renderer>())
                {
                    if (!IsCreatureBody(renderer)) continue;
                    if (CorpseBounds(renderer).IntersectRay(ray, out float distance) && distance >= 0f && distance < nearest)
                    { nearest = distance; selected = pair.Key; }
                }
            }
            return selected;
        }
    }
}
