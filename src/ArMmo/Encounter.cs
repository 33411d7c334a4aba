/*
 * Runs the AR combat encounter together with its HUD, camp screen and world-map hookup, building
 * every UI element in code during Awake. The world map either hands a server fight to
 * OnlineCombat, which disables this component until its callback restores the HUD, or calls
 * BeginMapEncounter for a local fight. A local fight waits for AR tracking, anchors a creature in
 * Place, then runs the player's Cast/Bolt and the EnemyAttacks coroutine against one shared Combat
 * object. Victory spawns coins, and a tap on them goes through Loot to a profile update and back
 * to the map through ResetEncounter. Every timer and animation is gated by CombatTracking, so the
 * fight freezes while AR tracking or app focus is lost.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace ArMmo
{
    public sealed class Encounter : MonoBehaviour
    {
        /// <summary>
        /// raycasts is used only for manual floor placement; anchors is used by both placement
        /// paths.
        /// </summary>
        public ARRaycastManager raycasts;
        public ARAnchorManager anchors;
        public Camera view;
        /// <summary>
        /// spellMaterial colours Firebolt orbs and sparks and is cloned into the cyan iceMaterial;
        /// clothMaterial colours the thrown rock.
        /// </summary>
        public Material goblinMaterial, clothMaterial, eyeMaterial, spellMaterial;
        public GameObject goblinPrefab;
        public GameObject skeletonPrefab;
        public GameObject ghoulPrefab;
        public GameObject spiderPrefab;
        public GameObject fireEffect;
        public GameObject frostEffect;
        public GameObject fireImpact;
        public GameObject frostImpact;
        Animator enemyAnimator;
        bool skeletonEncounter;
        public GameObject coinPrefab;
        /// <summary>
        /// coinDrop is the loot pile spawned on victory, and coinRest is its resting position in
        /// its parent's space, which Update bobs around.
        /// </summary>
        GameObject coinDrop;
        Vector3 coinRest;

        string CreatureName => skeletonEncounter ? "Skeleton Warrior" : profile.EnemyName;
        /// <summary>
        /// Reused result buffers: hits for AR plane raycasts, and uiHits to tell whether a tap
        /// landed on UI before it counts as a coin tap.
        /// </summary>
        readonly List<ARRaycastHit> hits = new List<ARRaycastHit>();
        readonly List<RaycastResult> uiHits = new List<RaycastResult>();
        GameObject goblin;
        ARAnchor anchor;
        /// <summary>
        /// Placeholder fight that Place replaces and ResetEncounter restores; judging by Place, the
        /// arguments are enemy health, enemy damage, reward and player maximum health.
        /// </summary>
        Combat combat = new Combat(100, 15, 10, 100);
        /// <summary>
        /// placing is true while the async anchor request is pending, casting while a bolt is in
        /// flight, and located while the GPS coroutine runs; each one blocks its own action from
        /// being repeated.
        /// </summary>
        bool placing, casting, located;
        /// <summary>
        /// True whenever no local fight is in progress, including while the world map is showing,
        /// not just while the camp panel is visible.
        /// </summary>
        bool inCamp = true;
        WorldMap worldMap;
        string habitatId;
        /// <summary>
        /// When true, Place puts the creature in front of the camera; when false, it raycasts the
        /// floor under the crosshair.
        /// </summary>
        bool automaticPlacement;
        /// <summary>
        /// Parent for transient orbs (bolt, sparks, rock) so that ResetEncounter can remove them
        /// all with one Destroy.
        /// </summary>
        GameObject effects;
        /// <summary>
        /// model is the creature's first child; its rest position and rotation are the base for the
        /// procedural recoil, windup and death poses used when there is no Animator.
        /// </summary>
        Transform model;
        Vector3 modelRest;
        Quaternion modelRotation;
        /// <summary>
        /// Material instances created by reading renderer.materials in Place; they are destroyed on
        /// reset and in OnDestroy because Unity does not free them with the object.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        string message = "Move your phone slowly to scan the floor.";
        string location = "GPS not enabled (local AR test).";
        Renderer[] goblinRenderers;
        /// <summary>
        /// recoil jumps to 1 on a hit and decays; windup follows a 0→1→0 sine during a rock throw;
        /// deathProgress runs from 0 to 1 after defeat.
        /// </summary>
        float recoil, windup, deathProgress;
        DemoProfile profile;
        /// <summary>
        /// A fight is live outside camp while a creature exists and Combat reports the fight not
        /// over; most coroutines stop looping once this turns false.
        /// </summary>
        bool Live => !inCamp && goblin && !combat.Over;
        /// <summary>
        /// False while the app is unfocused (unless editorPreview); otherwise it needs the AR
        /// session tracking and, once an anchor exists, that anchor tracking too, so a lost anchor
        /// pauses combat.
        /// </summary>
        bool CombatTracking => Application.isFocused || editorPreview
            ? (Tracking || editorPreview)
                && (!anchor || anchor.trackingState == TrackingState.Tracking)
            : false;
        /// <summary>
        /// frostSelected is the spell the toggle currently shows; boltFrost copies it at cast time,
        /// so switching spells mid-flight does not change the bolt already on its way or its
        /// sparks.
        /// </summary>
        bool editorPreview, frostSelected, boltFrost;
        /// <summary>
        /// Seconds of frost slow left; while above zero the enemy's attack timer fills at half
        /// speed.
        /// </summary>
        float slowed;
        int lastDamage;
        RectTransform camp;
        UnityEngine.UI.Text campTitle, campStory, campStats, huntText, frostText, potionText, spellText;
        Button huntButton, frostButton, potionButton, healButton, spellButton;
        readonly Color parchment = new Color(.94f, .87f, .71f);
        Material iceMaterial;
        DemoAudio audioFeedback;
        bool confirmRetreat;
        /// <summary>
        /// Damage labels still on screen, tracked so that ResetEncounter can destroy those whose
        /// coroutines StopAllCoroutines cut off.
        /// </summary>
        readonly List<GameObject> floatingNumbers = new List<GameObject>();
        Image hurtOverlay;
        Text statusText, statsText, gpsText, actionText, crosshair;
        Image playerBar, manaBar, enemyBar;
        Text enemyHeading;
        Button actionButton, gpsButton, resetButton;
        RectTransform safeRoot;
        bool Tracking => ARSession.state == ARSessionState.SessionTracking;

        void Awake()
        {
            // Without an active online session the scene switches to the opening scene, and the
            // early return skips building any UI.
            if (!OnlineSession.Active)
            {
                enabled = false;
                SceneManager.LoadScene("QuaradorOpening");
                return;
            }

            audioFeedback = gameObject.AddComponent<DemoAudio>();
            profile = OnlineSession.Active ? OnlineSession.DisplayProfile() : DemoProfile.Load();
            // BuildUI must run first: it creates safeRoot, which BuildCamp and worldMap.Initialize
            // parent into.
            BuildUI();
            BuildCamp();
            worldMap = new GameObject("Quarador World Map", typeof(RectTransform)).AddComponent<WorldMap>();
            worldMap.Initialize(safeRoot);
            worldMap.getProfile = () => profile;
            // At stage 3 or higher the map shows "Goblin Scout", matching BeginMapEncounter
            // resetting the stage to 0 before the next fight.
            worldMap.enemyName = () => profile.stage >= 3 ? "Goblin Scout" : profile.EnemyName;
            worldMap.close = () => camp.gameObject.SetActive(true);
            worldMap.fight = BeginMapEncounter;
            // A fight started from the map passes the map's body and no snapshot;
            // ResumeOnlineFight passes the opposite.
            worldMap.onlineFight = body => StartOnlineFight(body, null);
            // Owned clone of spellMaterial tinted cyan, destroyed in OnDestroy.
            iceMaterial = new Material(spellMaterial) { color = new Color(.15f, .8f, 1) };
        }

        void Start()
        {
            // With editorPreview set, neither the map nor the resume check runs.
            if (editorPreview) return;
            OpenWorldMap();
            if (OnlineSession.Active)
                StartCoroutine(ResumeOnlineFight());
        }

        /// <summary>
        /// Asks the server for the character's current encounter so a fight still running on the
        /// server reopens at startup.
        /// </summary>
        IEnumerator ResumeOnlineFight()
        {
            OnlineCombat.Snapshot snapshot = null;
            yield return OnlineSession.Request("GET", "/characters/" + OnlineSession.Character.id + "/encounters/current",
                null, null, delegate(long code, string json)
                {
                    // Only a 200 response is parsed; any JSON error is swallowed, which leaves
                    // snapshot null and skips the resume.
                    if (code == 200)
                        try
                        {
                            snapshot = JsonUtility.FromJson<OnlineCombat.Envelope>(json)?.data;
                        }
                        catch { }
                });
            // onlineRunning is checked again because the player may have started a fight from the
            // map while the request was pending.
            if (OnlineCombat.Valid(snapshot) && !onlineRunning)
                StartOnlineFight(null, snapshot);
        }

        bool onlineRunning;

        /// <summary>
        /// Guarded by onlineRunning so that only one OnlineCombat exists at a time; disabling this
        /// component stops Update, so its HUD refresh and Escape handling cannot fight the online
        /// screen.
        /// </summary>
        void StartOnlineFight(string body, OnlineCombat.Snapshot snapshot)
        {
            if (onlineRunning) return;
            onlineRunning = true;
            worldMap.Hide();
            safeRoot.gameObject.SetActive(false);
            enabled = false;
            new GameObject("Online encounter").AddComponent<OnlineCombat>()
                .Begin(this, body, () =>
                {
                    onlineRunning = false;
                    enabled = true;
                    safeRoot.gameObject.SetActive(true);
                    // The profile is reloaded after the online fight so camp stats show the
                    // server's updated character.
                    if (OnlineSession.Active) profile = OnlineSession.DisplayProfile();
                    OpenWorldMap();
                }, snapshot);
        }

        void OnDestroy()
        {
            if (iceMaterial) Destroy(iceMaterial);
            foreach (var owned in ownedMaterials) Destroy(owned);
        }

        void Update()
        {
            // Combat.Tick and the slow timer advance only while tracking out of camp, so cooldowns
            // and regeneration freeze together with the enemy.
            if (CombatTracking && !inCamp)
            {
                combat.Tick(Time.deltaTime);
                slowed = Mathf.Max(0, slowed - Time.deltaTime);
            }
            if (hurtOverlay)
                hurtOverlay.color = new Color(.8f, 0, 0, Mathf.MoveTowards(hurtOverlay.color.a, 0, Time.deltaTime * 0.7f));
            if (enemyAnimator)
                enemyAnimator.speed = CombatTracking ? 1 : 0;
            if (model && CombatTracking)
            {
                // After a hit, recoil falls from 1 to 0 in 0.25 s.
                recoil = Mathf.MoveTowards(recoil, 0, Time.deltaTime * 4);
                if (!enemyAnimator)
                {
                    // Procedural pose: at recoil 1 the model moves 0.12 back and tips 12°, and at
                    // peak windup it tips another 18°.
                    model.localPosition = modelRest + Vector3.back * recoil * .12f;
                    model.localRotation = Quaternion.Euler(-windup * 18 - recoil * 12, 0, 0) * modelRotation;
                }
                if (combat.Defeated)
                {
                    // deathProgress reaches 1 in about 0.67 s; without an Animator the model
                    // topples up to 85° around Z with SmoothStep easing and drifts 0.18 up and
                    // 0.65 sideways.
                    deathProgress = Mathf.MoveTowards(deathProgress, 1, Time.deltaTime * 1.5f);
                    if (!enemyAnimator)
                    {
                        model.localRotation = Quaternion.Euler(0, 0, 85 * Mathf.SmoothStep(0, 1, deathProgress)) * modelRotation;
                        model.localPosition = modelRest + (Vector3.up * .18f + Vector3.right * .65f) * deathProgress;
                    }
                }
                // The flash goes through a property block per material slot, so shared materials
                // stay unchanged; at recoil 0 emission is black and _Color equals the material's
                // own colour, which makes the override neutral.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_EmissionColor", new Color(1, .22f, .015f) * recoil * 3);
                foreach (Renderer renderer in goblinRenderers)
                {
                    Material[] flashMaterials = renderer.sharedMaterials;
                    for (int i = 0; i < flashMaterials.Length; i++)
                    {
                        block.SetColor("_Color", Color.Lerp(flashMaterials[i].color, new Color(1, .85f, .45f), recoil));
                        renderer.SetPropertyBlock(block, i);
                    }
                }
            }
            if (coinDrop && CombatTracking)
            {
                // The coin pile bobs between 0.01 and 0.04 above its rest point and spins at 25°
                // per second.
                coinDrop.transform.localPosition = coinRest + Vector3.up * (.025f + Mathf.Sin(Time.time * 2f) * .015f);
                coinDrop.transform.Rotate(Vector3.up, Time.deltaTime * 25f, Space.Self);
                // Loot taps are only checked while the coin pile exists and tracking holds.
                CheckLootTap();
            }
            RefreshUI();
            // Escape steps back one level: world map goes back on itself, camp opens the map, and
            // a fight goes through RequestCamp, which can ask for confirmation first.
            if (Keyboard.current is { escapeKey: { wasPressedThisFrame: true } })
            {
                if (worldMap.gameObject.activeSelf) worldMap.BackToMap();
                else if (inCamp) OpenWorldMap();
                else RequestCamp();
            }
            if (Live && CombatTracking)
            {
                // The creature turns to the camera on yaw only; below 0.1 m of horizontal distance
                // the direction is unstable, so the turn is skipped.
                Vector3 lookAt = view.transform.position - goblin.transform.position; lookAt.y = 0;
                if (lookAt.sqrMagnitude > .01f) goblin.transform.rotation = Quaternion.LookRotation(lookAt);
            }
        }

        /// <summary>
        /// async void: the guards reject calls in camp, during another placement, with a creature
        /// already present, or without tracking, and any exception after the await is caught below
        /// rather than escaping.
        /// </summary>
        async void Place()
        {
            if (inCamp || placing || goblin || !CombatTracking) return; Pose pose;
            if (automaticPlacement)
            {
                // Automatic placement uses the camera's forward flattened onto the ground;
                // pointing the phone straight up or down makes that vector near zero, and
                // normalizing it gives zero, which the next check rejects.
                Vector3 forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
                if (forward.sqrMagnitude < .1f) { message = "Hold your phone upright to start the encounter."; return; }
                // The foe stands 2.5 m ahead and 1.3 m below the camera, rotated to face back
                // toward the player.
                pose = new Pose(view.transform.position + forward * 2.5f - Vector3.up * 1.3f, Quaternion.LookRotation(-forward));
            }
            else
            {
                // Manual placement casts from the screen centre, where the crosshair sits, against
                // detected plane polygons and uses the nearest hit.
                if (!raycasts.Raycast(new Vector2(Screen.width / 2f, Screen.height / 2f), hits, TrackableType.PlaneWithinPolygon)) { message = "Aim at a well-lit floor, then try again."; return; }
                ARRaycastHit hit = hits[0];
                // A dot product of at least 0.9 accepts only surfaces whose normal is within about
                // 25° of straight up, at 0.5 to 5 m.
                if (Vector3.Dot(hit.pose.up, Vector3.up) < .9f || hit.distance < .5f || hit.distance > 5) { message = "Choose a floor 0.5–5 meters away."; return; }
                pose = hit.pose;
            }
            // Set before the await so repeated taps are rejected while the anchor request is
            // outstanding; finally clears it on every exit path.
            placing = true;
            try
            {
                Result<ARAnchor> result = await anchors.TryAddAnchorAsync(pose);
                // The component may have been destroyed during the await; Unity's null check on
                // this ends the method in that case.
                if (!this) return;
                if (!result.status.IsSuccess()) { message = "Could not anchor the goblin. Scan and retry."; return; }
                anchor = result.value;
                if (!goblinPrefab) throw new System.InvalidOperationException("Goblin prefab is missing.");
                goblin = Instantiate(skeletonEncounter ? skeletonPrefab : goblinPrefab, anchor.transform);
                ConfigureAnimatedCreature();
                goblin.transform.localPosition = Vector3.zero;
                goblin.transform.localRotation = Quaternion.identity;
                // Later stages grow the creature: stage 0 is scale 1, stage 1 is 1.1, and stage 2
                // or higher is 1.22.
                goblin.transform.localScale = Vector3.one * (profile.stage == 0 ? 1 : profile.stage == 1 ? 1.1f : 1.22f);
                model = goblin.transform.GetChild(0);
                modelRest = model.localPosition;
                modelRotation = model.localRotation;
                goblinRenderers = goblin.GetComponentsInChildren<Renderer>();
                // Reading renderer.materials creates per-renderer instances, which get the
                // emission keyword so the hit flash can glow and, on Moss materials at later
                // stages, a colour tint.
                foreach (Renderer renderer in goblinRenderers)
                    foreach (Material material in renderer.materials)
                    {
                        material.EnableKeyword("_EMISSION");
                        if (material.name.Contains("Moss") && profile.stage > 0)
                            material.color *= profile.stage == 1 ? new Color(.75f, .8f, .75f) : new Color(1.1f, .8f, .6f);
                        ownedMaterials.Add(material);
                    }
                deathProgress = 0;
                effects = new GameObject("Encounter effects");
                // Player maximum health grows by 10 per level above 1, so a level 3 player starts
                // at 120; RefreshUI uses the same formula for the health bar.
                combat = new Combat(profile.EnemyHealth, profile.EnemyDamage, profile.Reward, 100 + (profile.Level - 1) * 10);
                // The attack loop starts only once the creature and the real Combat exist, since
                // it reads both right away.
                StartCoroutine(EnemyAttacks());
                message = "Aim at " + CreatureName + " and cast Firebolt.";
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
                message = "Placement failed. Please retry.";
            }
            finally { placing = false; }
        }

        /// <summary>
        /// Needs tracking, a live fight and no bolt already in flight.
        /// </summary>
        void Cast()
        {
            if (!CombatTracking || !Live || casting) return;
            // An 8 m physics ray through the viewport centre must hit the creature or one of its
            // children; animated creatures get their collider in ConfigureAnimatedCreature.
            if (!Physics.Raycast(view.ViewportPointToRay(new Vector3(.5f, .5f, 0)), out RaycastHit hit, 8) || !hit.transform.IsChildOf(goblin.transform)) { message = "Aim at " + CreatureName + " (within 8 meters)."; return; }
            // Combat.Cast decides whether mana and cooldown allow the spell, and receives a bonus
            // of 2 per level above 1.
            if (!combat.Cast(Time.time, frostSelected, (profile.Level - 1) * 2))
            { message = "Waiting for mana or spell cooldown."; return; }
            audioFeedback.Play(DemoAudio.Cue.Cast);
            boltFrost = frostSelected;
            // Displayed damage: 40 for Frost Shard or 25 for Firebolt plus 2 per level above 1, so
            // a level 4 Firebolt shows 31.
            lastDamage = (boltFrost ? 40 : 25) + (profile.Level - 1) * 2;
            // The hit point is stored in the creature's local space so the bolt follows the
            // creature if it moves while the bolt flies.
            StartCoroutine(Bolt(goblin.transform.InverseTransformPoint(hit.point)));
        }

        GameObject Orb(Vector3 position, float size, Material material)
        {
            GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is turned off so effect orbs never block the aim or coin raycasts.
            orb.GetComponent<Collider>().enabled = false;
            // Needs effects, which Place creates, so orbs can only be made after a creature is
            // placed.
            orb.transform.SetParent(effects.transform);
            orb.transform.position = position;
            orb.transform.localScale = Vector3.one * size;
            orb.GetComponent<Renderer>().sharedMaterial = material;
            return orb;
        }

        /// <summary>
        /// The bolt flies from just in front of the camera to the aim point over 0.35 s of tracked
        /// time and pauses while tracking is lost.
        /// </summary>
        IEnumerator Bolt(Vector3 localHit)
        {
            casting = true; Vector3 start = view.transform.position + view.transform.forward * .25f;
            GameObject bolt = Orb(start, .12f, boltFrost ? iceMaterial : spellMaterial);
            TrailRenderer trail = bolt.AddComponent<TrailRenderer>();
            trail.sharedMaterial = boltFrost ? iceMaterial : spellMaterial; trail.time = .18f; trail.startWidth = .075f; trail.endWidth = 0;
            float progress = 0;
            while (progress < 1 && Live)
            {
                if (CombatTracking)
                {
                    progress += Time.deltaTime / 0.35f;
                    bolt.transform.position = Vector3.Lerp(start, goblin.transform.TransformPoint(localHit), progress);
                }
                yield return null;
            }
            Vector3 impact = bolt.transform.position; Destroy(bolt);
            // Hit feedback, slow and defeat handling happen only when Combat.Impact reports a hit.
            if (combat.Impact())
            {
                audioFeedback.Play(combat.Defeated ? DemoAudio.Cue.Victory : DemoAudio.Cue.Hit);
                if (enemyAnimator && !combat.Defeated) enemyAnimator.SetTrigger("Hit");
                recoil = 1;
                // A frost hit halves the enemy attack rate for 4 seconds.
                if (boltFrost) slowed = 4;
                StartCoroutine(Sparks(impact));
                StartCoroutine(DamageNumber(impact, string.Format("−{0}", lastDamage), boltFrost? Color.cyan : new Color(1, .75f, .2f)));
                message = combat.Defeated ? CreatureName + " defeated! Tap the gold coins to collect." : $"{(boltFrost ? "Frost Shard" : "Firebolt")} hits for {lastDamage} damage.";
                // On defeat the windup is cleared, the Animator switches to its death state, the
                // map habitat is marked defeated, coins spawn, and the creature's colliders are
                // turned off so later taps can reach the coins.
                if (combat.Defeated)
                {
                    windup = 0;
                    if (enemyAnimator)
                    {
                        enemyAnimator.ResetTrigger("Hit");
                        enemyAnimator.SetBool("Dead", true);
                        enemyAnimator.SetFloat("Speed", 0);
                    }
                    if (!editorPreview) WorldMap.MarkDefeated(habitatId);
                    SpawnCoins();
                    foreach (Collider collider in goblin.GetComponentsInChildren<Collider>()) collider.enabled = false;
                }
            }
            casting = false;
        }

        /// <summary>
        /// Bursts 12 small orbs outward at random speeds of 0.4 to 1.2, pulls them down with a t²
        /// term, and shrinks them to nothing over 0.45 s before destroying them.
        /// </summary>
        IEnumerator Sparks(Vector3 point)
        {
            const int count = 12;
            GameObject[] sparks = new GameObject[count];
            Vector3[] directions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                sparks[i] = Orb(point, .045f, boltFrost ? iceMaterial : spellMaterial);
                directions[i] = Random.onUnitSphere * Random.Range(.4f, 1.2f);
            }
            float elapsed = 0;
            while (elapsed < .45f)
            {
                elapsed += Time.deltaTime;
                for (int i = 0; i < count; i++)
                {
                    sparks[i].transform.position = point + directions[i] * elapsed + Vector3.down * elapsed * elapsed;
                    sparks[i].transform.localScale = Vector3.one * .045f * Mathf.Max(0, 1 - elapsed / .45f);
                }
                yield return null;
            }
            foreach (GameObject spark in sparks) Destroy(spark);
        }

        /// <summary>
        /// A floating label that follows a world point rising 0.35 m per second, hides when the
        /// point is behind the camera (screen z ≤ 0) and fades out over 0.85 s.
        /// </summary>
        IEnumerator DamageNumber(Vector3 point, string value, Color color)
        {
            Text text = Label(safeRoot, value, 32, Vector2.zero, Vector2.zero, color);
            text.transform.SetParent(safeRoot, false);
            // Label sets top-stretch anchors, so this resets them to the centre before
            // anchoredPosition is used as a point relative to the middle of safeRoot.
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, .5f);
            text.rectTransform.sizeDelta = new Vector2(120, 50);
            text.alignment = TextAnchor.MiddleCenter;
            floatingNumbers.Add(text.gameObject);
            float elapsed = 0;
            while (elapsed < .85f)
            {
                elapsed += Time.deltaTime;
                Vector3 screenPoint = view.WorldToScreenPoint(point + Vector3.up * elapsed * .35f);
                text.enabled = screenPoint.z > 0;
                // The camera argument is null because the canvas is Screen Space Overlay.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safeRoot, screenPoint, null, out Vector2 local);
                text.rectTransform.anchoredPosition = local;
                text.color = new Color(color.r, color.g, color.b, 1 - elapsed / .85f);
                yield return null;
            }
            floatingNumbers.Remove(text.gameObject);
            Destroy(text.gameObject);
        }

        /// <summary>
        /// Repeats while the fight is live: 2.5 s of tracked time between attacks, about 5 s while
        /// slowed. Animated creatures walk up and strike; the others throw a rock.
        /// </summary>
        IEnumerator EnemyAttacks()
        {
            while (Live)
            {
                float wait = 0;
                while (wait < 2.5f && Live) { if (CombatTracking) wait += Time.deltaTime * (slowed > 0 ? .5f : 1); yield return null; }
                if (!Live) break;
                if (enemyAnimator) { yield return AnimatedStrike(); continue; }
                message = "Goblin is winding up a rock throw!";
                float gesture = 0;
                // The 0.7 s windup drives windup through one sine half-wave, which Update turns
                // into a backward tilt.
                while (gesture < .7f && Live) { if (CombatTracking) { gesture += Time.deltaTime; windup = Mathf.Sin(Mathf.Clamp01(gesture / .7f) * Mathf.PI); } yield return null; }
                windup = 0;
                if (!Live) break;
                // The rock starts at a hand-height point in the creature's local space.
                Vector3 rockStart = goblin.transform.TransformPoint(new Vector3(.35f, 1.05f, .1f));
                GameObject rock = Orb(rockStart, .12f, clothMaterial);
                float progress = 0;
                while (progress < 1 && Live) {
                    if (CombatTracking)
                    {
                        progress += Time.deltaTime / .65f;
                        // The target is recomputed every frame, 0.3 m in front of the camera, so
                        // the rock follows a moving player along an arc that peaks 0.3 m above the
                        // straight line at mid-flight.
                        Vector3 target = view.transform.position + view.transform.forward * .3f;
                        rock.transform.position = Vector3.Lerp(rockStart, target, progress) + Vector3.up * Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) * .3f;
                    }
                    yield return null;
                }
                Destroy(rock);
                // Combat.EnemyStrike decides whether the attack lands; only then are the flash and
                // sound played.
                if (combat.EnemyStrike())
                {
                    audioFeedback.Play(DemoAudio.Cue.Hit);
                    hurtOverlay.color = new Color(.8f, 0, 0, .28f);
                    message = combat.PlayerDefeated ? "You were defeated. Tap Try again." : $"Rock hits you for {profile.EnemyDamage} damage!";
                }
            }
            windup = 0;
        }

        /// <summary>
        /// Leaves creatures without an Animator on the procedural path. Animated ones get root
        /// motion turned off so the scripted positions stay in charge, keep animating off-screen,
        /// start idle, and get a capsule collider the aim ray can hit.
        /// </summary>
        void ConfigureAnimatedCreature()
        {
            enemyAnimator = goblin.GetComponentInChildren<Animator>();
            if (!enemyAnimator) return;
            enemyAnimator.applyRootMotion = false;
            enemyAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            enemyAnimator.SetBool("Dead", false);
            enemyAnimator.SetFloat("Speed", 0);
            enemyAnimator.Play("Idle", 0, 0);
            var body = goblin.AddComponent<CapsuleCollider>();
            // The capsule is 1.65 tall for the skeleton or 1.45 otherwise, centred at half its
            // height with a radius of 0.33.
            body.height = skeletonEncounter ? 1.65f : 1.45f; body.center = Vector3.up * body.height * .5f; body.radius = .33f;
        }

        /// <summary>
        /// Approach, strike and retreat, all measured in tracked time: walk 0.8 s, attack
        /// animation, damage at 0.667 s, a 0.67 s recovery, then walk 0.8 s back to the starting
        /// spot.
        /// </summary>
        IEnumerator AnimatedStrike()
        {
            Vector3 origin = goblin.transform.position;
            Vector3 destination = view.transform.position;
            destination.y = origin.y;
            // The creature stops 1.35 m short of the camera at its own height; starting 2.5 m away
            // it walks 1.15 m.
            destination += (origin - destination).normalized * 1.35f;
            enemyAnimator.SetFloat("Speed", 1);
            float approach = 0;
            while (approach < 1 && Live)
            {
                if (CombatTracking)
                {
                    approach += Time.deltaTime / .8f;
                    goblin.transform.position = Vector3.Lerp(origin, destination, approach);
                }
                yield return null;
            }
            // If the fight ends mid-approach the creature stays where it stopped, and the rest of
            // the strike is skipped.
            if (!Live) yield break;
            enemyAnimator.SetFloat("Speed", 0);
            enemyAnimator.ResetTrigger("Hit");
            enemyAnimator.SetTrigger("Attack");
            message = CreatureName + " attacks!";
            float attack = 0;
            while (attack < .667f && Live) { if (CombatTracking) attack += Time.deltaTime; yield return null; }
            if (Live && combat.EnemyStrike())
            {
                audioFeedback.Play(DemoAudio.Cue.Hit);
                hurtOverlay.color = new Color(.8f, 0, 0, .28f);
                message = combat.PlayerDefeated ? "You were defeated. Return to camp." : $"{CreatureName} hits for {profile.EnemyDamage} damage!";
            }
            attack = 0;
            while (attack < .67f && Live) { if (CombatTracking) attack += Time.deltaTime; yield return null; }
            if (!Live) yield break;
            enemyAnimator.SetFloat("Speed", 1);
            float retreat = 0; Vector3 retreatStart = goblin.transform.position;
            while (retreat < 1 && Live)
            {
                if (CombatTracking)
                {
                    retreat += Time.deltaTime / .8f;
                    goblin.transform.position = Vector3.Lerp(retreatStart, origin, retreat);
                }
                yield return null;
            }
            if (enemyAnimator) enemyAnimator.SetFloat("Speed", 0);
        }

        void SpawnCoins()
        {
            // Runs once per encounter, and not at all without a coin prefab.
            if (coinDrop || !coinPrefab) return;
            // The pile is spawned under the creature so its offset follows the creature's facing,
            // and its scale is divided by the creature's scale so a 1.22 stage creature does not
            // enlarge it.
            coinDrop = Instantiate(coinPrefab, goblin.transform);
            coinRest = new Vector3(-.32f, .01f, .65f);
            coinDrop.transform.localPosition = coinRest;
            coinDrop.transform.localScale = Vector3.one / goblin.transform.localScale.x;
            // Keep the reward on the stable anchor if Update or enemy retreat moves the body.
            coinDrop.transform.SetParent(anchor ? anchor.transform : effects.transform, true);
            // The rest position is read again after reparenting because it is now expressed in the
            // anchor's space, which Update's bobbing uses.
            coinRest = coinDrop.transform.localPosition;
        }

        /// <summary>
        /// Accepts a primary touch or left click pressed this frame; a press over any UI element is
        /// ignored so button taps never collect loot twice.
        /// </summary>
        void CheckLootTap()
        {
            if (inCamp || !combat.Defeated || combat.Looted) return;
            Vector2 point; var touch = Touchscreen.current; var mouse = Mouse.current;
            if (touch is { primaryTouch: { press: { wasPressedThisFrame: true } } }) point = touch.primaryTouch.position.ReadValue();
            else if (mouse is { leftButton: { wasPressedThisFrame: true } }) point = mouse.position.ReadValue();
            else return;
            uiHits.Clear(); EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, uiHits);
            if (uiHits.Count > 0) return;
            // An 8 m ray from the tapped point must hit the coin hierarchy; the creature's
            // colliders were turned off on defeat, so it cannot block the ray.
            if (Physics.Raycast(view.ScreenPointToRay(point), out RaycastHit hit, 8) && hit.transform.IsChildOf(coinDrop.transform)) Loot();
        }

        /// <summary>
        /// The collected pile rises 0.5 m and shrinks to nothing over 0.45 s of
        /// unscaled-by-tracking time, then is destroyed.
        /// </summary>
        IEnumerator CollectCoins(GameObject pile)
        {
            Vector3 start = pile.transform.position, scale = pile.transform.localScale;
            float age = 0;
            while (age < 1)
            {
                age += Time.deltaTime / .45f;
                pile.transform.position = start + Vector3.up * age * .5f;
                pile.transform.localScale = scale * Mathf.Max(0, 1 - age);
                yield return null;
            }
            Destroy(pile);
        }

        void Loot()
        {
            // CollectLoot returning 0 ends the method before any feedback or profile change.
            int gold = combat.CollectLoot();
            if (gold == 0) return;
            if (coinDrop)
            {
                GameObject pile = coinDrop; coinDrop = null;
                // The collider is turned off so the fading pile cannot be tapped again.
                pile.GetComponent<Collider>().enabled = false;
                StartCoroutine(CollectCoins(pile));
            }
            audioFeedback.Play(DemoAudio.Cue.Heal);
            // Experience is read before CompleteEncounter so the message reports the value from
            // before the profile changes.
            int oldExperience = profile.Experience;
            profile.CompleteEncounter(gold);
            SaveProfile();
            message = profile.stage == 3 ? "Bounty complete! +25 bonus gold. Returning to the map…" : $"Collected {gold} gold and {oldExperience} XP. Returning to the map…";
            StartCoroutine(DamageNumber(goblin.transform.position + Vector3.up * .5f, "+" + gold + " gold", new Color(1, .85f, .2f)));
            // Returns to the map after a short delay so the coin and gold label animations can
            // play.
            if (!editorPreview)
                StartCoroutine(ResumeExploring());
        }

        /// <summary>
        /// Refused while an anchor request is pending, because Place would write its creature into
        /// the freshly reset state.
        /// </summary>
        void ResetEncounter()
        {
            if (placing) return;
            // StopAllCoroutines ends attacks, bolts, labels, the coin animation and the GPS wait
            // together, which is why the labels and the location service are cleaned up here by
            // hand.
            StopAllCoroutines(); Input.location.Stop(); located = false; casting = false;
            foreach (GameObject numberObject in floatingNumbers) if (numberObject) Destroy(numberObject);
            floatingNumbers.Clear();
            if (effects) Destroy(effects);
            // Destroying the anchor removes the creature and the coins reparented onto it; without
            // an anchor only the creature needs destroying, and coins under effects went with it.
            if (anchor) Destroy(anchor.gameObject);
            else if (goblin) Destroy(goblin);
            goblin = null; model = null; anchor = null; coinDrop = null; enemyAnimator = null;
            foreach (Material material in ownedMaterials) Destroy(material);
            ownedMaterials.Clear();
            recoil = windup = deathProgress = slowed = 0; hurtOverlay.color = Color.clear;
            combat = new Combat(100, 15, 10, 100);
            message = "Aim at the floor to place another goblin.";
        }

        /// <summary>
        /// One-shot GPS check: asks for 10 m accuracy and a 5 m update distance, waits up to 20
        /// real seconds while initializing, reports the fix accuracy, then stops the service.
        /// </summary>
        IEnumerator Locate()
        {
            located = true;
            if (!Input.location.isEnabledByUser) { location = "Location unavailable or permission denied."; located = false; yield break; }
            location = "Acquiring GPS…"; Input.location.Start(10, 5);
            float until = Time.realtimeSinceStartup + 20;
            while (Input.location.status == LocationServiceStatus.Initializing && Time.realtimeSinceStartup < until) yield return null;
            if (Input.location.status == LocationServiceStatus.Running)
            {
                var data = Input.location.lastData;
                location = $"GPS fix acquired · accuracy {data.horizontalAccuracy:0} m";
            }
            else location = "No GPS fix. You can retry outdoors.";
            message = location; Input.location.Stop(); located = false;
        }

        /// <summary>
        /// Also runs when StartOnlineFight disables this component, so GPS never stays on behind
        /// the online fight.
        /// </summary>
        void OnDisable() => Input.location.Stop();

        /// <summary>
        /// Builds the HUD on a Screen Space Overlay canvas scaled from a 420×900 reference by
        /// width; safeRoot is fitted to the device safe area each frame in RefreshUI.
        /// </summary>
        void BuildUI()
        {
            GameObject canvasObject = new GameObject("HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(420, 900);
            scaler.matchWidthOrHeight = 0;
            safeRoot = new GameObject("Safe area", typeof(RectTransform)).GetComponent<RectTransform>();
            safeRoot.SetParent(canvasObject.transform, false);
            GameObject events = new GameObject("UI events", typeof(EventSystem), typeof(InputSystemUIInputModule));
            events.transform.SetParent(transform, false);
            events.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();
            // Created first so it draws beneath every later panel; it does not catch raycasts, so
            // taps pass through the flash.
            hurtOverlay = Box("Player hit flash", safeRoot, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear).GetComponent<Image>();
            hurtOverlay.raycastTarget = false;
            RectTransform header = Box("Encounter header", safeRoot, new Vector2(0, 1), Vector2.one, new Vector2(12, -138), new Vector2(-12, -12), Color.white);
            FantasyFrame.Attach(header, FantasyFrame.Style.Panel);
            enemyHeading = Label(header, "FIELD ENCOUNTER", 20, new Vector2(18, -40), new Vector2(-18, -13), parchment);
            Heading(enemyHeading);
            enemyBar = Meter(header, "Enemy health", new Vector2(18, -56), new Vector2(-18, -48), new Color(.65f, .23f, .19f));
            statsText = Label(header, "", 11, new Vector2(18, -79), new Vector2(-18, -59), new Color(.76f, .68f, .55f));
            statusText = Label(header, "", 12, new Vector2(18, -114), new Vector2(-18, -81), new Color(.79f, .85f, .82f));
            RectTransform tray = Box("Combat action tray", safeRoot, Vector2.zero, Vector2.right, new Vector2(12, 12), new Vector2(-12, 270), Color.white);
            FantasyFrame.Attach(tray, FantasyFrame.Style.Panel);
            gpsText = Label(tray, "", 11, new Vector2(16, -29), new Vector2(-16, -10), parchment);
            playerBar = Meter(tray, "Your health", new Vector2(16, -42), new Vector2(-16, -36), new Color(.57f, .24f, .23f));
            manaBar = Meter(tray, "Your mana", new Vector2(16, -53), new Vector2(-16, -47), new Color(.2f, .55f, .64f));
            // Parented to the canvas rather than safeRoot so it marks the true screen centre,
            // where Cast and Place aim.
            crosshair = Label(canvasObject.transform, "·", 24, Vector2.zero, Vector2.zero, Color.white);
            crosshair.rectTransform.anchorMin = crosshair.rectTransform.anchorMax = new Vector2(.5f, .5f);
            crosshair.rectTransform.sizeDelta = new Vector2(40, 40);
            crosshair.alignment = TextAnchor.MiddleCenter;
            // The main button's job follows fight state: place when there is no creature, loot an
            // uncollected win, return once the fight is over, otherwise cast and cancel any
            // pending retreat confirmation.
            actionButton = Button("Firebolt", new Vector2(26, 78), new Vector2(-26, 140), () =>
            {
                if (!goblin) Place();
                else if (combat.Defeated && !combat.Looted) Loot();
                else if (combat.Over) ReturnToExploration();
                else { confirmRetreat = false; Cast(); }
            }, out actionText);
            actionButton.GetComponentInChildren<FantasyFrame>().style = FantasyFrame.Style.Primary;
            gpsButton = Button("Check GPS", new Vector2(26, 26), new Vector2(-218, 66), () => StartCoroutine(Locate()), out _);
            healButton = Button("Potion", new Vector2(26, 150), new Vector2(-218, 199), UsePotion, out potionText);
            spellButton = Button("Firebolt", new Vector2(218, 150), new Vector2(-26, 199), () =>
            {
                // The spell toggle does nothing until Frost Shard is learned.
                if (profile.frostLearned) frostSelected = !frostSelected;
            }, out spellText);
            gpsButton.gameObject.SetActive(false);
            resetButton = Button("Return to Map", new Vector2(26, 26), new Vector2(-26, 66), RequestCamp, out _);
        }

        void SaveProfile()
        {
            // Only the local profile is saved; online and editor-preview sessions skip it.
            if (!editorPreview && !OnlineSession.Active)
                profile.Save();
        }

        void RequestCamp()
        {
            // Leaving before collecting a win collects it instead, and Loot then schedules the
            // return to the map.
            if (combat.Defeated && !combat.Looted) { Loot(); return; }
            // Retreating from a live fight needs two presses: the first arms confirmRetreat and
            // relabels the button, the second leaves.
            if (Live && !confirmRetreat)
            {
                confirmRetreat = true;
                message = "Retreat without rewards? Tap Confirm retreat, or cast to keep fighting.";
                return;
            }
            ReturnToExploration();
        }

        void ReturnToCamp()
        {
            ResetEncounter();
            habitatId = null;
            automaticPlacement = false;
            confirmRetreat = false;
            inCamp = true;
            camp.gameObject.SetActive(true);
        }

        /// <summary>
        /// Ignored while placing, for the same reason ResetEncounter is.
        /// </summary>
        void ReturnToExploration()
        {
            if (placing) return;
            ResetEncounter();
            habitatId = null;
            automaticPlacement = false;
            confirmRetreat = false;
            inCamp = true;
            OpenWorldMap();
        }

        IEnumerator ResumeExploring()
        {
            // Realtime wait, so it does not depend on time scale.
            yield return new WaitForSecondsRealtime(.75f);
            ReturnToExploration();
        }

        void UsePotion()
        {
            // A potion is spent only when Combat.Heal succeeds.
            if (!Live || profile.potions <= 0 || !combat.Heal()) return;
            audioFeedback.Play(DemoAudio.Cue.Heal);
            profile.potions--; SaveProfile(); message = "Healing potion restores up to 45 HP.";
        }

        void OpenWorldMap()
        {
            // The camp panel is hidden behind the map; the map's close callback brings it back.
            inCamp = true;
            camp.gameObject.SetActive(false);
            worldMap.Show();
        }

        void BeginMapEncounter(string id, bool skeleton)
        {
            // Local fights are refused during an online session, where the map's onlineFight path
            // is used instead.
            if (OnlineSession.Active) return;
            // A finished bounty at stage 3 restarts at stage 0 before the next fight.
            if (profile.stage >= 3) { profile.stage = 0; SaveProfile(); }
            ResetEncounter(); skeletonEncounter = skeleton; habitatId = id; automaticPlacement = true; inCamp = false;
            camp.gameObject.SetActive(false);
            message = "Hold your phone upright. Your foe will appear ahead.";
            StartCoroutine(AutomaticEncounter());
        }

        IEnumerator AutomaticEncounter()
        {
            // Waits up to 20 real seconds for tracking; if it never comes, automaticPlacement
            // stays set, so the action button's Place still puts the foe ahead of the camera.
            float until = Time.realtimeSinceStartup + 20;
            while (!CombatTracking && Time.realtimeSinceStartup < until) yield return null;
            if (CombatTracking)
            {
                Place();
            }
            else
            {
                message = "Move your phone gently, then tap Start AR encounter.";
            }
        }

        void BeginHunt()
        {
            if (profile.stage >= 3) { profile.stage = 0; SaveProfile(); }
            ResetEncounter(); inCamp = false;
            camp.gameObject.SetActive(false);
            message = "Find a clear floor. Place " + profile.EnemyName + ".";
        }

        void BuildCamp()
        {
            // A full-screen dark panel under safeRoot that hides the HUD while shown; its
            // background art uses a fixed width-to-height ratio, fills the panel, and ignores
            // raycasts.
            camp = Box("Camp", safeRoot, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(.025f, .04f, .043f));
            RectTransform artwork = new GameObject("Outpost atmosphere", typeof(RectTransform)).GetComponent<RectTransform>();
            artwork.SetParent(camp, false); artwork.anchorMin = Vector2.zero; artwork.anchorMax = Vector2.one; artwork.offsetMin = artwork.offsetMax = Vector2.zero;
            RawImage image = artwork.gameObject.AddComponent<RawImage>();
            image.texture = Resources.Load<Texture2D>("Brand/quarador-splash-portrait-v1");
            image.color = new Color(.35f, .42f, .4f, .3f);
            image.raycastTarget = false;
            artwork.gameObject.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            artwork.GetComponent<AspectRatioFitter>().aspectRatio = 0.56279904f;
            RectTransform titlePlate = Box("Outpost heading", camp, Vector2.up, Vector2.one, new Vector2(12, -146), new Vector2(-12, -12), Color.white);
            FantasyFrame.Attach(titlePlate, FantasyFrame.Style.Panel);
            Label(titlePlate, "H E R T M I R E   /   CAMP", 11, new Vector2(18, -30), new Vector2(-18, -12), new Color(.68f, .59f, .4f));
            campTitle = Label(titlePlate, "Ashwood Outpost", 25, new Vector2(18, -67), new Vector2(-18, -32), parchment);
            Heading(campTitle);
            campStats = Label(titlePlate, "", 13, new Vector2(18, -116), new Vector2(-18, -77), new Color(.69f, .8f, .77f));
            RectTransform story = Box("Current expedition", camp, Vector2.up, Vector2.one, new Vector2(12, -359), new Vector2(-12, -158), Color.white);
            FantasyFrame.Attach(story, FantasyFrame.Style.Panel);
            Text quest = Label(story, "Trouble in Ashwood", 20, new Vector2(18, -43), new Vector2(-18, -14), parchment);
            Heading(quest);
            campStory = Label(story, "", 14, new Vector2(18, -180), new Vector2(-18, -56), new Color(.72f, .8f, .77f));
            // Camp buttons are built by Button under safeRoot and then moved into the camp panel
            // with the same offsets, so they hide and show with it.
            huntButton = CampButton("Open World Map", 24, () => OpenWorldMap(), out huntText);
            huntButton.GetComponentInChildren<FantasyFrame>().style = FantasyFrame.Style.Primary;
            RectTransform services = Box("Outpost services", camp, Vector2.zero, Vector2.right, new Vector2(12, 92), new Vector2(-12, 333), Color.white);
            FantasyFrame.Attach(services, FantasyFrame.Style.Panel);
            Text title = Label(services, "Prepare for the road", 19, new Vector2(18, -43), new Vector2(-18, -14), parchment);
            Heading(title);
            Label(services, "ARCANE TRAINING", 10, new Vector2(18, -68), new Vector2(-18, -50), new Color(.71f, .6f, .39f));
            frostButton = CampButton("Learn Frost Shard · 25 gold", 203, () =>
                  {
                      if (profile.LearnFrost()) SaveProfile();
                  }, out frostText);
            Label(services, "SUPPLIES  /  HEALS 45 HEALTH", 10, new Vector2(18, -156), new Vector2(-18, -138), new Color(.71f, .6f, .39f));
            potionButton = CampButton("Buy potion · 12 gold", 115, () =>
                  {
                      if (profile.BuyPotion()) SaveProfile();
                  }, out Text _);
        }

        /// <summary>
        /// bottom is the offset from the camp panel's bottom edge; each button is 50 units tall and
        /// inset 24 on both sides.
        /// </summary>
        Button CampButton(string title, float bottom, UnityAction callback, out Text text)
        {
            Button button = Button(title, new Vector2(24, bottom), new Vector2(-24, bottom + 50), callback, out text);
            button.transform.SetParent(camp, false);
            return button;
        }

        /// <summary>
        /// Online characters get a read-only summary with training and purchases disabled; the
        /// local profile shows stage progress and enables each purchase only when it is affordable.
        /// </summary>
        void RefreshCamp()
        {
            if (OnlineSession.Active)
            {
                QuaradorAccount.Character character = OnlineSession.Character;
                campTitle.text = "Travel camp";
                campStats.text =
                    $"{character.name} · {character.@class} · Level {character.level}\n{character.gold} gold · {character.xp} XP";
                campStory.text =
                    "ONLINE COMBAT IS LIVE\n\nBattle creatures within 10 m on the World Map. All implemented class abilities are unlocked.\n\nTraining and purchases are not available yet.";
                frostButton.interactable = false;
                potionButton.interactable = false;
                frostText.text = "Training unavailable";
                huntText.text = "Return to World Map";
                return;
            }
            campStats.text =
                $"Level {profile.Level}  ·  {profile.xp} XP  ·  {profile.gold} gold\nPotions {profile.potions}/5  ·  Hunts cleared {profile.hunts}";
            campTitle.text = "Ashwood Outpost";
            campStory.text = profile.stage == 3
                ? "BOUNTY COMPLETE\n\nThree foes defeated. Your 25-gold bounty has been paid.\n\nRestock, train, and return to the wilds."
                : $"EXPEDITION  ·  {profile.stage} / 3 CLEARED\n\nNext quarry: {profile.EnemyName}\nReward: {profile.Reward} gold  ·  {profile.Experience} XP\n\nFind a nearby creature on the World Map.";
            huntText.text = "Open World Map";
            frostText.text =
                profile.frostLearned ? "Frost Shard learned" : "Learn Frost Shard · 25 gold";
            // Frost Shard needs 25 gold and must not be learned yet; a potion needs 12 gold and
            // fewer than 5 carried.
            frostButton.interactable = !profile.frostLearned && profile.gold >= 25;
            potionButton.interactable = profile.gold >= 12 && profile.potions < 5;
        }

        /// <summary>
        /// Anchors are given as fractions of the parent and offsets in reference units; most panels
        /// are white so their FantasyFrame draws the look.
        /// </summary>
        RectTransform Box(string name, Transform parent, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image)); RectTransform r = obj.GetComponent<RectTransform>();
            r.SetParent(parent, false); r.anchorMin = min; r.anchorMax = max; r.offsetMin = lo; r.offsetMax = hi; obj.GetComponent<Image>().color = color; return r;
        }

        /// <summary>
        /// Labels are anchored to the parent's top edge and stretched across its width, so lo and
        /// hi are offsets down from the top: (18,-40) to (-18,-13) gives a 27-unit row inset 18 on
        /// each side.
        /// </summary>
        Text Label(Transform parent, string value, int size, Vector2 lo, Vector2 hi, Color color)
        {
            GameObject obj = new GameObject("Label", typeof(RectTransform), typeof(Text)); Text t = obj.GetComponent<Text>(); RectTransform r = t.rectTransform;
            r.SetParent(parent, false); r.anchorMin = new Vector2(0, 1); r.anchorMax = Vector2.one; r.offsetMin = lo; r.offsetMax = hi;
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = size; t.text = value; t.color = color; t.raycastTarget = false; return t;
        }

        /// <summary>
        /// Buttons are anchored to safeRoot's bottom edge: (26,78) to (-26,140) gives a 62-unit
        /// strip starting 78 above the bottom, inset 26 on each side.
        /// </summary>
        Button Button(string title, Vector2 lo, Vector2 hi, UnityAction action, out Text text)
        {
            RectTransform r = Box(title, safeRoot, Vector2.zero, Vector2.right, lo, hi, new Color(.24f, .13f, .07f, .96f));
            FantasyFrame frame = FantasyFrame.Attach(r, FantasyFrame.Style.Button);
            Button button = r.gameObject.AddComponent<Button>(); button.targetGraphic = frame;
            ColorBlock colors = button.colors; colors.pressedColor = new Color(.6f, .76f, .72f); colors.disabledColor = new Color(.45f, .48f, .47f); button.colors = colors;
            button.onClick.AddListener(action);
            text = Label(r, title, 16, Vector2.zero, Vector2.zero, parchment);
            Heading(text);
            text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        void Heading(Text text)
        {
            // Keeps the built-in font if the display font resource is missing.
            Font display = Resources.Load<Font>("UI/Cinzel");
            if (display) text.font = display;
        }

        /// <summary>
        /// Returns the fill image; RefreshUI shrinks its anchorMax.x to the value's fraction, so
        /// the fill width tracks the value.
        /// </summary>
        Image Meter(Transform parent, string name, Vector2 lo, Vector2 hi, Color tint)
        {
            RectTransform back = Box(name, parent, Vector2.up, Vector2.one, lo, hi, new Color(.025f, .035f, .035f));
            back.GetComponent<Image>().raycastTarget = false;
            RectTransform fill = Box("Fill", back, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, tint);
            Image image = fill.GetComponent<Image>(); image.raycastTarget = false; return image;
        }

        /// <summary>
        /// Runs every frame and rewrites every HUD string and state, so the other methods only set
        /// fields such as message.
        /// </summary>
        void RefreshUI()
        {
            crosshair.enabled = !inCamp;
            Rect area = Screen.safeArea;
            // The safe area is converted to anchor fractions: a 2532-tall screen with a 141-pixel
            // top inset gives anchorMax.y = 2391 / 2532 ≈ 0.944.
            safeRoot.anchorMin = new Vector2(area.xMin / Screen.width, area.yMin / Screen.height);
            safeRoot.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
            safeRoot.offsetMin = safeRoot.offsetMax = Vector2.zero;
            // While tracking is lost the status line shows the AR session state instead of
            // message.
            statusText.text = CombatTracking ? message : $"AR: {ARSession.state}. Allow camera access and scan a well-lit floor.";
            enemyHeading.text = !goblin ? "Field encounter" : combat.PlayerDefeated ? "You have fallen" : combat.Defeated ? "Victory" : skeletonEncounter ? "Skeleton Warrior" : profile.EnemyName;
            statsText.text = !goblin ? "HOLD YOUR PHONE UPRIGHT" : combat.Defeated ? combat.Looted ? "SPOILS COLLECTED" : "CLAIM YOUR SPOILS BELOW" : $"ENEMY HEALTH  {combat.Health}";
            gpsText.text = $"HEALTH  {combat.PlayerHealth}     MANA  {combat.Mana:0} / 60     LV  {profile.Level}";
            // The player maximum here is the same 100 + 10 per level above 1 that Place passes to
            // Combat.
            playerBar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(combat.PlayerHealth / (100f + (profile.Level - 1) * 10)), 1);
            manaBar.rectTransform.anchorMax = new Vector2(combat.Mana / Combat.MaxMana, 1);
            enemyBar.rectTransform.anchorMax = new Vector2(goblin ? Mathf.Clamp01(combat.Health / (float)(editorPreview ? 100 : profile.EnemyHealth)) : 0, 1);
            potionText.text = $"Potion ({profile.potions})";
            healButton.interactable = Live && profile.potions > 0 && combat.PlayerHealth < 100 + (profile.Level - 1) * 10;
            spellButton.interactable = profile.frostLearned && !casting && !combat.Over;
            spellText.text = frostSelected ? "Frost Shard" : "Firebolt";
            actionText.text = placing ? "Placing…" : !goblin ? automaticPlacement ? "Start AR encounter" : "Place goblin at crosshair" : combat.PlayerDefeated ? "Return to Map" : combat.Defeated ? combat.Looted ? "Return to Map" : "Collect " + profile.Reward + " gold & explore" : frostSelected ? "Frost Shard · 20 mana" : "Firebolt · 15 mana";
            // Checks the same mana and cooldown conditions as Cast, so the button greys out
            // instead of producing a waiting message.
            actionButton.interactable = CombatTracking && !placing && !casting && (!goblin || combat.Over || (combat.Mana >= (frostSelected ? 20 : Combat.ManaCost) && Time.time >= combat.ReadyAt));
            gpsButton.interactable = !located;
            // Disabled once the spoils are collected, since ResumeExploring is already returning
            // to the map.
            resetButton.interactable = !placing && (!combat.Defeated || !combat.Looted);
            resetButton.GetComponentInChildren<UnityEngine.UI.Text>().text = confirmRetreat
                ? "Confirm retreat"
                : Live ? "Retreat to Map"
                : combat.Defeated && !combat.Looted ? "Collect & Return to Map" : "Return to Map";
            // Camp text is only refreshed while in camp, which includes time spent on the world
            // map.
            if (inCamp) RefreshCamp();
        }
    }
}
