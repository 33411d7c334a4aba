/*
 * Builds and refreshes the combat action controls, runs the administrator console round trip,
 * celebrates level and skill gains, and supplies town material and geometry helpers. On touch
 * layouts, BuildActionCluster lays out a weapon attack disc and three ability shortcuts, and
 * TickActionCluster refreshes their labels, badges, cooldown fills and clickability from the bound
 * abilities and player state. A console command starts in SendAdminDraft as a pending TownCommand
 * with a fresh action_id. ReceiveAdminConsole clears it when a matching result arrives and drops
 * repeated ids, and TickAdminConsole warns after eight seconds without a reply. TrackAdvancement
 * compares each profile with the highest ranks already stored and queues notices, which the
 * PlayAdvancements coroutine shows one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ArMmo;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        void BuildActionCluster()
        {
            // Desktop layouts get the resource bars and modern slots instead, and none of the
            // touch widgets below are created.
            if (DesktopCombat) { BuildDesktopActionBar(); return; }
            UIButton(mmoRoot, "Edit", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-185f, 16f), new Vector2(60f, 32f), () => OpenMmo("Spellbook"));
            // Reuses the existing action button, anchoring it to the bottom-right corner of
            // mmoRoot as a 108-unit disc.
            action.transform.SetParent(mmoRoot, false);
            action.transform.GetComponent<RectTransform>().anchorMin = action.transform.GetComponent<RectTransform>().anchorMax = new Vector2(1f,0f);
            action.transform.GetComponent<RectTransform>().pivot = new Vector2(.5f,.5f); action.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(-94,108); action.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(108,108);
            var actionImage = action.transform.GetComponent<Image>(); actionImage.sprite = ActionDisc(); actionImage.color = new Color(.66f,.53f,.30f);
            attackFace = Disc(action.transform.GetComponent<RectTransform>(), "Weapon face", 100, new Color(0.065f,.130f,.14f,.98f)); attackFace.transform.SetAsFirstSibling();
            // The class picks the starter weapon icon; a missing character or any unlisted class
            // falls through to training_sword.
            var mainWeapon = ArMmo.OnlineSession.Character?.@class == "mage" ? "apprentice_staff" : ArMmo.OnlineSession.Character?.@class == "cleric" ? "novice_mace" : ArMmo.OnlineSession.Character?.@class == "ranger" ? "training_bow" : ArMmo.OnlineSession.Character?.@class == "rogue" ? "training_dagger" : "training_sword";
            AddIcon(action.transform.GetComponent<RectTransform>(),mainWeapon,new Vector2(50,50));
            var actionIconRoot = action.transform.Find("Item artwork"); if (actionIconRoot != null) ((RectTransform)actionIconRoot).anchoredPosition = new Vector2(0,12);
            // Radial overlay that starts at the top (origin 2 of Radial360), drains
            // counterclockwise, and starts empty until an attack is recovering.
            attackCooldown = Disc(action.transform.GetComponent<RectTransform>(), "Attack recovery", 100, new Color(.015f,.035f,.04f,.55f)); attackCooldown.type = Image.Type.Filled; attackCooldown.fillMethod = Image.FillMethod.Radial360; attackCooldown.fillOrigin = 2; attackCooldown.fillClockwise = false; attackCooldown.fillAmount = 0;
            var actionLabel = action.transform.GetComponentInChildren<Text>(); actionLabel.transform.SetAsLastSibling(); actionLabel.fontSize = 14; actionLabel.alignment = TextAnchor.LowerCenter; actionLabel.rectTransform.offsetMin = new Vector2(3,20); actionLabel.rectTransform.offsetMax = new Vector2(-3,-3);
            attackHint = UIText(UIRect(mmoRoot, "Attack state", new Vector2(1f, 0), new Vector2(0.5f, 0), new Vector2(-94, 12), new Vector2(172, 26)), "TAP TO ENGAGE", 12); attackHint.alignment = TextAnchor.MiddleCenter;
            var cb = action.colors; cb.pressedColor = new Color(.64f,.77f,.73f); cb.highlightedColor = Color.white; action.colors = cb;
            var anchors = new[]{new Vector2(-208f,76f), new Vector2(-199f,162f), new Vector2(-108f,217f)}; var tags = new[]{"ABILITY I","ABILITY II","ABILITY III"};
            // The loop index is copied into slot because the C# for variable is shared; without
            // the copy every listener would see i after the loop ends, which is 3, and would be
            // out of range.
            for (var i=0;i<3;i++) { var slot = i; var r = UIRect(mmoRoot,"Action shortcut "+(i+1),new Vector2(1f,0),new Vector2(.5f,.5f),anchors[i],new Vector2(72,72)); var img = r.gameObject.AddComponent<Image>(); img.sprite = ActionDisc(); img.color = Trim; Disc(r, "Shortcut face", 66, new Color(.045f,.085f,.095f,.96f)); var glyph = UIText(UIRect(r,"Ability sigil",new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Vector2(0,9),new Vector2(60,44)),(i+1).ToString(),28); glyph.alignment=TextAnchor.MiddleCenter; glyph.color=new Color(.70f,.83f,.80f);skillGlyphs[i]=glyph;
                var tag = UIText(r,tags[i],11); tag.alignment=TextAnchor.LowerCenter; tag.rectTransform.offsetMin=new Vector2(0,13); tag.rectTransform.offsetMax=new Vector2(0,-2);
                var badge = UIText(UIRect(r,"Availability",new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,8),new Vector2(86,20)),"READY",10); badge.alignment=TextAnchor.MiddleCenter; badge.color=Muted;
                var b = r.gameObject.AddComponent<Button>(); skillButtons[i]=b; skillLabels[i]=tag; skillBadges[i]=badge; b.onClick.AddListener(() => ClickHotbar(slot));
            }
        }
        Image HotbarImage(Transform parent,string name,Color color)
        {
            // One 1x1 sprite made from the white texture is created lazily and shared by all
            // hotbar images; raycastTarget is off so these images never swallow clicks.
            if (!hotbarSprite) hotbarSprite = Sprite.Create(Texture2D.whiteTexture,new Rect(0,0,1,1),new Vector2(.5f,.5f));
            var rect = UIRect(parent,name,new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(58,58));
            var image = rect.gameObject.AddComponent<Image>(); image.sprite=hotbarSprite; image.color=color; image.raycastTarget=false; return image;
        }
        void BuildDesktopActionBar()
        {
            BuildResourceBar(false); BuildResourceBar(true); BuildModernSlots();
        }
        /// <summary>
        /// Known ability codes get fixed glyphs (backstab and shield_bash both show B); any other
        /// code shows its first letter upper-cased, so "dash" gives "D", and an empty code gives
        /// "?".
        /// </summary>
        string AbilitySigil(string code) => code switch { "firebolt" => "F", "frost_shard" => "*", "ward" => "W", "cleave" => "X", "guard" => "G", "shield_bash" => "B", "backstab" => "B", "evade" => "E", "kick" => "K", "aimed_shot" => "A", "poison_arrow" => "P", "heal" => "+", "light_heal" => "+", "smite" => "S", _ => code.Length > 0 ? code.Substring(0,1).ToUpperInvariant() : "?" };
        void TickActionCluster()
        {
            TickCastNotice();
            if (DesktopCombat) { TickModernHotbar(); return; }
            // Skipped until the touch cluster exists, since the arrays and images used below are
            // filled by BuildActionCluster.
            if (!attackCooldown) return;
            for (var i = 0; i < 3; i++)
            {
                var ability = BoundAbility(i);
                if (ability != null)
                {
                    var remaining = AbilityCooldown(ability.code);
                    skillLabels[i].text = ability.name;
                    skillGlyphs[i].text = AbilitySigil(ability.code);
                    if (abilityIcons[i]) { abilityIcons[i].gameObject.SetActive(true); abilityIcons[i].Code = ability.code; }
                    // The text glyph is shown only when the slot has no icon component.
                    skillGlyphs[i].gameObject.SetActive(!abilityIcons[i]);
                    // Badge priority: time left first (2.34 s left shows "2.3s"), then the rune
                    // count, then a mana shortfall, then the mana cost, else READY.
                    skillBadges[i].text = remaining > 0f ? remaining.ToString("0.0") + "s" : ability.is_rune ? "×" + RuneCount(ability.code) : (ownState?.mana ?? 0) < ability.resource_cost ? "LOW MANA" : ability.resource_cost > 0 ? ability.resource_cost + " MP" : "READY";
                    // Clickable only when connected, alive, off cooldown, with enough mana, and
                    // holding at least one rune for rune abilities; a missing ownState counts as
                    // zero mana.
                    skillButtons[i].interactable = networkReady && PlayerHealth > 0 && remaining <= 0f && (ownState?.mana ?? 0) >= ability.resource_cost && (!ability.is_rune || RuneCount(ability.code) > 0);
                    // The divisor is at least 0.1 so a zero cooldown cannot divide by zero; 1.5 s
                    // left of a 3 s cooldown gives a half-filled overlay.
                    if (skillCooldowns[i]) skillCooldowns[i].fillAmount = Mathf.Clamp01(remaining / Mathf.Max(.1f, ability.cooldown_seconds));
                }
                else
                {
                    if (abilityIcons[i]) abilityIcons[i].gameObject.SetActive(false);
                    skillGlyphs[i].gameObject.SetActive(true);
                    skillGlyphs[i].text = "+";
                    skillLabels[i].text = "EMPTY";
                    skillBadges[i].text = "ASSIGN";
                    // An empty slot stays clickable and shows ASSIGN, so a click still reaches
                    // ClickHotbar.
                    skillButtons[i].interactable = true;
                    if (skillCooldowns[i]) skillCooldowns[i].fillAmount = 0;
                }
            }
            if (networkMode)
            {
                if (townProfile?.abilities != null)
                {
                    var attack = Array.Find(townProfile.abilities, a => a.code == "basic_attack");
                    // Use the equipped weapon's actual icon.
                    var mainArrow = action.transform.Find("Item artwork");
                    if (mainArrow != null)
                    {
                        var image = mainArrow.GetComponent<Image>();
                        var weapon = townProfile.loadout?.equipment?.main_hand?.item_code;
                        // With no main-hand item the sprite becomes null and the artwork is
                        // hidden; the catalog is loaded from Resources on each tick.
                        image.sprite = string.IsNullOrEmpty(weapon) ? null : Resources.Load<InventoryIconCatalog>("Inventory/IconCatalog")?.Find(weapon);
                        mainArrow.gameObject.SetActive(image.sprite != null);
                    }
                    var actionLabel = action.transform.GetComponentInChildren<Text>();
                    // Label priority: RECOVER when dead, AUTO · STOP while a target is selected,
                    // otherwise the server's basic_attack name or ATTACK.
                    actionLabel.text = PlayerHealth <= 0 ? "RECOVER" : selected ? "AUTO · STOP" : attack?.name ?? "ATTACK";
                }
            }
            // Fill is the time until playerAttackAt divided by the basic_attack cooldown from the
            // profile, or 1.1 s offline; an attack due in 0.55 s with 1.1 s gives 0.5, and a past
            // time clamps to 0.
            attackCooldown.fillAmount = selected && PlayerHealth > 0 && GoblinHealth > 0 ? Mathf.Clamp01((playerAttackAt-Time.time)/(networkMode&&townProfile?.abilities is { } profileAbilities ? Array.Find(profileAbilities,a=>a.code=="basic_attack")?.cooldown_seconds ?? 1.1f:1.1f)) : 0;
            attackFace.color = PlayerHealth <= 0 ? new Color(.30f,.14f,.10f,1) : selected ? new Color(.10f,.26f,.24f,1) : new Color(.065f,.130f,.14f,.98f);
            // A dead player can always press the button (to recover); a living one needs a live
            // target, and in network mode a ready connection as well.
            action.interactable = (!networkMode || networkReady) && (PlayerHealth <= 0 || GoblinHealth > 0);
            // Key labels are rewritten on each tick, so a changed binding shows up without
            // rebuilding the bar.
            if (DesktopCombat && attackKeyLabel) attackKeyLabel.text = BindingLabel("attack"); for (var hotkeyIndex=0;hotkeyIndex<3;hotkeyIndex++) if (hotbarKeyLabels[hotkeyIndex]) hotbarKeyLabels[hotkeyIndex].text = BindingLabel("spell"+(hotkeyIndex+1));
            // Hint priority: death, then no target, then the selected-target states (approaching,
            // out of range, melee below 2 units of range, ranged), else the idle prompt.
            attackHint.text = PlayerHealth <= 0 ? "RETURN TO TOWN" : GoblinHealth <= 0 ? "NO TARGET" : selected ? (pursuing ? "APPROACHING" : networkMode && TargetOutsideWeaponRange ? "OUT OF RANGE · MOVE CLOSER" : BasicAttackRange < 2f ? "MELEE ATTACK ON" : "RANGED ATTACK ON") : DesktopCombat ? BindingLabel("attack") + " · WEAPON ATTACK" : "TAP TO ENGAGE";
        }
        /// <summary>
        /// The sprite and texture made at runtime are destroyed here, because Unity objects created
        /// in code are not freed by garbage collection.
        /// </summary>
        void DestroyActionArt(){ if (hotbarSprite) Destroy(hotbarSprite); if (actionDisc) Destroy(actionDisc); if (actionTexture) Destroy(actionTexture); }
        /// <summary>
        /// Returns false only when the text does not start with "/", so the caller can treat it as
        /// chat; every slash command counts as handled, even when rejected.
        /// </summary>
        bool SendAdminDraft(string text)
        {
            if (!text.StartsWith("/", StringComparison.Ordinal)) return false;
            // The input is not cleared here, so the command stays in the box for sending after
            // reconnecting.
            if (!networkReady) { chatHint.text = "Reconnect before using the console. Command kept."; return true; }
            var ownerChanged = adminCommandOwner != worldSelf;
            // A new worldSelf identity drops the old pending command and the receipt history, so
            // results meant for a previous identity cannot match.
            if (ownerChanged) { pendingAdminCommand = null; adminCommandOwner = worldSelf; adminReceipts.Clear(); adminReceiptOrder.Clear(); }
            // /retryadmin resends the pending command object unchanged, with the same action_id,
            // and is rejected when nothing is pending.
            if (string.Equals(text,"/retryadmin",StringComparison.OrdinalIgnoreCase)) { if (pendingAdminCommand == null) { ConsoleLine("No console command is awaiting confirmation."); return true; } }
            else if (pendingAdminCommand != null) { ConsoleLine("A command is awaiting confirmation. Use /retryadmin to retry the same request."); return true; }
            else if (text.Length > 240) { ConsoleLine("Console commands must be 240 characters or fewer."); return true; }
            else { pendingAdminCommand = new TownCommand { type = "admin_command", text = text, action_id = Guid.NewGuid().ToString() }; }
            // Resets the delay timer and the one-time delay warning that TickAdminConsole reads,
            // then clears the draft.
            adminCommandSentAt = Time.unscaledTime; adminWaitingNotice = false; SendWorld(pendingAdminCommand); chatInput.text = ""; chatObservedDraft = ""; OpenChatDock(true);
            chatHint.text = "Console request sent; waiting for server confirmation."; return true;
        }
        void ConsoleLine(string message)
        {
            // Empty or null messages are ignored, so a packet with blank lines adds nothing.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            if (!chatDock)
            {
                BuildChatDock();
            }
            // Messages longer than 2048 characters are cut to their first 2048; the dock is
            // switched to the local channel and shown so the reply is visible.
            AddChatLine("local","Console",message.Length > 2048 ? message.Substring(0,2048) : message);
            ChooseChatChannel("local");
            chatDock.gameObject.SetActive(true);
        }
        // Unknown admin results leave the original command safely retryable.
        bool ReceiveAdminConsole(TownPacket packet)
        {
            if (packet.type != "admin_result")
            {
                return false;
            }

            // These refusal codes mean the command was not carried out, so the pending command is
            // kept for /retryadmin and its action_id is not recorded as a receipt.
            var definitiveFailure = !packet.approved && (packet.code == "busy" || packet.code == "rate_limited" || packet.code == "admin_unavailable" || packet.code == "command_uncertain" || packet.code == "stale_command");
            if (!definitiveFailure && pendingAdminCommand != null && packet.action_id == pendingAdminCommand.action_id) pendingAdminCommand = null;
            if (!definitiveFailure && !string.IsNullOrEmpty(packet.action_id))
            {
                // A repeated action_id is swallowed as handled, so a resent command's result is
                // printed only once.
                if (!adminReceipts.Add(packet.action_id))
                {
                    return true;
                }

                adminReceiptOrder.Enqueue(packet.action_id);
                // At most 128 receipts are kept; the queue keeps arrival order, so the 129th id
                // evicts the oldest one.
                while (adminReceiptOrder.Count > 128)
                {
                    adminReceipts.Remove(adminReceiptOrder.Dequeue());
                }
            }

            // The server publishes actual test-mode truth with every administrator result.
            adminGodmode = packet.godmode;
            RefreshAdminModeLabel();
            ConsoleLine(packet.message ?? (packet.approved ? "Command completed." : "Command denied."));
            foreach (var line in packet.lines ?? Array.Empty<string>())
            {
                ConsoleLine(line);
            }
            return true;
        }
        void TickAdminConsole()
        {
            // Never leave a disconnected client displaying an earlier session's invulnerability state.
            if (!networkReady && adminGodmode)
            {
                adminGodmode = false;
                RefreshAdminModeLabel();
            }

            // Fires once per send, since adminWaitingNotice is reset only in SendAdminDraft; it is
            // measured in unscaled time, so pausing does not delay it.
            if (pendingAdminCommand != null && !adminWaitingNotice && Time.unscaledTime - adminCommandSentAt > 8f)
            {
                adminWaitingNotice = true;
                ConsoleLine("The console response is delayed. Use /retryadmin to resend the same request safely.");
            }
        }
        void RefreshAdminModeLabel()
        {
            // The banner is built lazily the first time godmode turns on and then only shown or
            // hidden.
            if (!adminModeLabel && adminGodmode)
            {
                var root = UIRect(safe, "Administrator test mode", new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f,-62f), new Vector2(330f, 24f));
                adminModeLabel = UIText(root, "TEST MODE · INVULNERABLE", 12);
                adminModeLabel.alignment = TextAnchor.MiddleCenter;
                adminModeLabel.color = new Color(1f, 0.78f, 0.30f);
                adminModeLabel.raycastTarget = false;
                adminModeLabel.gameObject.AddComponent<Outline>().effectColor = Color.black;
            }
            // The parent root is toggled, and it is visible only while godmode is on and the
            // connection is ready.
            if (adminModeLabel) adminModeLabel.transform.parent.gameObject.SetActive(adminGodmode && networkReady);
        }

        void TrackAdvancement(TownProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            // A null character_id is treated as the empty string, so such profiles share one owner
            // key.
            var owner = profile.character_id ?? "";
            // Switching characters wipes the stored ranks, the queued notices, any running
            // celebration and the stats snapshot, so one character's ranks never trigger another's
            // notices.
            if (advancementOwner != owner)
            {
                advancementOwner = owner;
                advancementRanks.Clear();
                advancementQueue.Clear();
                if (advancementRoutine != null)
                {
                    StopCoroutine(advancementRoutine);
                }
                advancementRoutine = null;
                if (advancementVisual)
                {
                    advancementVisual.Stop();
                }
                advancementStats = null;
            }
            // The first profile after a reset only records a baseline and raises no notices.
            var baseline = !advancementRanks.ContainsKey("level");
            if (!baseline && profile.level > advancementRanks["level"])
            {
                var bonus = "";
                var newStats = profile.stats ?? profile.progression?.stats;
                if (newStats != null && advancementStats != null)
                {
                    var details = new List<string>();
                    // Each stat only reports gains; max_health going from 120 to 135 gives "+15
                    // HEALTH", and a lower or equal value adds nothing.
                    if (newStats.max_health > advancementStats.max_health) details.Add("+" + (newStats.max_health - advancementStats.max_health) + " HEALTH");
                    if (newStats.max_resource > advancementStats.max_resource) details.Add("+" + (newStats.max_resource - advancementStats.max_resource) + " " + (string.IsNullOrEmpty(newStats.resource_code) ? "MANA" : newStats.resource_code.ToUpperInvariant()));
                    if (newStats.capacity > advancementStats.capacity) details.Add("+" + (newStats.capacity - advancementStats.capacity) + " CAPACITY");
                    bonus = string.Join("  ·  ", details);
                }
                QueueAdvancement(new AdvancementNotice { key = "level", name = "Level", from = advancementRanks["level"], to = profile.level, detail = bonus });
            }
            // Keeps the highest level seen, so an older profile with a lower level cannot make a
            // later one look like a fresh advance.
            advancementRanks["level"] = Math.Max(profile.level, advancementRanks.GetValueOrDefault("level"));
            foreach (var skill in profile.progression?.skills ?? Array.Empty<ProgressionView.Skill>())
            {
                if (skill == null || string.IsNullOrEmpty(skill.code))
                {
                    continue;
                }
                var key = "skill:" + skill.code;
                // Skills seen for the first time after the baseline are only recorded, because
                // TryGetValue fails and no notice is queued.
                if (!baseline && advancementRanks.TryGetValue(key, out var previous) && skill.rank > previous)
                {
                    QueueAdvancement(new AdvancementNotice { key = key, name = skill.name ?? skill.code.Replace('_', ' '), from = previous, to = skill.rank, detail = skill.effect_summary });
                }
                advancementRanks[key] = Math.Max(skill.rank, advancementRanks.GetValueOrDefault(key));
            }
            // The stats snapshot is replaced only when this profile is not behind the stored
            // level, so the next level-up compares against current stats.
            if (baseline || profile.level >= advancementRanks["level"])
            {
                advancementStats = profile.stats ?? profile.progression?.stats;
            }
        }

        void QueueAdvancement(AdvancementNotice notice)
        {
            // Notices with the same key merge; queuing level 4→5 and then 5→6 leaves one notice
            // for 4→6.
            var existing = advancementQueue.Find(n => n.key == notice.key);
            if (existing != null)
            {
                existing.to = notice.to;
                // A merged level notice loses its detail, since the stat gains covered only one
                // step; it then shows "Level 4 → 6" instead.
                existing.detail = notice.key == "level" ? null : notice.detail;
            }
            else if (notice.key == "level")
            {
                // Level notices go to the front of the queue, ahead of skill notices.
                advancementQueue.Insert(0, notice);
            }
            else
            {
                advancementQueue.Add(notice);
            }
            // A chat line is added for every call, even when the notice was merged into an
            // existing one.
            AddChatLine("combat", "", notice.key == "level" ? string.Format("Congratulations! You have advanced to level {0}.", notice.to) : string.Format("Congratulations! Your {0} is now {1}.", notice.name, notice.to));
            if (advancementRoutine == null)
            {
                // Only one coroutine runs; it clears advancementRoutine when the queue empties, so
                // a later notice starts a new one.
                advancementRoutine = StartCoroutine(PlayAdvancements());
            }
        }

        IEnumerator PlayAdvancements()
        {
            // Waits one frame first, so ranks queued in the same profile update can merge before
            // anything is shown.
            yield return null;
            while (advancementQueue.Count > 0)
            {
                // Celebrations are held while there is no safe-area root or a menu or merchant
                // window is open.
                while (!safe || menuVisible || MerchantOpen)
                {
                    yield return null;
                }
                if (!advancementVisual)
                {
                    var root = UIRect(safe, "Advancement celebration", new Vector2(.5f, .74f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(700f, 240f));
                    advancementVisual = root.gameObject.AddComponent<TownAdvancementVisual>();
                    advancementVisual.Initialize(BodyFont);
                }
                var notice = advancementQueue[0];
                advancementQueue.RemoveAt(0);
                var level = notice.key == "level";
                var title = level ? string.Format("YOU HAVE ADVANCED\nTO LEVEL {0}!", notice.to) : string.Format("YOUR {0}\nIS NOW {1}!", notice.name.ToUpperInvariant(), notice.to);
                // Without a detail, the text shows the rank change, such as "Level 4 → 6".
                var detail = string.IsNullOrWhiteSpace(notice.detail) ? notice.name + " " + notice.from + " → " + notice.to : notice.detail;
                advancementVisual.Play(title, detail, level);
                // Notices play one at a time, with a short real-time gap between them.
                while (advancementVisual.Busy)
                {
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.18f);
            }
            advancementRoutine = null;
        }

        Material TownMaterial(string kind,Color color,Vector2 tiling)
        {
            var source = Resources.Load<Material>("TownArt/" + kind);
            // A Resources material is copied before it is tinted, so the asset itself is never
            // changed; without one the Surface() material is copied. Every material made here is
            // added to materials.
            var material = source ? new Material(source) : new Material(Surface()); material.name = "Town " + kind; material.color = color; material.mainTextureScale = tiling; materials.Add(material); return material;
        }
        void PrepareTownPalette()
        {
            // Curb and darkStone reuse the Stone source with their own tint and tiling; grass
            // tiles 18 times across its surface.
            grass = TownMaterial("Meadow",new Color(.36f,.43f,.25f),new Vector2(18,18)); stone = TownMaterial("Stone",new Color(.69f,.72f,.70f),Vector2.one); wood = TownMaterial("Timber",new Color(.78f,.65f,.48f),Vector2.one); plaster = TownMaterial("Plaster",new Color(.85f,.77f,.60f),new Vector2(3,2)); roof = TownMaterial("Slate",new Color(.48f,.53f,.56f),Vector2.one); cobble = TownMaterial("Cobble",new Color(.69f,.66f,.59f),Vector2.one); curb = TownMaterial("Stone",new Color(.76f,.76f,.70f),Vector2.one);
            // The emission keyword is enabled before the emission colour is set, so shaders that
            // check that keyword give the glass its faint amber glow.
            darkStone = TownMaterial("Stone",new Color(.60f,.64f,.66f),new Vector2(3,1)); windowGlass = Mat("Amber glass",new Color(.14f,.10f,.06f)); windowGlass.EnableKeyword("_EMISSION"); windowGlass.SetColor("_EmissionColor",new Color(.12f,.065f,.015f));
        }
        void RoadTile(int x,int z) { ModernRoadTile(x,z); }

        void Beam(string name, Vector3 from, Vector3 to, float width, Material material)
        {
            // A cube centred between the endpoints and stretched to their distance, then turned
            // from up toward the direction; from (0,0,0) to (0,2,2) gives a beam about 2.83 long,
            // tilted 45°.
            var beam = Shape(name, PrimitiveType.Cube, (from + to) / 2, new Vector3(width, Vector3.Distance(from, to), width), material, null);
            beam.transform.rotation = Quaternion.FromToRotation(Vector3.up, to - from);
        }
        void Gable(string name,float x,float z,float w,Material material)
        {
            var half = w / 2f;
            var mesh = new Mesh { name = "Plastered gable" };
            // A triangle w wide at the base and 1.25 high; its vertices are listed twice so each
            // face gets its own normals.
            mesh.vertices = new[]{new Vector3(-half,0,0), new Vector3(half,0,0), new Vector3(0,1.25f,0), new Vector3(-half,0,0), new Vector3(half,0,0), new Vector3(0,1.25f,0)};
            mesh.uv = new[]{Vector2.zero,Vector2.right,new Vector2(.5f,1),Vector2.zero,Vector2.right,new Vector2(.5f,1)};
            // The two triangles wind in opposite directions so the gable renders from both sides;
            // the mesh is added to architectureMeshes.
            mesh.triangles = new[]{0,2,1,3,4,5}; mesh.RecalculateNormals(); mesh.RecalculateBounds(); architectureMeshes.Add(mesh);
            // The local origin sits at height 3.05 under environmentParent, so the gable's base
            // sits at that height.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(environmentParent,false); go.transform.localPosition = new Vector3(x,3.05f,z);
            go.GetComponent<MeshFilter>().sharedMesh=mesh; go.GetComponent<MeshRenderer>().sharedMaterial=material;
        }
    }
}
