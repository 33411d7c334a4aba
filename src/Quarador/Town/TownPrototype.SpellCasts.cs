/*
 * Handles the social side of the town client and the visuals for spell casts the server has
 * confirmed. ReceiveSocial updates the friend, party and invite state that PopulateSocial later
 * reads to build the Friends, Social and Party pages, and it reopens whichever of those pages is
 * visible. ConfirmedSpell sends each confirmed cast event down one visual path: a spellcraft
 * effect, a projectile, a beam, a thrown dagger, an aura or a pulse. Those paths run as coroutines
 * that create temporary objects and destroy them when done. The cast notice and the world loading
 * overlay are built lazily once, then shown and hidden each tick by TickCastNotice and
 * TickWorldLoading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quarador.Local;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        private void ReceiveSocial(TownPacket packet)
        {
            // Chat packets return early, so the page rebuild at the end of this method is skipped
            // for them.
            if (packet.type == "chat") { ReceiveChatLine(packet); return; }
            // A friend request only raises a ten-second notice in unscaled time; the friend list
            // itself is not changed here.
            if (packet.type == "friend_request") { networkMessage = packet.name + " updated a friend request. Open Friends and Refresh."; networkErrorUntil = Time.unscaledTime + 10f; }
            // The whole party is replaced. Once the player belongs to a party, any pending
            // incoming invitation is dropped.
            if (packet.type == "party") { townParty = packet.party; RefreshPartyMap(); if (townParty != null) { partyInviteId = null; partyInviteName = null; } }
            // Outgoing invites are keyed by target id, so a repeat invite to the same player
            // overwrites the earlier entry and its expiry.
            if (packet.type == "party_invite_sent") { outgoingPartyInvites[packet.target_id] = new OutgoingPartyInvite { id = packet.target_id, name = packet.name, expires = packet.expires_at_ms }; }
            if (packet.type == "party_invite_closed")
            {
                if (!string.IsNullOrEmpty(packet.target_id)) outgoingPartyInvites.Remove(packet.target_id);
                // An empty source id, or one matching the shown invitation, clears the incoming
                // invite; a close for any other source leaves it in place.
                if (string.IsNullOrEmpty(packet.source_id) || packet.source_id == partyInviteId) { partyInviteId = null; partyInviteName = null; }
            }
            // Only one incoming invitation is kept, so a newer invite replaces the older one.
            if (packet.type == "party_invite") { partyInviteId = packet.source_id; partyInviteName = packet.name; networkMessage = packet.name + " invited you to a party. Open Social."; networkErrorUntil = Time.unscaledTime + 10f; }
            // The open social page is rebuilt so it shows the new state. The chat draft is saved
            // and restored around the rebuild so the player's unsent text survives.
            if (menuVisible && (townPage == "Chat" || townPage == "Social" || townPage == "Party"))
            {
                string draft = chatInput ? chatInput.text : "";
                OpenMmo(townPage);
                if (chatInput) chatInput.text = draft;
            }
        }

        /// <summary>
        /// Returns false for pages it does not render, so the caller can try other builders. Chat
        /// and "Channel: " pages only open the chat dock. The Social and Party pages share one
        /// layout.
        /// </summary>
        private bool PopulateSocial(string page)
        {
            if (page != "Friends" && page != "Social" && page != "Party")
            {
                if (page != "Chat" && !page.StartsWith("Channel: ")) return false;
                OpenChatDock(true);
                return true;
            }
            SocialNavigation(page == "Friends");
            if (page == "Friends")
            {
                // A missing profile or friend list is treated as empty, so the empty-state card is
                // shown.
                TownFriend[] friends = townProfile?.friends ?? Array.Empty<TownFriend>();
                if (friends.Length == 0) Card("YOUR FRIENDS", "Add someone from Nearby Players or right-click a player in the world.");
                foreach (TownFriend f in friends)
                {
                    // Each button's lambda captures this local id, not the loop variable.
                    string id = f.id; var actions = new List<(string, Action)>();
                    // Accept appears only on requests received by the player; sent requests get
                    // only Remove. The status reads request direction while pending and Online or
                    // Offline otherwise.
                    if (f.status == "pending" && f.incoming) actions.Add(("Accept", () => AdventureAction("friend-accept", id, null, null, 1)));
                    if (f.status == "accepted") actions.Add(("Whisper", () => { chatChannel = "private"; whisperTarget = id; OpenMmo("Chat"); }));
                    actions.Add(("Remove", () => AdventureAction("friend-remove", id, null, null, 1)));
                    SocialPlayerRow(f.name, f.status == "pending" ? (f.incoming ? "Friend request received" : "Request sent") : (f.online ? "Online" : "Offline"), actions.ToArray());
                }
                InterfaceSection("NEARBY PLAYERS");
                foreach (KeyValuePair<string, RemoteAvatar> visitor in visitors)
                {
                    string id = visitor.Key;
                    SocialPlayerRow(visitor.Value.name, "Nearby", ("Add friend", () => AdventureAction("friend-request", id, null, null, 1)));
                }
                // Refresh asks the world server to resend data; the list is only redrawn when a
                // later packet arrives.
                Setting("Refresh friends", () => SendWorld(new TownCommand { type = "refresh" }));
                return true;
            }
            InterfaceSection("YOUR PARTY");
            if (townParty == null) Card("EXPLORING SOLO", "Invite a nearby adventurer to form a party of up to four.");
            else
            {
                foreach (TownPartyMember member in townParty.members ?? Array.Empty<TownPartyMember>())
                {
                    string id = member.id;
                    var actions = new List<(string, Action)>();
                    // Each heal ability usable on this member becomes a button. The ability is
                    // copied into selected so each lambda casts its own ability.
                    foreach (TownAbility ability in AllyHealAbilities(member))
                    {
                        TownAbility selected = ability;
                        actions.Add((selected.name, () => CastOnPartyMember(selected, id)));
                    }
                    // An online member's row reads, for example, "45 / 60 health · Other floor";
                    // an offline member's row reads only "Offline".
                    SocialPlayerRow(member.name + (member.id == townParty.leader ? " · Leader" : ""), member.online ? member.hp + " / " + member.max_hp + " health" + (member.out_of_floor ? " · Other floor" : "") : "Offline", actions.ToArray());
                }
                Card("REWARD SHARING", townParty.reward_rule ?? "Rewards follow individual contributions.");
                Setting("Leave party", () => SendWorld(new TownCommand { type = "social", operation = "leave" }));
            }
            if (partyInviteId != null)
            {
                // The invitation id is captured now, so Accept and Decline act on the invite shown
                // even if partyInviteId changes before the click.
                string invitation = partyInviteId;
                SocialPlayerRow(partyInviteName, "Invited you to a party", ("Accept", () => SendWorld(new TownCommand { type = "social", operation = "accept", target_id = invitation })), ("Decline", () => SendWorld(new TownCommand { type = "social", operation = "decline", target_id = invitation })));
            }
            // The loop walks a copy of the values because expired entries are removed from the
            // dictionary during it. An invite whose expiry equals the server time, such as 5000
            // against 5000, counts as expired. An invitee who already appears in the party is also
            // dropped.
            foreach (OutgoingPartyInvite invitation in new List<OutgoingPartyInvite>(outgoingPartyInvites.Values))
            {
                if (invitation.expires <= worldServerTime || (townParty?.members != null && Array.Exists(townParty.members, member => member.id == invitation.id))) { outgoingPartyInvites.Remove(invitation.id); continue; }
                string target = invitation.id;
                SocialPlayerRow(invitation.name, "Invitation pending", ("Cancel", () => SendWorld(new TownCommand { type = "social", operation = "cancel", target_id = target })));
            }
            InterfaceSection("NEARBY PLAYERS");
            if (visitors.Count == 0) Card("NO ONE NEARBY", "Players in your area will appear here.");
            foreach (KeyValuePair<string, RemoteAvatar> visitor in visitors)
            {
                // Members already in the party lose the Invite button and show "In your party";
                // Whisper is always offered.
                string id = visitor.Key; string name = visitor.Value.name; bool inParty = townParty?.members != null && Array.Exists(townParty.members, member => member.id == id);
                var actions = new List<(string, Action)>();
                if (!inParty) actions.Add(("Invite", () => SendWorld(new TownCommand { type = "social", operation = "invite", target_id = id })));
                actions.Add(("Whisper", () => { chatChannel = "private"; whisperTarget = id; OpenMmo("Chat"); }));
                SocialPlayerRow(name, inParty ? "In your party" : "Nearby", actions.ToArray());
            }
            return true;
        }
        private void ShowCastNotice(string text, bool error)
        {
            // The mana bar warning is raised before the safe-area check, so it fires even when no
            // notice can be drawn. It matches "not enough mana" in any letter case.
            if (error && manaBar && !string.IsNullOrEmpty(text) && text.IndexOf("not enough mana", StringComparison.OrdinalIgnoreCase) >= 0) manaBar.WarnInsufficientMana();
            if (!safe) return;
            if (!castNotice)
            {
                // The notice is built once under the safe area, 280 by 24, 54 units below the top
                // centre. Its background does not take raycasts, so clicks reach the controls
                // behind it.
                var rect = UIRect(safe, "Cast feedback", new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-54), new Vector2(280,24));
                rect.gameObject.AddComponent<Image>().color = new Color(.025f,.04f,.045f,.9f); rect.GetComponent<Image>().raycastTarget = false;
                castNotice = UIText(rect, text, 11); castNotice.alignment = TextAnchor.MiddleCenter;
            }
            // The parent is the background panel; moving it to last sibling draws it above other
            // safe-area UI.
            castNotice.transform.parent.SetAsLastSibling();
            castNotice.transform.parent.gameObject.SetActive(true);
            castNotice.text = text;
            castNotice.color = error ? new Color(1, .68f, .4f) : new Color(.55f, .95f, .86f);
            // Errors stay for 3 seconds in orange; successes stay for 1.1 seconds in teal.
            castNoticeUntil = Time.unscaledTime + (error ? 3 : 1.1f);
        }
        private void TickCastNotice()
        {
            // This tick also drives rune aiming and PvP control, so it must run every frame even
            // when no notice is showing.
            MaintainRuneAim();
            TickPvpControl();
            if (castNotice && Time.unscaledTime > castNoticeUntil) castNotice.transform.parent.gameObject.SetActive(false);
        }
        /// <summary>
        /// The player's own casts flash the ability button and show a notice. The name is looked up
        /// first in the profile abilities, then in the runes, and falls back to the raw code. Every
        /// cast then plays its gesture, turns the caster, and follows exactly one visual branch
        /// below, most of which return.
        /// </summary>
        private void ConfirmedSpell(TownEvent evt, Transform source, Transform target)
        {
            if (evt.source_id == worldSelf)
            {
                FlashAbility(evt.ability_code);
                TownAbility selectedAbility = townProfile?.abilities == null ? null : Array.Find(townProfile.abilities, a => a.code == evt.ability_code);
                if (selectedAbility == null) selectedAbility = townProfile?.runes == null ? null : Array.Find(townProfile.runes.All, a => a.code == evt.ability_code);
                ShowCastNotice((selectedAbility?.name ?? evt.ability_code) + " cast", false);
            }
            if (!source) return;
            Animator sourceAnimator = source.GetComponentInChildren<Animator>();
            string gesture = SpellGesture(evt.ability_code, sourceAnimator);
            // The gesture plays only if the controller has a trigger with that name. Other cast
            // triggers are reset first so a trigger still queued from an earlier cast does not
            // play after this one.
            if (sourceAnimator && Array.Exists(sourceAnimator.parameters, parameter => parameter.name == gesture && parameter.type == AnimatorControllerParameterType.Trigger))
            {
                foreach (string reaction in new[] { "Attack", "Cast", "CastArea", "CastDirect" }) if (Array.Exists(sourceAnimator.parameters, parameter => parameter.name == reaction && parameter.type == AnimatorControllerParameterType.Trigger)) sourceAnimator.ResetTrigger(reaction);
                sourceAnimator.SetTrigger(gesture);
            }
            // An offensive cast with no target, or aimed at the caster, gets a temporary ground
            // point at the event's x and z. The point is destroyed after 6 seconds, so effects aim
            // at the ground.
            if (OffensiveSpell(evt.ability_code) && (target == null || target == source))
            {
                var point = new GameObject("Confirmed spell target");
                point.transform.SetParent(transform);
                point.transform.position = new Vector3(evt.x, 0, evt.z);
                target = point.transform;
                Destroy(point, 6);
            }
            // The energy beam faces the server's facing angle. Other offensive casts, except the
            // beam and the great thunderstorm, turn toward the target. The squared-length check
            // skips targets closer than 0.1 units, where LookRotation has no direction.
            if (evt.ability_code == "energy_beam") source.rotation = Quaternion.Euler(0, evt.facing, 0);
            if (OffensiveSpell(evt.ability_code) && target && evt.ability_code != "energy_beam" && evt.ability_code != "great_thunderstorm")
            {
                Vector3 facing = target.position - source.position; facing.y = 0;
                if (facing.sqrMagnitude > .01f) source.rotation = Quaternion.LookRotation(facing);
            }
            // For spellcraft-supported codes, an impact is registered for the main target and for
            // each id in target_ids, all with the same delay. The effect plays in reduced form if
            // either the reduced-effects or the low-power preference is 1, and the method returns.
            if (TownSpellcraftEffect.Supports(evt.ability_code))
            {
                float delay = TownSpellcraftEffect.ImpactDelay(evt.ability_code);
                RegisterImpact(evt.source_id, evt.target_id, evt.ability_code, delay);
                foreach (string targetId in evt.target_ids ?? Array.Empty<string>())
                    RegisterImpact(evt.source_id, targetId, evt.ability_code, delay);
                var targetPoints = Array.ConvertAll(evt.target_ids ?? Array.Empty<string>(), id => SpellTargetPoint(evt, id));
                var ground = new Vector3(evt.x, 0, evt.z);
                if (evt.ability_code == "energy_beam") ground = new Vector3(evt.x, 0, evt.z);
                TownSpellcraftEffect.Play(transform, source, target, ground, targetPoints, player, evt.ability_code, evt.id,
                    LocalPreferences.GetInt("quarador.spellEffects.reduced", 0) == 1 || LocalPreferences.GetInt("quarador.lowPower", 0) == 1);
                return;
            }
            // A delay above zero means a travelling projectile. radiant_bolt takes 0.28 seconds,
            // hunting spells and attack runes use their travel time, and every other code
            // registers no delayed impact here.
            float projectileDelay = evt.ability_code == "radiant_bolt" ? .28f : ElementalHuntingSpell(evt.ability_code) ? HuntingTravelTime(evt.ability_code, source.position, target ? target.position : source.position) : AttackRuneCode(evt.ability_code) ? RuneTravelTime(evt.ability_code) : 0;
            if (projectileDelay > 0) RegisterImpact(evt.source_id, evt.target_id, evt.ability_code, projectileDelay);
            if (evt.ability_code == "lightning_bolt")
            {
                TownLightningBoltEffect.Play(transform, source, target, new Vector3(evt.x, 0, evt.z), player, evt.id,
                    LocalPreferences.GetInt("quarador.spellEffects.reduced", 0) == 1 || LocalPreferences.GetInt("quarador.lowPower", 0) == 1);
                return;
            }
            // Each listed beam target gets its impact 0.2 seconds after the cast.
            if (evt.ability_code == "energy_beam") { foreach (string targetId in evt.target_ids ?? Array.Empty<string>()) RegisterImpact(evt.source_id, targetId, evt.ability_code, .2f); StartCoroutine(EnergyBeam(evt, source)); return; }
            // The magic wall rune needs no visual beyond the gesture.
            if (evt.ability_code == "magic_wall_rune") return;
            if (evt.ability_code == "throw")
            {
                // The impact delay uses the same distance/24 clamp as the dagger's flight,
                // measured here between the transform positions.
                if (target) { RegisterImpact(evt.source_id, evt.target_id, evt.ability_code, ThrowTravelTime(source.position, target.position)); StartCoroutine(ThrowDagger(source, target)); }
                return;
            }
            // Hunting spells other than firebolt and frost_shard fly by their own coroutine; those
            // two fall through to SpellFlight further down.
            if (ElementalHuntingSpell(evt.ability_code) && evt.ability_code != "firebolt" && evt.ability_code != "frost_shard") { if (target) StartCoroutine(HuntingSpellFlight(evt, source, target)); return; }
            if (evt.ability_code == "radiant_bolt") { if (target) StartCoroutine(ArcaneFlight(source.position + Vector3.up * 1.15f, target.position + Vector3.up, target, .28f, new Color(1f, .85f, .4f), "holy")); return; }
            // AuthoredSpell runs for every code that gets this far. ExpandedSpell returning true
            // ends handling.
            AuthoredSpell(evt, source, target);
            if (ExpandedSpell(evt, source, target)) return;
            // Codes other than firebolt and frost_shard draw a cast sigil at the caster: green for
            // heal and light_heal, blue otherwise.
            if (evt.ability_code != "firebolt" && evt.ability_code != "frost_shard")
                StartCoroutine(SpellAura(source.position, evt.ability_code == "firebolt" ? new Color(1, .28f, .05f) : evt.ability_code == "heal" || evt.ability_code == "light_heal" ? new Color(.3f, 1f, .55f) : new Color(.18f, .65f, 1f), .32f, false));
            if (evt.ability_code == "firebolt" || evt.ability_code == "frost_shard") { if (target) { StartCoroutine(SpellFlight(source, target, evt.ability_code == "frost_shard")); return; } }
            else if (evt.ability_code == "heal" || evt.ability_code == "light_heal") { if (target) { if (healingSpell && !(magicLibrary?.Find("healing")?.prefab)) EnhanceSpell(Instantiate(healingSpell, target.position, Quaternion.identity, transform)); StartCoroutine(SpellAura(target.position, new Color(.3f, 1f, .55f), .7f, true)); return; } }
            else if (evt.ability_code == "smite") { if (target) { StartCoroutine(SmiteStrike(target.position)); return; } }
            else if (evt.ability_code == "ward") { StartCoroutine(WardPulse(source)); return; }
            else if (target) { StartCoroutine(TechniqueImpact(source.position, target.position, new Color(.85f,.8f,.55f), evt.ability_code == "aimed_shot")); return; }
            else { StartCoroutine(WardPulse(source)); }
        }

        /// <summary>
        /// A live actor's position is preferred, flattened to the ground. Otherwise the matching
        /// entry in target_positions is used, and failing that the event's own ground point.
        /// </summary>
        private Vector3 SpellTargetPoint(TownEvent evt, string id)
        {
            Transform actor = CombatActorRoot(id);
            if (actor) return new Vector3(actor.position.x, 0, actor.position.z);
            var position = evt.target_positions == null ? null : Array.Find(evt.target_positions, item => item.target_id == id);
            return position == null ? new Vector3(evt.x, 0, evt.z) : new Vector3(position.x, 0, position.z);
        }

        /// <summary>
        /// Any code not among these seven support spells counts as offensive, including codes the
        /// client does not know.
        /// </summary>
        private static bool OffensiveSpell(string code)
        {
            return code != "ward" && code != "heal" && code != "light_heal" && code != "renew" && code != "cleanse" && code != "mending_rune" && code != "frost_nova";
        }

        private IEnumerator SpellFlight(Transform source, Transform target, bool frost)
        {
            if (!source || !target) yield break;
            // The bolt leaves 1.15 units above the caster and aims 1 unit above the target's root.
            Vector3 start = source.position + Vector3.up * 1.15f; Vector3 end = target.position + Vector3.up;
            Color color = frost ? new Color(.22f, .72f, 1f) : new Color(1f, .28f, .045f);
            yield return ArcaneFlight(start, end, target, SpellTravelTime(start, end), color, frost ? "ice_hit" : "fire");
        }

        private Material SpellAccent()
        {
            // One emissive material is created lazily and shared. An emission above 1 makes it
            // glow, and per-effect colours come from property blocks so the material is never
            // copied.
            if (!spellAccent) { spellAccent = Mat("Spell radiance", Color.white); spellAccent.EnableKeyword("_EMISSION"); spellAccent.SetColor("_EmissionColor", new Color(1.4f, 1.4f, 1.4f)); }
            return spellAccent;
        }

        private void EnhanceSpell(GameObject instance)
        {
            instance.transform.localScale *= 1.12f;
            foreach (ParticleSystem emitter in instance.GetComponentsInChildren<ParticleSystem>()) { var settings = emitter.main; settings.scalingMode = ParticleSystemScalingMode.Hierarchy; }
            foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>()) trail.widthMultiplier *= 1.15f;
        }

        private IEnumerator SpellAura(Vector3 position, Color color, float duration, bool impact = false)
        {
            var go = new GameObject(impact ? "Spell impact halo" : "Spell cast sigil"); go.transform.SetParent(transform);
            // The 49 points step by π/24, so index 48 lands at 2π on top of index 0 and closes the
            // ring.
            var ring = go.AddComponent<LineRenderer>(); ring.sharedMaterial = SpellAccent(); ring.positionCount = 49; ring.startWidth = ring.endWidth = impact ? .09f : .045f;
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); block.SetColor("_EmissionColor", color * 1.7f); ring.SetPropertyBlock(block);
            var light = go.AddComponent<Light>(); light.type = LightType.Point; light.color = color; light.range = 3.5f; light.shadows = LightShadows.None; light.transform.position = position + Vector3.up;
            for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
            {
                // An impact halo grows from 0.25 to 1.15 units; a cast sigil shrinks from 0.8 to
                // 0.4. Width and light fade linearly to zero, using unscaled time so the effect
                // runs while the game is paused.
                float particle = t / duration; float radius = impact ? Mathf.Lerp(.25f, 1.15f, particle) : Mathf.Lerp(.8f, .4f, particle);
                ring.widthMultiplier = (impact ? .09f : .045f) * (1 - particle); light.intensity = (1 - particle) * 2f;
                // Every fourth point is pushed out by 10%, giving the ring a notched edge.
                for (int index = 0; index < 49; index++) { float angle = index * Mathf.PI / 24f; float r = radius * (index % 4 == 0 ? 1.1f : 1f); ring.SetPosition(index, position + new Vector3(Mathf.Cos(angle) * r, .09f, Mathf.Sin(angle) * r)); }
                yield return null;
            }
            Destroy(go);
        }

        private IEnumerator SmiteStrike(Vector3 position)
        {
            // The column runs from 4 units above the point down to 0.2 above it and tapers to
            // nothing over 0.3 seconds. A 0.6-second halo runs alongside it.
            var go = new GameObject("Smite column"); go.transform.SetParent(transform); var beam = go.AddComponent<LineRenderer>(); beam.sharedMaterial = SpellAccent(); beam.positionCount = 2; beam.SetPosition(0, position + Vector3.up * 4); beam.SetPosition(1, position + Vector3.up * .2f);
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", new Color(1,.85f,.3f)); block.SetColor("_EmissionColor", new Color(2,1.5f,.4f)); beam.SetPropertyBlock(block);
            StartCoroutine(SpellAura(position, new Color(1,.8f,.25f), .6f, true));
            for (float t=0;t<.3f;t+=Time.unscaledDeltaTime)
            {
                beam.startWidth = .3f * (1 - t / .3f);
                beam.endWidth = .14f * (1 - t / .3f);
                yield return null;
            }
            Destroy(go);
        }

        private IEnumerator WardPulse(Transform source)
        {
            if (!wardMaterial) wardMaterial = Mat("Ward pulse", new Color(.25f,.7f,1f));
            var obj = new GameObject("Confirmed ward"); obj.transform.SetParent(transform); var ring = obj.AddComponent<LineRenderer>(); ring.sharedMaterial = wardMaterial; ring.positionCount = 41; ring.startWidth = ring.endWidth = .05f;
            // The radius grows from 0.4 to about 1.1 over 0.7 seconds. The loop stops early if the
            // caster is destroyed, and the ring is still removed.
            for (float t=0;t<.7f && source;t+=Time.unscaledDeltaTime)
            {
                for (int index=0;index<41;index++) { float angle=index*Mathf.PI/20f; ring.SetPosition(index, source.position + new Vector3(Mathf.Cos(angle)*(.4f+t),.08f,Mathf.Sin(angle)*(.4f+t))); }
                yield return null;
            }
            Destroy(obj);
        }
        /// <summary>
        /// Distance divided by 24, clamped to 0.16 to 0.65 seconds. For example, 6 units gives 0.25
        /// seconds, 2 units gives 0.16, and 30 units gives 0.65.
        /// </summary>
        private static float ThrowTravelTime(Vector3 from, Vector3 to) { return Mathf.Clamp(Vector3.Distance(from,to)/24f,.16f,.65f); }
        private IEnumerator ThrowDagger(Transform source, Transform target)
        {
            GameObject dagger = TownThrowingDaggerArtwork.CreateModel("Confirmed thrown dagger", true); dagger.transform.SetParent(transform);
            // The dagger starts 0.45 units in front of the caster at hand height and aims at the
            // target's chest. Flight time is fixed at launch, but the end point is re-read each
            // frame to follow a moving target.
            Vector3 start = source.position + source.forward * .45f + Vector3.up * 1.35f; Vector3 end = target.position + Vector3.up;
            float distance = Vector3.Distance(start,end); float flight = Mathf.Clamp(distance/24f,.16f,.65f);
            for (float t=0;t<flight && source && target;t+=Time.unscaledDeltaTime)
            {
                float progress = t/flight; end = target.position + Vector3.up;
                // The 4·p·(1−p) term lifts the dagger into an arc that peaks 1 unit up at
                // mid-flight, while it spins 720 degrees around its travel axis.
                dagger.transform.position = Vector3.Lerp(start,end,progress) + Vector3.up * 4 * progress * (1 - progress);
                Vector3 path = end - dagger.transform.position; if (path.sqrMagnitude > .01f) { Quaternion rotation = Quaternion.LookRotation(path); dagger.transform.rotation = rotation * Quaternion.Euler(0,0,Mathf.Lerp(0,720,progress)); }
                yield return null;
            }
            Destroy(dagger);
            // The impact sprite is drawn only if the target still exists when the flight ends.
            if (target) TownFourDirectionalSpell.ImpactSprite(transform,new Vector3(target.position.x,.08f,target.position.z),new Color(.88f,.9f,.96f),.55f,player,null, LocalPreferences.GetInt("quarador.spellEffects.reduced", 0) == 1 || LocalPreferences.GetInt("quarador.lowPower", 0) == 1);
        }

        private void ShowWorldLoading()
        {
            if (!worldLoading)
            {
                // The overlay is built once and stretched over the whole canvas. Retry and
                // Characters start hidden; TickWorldLoading decides when to show them.
                worldLoading = UIRect(canvas.transform, "World loading", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                worldLoading.anchorMax = Vector2.one; worldLoading.offsetMin = worldLoading.offsetMax = Vector2.zero;
                worldEntrance = ArMmo.QuaradorLoadingView.Create(worldLoading);
                worldLoadingRetry = UIButton(worldLoading, "Retry connection", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(-110,62), new Vector2(200,42), RetryWorld);
                worldLoadingCharacters = UIButton(worldLoading, "Characters", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(110,62), new Vector2(200,42), () => SceneManager.LoadScene("QuaradorOpening"));
            }
            worldLoading.SetAsLastSibling(); worldLoading.gameObject.SetActive(true);
            worldLoadingRetry.gameObject.SetActive(false); worldLoadingCharacters.gameObject.SetActive(false);
        }

        private void TickWorldLoading()
        {
            // The floor transition is ticked first, so it advances even before the overlay exists.
            TickFloorTransition();
            if (!worldLoading) return;
            if (networkReady && floorTransitionWaiting) { worldLoading.gameObject.SetActive(false); return; }
            // The overlay hides once the network is ready, the first snapshot is done and a region
            // is set. The camera snaps only on the frame the overlay is hidden, not every tick.
            if (networkReady && !firstSnapshot && currentRegion != null)
            {
                if (worldLoading.gameObject.activeSelf) { SnapWorldCamera(); worldLoading.gameObject.SetActive(false); }
                return;
            }
            worldLoading.gameObject.SetActive(true); worldLoading.SetAsLastSibling();
            worldEntrance.SetStage(networkReady ? "Bringing the world to life" : "Beyond the gates", networkReady ? "Preparing your surroundings…" : networkMessage);
            // Retry and Characters appear only when the connection is down, no join is in progress
            // and no socket exists.
            bool retry = !networkReady && !joining && worldSocket == null;
            if (retry) worldEntrance.SetStage("The gates are still here", networkMessage + "\nRetry your connection, or return to your characters.");
            worldLoadingRetry.gameObject.SetActive(retry);
            worldLoadingCharacters.gameObject.SetActive(retry);
        }
        private void BuildWorldObjects(TownWorldObject[] objects)
        {
            // All old art is destroyed before the new list is built. A null list clears the world,
            // and the new art is keyed by object id.
            CloseWorldContext();
            foreach (Transform art in objectArt.Values) if (art) Destroy(art.gameObject);
            objectArt.Clear();
            worldObjects = objects ?? Array.Empty<TownWorldObject>();
            foreach (TownWorldObject obj in worldObjects) objectArt[obj.id] = CreateWorldObjectArt(obj.kind, obj.name, obj.x, obj.z);
        }
    }
}
