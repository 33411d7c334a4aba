/*
 * Runs one fight whose outcome the service decides, and shows it on screen. Begin builds the HUD,
 * then either rejoins a valid open fight or POSTs a new one; Enter lays out the spell buttons and
 * starts Place and Poll side by side. Place puts the creature on an AR anchor, or in a BattleArena
 * when it cannot. Poll and the action buttons both go through Send, which numbers its requests so
 * that an older reply never overwrites a newer one. Each applied snapshot replays its fresh events
 * as sounds, animations and bolts, and leaving the "active" state runs Conclude. Close and Leave
 * reload the inventory, destroy this object and then call the finished callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArMmo.Presentation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace ArMmo
{
    /// <summary>
    /// An online fight with a creature from the world map. The service owns the fight: it rolls the
    /// player's spells, the potion and the creature's attacks. This screen places the creature (on the
    /// AR floor, or in the BattleArena when AR is not tracking), sends the player's actions, polls the
    /// fight and replays its new combat events, and hands back to the map when the fight is over.
    /// </summary>
    public sealed class OnlineCombat : MonoBehaviour
    {
        /// <summary>
        /// Serializable record whose field names JsonUtility uses as JSON keys: a spawn id, a
        /// position with an accuracy in metres, and an observation time string.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            public string spawn_id;
            public double latitude, longitude;
            public float accuracy_m;
            public string observed_at;
        }

        /// <summary>One thing that happened in the fight: kind is cast, potion, creature_attack, dodge,
        /// victory, defeat or retreat; at is its server time (ISO-8601).</summary>
        [Serializable]
        public sealed class CombatEvent
        {
            public int id;
            public string at, kind, ability, text;
            public int amount;
        }

        [Serializable]
        public sealed class Ability
        {
            public string code, name;
            public int mana_cost;
        }

        [Serializable]
        public sealed class Reward
        {
            public int gold, xp;
            public string[] items;
        }

        /// <summary>The fight as the service holds it; state is active, victory, defeat or retreated.
        /// gold, xp and level are the character's own after what the fight has given.</summary>
        [Serializable]
        public sealed class Snapshot
        {
            public string id, state, spawn_id, creature_code, creature_name;
            public int creature_level, creature_health, creature_max_health;
            public int player_health, player_max_health, player_max_mana, potions;
            public float player_mana;
            /// <summary>
            /// latitude and longitude are where the fight began, and the spawn_ pair is the spawn
            /// itself; Where treats a spawn at exactly (0, 0) as having no position.
            /// </summary>
            public double latitude, longitude, spawn_latitude, spawn_longitude;
            public Ability[] abilities;
            public Reward rewards;
            public int gold, xp, level;
            public CombatEvent[] events;
        }

        /// <summary>
        /// Every fight reply wraps its snapshot under "data", and Read unwraps it.
        /// </summary>
        [Serializable]
        public sealed class Envelope { public Snapshot data; }

        /// <summary>
        /// Error replies have the form {"error":{"code","message"}}; Explain uses only the message.
        /// </summary>
        [Serializable] sealed class Problem { public ProblemDetail error; }
        [Serializable] sealed class ProblemDetail { public string code, message; }
        /// <summary>
        /// Serialized by JsonUtility as {"ability":"&lt;code&gt;"} for the cast request.
        /// </summary>
        [Serializable] sealed class CastBody { public string ability; }

        /// <summary>A fight the service still runs, with the numbers the screen needs.</summary>
        public static bool Valid(Snapshot snapshot) =>
            snapshot != null && !string.IsNullOrEmpty(snapshot.id) && snapshot.state == "active" &&
            snapshot.creature_max_health > 0 && snapshot.player_max_health > 0;

        /// <summary>
        /// host supplies the AR camera, the AR managers and the creature and spell prefabs;
        /// finished is the Begin callback, which Leave invokes.
        /// </summary>
        Encounter host;
        Action finished;
        Snapshot snapshot;
        /// <summary>
        /// Remembers which events of the current fight have already been shown, so that each reply
        /// replays only new ones.
        /// </summary>
        readonly CombatEventJournal journal = new CombatEventJournal();
        /// <summary>
        /// Reused result buffer for the placement raycast.
        /// </summary>
        readonly List<ARRaycastHit> hits = new List<ARRaycastHit>();
        /// <summary>
        /// The status line, which Refresh copies to the HUD every frame; most steps simply
        /// overwrite it.
        /// </summary>
        string message = "Entering the encounter…";
        /// <summary>
        /// busy is true while an action request is outstanding and disables the action buttons;
        /// confirmRetreat arms the second retreat tap; closing is set once by Close and stops
        /// polling and further retreats.
        /// </summary>
        bool busy, confirmRetreat, closing;
        /// <summary>
        /// sent numbers every request that Send issues; applied is the highest number whose reply
        /// has been accepted.
        /// </summary>
        int sent, applied;
        GameObject creature;
        ARAnchor anchor;
        BattleArena arena;
        CreatureObstacleAvoidance avoidance;
        Animator animator;
        DemoAudio audioFeedback;
        Text heading, creatureText, statusText, playerText, potionText, retreatText;
        Image creatureBar, playerBar, manaBar, hurt;
        Button potionButton, retreatButton;
        RectTransform root;
        /// <summary>
        /// One entry per ability of the fight, kept so that Refresh can relabel each button and
        /// enable it by mana.
        /// </summary>
        readonly List<(Ability ability, Button button, Text text)> spells = new List<(Ability, Button, Text)>();
        readonly Color parchment = new Color(.94f, .87f, .71f);

        /// <summary>
        /// False before the first snapshot arrives and for every state other than "active"; all
        /// actions and the poll loop check it.
        /// </summary>
        bool Active => snapshot != null && snapshot.state == "active";
        /// <summary>
        /// The arena's camera once the fight has moved there, else the AR view camera; bolts, the
        /// approach and the turn hint all measure from it.
        /// </summary>
        Camera Eye => arena ? arena.Camera : host.view;
        /// <summary>
        /// Base path for this character's fights; the fight id and the action are appended to it.
        /// </summary>
        string Fights => "/characters/" + OnlineSession.Character.id + "/encounters";

        /// <summary>Starts the fight the entry body asks for, or rejoins the given open fight.
        /// onFinished runs once the player is back from a victory, a defeat or a retreat.</summary>
        public void Begin(Encounter host, string entryBody, Action onFinished, Snapshot resumeSnapshot)
        {
            this.host = host;
            finished = onFinished;
            // One DemoAudio per screen plays all of the cue sounds.
            audioFeedback = gameObject.AddComponent<DemoAudio>();
            // The HUD is built first because Enter's spell buttons are parented to root and
            // Refresh needs the labels.
            BuildUI();
            // A resume snapshot skips the POST only when Valid accepts it; a null snapshot, an
            // ended fight or zero max health opens a new fight with entryBody instead.
            if (Valid(resumeSnapshot))
            {
                message = "Your fight with " + resumeSnapshot.creature_name + " goes on.";
                Enter(resumeSnapshot);
            }
            else StartCoroutine(Open(entryBody));
        }

        IEnumerator Open(string body)
        {
            Snapshot started = null; string problem = null; long status = 0;
            // A null body is sent as "{}"; the callback only records the status and parses, and
            // all reactions happen after the request completes.
            yield return OnlineSession.Request("POST", Fights, body ?? "{}", null, (code, json) =>
            {
                status = code;
                if (code == 200 || code == 201) started = Read(json);
                else problem = Explain(code, json);
            });
            // Unity makes `this` compare false once the component is destroyed during the wait, so
            // no field is touched afterwards.
            if (!this) yield break;
            // A 401 means the session token no longer works, so Expired leaves for the opening
            // scene.
            if (status == 401) { Expired(); yield break; }
            // A 2xx reply that fails Valid counts as a failure too; with no snapshot Active stays
            // false, so the Retreat button then closes the screen at once.
            if (!Valid(started)) { message = problem ?? "The encounter could not start."; yield break; }
            message = started.creature_name + " stands before you!";
            Enter(started);
        }

        void Enter(Snapshot started)
        {
            snapshot = started;
            // Events from before this screen opened are history, not animation work.
            journal.Reset(started.id, started.events);
            // A missing abilities array lays out no spell buttons.
            for (int i = 0; i < (started.abilities?.Length ?? 0); i++)
            {
                Ability ability = started.abilities[i];
                // Two spells share a row; further spells stack upward.
                float bottom = 150 + i / 2 * 56;
                // Buttons anchor to the bottom edge of the safe area. Even indices take the left
                // half (offsets 26 to −218) and odd ones the right (218 to −26), each 49 units
                // tall. Example: i = 3 gives row 3 / 2 = 1, so bottom = 150 + 56 = 206 and top =
                // 255, in the right column.
                Button button = Button(ability.name, new Vector2(i % 2 == 0 ? 26 : 218, bottom), new Vector2(i % 2 == 0 ? -218 : -26, bottom + 49),
                    () => Cast(ability), out Text text);
                spells.Add((ability, button, text));
            }
            // Place and Poll run concurrently, so polling does not wait for the creature to
            // appear.
            StartCoroutine(Place());
            StartCoroutine(Poll());
        }

        IEnumerator Place()
        {
            // AR gets a few seconds to start tracking; without it the fight moves to the arena.
            float until = Time.realtimeSinceStartup + 3;
            while (ARSession.state != ARSessionState.SessionTracking && Time.realtimeSinceStartup < until) yield return null;
            // Any creature code other than these three falls back to the goblin prefab.
            GameObject prefab = snapshot.creature_code == "skeleton" ? host.skeletonPrefab : snapshot.creature_code == "ghoul" ? host.ghoulPrefab
                : snapshot.creature_code == "giant_spider" ? host.spiderPrefab : host.goblinPrefab;
            // The exception ends only the Place coroutine; Poll keeps running.
            if (!prefab) throw new InvalidOperationException("Creature prefab is missing.");
            // Anchoring needs both a tracking session and an anchor manager on the host; otherwise
            // placement goes to the arena below.
            if (ARSession.state == ARSessionState.SessionTracking && host.anchors)
            {
                // As in Encounter: 2.5 m ahead of and 1.3 m below the camera, facing the player, unless
                // the crosshair finds a floor 0.5–5 m away.
                Vector3 forward = Vector3.ProjectOnPlane(host.view.transform.forward, Vector3.up).normalized;
                // When the camera looks straight down or up, the projected forward vector is near
                // zero, so the camera's up vector, projected the same way, gives the horizontal
                // heading instead.
                if (forward.sqrMagnitude < .1f) forward = Vector3.ProjectOnPlane(host.view.transform.up, Vector3.up).normalized;
                Pose pose = new Pose(host.view.transform.position + forward * 2.5f - Vector3.up * 1.3f, Quaternion.LookRotation(-forward));
                // A plane hit is used only if its normal lies within about 26° of vertical (dot ≥
                // 0.9) and the first hit is 0.5 to 5 m away. Its position replaces the default,
                // but the rotation still faces the player.
                if (host.raycasts && host.raycasts.Raycast(new Vector2(Screen.width / 2f, Screen.height / 2f), hits, TrackableType.PlaneWithinPolygon)
                    && Vector3.Dot(hits[0].pose.up, Vector3.up) >= .9f && hits[0].distance >= .5f && hits[0].distance <= 5)
                    pose = new Pose(hits[0].pose.position, Quaternion.LookRotation(-forward));
                // The asynchronous anchor request is checked once per frame, so the wait stays
                // inside the coroutine.
                var adding = host.anchors.TryAddAnchorAsync(pose).GetAwaiter();
                while (!adding.IsCompleted) yield return null;
                if (!this) yield break;
                Result<ARAnchor> result = adding.GetResult();
                // On failure creature stays null, and the arena branch below takes over.
                if (result.status.IsSuccess())
                {
                    anchor = result.value;
                    // Parenting to the anchor lets tracking corrections move the creature, and
                    // zeroing its local pose puts it exactly on the anchor.
                    creature = Instantiate(prefab, anchor.transform);
                    creature.transform.localPosition = Vector3.zero;
                    creature.transform.localRotation = Quaternion.identity;
                    var planes = FindObjectsByType<ARPlaneManager>(FindObjectsSortMode.None);
                    // Avoidance steers around the first plane manager found; with none it gets
                    // null.
                    avoidance = new CreatureObstacleAvoidance(planes.Length > 0 ? planes[0] : null);
                }
            }
            // Reached when tracking did not start within 3 s, when the host has no anchor manager,
            // or when the anchor could not be added.
            if (!creature)
            {
                arena = new GameObject("Battle arena").AddComponent<BattleArena>();
                arena.Initialize(host.view);
                // The creature spawns facing −z.
                creature = Instantiate(prefab, arena.Spawn, Quaternion.LookRotation(Vector3.back));
                arena.Include(creature);
                // The arena is framed on the creature's bounds from Body.
                arena.Frame(Body());
                message = "No AR floor here: the fight moves to the forest clearing.";
            }
            creature.name = snapshot.creature_name;
            animator = creature.GetComponentInChildren<Animator>();
            if (animator)
            {
                animator.applyRootMotion = false;
                // If a victory arrived while placement was still running, the creature shows as
                // dead straight away.
                animator.SetBool("Dead", snapshot.state == "victory");
                // Restarting Idle at time 0 on layer 0 clears any pose the prefab started in.
                animator.Play("Idle", 0, 0);
            }
        }

        /// <summary>The creature's renderers, or a 1.6 m body standing where it is when it has none.</summary>
        Bounds Body()
        {
            Renderer[] renderers = creature.GetComponentsInChildren<Renderer>();
            // Fallback box of 1 × 1.6 × 1 m centred 0.8 m up, so its bottom sits at the creature's
            // feet.
            if (renderers.Length == 0) return new Bounds(creature.transform.position + Vector3.up * .8f, new Vector3(1, 1.6f, 1));
            Bounds bounds = renderers[0].bounds;
            // Starting from the first renderer's bounds avoids a default Bounds, which would
            // stretch to include the world origin.
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        IEnumerator Poll()
        {
            // The creature attacks on the service's clock, so the fight is read twice a second.
            while (Active && !closing)
            {
                // Send is yielded on, so at most one poll is in flight; the real interval is 0.5 s
                // plus the request time.
                yield return new WaitForSeconds(.5f);
                // Active is checked again after the wait, because an action reply may have ended
                // the fight in the meantime.
                if (Active) yield return Send("GET", Fights + "/" + snapshot.id, null);
            }
        }

        /// <summary>Reads the fight or acts in it. Only an action blocks the buttons; a reply is applied only when no
        /// later request has been answered already, so a slow poll cannot take back what an action changed.</summary>
        IEnumerator Send(string method, string path, string body)
        {
            // Every method other than GET counts as an action.
            bool action = method != "GET";
            if (action) busy = true;
            // The number is taken before sending, so numbers follow the order in which requests
            // leave.
            int sequence = ++sent;
            Snapshot next = null; string problem = null; long status = 0;
            yield return OnlineSession.Request(method, path, body, null, (code, json) =>
            {
                status = code;
                if (code == 200 || code == 201) next = Read(json);
                else problem = Explain(code, json);
            });
            // busy is cleared whatever the reply, including errors and timeouts.
            if (action) busy = false;
            if (!this) yield break;
            if (status == 401) { Expired(); yield break; }
            // Example: a poll leaves as 5 and a cast as 6; the cast answers first and sets applied
            // to 6, so when the poll answers, 5 < 6 and its older view is dropped.
            if (sequence < applied) yield break;
            applied = sequence;
            // A reply for another fight id is ignored; an error reply, including a failed poll,
            // only replaces the status text.
            if (next != null && snapshot != null && next.id == snapshot.id) Apply(next);
            else if (problem != null) message = problem;
        }

        void Apply(Snapshot next)
        {
            // Captured before the snapshot is replaced, so the end of the fight can be detected.
            bool wasActive = Active;
            // Take is given the fight id, the reply's events and the current Unix time in seconds;
            // it returns the events to replay and reports through skipped whether some were passed
            // over.
            List<CombatEvent> fresh = journal.Take(next.id, next.events, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, out bool skipped);
            snapshot = next;
            // Events replay in list order, so the status line ends on the text of the last fresh
            // event.
            foreach (CombatEvent e in fresh) Replay(e);
            // Skipped events are not animated; the newest one still tells what happened.
            if (skipped && next.events != null && next.events.Length > 0) message = next.events[next.events.Length - 1].text;
            // Conclude runs only on the change out of "active", so later ended snapshots do not
            // run it again.
            if (wasActive && !Active) Conclude();
        }

        void Replay(CombatEvent e)
        {
            // Every kind sets the status text; kinds without a case, such as dodge, defeat or
            // retreat, do nothing more.
            message = e.text;
            switch (e.kind)
            {
                case "cast":
                    audioFeedback.Play(DemoAudio.Cue.Cast);
                    // Any ability code containing "frost" uses the frost bolt and impact; every
                    // other code uses fire.
                    StartCoroutine(Bolt(e.ability != null && e.ability.Contains("frost")));
                    break;
                case "potion":
                    audioFeedback.Play(DemoAudio.Cue.Heal);
                    break;
                case "creature_attack":
                    // Hit is reset so that a queued flinch does not play after the attack.
                    if (animator) { animator.ResetTrigger("Hit"); animator.SetTrigger("Attack"); }
                    audioFeedback.Play(DemoAudio.Cue.Hit);
                    // Red overlay at alpha 0.28, which Update fades out.
                    hurt.color = new Color(.8f, 0, 0, .28f);
                    break;
                case "victory":
                    audioFeedback.Play(DemoAudio.Cue.Victory);
                    if (animator) { animator.SetBool("Dead", true); animator.SetFloat("Speed", 0); }
                    break;
            }
        }

        IEnumerator Bolt(bool frost)
        {
            if (!creature) yield break;
            // The bolt starts 0.25 m in front of the eye and aims at the centre of the creature's
            // bounds at launch; the target is not updated while the bolt flies.
            Vector3 start = Eye.transform.position + Eye.transform.forward * .25f, target = Body().center;
            // Without a prefab for the chosen element, an empty object named "Spell" carries the
            // SpellEffect.
            GameObject effect = (frost ? host.frostEffect : host.fireEffect) is GameObject prefab ? Instantiate(prefab) : new GameObject("Spell");
            SpellEffect spell = effect.GetComponent<SpellEffect>();
            // A SpellEffect is added if the prefab lacks one, and a null particles array is
            // replaced with an empty one.
            if (!spell) spell = effect.AddComponent<SpellEffect>();
            spell.projectile = true;
            if (spell.particles == null) spell.particles = new ParticleSystem[0];
            // In the arena the bolt is registered with it, just as the creature is.
            if (arena) arena.Include(effect);
            // The bolt takes 0.35 s to reach the creature.
            for (float progress = 0; progress < 1 && spell; progress += Time.deltaTime / .35f)
            {
                // progress grows by deltaTime / 0.35 each frame; at 60 fps that is about 0.048, or
                // roughly 21 frames. The loop also ends early if the effect is destroyed.
                spell.SetTravel(start, target, progress);
                yield return null;
            }
            if (effect) Destroy(effect);
            GameObject impactPrefab = frost ? host.frostImpact : host.fireImpact;
            if (impactPrefab)
            {
                GameObject impact = Instantiate(impactPrefab, target, Quaternion.identity);
                if (arena) arena.Include(impact);
                // The impact effect is removed after 1.2 s.
                Destroy(impact, 1.2f);
            }
            audioFeedback.Play(DemoAudio.Cue.Hit);
            // The flinch plays only while the fight is active, so no Hit is queued after victory
            // has set Dead.
            if (animator && Active) animator.SetTrigger("Hit");
        }

        void Cast(Ability ability)
        {
            // Ignored after the fight has ended or while another action is pending, matching the
            // disabled buttons.
            if (!Active || busy) return;
            // Acting cancels an armed retreat, as the prompt text says.
            confirmRetreat = false;
            StartCoroutine(Send("POST", Fights + "/" + snapshot.id + "/cast", JsonUtility.ToJson(new CastBody { ability = ability.code })));
        }

        void DrinkPotion()
        {
            if (!Active || busy) return;
            confirmRetreat = false;
            StartCoroutine(Send("POST", Fights + "/" + snapshot.id + "/potion", "{}"));
        }

        void Retreat()
        {
            if (closing) return;
            // Once the fight is over, the same button reads Return to Map and leaves at once.
            if (!Active) { Close(); return; }
            if (busy) return;
            // Leaving a live fight takes two taps, as on the offline screen.
            if (!confirmRetreat) { confirmRetreat = true; message = "Retreat without rewards? Tap Confirm retreat, or act to keep fighting."; return; }
            // The second tap disarms the prompt and then sends the retreat.
            confirmRetreat = false;
            StartCoroutine(Send("POST", Fights + "/" + snapshot.id + "/retreat", "{}"));
        }

        /// <summary>The fight is over: the character takes its totals from the service and the
        /// screen says how it ended. A retreat goes straight back to the map.</summary>
        void Conclude()
        {
            QuaradorAccount.Character character = OnlineSession.Character;
            // The service's totals overwrite the character's values rather than having the rewards
            // added to them.
            if (character != null) { character.gold = snapshot.gold; character.xp = snapshot.xp; character.level = snapshot.level; }
            // Victory and defeat keep the screen open until the player taps Return to Map; any
            // other ended state, such as retreated, closes straight away.
            if (snapshot.state == "victory")
            {
                // Missing rewards show as +0 gold and +0 XP.
                Reward reward = snapshot.rewards ?? new Reward();
                // Items go on a new line, for example ["Bone", "Fang"] becomes "\nBone, Fang".
                string items = reward.items != null && reward.items.Length > 0 ? "\n" + string.Join(", ", reward.items) : "";
                message = $"Victory! +{reward.gold} gold · +{reward.xp} XP{items}";
            }
            else if (snapshot.state == "defeat") message = "You have fallen. " + snapshot.creature_name + " remains.";
            else Close();
        }

        void Close()
        {
            if (closing) return;
            // closing is never reset, so Leave runs at most once.
            closing = true;
            StartCoroutine(Leave());
        }

        IEnumerator Leave()
        {
            // The bag is read again, so spent potions and won items show on the map and in the inventory.
            OnlineSession.Inventory inventory = null;
            yield return OnlineSession.Get("/characters/" + OnlineSession.Character.id + "/inventory", (code, json) =>
            {
                // A failed or unreadable reply leaves inventory null, and the session keeps its
                // old items.
                if (code == 200) try { inventory = JsonUtility.FromJson<OnlineSession.Inventory>(json); } catch { }
            });
            if (inventory?.data != null && OnlineSession.Active)
                OnlineSession.Begin(OnlineSession.Token, OnlineSession.Character, inventory.data, OnlineSession.Spells);
            // Destroy takes effect at the end of the frame, so finished still runs; it runs even
            // when the inventory read failed.
            Destroy(gameObject);
            finished?.Invoke();
        }

        void Expired()
        {
            // The whole session is cleared, not only the token.
            OnlineSession.Clear();
            SceneManager.LoadScene("QuaradorOpening");
        }

        void OnDestroy()
        {
            // Destroying the anchor's object also removes the creature parented under it.
            if (anchor) Destroy(anchor.gameObject);
            else if (creature) Destroy(creature);
            if (arena) Destroy(arena.gameObject);
        }

        static Snapshot Read(string json)
        {
            // Any parse failure gives null, which Valid and Send treat as no snapshot.
            try { return JsonUtility.FromJson<Envelope>(json)?.data; }
            catch { return null; }
        }

        static string Explain(long code, string json)
        {
            // Request reports 0 when no reply came; any value at or below 0 is treated as a lost
            // connection.
            if (code <= 0) return "Cannot reach the server. Check your connection.";
            try
            {
                string text = JsonUtility.FromJson<Problem>(json)?.error?.message;
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch { }
            // Example: a 503 without a message reads as unavailable, and a 409 reads as rejected.
            return code >= 500 ? "The encounter service is unavailable." : "The server rejected that action.";
        }

        void Update()
        {
            // Alpha falls by 0.7 per second, so the 0.28 flash is gone after 0.4 s.
            if (hurt) hurt.color = new Color(.8f, 0, 0, Mathf.MoveTowards(hurt.color.a, 0, Time.deltaTime * .7f));
            // The creature stops moving once the fight has ended.
            if (creature && Active)
            {
                Vector3 eye = Eye.transform.position;
                // In AR the creature closes in around the planes it cannot cross; in the arena it
                // walks straight in and stops 4 m from the camera.
                if (arena) creature.transform.position = GeoEncounterMath.Approach(creature.transform.position, eye, 4, 1.15f, Time.deltaTime);
                else if (avoidance != null)
                    creature.transform.position = avoidance.Step(creature.transform.position, eye, anchor ? anchor.transform.position.y : 0, 1.5f, .35f, Time.deltaTime);
                // The look vector is flattened so the creature turns only about the vertical axis;
                // within 0.1 m horizontally the rotation is kept, which avoids a zero look vector.
                Vector3 look = eye - creature.transform.position; look.y = 0;
                if (look.sqrMagnitude > .01f) creature.transform.rotation = Quaternion.LookRotation(look);
            }
            // Refresh runs every frame, so changes to message and the snapshot show without any
            // further calls.
            Refresh();
        }

        void Refresh()
        {
            // root is null until BuildUI has run.
            if (!root) return;
            Snapshot s = snapshot;
            heading.text = s == null ? "Field encounter" : s.state == "victory" ? "Victory" : s.state == "defeat" ? "You have fallen" : s.creature_name;
            creatureText.text = s == null ? "" : $"LV {s.creature_level}  ·  ENEMY HEALTH  {s.creature_health} / {s.creature_max_health}{Where()}";
            statusText.text = message;
            playerText.text = s == null ? "" : $"HEALTH  {s.player_health} / {s.player_max_health}     MANA  {s.player_mana:0} / {s.player_max_mana}";
            // Each bar's width is its anchorMax.x fraction; for example 30 / 120 gives 0.25, a
            // quarter width. Clamp01 keeps values outside 0 to 1 inside the bar.
            creatureBar.rectTransform.anchorMax = new Vector2(s == null ? 0 : Mathf.Clamp01(s.creature_health / (float)s.creature_max_health), 1);
            playerBar.rectTransform.anchorMax = new Vector2(s == null ? 0 : Mathf.Clamp01(s.player_health / (float)s.player_max_health), 1);
            // Zero max mana shows an empty bar instead of dividing by zero.
            manaBar.rectTransform.anchorMax = new Vector2(s == null || s.player_max_mana <= 0 ? 0 : Mathf.Clamp01(s.player_mana / s.player_max_mana), 1);
            foreach (var spell in spells)
            {
                spell.text.text = $"{spell.ability.name} · {spell.ability.mana_cost} mana";
                // When the fight is not active, && stops before s is read; spell entries exist
                // only after Enter has set a snapshot.
                spell.button.interactable = Active && !busy && s.player_mana >= spell.ability.mana_cost;
            }
            potionText.text = $"Potion ({s?.potions ?? 0})";
            // The potion needs at least one carried and health below maximum.
            potionButton.interactable = Active && !busy && s.potions > 0 && s.player_health < s.player_max_health;
            retreatText.text = confirmRetreat ? "Confirm retreat" : Active ? "Retreat to Map" : "Return to Map";
            // Retreat stays tappable before the fight starts and after it ends; only a pending
            // action or closing locks it.
            retreatButton.interactable = !closing && !busy;
        }

        /// <summary>Where the spawn lies from where the fight began, and which way to turn to face the creature.</summary>
        string Where()
        {
            Snapshot s = snapshot;
            string where = "";
            // A spawn at exactly (0, 0) is treated as having no position, so only the turn hint is
            // shown.
            if (s.spawn_latitude != 0 || s.spawn_longitude != 0)
                where = $"  ·  {MapTile.Distance(s.latitude, s.longitude, s.spawn_latitude, s.spawn_longitude):0} m {MapDirection.Cardinal(MapDirection.Bearing(s.latitude, s.longitude, s.spawn_latitude, s.spawn_longitude))}";
            // The turn hint compares the camera's yaw with Atan2(x, z) in degrees, which uses the
            // same clockwise-from-+z convention as eulerAngles.y; a creature straight along +x
            // gives 90°.
            if (creature && Eye)
            {
                Vector3 to = creature.transform.position - Eye.transform.position;
                where += "  ·  " + MapDirection.Turn(Eye.transform.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg).ToUpperInvariant();
            }
            return where;
        }

        void BuildUI()
        {
            GameObject canvasObject = new GameObject("Online encounter HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 10 draws this overlay canvas above overlays with lower orders.
            canvas.sortingOrder = 10;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(420, 900);
            // Scaling matches width only: on a 1080-pixel-wide screen, one unit of the 420-wide
            // reference is about 2.57 pixels.
            scaler.matchWidthOrHeight = 0;
            root = Box("Safe area", canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear);
            Rect area = Screen.safeArea;
            // Safe-area anchors as screen fractions; for example, a 2340-pixel-tall screen with
            // the safe area ending at 2250 gives anchorMax.y ≈ 0.962.
            root.anchorMin = new Vector2(area.xMin / Screen.width, area.yMin / Screen.height);
            root.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
            // The full-screen flash does not catch taps, so the buttons beneath it still work.
            hurt = Box("Player hit flash", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear).GetComponent<Image>();
            hurt.raycastTarget = false;
            root.GetComponent<Image>().raycastTarget = false;
            // The header stretches across the top, inset by 12 units, and is 126 units tall.
            RectTransform header = Box("Encounter header", root, new Vector2(0, 1), Vector2.one, new Vector2(12, -138), new Vector2(-12, -12), Color.white);
            FantasyFrame.Attach(header, FantasyFrame.Style.Panel);
            heading = Label(header, "Field encounter", 20, new Vector2(18, -40), new Vector2(-18, -13));
            creatureBar = Meter(header, "Enemy health", new Vector2(18, -56), new Vector2(-18, -48), new Color(.65f, .23f, .19f));
            creatureText = Label(header, "", 11, new Vector2(18, -79), new Vector2(-18, -59));
            statusText = Label(header, "", 12, new Vector2(18, -114), new Vector2(-18, -81));
            // The tray runs along the bottom from 12 to 270 units.
            RectTransform tray = Box("Combat action tray", root, Vector2.zero, Vector2.right, new Vector2(12, 12), new Vector2(-12, 270), Color.white);
            FantasyFrame.Attach(tray, FantasyFrame.Style.Panel);
            playerText = Label(tray, "", 11, new Vector2(16, -29), new Vector2(-16, -10));
            playerBar = Meter(tray, "Your health", new Vector2(16, -42), new Vector2(-16, -36), new Color(.57f, .24f, .23f));
            manaBar = Meter(tray, "Your mana", new Vector2(16, -53), new Vector2(-16, -47), new Color(.2f, .55f, .64f));
            // The potion and retreat buttons are parented to root, not to the tray, so their
            // offsets count from the bottom of the safe area, below the spell rows that start at
            // 150.
            potionButton = Button("Potion", new Vector2(26, 78), new Vector2(-26, 140), DrinkPotion, out potionText);
            retreatButton = Button("Retreat to Map", new Vector2(26, 26), new Vector2(-26, 66), Retreat, out retreatText);
        }

        /// <summary>
        /// min and max set the anchors; lo and hi are offsetMin and offsetMax.
        /// </summary>
        RectTransform Box(string name, Transform parent, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image)); RectTransform r = obj.GetComponent<RectTransform>();
            r.SetParent(parent, false); r.anchorMin = min; r.anchorMax = max; r.offsetMin = lo; r.offsetMax = hi; obj.GetComponent<Image>().color = color; return r;
        }

        Text Label(Transform parent, string value, int size, Vector2 lo, Vector2 hi)
        {
            GameObject obj = new GameObject("Label", typeof(RectTransform), typeof(Text)); Text t = obj.GetComponent<Text>(); RectTransform r = t.rectTransform;
            // Labels anchor to the parent's top edge and stretch across it, so negative y offsets
            // measure downward from the top.
            r.SetParent(parent, false); r.anchorMin = new Vector2(0, 1); r.anchorMax = Vector2.one; r.offsetMin = lo; r.offsetMax = hi;
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = size; t.text = value; t.color = parchment; t.raycastTarget = false; return t;
        }

        Image Meter(Transform parent, string name, Vector2 lo, Vector2 hi, Color tint)
        {
            // The meter's background is anchored to the parent's top edge, like the labels.
            RectTransform back = Box(name, parent, Vector2.up, Vector2.one, lo, hi, new Color(.025f, .035f, .035f));
            back.GetComponent<Image>().raycastTarget = false;
            // The fill starts at full width; Refresh shrinks its anchorMax.x.
            Image fill = Box("Fill", back, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, tint).GetComponent<Image>();
            fill.raycastTarget = false; return fill;
        }

        Button Button(string title, Vector2 lo, Vector2 hi, UnityAction action, out Text text)
        {
            // Anchored to the bottom edge of root, so lo and hi count up from the bottom of the
            // safe area.
            RectTransform r = Box(title, root, Vector2.zero, Vector2.right, lo, hi, new Color(.24f, .13f, .07f, .96f));
            // The frame graphic is the button's target graphic, so the button's state transitions
            // tint it.
            Button button = r.gameObject.AddComponent<Button>(); button.targetGraphic = FantasyFrame.Attach(r, FantasyFrame.Style.Button);
            button.onClick.AddListener(action);
            text = Label(r, title, 16, Vector2.zero, Vector2.zero);
            // The label is stretched over the whole button and centred.
            text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }
    }
}
