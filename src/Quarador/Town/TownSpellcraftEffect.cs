/*
 * Plays short-lived procedural spell visuals and sounds in the town scene, chosen by a spell code
 * from a fixed style table. Play builds one GameObject per cast. Initialize gives it line, decal,
 * mesh, light, particle and audio children, and Evaluate then redraws all of them from the elapsed
 * time on every frame, so the look depends on age rather than on accumulated state. A cast moves
 * through a charge, a flight and an aftermath after impact: a per-form routine draws the
 * aftermath, and the Storm form has its own path. Static counters shared with
 * TownLightningBoltEffect cap concurrent effects, lights and storms, and Update destroys the
 * object once its aftermath has run out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quarador.Town
{
/// <summary>
/// Instances are created through Play. Awake counts each one in ActiveEffects as soon as the
/// component is added, and OnDestroy removes it, so every instance holds one slot of the shared
/// effect budget for its whole life.
/// </summary>
public sealed class TownSpellcraftEffect : MonoBehaviour
{
    /// <summary>
    /// The form picks which aftermath routine Evaluate calls after impact, and in Initialize it
    /// decides the arc count and whether end collapses onto the origin.
    /// </summary>
    public enum Form { Missile, Earth, Wave, Nova, Chain, Healing, Renewal, Ward, Smite, Beam, Storm, Slash, Arrow, Evade, Wall }
    /// <summary>
    /// The element picks the tint through Tint and the decal motif index. It also decides whether
    /// ice or stone shards or the death singularity mesh are created, and which extra trail details
    /// a flying missile draws.
    /// </summary>
    public enum Element { Fire, Ice, Energy, Earth, Death, Holy, Steel, Venom }
    /// <summary>
    /// Times are in seconds and are compared with age, which Update advances by unscaled delta
    /// time. Radius is read by the Nova and Wave aftermaths, and weight scales line widths, lamp
    /// intensity and mote size.
    /// </summary>
    public readonly struct Style
    {
        public readonly Form form;
        public readonly Element element;
        public readonly float charge;
        public readonly float flight;
        public readonly float aftermath;
        public readonly float radius;
        public readonly float weight;
        public Style(Form form, Element element, float charge = 0.16f, float flight = 0.16f, float aftermath = 0.65f, float radius = 1f, float weight = 1f)
        {
            this.form = form;
            this.element = element;
            this.charge = charge;
            this.flight = flight;
            this.aftermath = aftermath;
            this.radius = radius;
            this.weight = weight;
        }
        /// <summary>
        /// Time from cast to impact. For firebolt the defaults give 0.16 + 0.16 = 0.32 s, and for
        /// great_thunderstorm 0.36 + 0.1 = 0.46 s, which equals StormImpactTime.
        /// </summary>
        public float Impact => charge + flight;
    }
    public const float StormImpactTime = .46f;
    /// <summary>
    /// Play compares this with the sum of this class's and TownLightningBoltEffect's ActiveEffects,
    /// so the two effect types share one budget of 24.
    /// </summary>
    public const int MaximumEffects = 24;
    public const int MaximumLights = 4;
    /// <summary>
    /// Positional arguments after form and element are charge, flight, aftermath, radius and
    /// weight, in that order. For example, frost_shard charges for 0.14 s, flies for 0.16 s,
    /// lingers 0.7 s after impact and draws at 0.8 weight.
    /// </summary>
    static readonly Dictionary<string, Style> styles = new Dictionary<string, Style>
    {
        ["firebolt"] = new Style(Form.Missile, Element.Fire),
        ["frost_shard"] = new Style(Form.Missile, Element.Ice, 0.14f, 0.16f, 0.7f, 1f, 0.8f),
        ["ice_bolt"] = new Style(Form.Missile, Element.Ice),
        ["earth_spike"] = new Style(Form.Earth, Element.Earth, 0.18f, 0.1f, 0.8f),
        ["death_bolt"] = new Style(Form.Missile, Element.Death, 0.19f, 0.16f, 0.75f),
        ["flame_wave"] = new Style(Form.Wave, Element.Fire, 0.18f, 0.14f, 0.7f, 6f),
        ["frost_nova"] = new Style(Form.Nova, Element.Ice, 0.18f, 0.12f, 0.8f, 2.5f),
        ["chain_lightning"] = new Style(Form.Chain, Element.Energy, 0.2f, 0.08f, 0.65f),
        ["great_thunderstorm"] = new Style(Form.Storm, Element.Energy, 0.36f, 0.1f, 3f, 10f, 2f),
        ["energy_beam"] = new Style(Form.Beam, Element.Energy, 0.2f, 0.1f, 0.65f, 1f, 1.5f),
        ["heal"] = new Style(Form.Healing, Element.Holy, 0.12f, 0.08f, 0.8f),
        ["light_heal"] = new Style(Form.Healing, Element.Holy, 0.12f, 0.08f, 0.7f, 0.85f, 0.8f),
        ["renew"] = new Style(Form.Renewal, Element.Holy, 0.14f, 0.06f, 1.7f),
        ["cleanse"] = new Style(Form.Healing, Element.Holy, 0.12f, 0.06f, 0.7f, 1f, 1.3f),
        ["ward"] = new Style(Form.Ward, Element.Energy, 0.14f, 0.04f, 0.9f),
        ["guard"] = new Style(Form.Ward, Element.Steel, 0.1f, 0.04f, 0.65f),
        ["smite"] = new Style(Form.Smite, Element.Holy, 0.16f, 0.12f, 0.7f),
        ["radiant_bolt"] = new Style(Form.Missile, Element.Holy, 0.14f, 0.14f, 0.65f),
        ["cleave"] = new Style(Form.Slash, Element.Steel, 0.06f, 0.08f, 0.35f, 1.8f, 1.4f),
        ["shield_bash"] = new Style(Form.Slash, Element.Steel, 0.06f, 0.08f, 0.4f),
        ["hamstring"] = new Style(Form.Slash, Element.Steel, 0.06f, 0.08f, 0.35f),
        ["backstab"] = new Style(Form.Slash, Element.Death, 0.06f, 0.08f, 0.4f),
        ["quick_strike"] = new Style(Form.Slash, Element.Steel, 0.04f, 0.07f, 0.3f, 1f, 0.8f),
        ["disrupt"] = new Style(Form.Arrow, Element.Energy, 0.08f, 0.14f, 0.4f),
        ["kick"] = new Style(Form.Slash, Element.Steel, 0.06f, 0.08f, 0.3f),
        ["evade"] = new Style(Form.Evade, Element.Death, 0.05f, 0.04f, 0.4f),
        ["aimed_shot"] = new Style(Form.Arrow, Element.Steel, 0.09f, 0.14f, 0.4f),
        ["poison_arrow"] = new Style(Form.Arrow, Element.Venom, 0.09f, 0.14f, 0.6f),
        ["piercing_shot"] = new Style(Form.Arrow, Element.Steel, 0.12f, 0.14f, 0.5f, 1f, 1.4f),
        ["throw"] = new Style(Form.Arrow, Element.Steel, 0.08f, 0.18f, 0.4f, 1f, 0.8f),
        ["mending_rune"] = new Style(Form.Healing, Element.Holy, 0.09f, 0.08f, 0.75f),
        ["ember_rune"] = new Style(Form.Missile, Element.Fire, 0.12f, 0.2f, 0.7f),
        ["fireburst_rune"] = new Style(Form.Nova, Element.Fire, 0.12f, 0.2f, 0.8f, 2f),
        ["frostburst_rune"] = new Style(Form.Nova, Element.Ice, 0.12f, 0.2f, 0.8f, 2f),
        ["light_magic_missile_rune"] = new Style(Form.Missile, Element.Energy, 0.1f, 0.14f, 0.6f, 0.8f, 0.7f),
        ["heavy_magic_missile_rune"] = new Style(Form.Missile, Element.Energy, 0.14f, 0.18f, 0.75f, 1f, 1.3f),
        ["death_rune"] = new Style(Form.Missile, Element.Death, 0.18f, 0.2f, 0.95f, 1f, 1.8f),
        ["magic_wall_rune"] = new Style(Form.Wall, Element.Energy, 0.1f, 0.22f, 0.7f)
    };
    /// <summary>
    /// Last play time for each sound name, shared by all instances. Sound uses it to drop a repeat
    /// of the same name within 0.065 s.
    /// </summary>
    static readonly Dictionary<string, float> soundTimes = new Dictionary<string, float>();
    /// <summary>
    /// Clip cache keyed by sound name. A failed load is stored too, so a missing clip is looked up
    /// in Resources only once.
    /// </summary>
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    public static IEnumerable<string> Codes => styles.Keys;
    /// <summary>
    /// The null check matters because a Dictionary lookup with a null key throws.
    /// </summary>
    public static bool Supports(string code) => code != null && styles.ContainsKey(code);
    /// <summary>
    /// Uses the Dictionary indexer, so an unknown code throws. Callers check Supports first.
    /// </summary>
    public static Style Profile(string code) => styles[code];
    /// <summary>
    /// Returns 0 for a null or unknown code. The empty-string fallback keeps a null key away from
    /// TryGetValue.
    /// </summary>
    public static float ImpactDelay(string code) { return styles.TryGetValue(code ?? "", out var style) ? style.Impact : 0; }
    /// <summary>
    /// Components above 1 give over-bright colours. Steel has no case and takes the warm default.
    /// </summary>
    public static Color Tint(Element e)
    {
        switch (e)
        {
            case Element.Fire: return new Color(1.65f, .28f, .035f);
            case Element.Ice: return new Color(.12f, .8f, 1.65f);
            case Element.Energy: return new Color(.12f, .4f, 1.8f);
            case Element.Earth: return new Color(.8f, .54f, .16f);
            case Element.Death: return new Color(.52f, .08f, .85f);
            case Element.Holy: return new Color(1.5f, 1.05f, .3f);
            case Element.Venom: return new Color(.45f, 1, .08f);
            default: return new Color(1.1f, .75f, .35f);
        }
    }
    /// <summary>
    /// Healing and Renewal forms override the element colour with a fixed green. Every sigil, mote
    /// and most lines read their colour through this.
    /// </summary>
    Color EffectTint => style.form == Form.Healing || style.form == Form.Renewal ? new Color(.24f, 1.2f, .65f) : Tint(style.element);
    /// <summary>
    /// Awake increments this and OnDestroy decrements it, never below zero.
    /// </summary>
    public static int ActiveEffects { get; private set; }
    /// <summary>
    /// Counts only instances whose rentedLight flag is set, so OnDestroy releases a light only when
    /// this instance actually took one.
    /// </summary>
    public static int ActiveLights { get; private set; }
    /// <summary>
    /// Number of storms that have reserved a slot and not yet released it. A fourth concurrent
    /// storm draws in reduced detail.
    /// </summary>
    static int activeStorms;
    /// <summary>
    /// These timestamps are shared by every storm, so overlapping storms do not stack the same
    /// signature sound. They start at -10 so the first sound of each kind plays at once.
    /// </summary>
    static float lastGather = -10f, lastCataclysm = -10f, lastAftershock = -10f;
    public static int ActiveStorms => activeStorms;
    public bool StormReduced => stormReduced;
    public Vector3 StormOrigin => origin;
    /// <summary>
    /// Stays null when the storm is reduced, and the canopy block in EvaluateGreatThunderstorm is
    /// skipped in that case.
    /// </summary>
    MeshRenderer cloud;
    MaterialPropertyBlock cloudBlock;
    AudioClip stormGather, stormCataclysm, stormRoll;
    /// <summary>
    /// Starts at -1 so that wave 0 counts as a new wave on the first frame after impact.
    /// </summary>
    int stormWave = -1;
    /// <summary>
    /// Called at the end of Initialize, after the common lines exist. It reserves a storm slot and
    /// builds the extra storm lines. When the global reduced flag is set or more than three storms
    /// are active, it cuts the line counts to four and skips the cloud canopy; for example, with
    /// three storms already running the new one raises activeStorms to 4 and is reduced.
    /// </summary>
    void PrepareGreatThunderstorm()
    {
        stormReserved = true;
        activeStorms++;
        stormReduced = reduced || activeStorms > 3;
        skyCores = Lines("Storm · white sky core", stormReduced ? 4 : 10, 25);
        stormForks = Lines("Storm · branching crown", stormReduced ? 4 : 12, 13);
        stormRunes = Lines("Storm · ancient seal", stormReduced ? 4 : 12, 25);
        stormCurrents = Lines("Storm · ground current", stormReduced ? 4 : 10, 17);
        stormEyeCore = Line("Storm · eye white core", 65);
        stormEyeCorona = Line("Storm · eye blue corona", 65);
        stormEyeFringe = Line("Storm · eye violet fringe", 65);
        cloudBlock = new MaterialPropertyBlock();
        if (!stormReduced)
        {
            var material = Resources.Load<Material>("TownArt/Spellcraft/StormCloud");
            if (!material) { Debug.LogError("Great Thunderstorm cloud material missing."); return; }
            var cloudSurface = new GameObject("Storm · revolving cloud canopy", typeof(MeshFilter), typeof(MeshRenderer));
            cloudSurface.transform.SetParent(transform, false);
            cloudSurface.GetComponent<MeshFilter>().sharedMesh = Quad();
            cloud = cloudSurface.GetComponent<MeshRenderer>();
            cloud.sharedMaterial = material;
            cloud.shadowCastingMode = ShadowCastingMode.Off;
            cloud.receiveShadows = false;
            cloud.enabled = false;
        }
        stormGather = Resources.Load<AudioClip>("TownArt/GreatThunderstorm/Gather");
        stormCataclysm = Resources.Load<AudioClip>("TownArt/GreatThunderstorm/Cataclysm");
        stormRoll = Resources.Load<AudioClip>("TownArt/GreatThunderstorm/Aftershock");
        if (!stormGather || !stormCataclysm || !stormRoll) Debug.LogError("Great Thunderstorm signature audio missing.");
    }
    /// <summary>
    /// The last argument is one of the static timestamps, so the throttle applies per sound kind
    /// across all storms.
    /// </summary>
    void StormSound(AudioClip clip, float volume, ref float last)
    {
        if (!clip) return;
        float now = Time.unscaledTime;
        // A storm whose caster is the listener always plays, while everyone else's storm sound is
        // dropped if the same kind played less than 0.12 s ago.
        if (!(source && source == viewer) && now - last < .12f) return;
        last = now;
        float distance = viewer ? Vector3.Distance(viewer.position, origin) : 0;
        // Maps the seed to pitch 0.985 to 1.0 in steps of 0.005. Abs keeps negative seeds in that
        // range.
        audioSource.pitch = .985f + Mathf.Abs(seed % 4) * .005f;
        // Volume falls linearly to silence at 30 units, so a listener 15 units away hears half of
        // the requested volume. With no viewer the distance counts as 0.
        audioSource.PlayOneShot(clip, volume * Mathf.Clamp01(1 - distance / 30));
    }
    /// <summary>
    /// Draws the whole storm from age. Before impact (0.46 s for great_thunderstorm) it shows a
    /// gathering charge: converging arcs, a helix around the caster and a core bolt rising to the
    /// eye. Afterwards it shows a main strike, forks, expanding ground rings and a sequence of
    /// strike waves every 0.23 s until the 3 s aftermath fades.
    /// </summary>
    void EvaluateGreatThunderstorm()
    {
        // growth ramps 0 to 1 over the charge, afterglow follows growth and then drops to 0 within
        // 0.3 s of impact, and fade drops over the aftermath. At age 0.23 with a 0.46 s impact,
        // growth is 0.5. At age 1.96, stormAge is 1.5 and fade is 0.5.
        float impact = style.Impact, stormAge = age - impact, growth = Mathf.Clamp01(age / impact),
            afterglow = age < impact ? growth : Mathf.Clamp01(1 - stormAge / .3f), fade = Mathf.Clamp01(1 - Mathf.Max(0, stormAge) / style.aftermath);
        // If the caster has been destroyed, the charge visuals gather at the strike point instead.
        var caster = source ? source.position : origin;
        var crown = caster + Vector3.up * 1.12f;
        // Keeps ImpactPoint on the strike point, because the storm never tracks a target.
        end = origin;
        Glow(castSigil, caster, 2.5f, afterglow * .9f, age * 1.4f);
        // The chargeSound flag makes the gather sound play once per storm.
        if (!chargeSound) { chargeSound = true; StormSound(stormGather, .48f, ref lastGather); }
        for (int i = 0; i < stormRunes.Length; i++)
        {
            // Runes turn at 27°/s. The ring shrinks from 2.4 to 1.1 during the charge and then
            // widens by 1.4 units per second after impact.
            float rune = i * 360f / stormRunes.Length - age * 27, requestedRadius = age < impact ? Mathf.Lerp(2.4f, 1.1f, growth) : 1.1f + stormAge * 1.4f;
            Ring(stormRunes[i], origin, requestedRadius, .11f + i % 2 * .035f, rune, 17);
            ColorLine(stormRunes[i], i % 3 == 0 ? new Color(1.3f, 1.7f, 2) : new Color(.18f, .5f, 1.7f), i % 3 == 0 ? .042f : .028f, afterglow * .85f);
        }
        // The charge-only visuals below reuse arcs, filaments and core, which the post-impact code
        // later repurposes.
        if (age < impact)
        {
            for (int arc = 0; arc < arcs.Length; arc++)
            {
                // 2.39996 rad is the golden angle, which spreads successive items evenly around
                // the circle without visible repetition. The same constant is used throughout this
                // class.
                float angle = arc * 2.39996f + age * 1.7f;
                Vector3 ground = origin + new Vector3(Mathf.Cos(angle), .08f, Mathf.Sin(angle)) * (2.8f - 1.2f * growth);
                Bolt(arcs[arc], ground, crown, .12f * growth, age + arc);
                ColorLine(arcs[arc], arc % 3 == 0 ? new Color(1.3f, 1.7f, 2) : new Color(.15f, .45f, 1.7f), .035f, growth * .8f);
            }
            for (int f = 0; f < filaments.Length; f++)
            {
                for (int p = 0; p < filaments[f].positionCount; p++)
                {
                    float t = p / (float)(filaments[f].positionCount - 1), a = t * 5 + age * 14 + f * 2.399f;
                    filaments[f].SetPosition(p, caster + new Vector3(Mathf.Cos(a) * (.6f - .2f * t), .25f + t * 1.6f, Mathf.Sin(a) * (.6f - .2f * t)));
                }
                ColorLine(filaments[f], f % 2 == 0 ? new Color(.2f, .6f, 1.7f) : new Color(.65f, .35f, 1.5f), .035f, growth);
            }
            // The eye point rises from 1.2 to 6.5 units above the strike point as growth reaches
            // 1.
            var eye = origin + Vector3.up * (1.2f + growth * 5.3f);
            Bolt(core, crown, eye, .04f, age);
            ColorLine(core, new Color(.65f, 1.1f, 1.8f), .035f + growth * .05f, growth);
            // Manual returns false, so motes burst from the crown once growth passes 0.4, about
            // 0.18 s into a 0.46 s charge.
            if (!Manual() && growth > .4f) Emit(crown, stormReduced ? 1 : 3, .35f, .07f);
        }
        // The eye ring keeps full radius after impact, because growth stays clamped at 1, and its
        // brightness fades over 2.3 s.
        float eyeAmount = age < impact ? growth : Mathf.Clamp01(1 - stormAge / 2.3f), eyeRadius = 1.2f + .9f * growth;
        // Writes one shared position set into the three layered eye lines, so only their colour
        // and width differ.
        for (int i = 0; i < 65; i++)
        {
            float angle = i / 64f * Mathf.PI * 2 + age * 1.3f, radius = eyeRadius + Mathf.Sin(angle * 7 + age * 5) * .1f, sway = Mathf.Sin(angle * 5 + age * 3) * .12f;
            Vector3 position = origin + new Vector3(Mathf.Cos(angle) * radius, 3.1f + sway, Mathf.Sin(angle) * radius);
            stormEyeCore.SetPosition(i, position); stormEyeCorona.SetPosition(i, position); stormEyeFringe.SetPosition(i, position);
        }
        ColorLine(stormEyeCore, new Color(.85f, 1.25f, 1.8f), .045f, eyeAmount * .75f);
        ColorLine(stormEyeCorona, new Color(.1f, .45f, 1.8f), .2f, eyeAmount * .65f);
        ColorLine(stormEyeFringe, new Color(.45f, .12f, 1.5f), .43f, eyeAmount * .16f);
        if (cloud)
        {
            // The canopy opacity ramps in over the first 0.32 s and is capped at 0.2 times fade.
            float canopy = Mathf.Clamp01(age / .32f);
            cloud.enabled = fade > .01f;
            cloud.transform.position = origin + Vector3.up * 3.5f;
            cloud.transform.localScale = new Vector3(23, 1, 23);
            cloud.transform.rotation = Quaternion.Euler(0, age * 6, 0);
            cloudBlock.Clear(); cloudBlock.SetFloat("_Opacity", .2f * canopy * fade); cloudBlock.SetFloat("_Phase", age);
            // _Flash follows growth during the charge. After impact it is an exponential spike
            // that is gone within a fraction of a second, plus a sharp sine pulse raised to the
            // 14th power that flickers until fade ends.
            cloudBlock.SetFloat("_Flash", (age < impact ? growth * .25f : Mathf.Exp(-stormAge * 9) + Mathf.Pow(Mathf.Max(0, Mathf.Sin(stormAge * 13)), 14) * fade * .4f));
            cloud.SetPropertyBlock(cloudBlock);
        }
        if (lamp)
        {
            lamp.transform.position = caster + Vector3.up * 1.35f;
            lamp.range = age < impact ? 3.5f : 6;
            // The lamp is brighter and wider after impact and uses the same spike-plus-flicker
            // shape as the cloud flash.
            lamp.intensity = age < impact ? growth * 4.2f : 8 * Mathf.Exp(-stormAge * 10) + 1.8f * fade * Mathf.Pow(Mathf.Max(0, Mathf.Sin(stormAge * 11)), 12);
        }
        // Everything below runs only once the strike has landed.
        if (age < impact) return;
        // The stormReleased flag limits the cataclysm sound and the big mote burst to the first
        // frame at or after impact. It also sets hit for consistency with the other forms.
        if (!stormReleased)
        {
            stormReleased = true; hit = true;
            StormSound(stormCataclysm, .76f, ref lastCataclysm);
            Emit(origin + Vector3.up * .2f, stormReduced ? 18 : 64, 3.6f, .13f);
        }
        // The aftershock roll plays once, 0.9 s after impact.
        if (stormAge >= .9f && !stormAftershock) { stormAftershock = true; StormSound(stormRoll, .29f, ref lastAftershock); }
        // flare fades the main strike over 0.42 s, and holdFlicker halves its brightness between
        // 0.1 s and 0.18 s after impact.
        float flare = Mathf.Clamp01(1 - stormAge / .42f), holdFlicker = stormAge > .1f && stormAge < .18f ? .55f : 1;
        Vector3 stormCanopy = origin + Vector3.up * 7;
        // Passing min(stormAge, 0.06) as the noise time freezes the bolt's jagged shape after 0.06
        // s, so the main strike holds still while it fades.
        Bolt(core, origin + Vector3.up * .2f, stormCanopy, .14f, Mathf.Min(stormAge, .06f));
        // Corona and fringe copy the core's 25 points, so the three layers trace one bolt.
        for (int p = 0; p < 25; p++) { corona.SetPosition(p, core.GetPosition(p)); fringe.SetPosition(p, core.GetPosition(p)); }
        ColorLine(core, new Color(1.9f, 2, 2), .22f * flare, flare * holdFlicker); ColorLine(corona, new Color(.1f, .45f, 1.9f), .9f * flare, flare * .85f * holdFlicker); ColorLine(fringe, new Color(.45f, .12f, 1.5f), 1.8f * flare, flare * .22f);
        for (int i = 0; i < stormForks.Length; i++)
        {
            float angle = i * 2.39996f; Vector3 a = origin + Vector3.up * (2.5f + i % 4 * .9f), b = origin + new Vector3(Mathf.Cos(angle) * (2 + i % 3), 3 + i % 3 * .35f, Mathf.Sin(angle) * (2 + i % 3));
            Bolt(stormForks[i], a, b, .15f, stormAge + i);
            ColorLine(stormForks[i], i % 2 == 0 ? new Color(.3f, .65f, 1.8f) : new Color(.7f, .8f, 1.8f), .045f, flare * .85f);
        }
        float release = Mathf.Clamp01(stormAge / .32f), releaseFade = Mathf.Clamp01(1 - stormAge / .75f);
        for (int i = 0; i < filaments.Length; i++)
        {
            // After impact the charge filaments become 60° ground arcs that expand to about 10.4
            // units over 0.32 s, each slightly smaller than the one before.
            Ring(filaments[i], origin, 10.4f * release * (1 - i * .025f), .12f + i * .02f, i * 71 + stormAge * 38, 60);
            ColorLine(filaments[i], i % 2 == 0 ? new Color(.3f, .7f, 1.8f) : new Color(.85f, 1.2f, 1.8f), .075f * (1 - release * .6f), releaseFade * .7f);
        }
        Glow(hitSigil, origin, 4, .7f * fade * Mathf.Clamp01(1 - stormAge / 1.2f), stormAge);
        // Divides the time since impact into 0.23 s waves. At stormAge 0.5, wave is 2 and waveAge
        // is about 0.17. newWave is true only on the first frame of each wave.
        int wave = Mathf.FloorToInt(stormAge / .23f); float waveAge = (stormAge - wave * .23f) / .23f; bool newWave = wave != stormWave; stormWave = wave;
        // Uses the smaller of the two arrays, because skyCores follows stormReduced while arcs
        // follows the global reduced flag.
        float waveFade = fade * Mathf.Clamp01(1 - stormAge / 2.25f); int arcCount = Mathf.Min(skyCores.Length, arcs.Length);
        for (int i = 0; i < arcCount; i++)
        {
            int serial = wave * arcCount + i; Vector3 target, sky;
            // The first half of the arcs (at least one) strike confirmed destinations, cycling
            // through them wave by wave. With 10 arcs and 3 destinations, arc 1 in wave 2 takes
            // index (2·5+1) % 3 = 2. The other arcs strike whole-unit offsets within ±10 units of
            // the origin, picked by Noise.
            if (i < Mathf.Max(1, arcCount / 2) && destinations.Count > 0) target = destinations[(wave * Mathf.Max(1, arcCount / 2) + i) % destinations.Count];
            else target = origin + new Vector3(Mathf.Round(Noise(serial + 71, wave * .11f) * 10), 0, Mathf.Round(Noise(serial + 141, wave * .11f) * 10));
            // The sky end sits 5.2 to 6.2 units above the target, jittered sideways by up to 0.65.
            sky = target + new Vector3(Noise(serial, wave * .09f) * .65f, 5.2f + i % 3 * .5f, Noise(serial + 8, wave * .09f) * .65f);
            Bolt(arcs[i], sky, target + Vector3.up * .17f, .19f, wave * .09f + i);
            // Each sky core traces its arc's bolt exactly, giving a white core inside a blue glow.
            for (int p = 0; p < 25; p++) skyCores[i].SetPosition(p, arcs[i].GetPosition(p));
            float arcFade = Mathf.Clamp01(1 - waveAge) * waveFade;
            ColorLine(arcs[i], new Color(.1f, .42f, 1.8f), .22f, arcFade * .8f); ColorLine(skyCores[i], new Color(1.7f, 1.9f, 2), .065f, arcFade);
            // Motes burst only on the first frame of a wave and only while the waves are still
            // visible.
            if (newWave && waveFade > .08f) Emit(target + Vector3.up * .2f, stormReduced ? 2 : 5, 1.9f, .09f);
        }
        for (int i = 0; i < stormCurrents.Length; i++)
        {
            float angle = i * 2.39996f + wave * .3f, radius = .9f + i % 5 * 1.25f; Vector3 p = origin + new Vector3(Mathf.Cos(angle) * radius, .11f, Mathf.Sin(angle) * radius), q = p + new Vector3(Mathf.Cos(angle + .6f), .02f, Mathf.Sin(angle + .6f)) * .9f;
            Bolt(stormCurrents[i], p, q, .09f, wave * .1f + i); ColorLine(stormCurrents[i], new Color(.14f, .5f, 1.6f), .027f, fade * .4f);
        }
        for (int i = 0; i < splinters.Length; i++)
        {
            // Splinters fly outward at 4 units per second and fall quadratically, fading within
            // 0.5 s.
            float angle = i * 2.39996f; Vector3 dir = new Vector3(Mathf.Cos(angle), .4f + i % 4 * .15f, Mathf.Sin(angle)), outward = origin + Vector3.up * .4f + dir * stormAge * 4 + Vector3.down * stormAge * stormAge * 2;
            splinters[i].SetPosition(0, outward - dir * .2f); splinters[i].SetPosition(1, outward); splinters[i].SetPosition(2, outward + Vector3.down * .06f);
            ColorLine(splinters[i], i % 3 == 0 ? new Color(1.6f, 1.9f, 2) : new Color(.2f, .5f, 1.8f), .035f, Mathf.Clamp01(1 - stormAge / .5f));
        }
    }
    /// <summary>
    /// Releases the storm slot only if this instance reserved one, so OnDestroy is safe to call for
    /// every form.
    /// </summary>
    void ReleaseGreatThunderstorm() { if (stormReserved) { activeStorms = Mathf.Max(0, activeStorms - 1); stormReserved = false; } }
    bool stormReserved, stormReduced, stormReleased, stormAftershock;
    LineRenderer[] skyCores, stormForks, stormRunes, stormCurrents;
    LineRenderer stormEyeCore, stormEyeCorona, stormEyeFringe;

    /// <summary>
    /// One block is shared by all of this instance's sigils and is cleared before each use in Glow.
    /// </summary>
    MaterialPropertyBlock block;
    Transform source, target, viewer, voidHeart, projectile;
    Style style;
    string code;
    /// <summary>
    /// origin is the caster's feet, or the strike point for storms. from is the cast point, which
    /// tracks the caster during the charge. end is the impact point. direction is the caster's
    /// facing, captured once.
    /// </summary>
    Vector3 origin, from, end, direction;
    float age;
    int seed;
    /// <summary>
    /// hit latches on the first frame at or after impact, and chargeSound makes the charge sound
    /// play once.
    /// </summary>
    bool reduced, initialized, hit, chargeSound, rentedLight;
    LineRenderer corona, core, fringe;
    LineRenderer[] filaments, splinters, arcs;
    MeshRenderer castSigil, hitSigil;
    Light lamp;
    ParticleSystem motes;
    AudioSource audioSource;
    /// <summary>
    /// Every LineRenderer created through Line is registered here so that Evaluate can hide them
    /// all at the start of each frame.
    /// </summary>
    readonly List<LineRenderer> lines = new List<LineRenderer>();
    readonly List<MeshRenderer> glyphs = new List<MeshRenderer>();
    readonly List<Transform> shards = new List<Transform>();
    /// <summary>
    /// Confirmed target points for chain and storm strikes. Initialize caps it at 64 and falls back
    /// to the impact point, so it is never empty.
    /// </summary>
    readonly List<Vector3> destinations = new List<Vector3>();

    public float Age => age;
    public Vector3 ImpactPoint => end;
    public bool Reduced => reduced;
    /// <summary>
    /// Returns null without creating anything when the caster is missing, the code is unknown or
    /// the shared effect budget is full. Otherwise the new effect has already drawn its first
    /// frame.
    /// </summary>
    public static TownSpellcraftEffect Play(Transform parent, Transform caster, Transform victim, Vector3 point, Vector3[] confirmedTargets, Transform listener, string spell, int variation, bool reducedEffects)
    {
        if (!caster || !Supports(spell) || ActiveEffects + TownLightningBoltEffect.ActiveEffects >= MaximumEffects) return null;
        var go = new GameObject("Mage presentation · Spellcraft · " + spell); go.transform.SetParent(parent, false);
        var effect = go.AddComponent<TownSpellcraftEffect>();
        effect.Initialize(caster, victim, point, confirmedTargets, listener, spell, variation, reducedEffects);
        return effect;
    }
    /// <summary>
    /// AddComponent runs Awake before Play calls Initialize, so the effect is counted before any
    /// asset loading can fail.
    /// </summary>
    void Awake() { ActiveEffects++; block = new MaterialPropertyBlock(); }
    /// <summary>
    /// Sets up all children for one cast. Shared materials are loaded once per class, and every
    /// renderer starts hidden; Evaluate(0) then shows the first frame.
    /// </summary>
    void Initialize(Transform caster, Transform victim, Vector3 point, Vector3[] confirmedTargets, Transform listener, string spell, int variation, bool reducedEffects)
    {
        source = caster; target = victim; viewer = listener; code = spell; seed = variation; reduced = reducedEffects; style = Profile(code);
        // A storm is centred on the chosen point rather than on the caster.
        origin = style.form == Form.Storm ? point : caster.position;
        from = origin + Vector3.up * 1.15f;
        end = point;
        direction = caster.forward;
        // Non-rune novas and storms burst where they originate. Rune novas still fly to the chosen
        // point.
        if ((style.form == Form.Nova || style.form == Form.Storm) && !code.EndsWith("_rune", StringComparison.Ordinal)) end = origin;
        if (style.form == Form.Ward || style.form == Form.Evade) end = origin;
        if (confirmedTargets != null)
            foreach (var destination in confirmedTargets)
            {
                // At most 64 confirmed targets are kept, and any beyond that are ignored.
                if (destinations.Count >= 64) break;
                destinations.Add(destination);
            }
        if (destinations.Count == 0)
            destinations.Add(end);
        // The materials are static, so Resources is only queried until a load succeeds.
        if (ribbon == null) ribbon = Resources.Load<Material>("TownArt/SpellRibbon");
        if (sigil == null) sigil = Resources.Load<Material>("TownArt/Spellcraft/Sigil");
        if (particle == null) particle = Resources.Load<Material>("TownArt/Spellcraft/Mote");
        if (steelMaterial == null) steelMaterial = Resources.Load<Material>("TownArt/Spellcraft/Steel");
        if (voidMaterial == null) voidMaterial = Resources.Load<Material>("TownArt/Spellcraft/Void");
        if (iceMaterial == null) iceMaterial = Resources.Load<Material>("TownArt/Spellcraft/Ice");
        if (stoneMaterial == null) stoneMaterial = Resources.Load<Material>("TownArt/Spellcraft/Stone");
        // If any material is missing the object is destroyed, which Unity carries out at the end
        // of the frame, and initialized stays false so Evaluate draws nothing in the meantime.
        if (!ribbon || !sigil || !particle || !iceMaterial || !stoneMaterial || !voidMaterial || !steelMaterial) { Debug.LogError("Spellcraft materials missing: " + code); Destroy(gameObject); return; }
        corona = Line("Elemental corona", 25); core = Line("Luminous core", 25); fringe = Line("Spectral fringe", 25);
        filaments = Lines("Cast filament", reduced ? 2 : 5, 17);
        splinters = Lines("Impact fragment", reduced ? 6 : 16, 3);
        // Storms get 4 or 10 arcs, chains one per destination up to 8, beams 3 and every other
        // form 6. A chain with 3 confirmed targets therefore has 3 arcs.
        int arcCount = style.form == Form.Storm ? (reduced ? 4 : 10) : style.form == Form.Chain ? Mathf.Min(destinations.Count, 8) : style.form == Form.Beam ? 3 : 6;
        arcs = Lines("Secondary discharge", arcCount, 25); castSigil = Glyph("Caster sigil"); hitSigil = Glyph("Impact sigil");
        // Only Ice and Earth elements get faceted shards: 4 when reduced and 9 otherwise.
        int shardCount = style.element == Element.Ice || style.element == Element.Earth ? (reduced ? 4 : 9) : 0;
        for (int i = 0; i < shardCount; i++) { var shard = new GameObject("Faceted elemental shard", typeof(MeshFilter), typeof(MeshRenderer)); shard.transform.SetParent(transform, false); shard.GetComponent<MeshFilter>().sharedMesh = Crystal(); shard.GetComponent<MeshRenderer>().sharedMaterial = style.element == Element.Ice ? iceMaterial : stoneMaterial; shard.SetActive(false); shards.Add(shard.transform); }
        if (style.form == Form.Arrow) { var arrow = new GameObject(code == "throw" ? "Thrown steel dagger" : "Physical arrow", typeof(MeshFilter), typeof(MeshRenderer)); arrow.transform.SetParent(transform, false); arrow.GetComponent<MeshFilter>().sharedMesh = Dagger(); arrow.GetComponent<MeshRenderer>().sharedMaterial = steelMaterial; projectile = arrow.transform; arrow.SetActive(false); }
        if (style.element == Element.Death) { var heart = new GameObject("Death singularity", typeof(MeshFilter), typeof(MeshRenderer)); heart.transform.SetParent(transform, false); heart.GetComponent<MeshFilter>().sharedMesh = Crystal(); heart.GetComponent<MeshRenderer>().sharedMaterial = voidMaterial; voidHeart = heart.transform; heart.SetActive(false); }
        // A point light is taken only when not reduced and while fewer than 4 lights are in use
        // across this class and TownLightningBoltEffect, so many effects draw without a lamp.
        if (!reduced && ActiveLights + TownLightningBoltEffect.ActiveLights < MaximumLights) { var g = new GameObject("Bounded elemental illumination"); g.transform.SetParent(transform, false); lamp = g.AddComponent<Light>(); lamp.type = LightType.Point; lamp.color = EffectTint; lamp.range = style.form == Form.Storm ? 6 : 3.2f; lamp.shadows = LightShadows.None; lamp.intensity = 0; ActiveLights++; rentedLight = true; }
        CreateMotes();
        audioSource = gameObject.AddComponent<AudioSource>();
        // 2D audio, so distance is applied by hand in Sound and StormSound. A lower priority value
        // ranks higher in Unity, so storms win over other spells for voices.
        audioSource.playOnAwake = false; audioSource.spatialBlend = 0; audioSource.priority = style.form == Form.Storm ? 95 : 115;
        if (style.form == Form.Storm) PrepareGreatThunderstorm();
        // Setting initialized before Evaluate(0) is required, because Evaluate returns at once
        // while the flag is false.
        initialized = true; Evaluate(0);
    }
    /// <summary>
    /// The width is fixed at 1 so that ColorLine's widthMultiplier sets the final width. The line
    /// starts hidden and is registered in lines.
    /// </summary>
    LineRenderer Line(string name, int count)
    {
        var go = new GameObject(name); go.transform.SetParent(transform, false); var l = go.AddComponent<LineRenderer>(); l.sharedMaterial = ribbon; l.useWorldSpace = true; l.positionCount = count; l.startWidth = l.endWidth = 1; l.numCapVertices = 2; l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false; l.enabled = false; lines.Add(l); return l;
    }
    /// <summary>
    /// Child names get an index suffix, and each line has the given number of points.
    /// </summary>
    LineRenderer[] Lines(string name, int count, int points)
    {
        var result = new LineRenderer[count];
        for (int i = 0; i < count; i++) result[i] = Line(name + " " + i, points);
        return result;
    }
    static Mesh quad;
    /// <summary>
    /// A unit square on the XZ plane centred on its origin, so a scale of (size, 1, size) gives a
    /// size-by-size ground decal. It is built once and shared by all instances.
    /// </summary>
    static Mesh Quad()
    {
        if (quad) return quad;
        quad = new Mesh { name = "Spellcraft decal quad" };
        quad.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) };
        quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
        quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        quad.RecalculateNormals(); return quad;
    }
    static Mesh crystal;
    /// <summary>
    /// A four-sided spike rising to y = 1 with a short point below, shared by shards and the death
    /// singularity.
    /// </summary>
    static Mesh Crystal()
    {
        if (crystal) return crystal;
        crystal = new Mesh { name = "Spellcraft faceted crystal" };
        crystal.vertices = new[] { new Vector3(-.24f, 0, -.2f), new Vector3(.24f, 0, -.2f), new Vector3(.22f, 0, .2f), new Vector3(-.22f, 0, .2f), new Vector3(.04f, 1, 0), new Vector3(0, -.15f, 0) };
        crystal.triangles = new[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, 0, 1, 5, 1, 2, 5, 2, 3, 5, 3, 0, 5 };
        crystal.RecalculateNormals(); return crystal;
    }
    static Mesh daggerMesh;
    /// <summary>
    /// A blade pointing along +Z with its tip at 0.46 and a short tang behind, so LookRotation
    /// along the flight direction aims it forward.
    /// </summary>
    static Mesh Dagger()
    {
        if (daggerMesh) return daggerMesh;
        daggerMesh = new Mesh { name = "Spellcraft steel projectile" };
        daggerMesh.vertices = new[] { new Vector3(0, 0, .46f), new Vector3(-.065f, 0, .04f), new Vector3(.065f, 0, .04f), new Vector3(0, .035f, .14f), new Vector3(0, -.035f, .14f), new Vector3(-.025f, 0, -.22f), new Vector3(.025f, 0, -.22f) };
        daggerMesh.triangles = new[] { 0, 1, 3, 0, 3, 2, 1, 2, 3, 0, 4, 1, 0, 2, 4, 1, 4, 2, 1, 5, 6, 1, 6, 2, 1, 6, 5, 1, 2, 6 };
        daggerMesh.RecalculateNormals(); return daggerMesh;
    }
    static Material ribbon, sigil, particle, iceMaterial, stoneMaterial, voidMaterial, steelMaterial;
    MeshRenderer Glyph(string name)
    {
        var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(transform, false); go.GetComponent<MeshFilter>().sharedMesh = Quad(); var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = sigil; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; r.enabled = false; glyphs.Add(r); return r;
    }
    /// <summary>
    /// Lifts the decal 0.075 above the point to keep it off the ground, and hides it when opacity
    /// is 0.002 or less.
    /// </summary>
    void Glow(MeshRenderer r, Vector3 p, float size, float opacity, float phase)
    {
        r.enabled = opacity > .002f;
        r.transform.position = new Vector3(p.x, p.y + .075f, p.z); r.transform.localScale = new Vector3(size, 1, size);
        // _Motif is the element's enum index capped at 5, so Steel and Venom share Holy's motif.
        block.Clear(); block.SetColor("_Tint", EffectTint); block.SetFloat("_Fade", opacity); block.SetFloat("_Phase", phase); block.SetFloat("_Motif", Mathf.Min(5, (float)style.element)); r.SetPropertyBlock(block);
    }
    /// <summary>
    /// This is the only place that turns a line back on after Evaluate hides every line, so a line
    /// that is positioned but not coloured in a frame stays invisible.
    /// </summary>
    void ColorLine(LineRenderer l, Color color, float width, float opacity)
    {
        l.enabled = opacity > .004f; l.widthMultiplier = width; Color full = new Color(color.r, color.g, color.b, Mathf.Clamp01(opacity)); l.startColor = l.endColor = full;
    }
    /// <summary>
    /// A deterministic hash of index, seed and time in the range -1 to 1. Time is quantized to 1/45
    /// s, so bolt jitter changes in steps rather than every frame, and the same inputs always give
    /// the same shape.
    /// </summary>
    float Noise(int index, float t)
    {
        int x = index * 374761393 ^ seed * 668265263 ^ Mathf.FloorToInt(t * 45) * 1274126177;
        x = (x ^ (int)((uint)x >> 13)) * 1274126177;
        // The low 16 bits give 0 to 65535. Dividing by 32767.5 gives 0 to 2, and subtracting 1
        // gives -1 to 1.
        return ((x & 0xffff) / 32767.5f) - 1;
    }
    /// <summary>
    /// Draws a jagged segment from a to b. The two end points stay fixed, and interior points are
    /// pushed sideways and upward by noise scaled by spread, so a spread of 0 gives a straight
    /// line.
    /// </summary>
    void Bolt(LineRenderer l, Vector3 a, Vector3 b, float spread, float t)
    {
        Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up).normalized;
        // A vertical segment makes the cross product with up nearly zero, so world right is used
        // as the side direction.
        if (side.sqrMagnitude < .01f) side = Vector3.right;
        for (int i = 0; i < l.positionCount; i++)
        {
            float f = i / (float)(l.positionCount - 1), pinned = i == 0 || i == l.positionCount - 1 ? 0 : 1;
            l.SetPosition(i, Vector3.Lerp(a, b, f) + (side * Noise(i, t) + Vector3.up * Noise(i + 31, t)) * spread * pinned);
        }
    }
    /// <summary>
    /// Lays the line's points along an arc of the given degrees, starting at rotation, at the given
    /// height above p. The default draws a full closed circle.
    /// </summary>
    void Ring(LineRenderer l, Vector3 p, float radius, float height, float rotation = 0, float arc = 360)
    {
        for (int i = 0; i < l.positionCount; i++)
        {
            float a = (rotation + arc * i / (l.positionCount - 1)) * Mathf.Deg2Rad;
            l.SetPosition(i, p + new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius));
        }
    }
    /// <summary>
    /// The particle system never emits on its own, because emission and shape are disabled; all
    /// particles come from Emit. It runs on unscaled time in world space, so motes stay where they
    /// were spawned.
    /// </summary>
    void CreateMotes()
    {
        var go = new GameObject("Elemental motes"); go.transform.SetParent(transform, false); motes = go.AddComponent<ParticleSystem>(); motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = motes.main; main.loop = false; main.playOnAwake = false; main.duration = 3; main.simulationSpace = ParticleSystemSimulationSpace.World; main.useUnscaledTime = true; main.startLifetime = .4f; main.startSpeed = 0; main.startSize = .06f; main.maxParticles = reduced ? 40 : 160;
        var emission = motes.emission; emission.enabled = false; var shape = motes.shape; shape.enabled = false;
        var size = motes.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, 0));
        var color = motes.colorOverLifetime; color.enabled = true;
        Gradient gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) }); color.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = particle; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        motes.Play();
    }
    /// <summary>
    /// Spreads count particles around the golden angle with upward tilts that vary in five steps.
    /// Every fourth particle is lightened toward white, and lifetime and size cycle through small
    /// fixed steps.
    /// </summary>
    void Emit(Vector3 p, int count, float speed, float size)
    {
        if (!motes) return;
        Color tint = EffectTint;
        for (int i = 0; i < count; i++)
        {
            float angle = i * 2.39996f + seed % 11; Vector3 direction = new Vector3(Mathf.Cos(angle), .2f + i % 5 * .13f, Mathf.Sin(angle));
            var emit = new ParticleSystem.EmitParams { position = p, velocity = direction * speed, startLifetime = .18f + i % 7 * .045f, startSize = size * (.7f + i % 4 * .2f), startColor = i % 4 == 0 ? Color.Lerp(tint, Color.white, .75f) : tint };
            motes.Emit(emit, 1);
        }
    }
    /// <summary>
    /// For example, a frost_nova gives Ice, a heal gives Healing and a guard gives Ward, so Sound
    /// looks for IceCharge, HealingImpact and so on.
    /// </summary>
    string SoundFamily()
    {
        if (style.form == Form.Storm) return "Storm";
        if (style.form == Form.Healing || style.form == Form.Renewal) return "Healing";
        if (style.form == Form.Ward) return "Ward";
        return style.element.ToString();
    }
    /// <summary>
    /// Plays the charge or impact clip for the sound family. Repeats of the same name within 0.065
    /// s are dropped across all instances, and clips are loaded lazily through the shared cache.
    /// </summary>
    void Sound(bool impact)
    {
        string name = SoundFamily() + (impact ? "Impact" : "Charge");
        float now = Time.unscaledTime;
        if (soundTimes.TryGetValue(name, out float last) && now - last < .065f) return;
        soundTimes[name] = now;
        if (!clips.TryGetValue(name, out var clip))
        {
            clip = Resources.Load<AudioClip>("TownArt/Spellcraft/" + name);
            clips[name] = clip;
        }
        if (!clip) return;
        // Uses whichever of the cast point and the impact point is nearer the listener, with
        // linear falloff to silence at 24 units. An impact is louder than a charge.
        float distance = viewer ? Mathf.Min(Vector3.Distance(viewer.position, origin), Vector3.Distance(viewer.position, end)) : 0;
        float volume = Mathf.Clamp01(1 - distance / 24) * (impact ? .6f : .27f);
        audioSource.pitch = .97f + Mathf.Abs(seed % 7) * .01f;
        audioSource.PlayOneShot(clip, volume);
    }
    /// <summary>
    /// Rebuilds the whole effect for the given age. Update calls it every frame, and it can be
    /// called directly because it depends only on elapsed time plus the latched hit and sound
    /// flags. Storms branch off at once to their own routine.
    /// </summary>
    public void Evaluate(float elapsed)
    {
        if (!initialized) return;
        age = elapsed;
        // Every line is hidden first, so only lines coloured during this call are drawn.
        foreach (var l in lines) l.enabled = false;
        if (style.form == Form.Storm) { EvaluateGreatThunderstorm(); return; }
        float impact = style.Impact, stormAge = age - impact;
        Color tint = EffectTint, white = Color.Lerp(tint, Color.white, .8f);
        // If the caster vanishes before impact the effect is removed. After impact the aftermath
        // plays on without it.
        if (!source && age < impact) { Destroy(gameObject); return; }
        // During the charge the cast point follows the caster's chest, 0.2 in front. After that it
        // is frozen, so the projectile flies from where the charge ended.
        if (source && age < style.charge) from = source.position + Vector3.up * 1.15f + source.forward * .2f;
        // Single-target forms keep homing on a live target until impact. After hit, end stays
        // where the target last was.
        if (!hit && target && (style.form == Form.Missile || style.form == Form.Earth || style.form == Form.Healing || style.form == Form.Renewal || style.form == Form.Smite || style.form == Form.Slash || style.form == Form.Arrow)) end = target.position;
        // Rises over the charge and falls to 0 in the 0.12 s ending 0.08 s after impact. For
        // firebolt (impact 0.32) it is 0.5 at age 0.08, 1 at age 0.2 and 0.5 at age 0.34.
        float charge = Mathf.Clamp01(age / Mathf.Max(.01f, style.charge)) * Mathf.Clamp01((impact + .08f - age) / .12f);
        if (source) Glow(castSigil, source.position, 1.1f, charge * .75f, age);
        if (!chargeSound) { chargeSound = true; Sound(false); }
        // During flight Wave gets a negative time, so its fan grows from the origin and reaches
        // full radius exactly at impact.
        if (age >= style.charge && age < impact && style.form == Form.Wave) Wave(age - impact, 1);
        if (age < impact) for (int i = 0; i < filaments.Length; i++)
            {
                float angle = age * 9 + i * 2.399f;
                Vector3 start = from + new Vector3(Mathf.Cos(angle) * .32f, Mathf.Sin(angle * 1.3f) * .23f, Mathf.Sin(angle) * .32f);
                Bolt(filaments[i], start, from, .035f, age + i); ColorLine(filaments[i], i % 2 == 0 ? tint : white, .025f, charge);
            }
        // Before impact the lamp rides along the flight path from the cast point to 0.8 above the
        // impact point. After impact it flashes at 3.8 times weight and decays by about e every
        // 0.09 s.
        if (lamp) { lamp.transform.position = age < impact ? Vector3.Lerp(from, end + Vector3.up * .8f, Mathf.Clamp01((age - style.charge) / Mathf.Max(.01f, style.flight))) : end + Vector3.up * .8f; lamp.intensity = age < impact ? charge * 2.7f : 3.8f * style.weight * Mathf.Exp(-stormAge * 11); }
        // Flight progress from 0 to 1. The 0.01 floor avoids dividing by zero for styles with no
        // flight time.
        float travel = Mathf.Clamp01((age - style.charge) / Mathf.Max(.01f, style.flight));
        if (age >= style.charge && age < impact && (style.form == Form.Missile || style.form == Form.Nova || style.form == Form.Arrow || style.form == Form.Wall))
        {
            // Non-rune novas burst in place and draw no projectile.
            if (style.form != Form.Nova || code.EndsWith("_rune", StringComparison.Ordinal))
            {
                Vector3 center = end + Vector3.up * .8f; Vector3 travelDirection = (center - from).normalized; Vector3 p = Vector3.Lerp(from, center, travel);
                for (int i = 0; i < 25; i++)
                {
                    // The trail trails back up to 0.9 units behind the head, but never past the
                    // cast point, so it cannot poke out behind the caster early in flight.
                    float t = i / 24f * .9f; Vector3 q = p - travelDirection * Mathf.Min(t, Vector3.Distance(from, p));
                    if (style.element == Element.Fire) q += Vector3.up * Mathf.Sin(t * 11 + age * 40) * t * .1f;
                    corona.SetPosition(i, q); core.SetPosition(i, q); fringe.SetPosition(i, q);
                }
                // A thrown dagger uses its mesh at natural size. Arrows are stretched lengthwise
                // to 1.35 and thinned to 0.55.
                if (projectile) { projectile.gameObject.SetActive(true); projectile.position = p; projectile.rotation = Quaternion.LookRotation(travelDirection); projectile.localScale = code == "throw" ? Vector3.one : new Vector3(.55f, .55f, 1.35f); }
                float weight = style.form == Form.Arrow ? .25f : style.weight; ColorLine(fringe, tint, .42f * weight, .18f); ColorLine(corona, tint, .19f * weight, .85f); ColorLine(core, white, .045f * weight, 1);
                if (!Manual()) Emit(p, reduced ? 1 : 2, .4f, .06f);
                if (voidHeart) { voidHeart.gameObject.SetActive(true); voidHeart.position = p; voidHeart.rotation = Quaternion.LookRotation(travelDirection) * Quaternion.Euler(90, 0, 0); voidHeart.localScale = new Vector3(.42f, .58f, .42f); }
                if (style.element == Element.Fire)
                    for (int i = 0; i < filaments.Length; i++)
                    {
                        float a = i * 2.399f + age * 25; Vector3 side = Vector3.Cross(travelDirection, Vector3.up).normalized;
                        for (int j = 0; j < 17; j++) { float t = j / 16f; filaments[i].SetPosition(j, p - travelDirection * t * .7f + (side * Mathf.Cos(a + t * 8) + Vector3.up * Mathf.Sin(a + t * 8)) * .11f * t); }
                        ColorLine(filaments[i], i % 2 == 0 ? new Color(1.8f, .7f, .12f) : tint, .04f, .8f);
                    }
                // Up to three ice shards ride nose-first in a row 0.17 apart behind the projectile
                // head.
                if (style.element == Element.Ice) for (int i = 0; i < Mathf.Min(3, shards.Count); i++) { Transform shard = shards[i]; shard.gameObject.SetActive(true); shard.position = p - travelDirection * i * .17f; shard.rotation = Quaternion.LookRotation(travelDirection) * Quaternion.Euler(90, 0, 0); shard.localScale = new Vector3(.35f, .65f, .35f); }
                if (style.element == Element.Ice || style.element == Element.Death) for (int i = 0; i < arcs.Length; i++)
                    {
                        float angle = i * Mathf.PI * 2 / arcs.Length + age * 24; Vector3 side = Vector3.Cross(travelDirection, Vector3.up).normalized;
                        Bolt(arcs[i], p - travelDirection * .38f + side * Mathf.Cos(angle) * .15f, p + Vector3.up * Mathf.Sin(angle) * .15f, .01f, age); ColorLine(arcs[i], tint, .025f, .7f);
                    }
            }
        }
        // The impact sound, the authored prefab and the mote burst happen only on the first frame
        // at or after impact.
        if (!hit && age >= impact)
        {
            hit = true; Sound(true); AuthoredImpact(); Emit(end + Vector3.up * .55f, reduced ? 12 : 40, style.form == Form.Storm ? 3 : 1.8f, .08f * style.weight);
        }
        if (!hit) return;
        if (projectile) projectile.gameObject.SetActive(false);
        // The singularity pulses with a sine envelope that peaks 0.16 s after impact and is hidden
        // after 0.32 s.
        if (voidHeart) { voidHeart.gameObject.SetActive(stormAge < .32f); voidHeart.position = end + Vector3.up * .7f; voidHeart.rotation = Quaternion.Euler(0, stormAge * 250, 30); float pulse = Mathf.Sin(Mathf.Clamp01(stormAge / .32f) * Mathf.PI) * style.weight; voidHeart.localScale = new Vector3(pulse * .65f, pulse * .8f, pulse * .65f); }
        float fade = Mathf.Clamp01(1 - stormAge / style.aftermath);
        // Authored particle systems stop emitting 0.3 s after impact but keep their live
        // particles, and this happens only once.
        if (stormAge > .3f && !authoredStopped && authoredSystems != null) { authoredStopped = true; foreach (var system in authoredSystems) if (system) system.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
        // Decal radius is the style radius for novas, 1.4 for waves and 0.6 times weight
        // otherwise, and the sigil is drawn at twice this size.
        float radius = style.form == Form.Nova ? style.radius : style.form == Form.Storm ? 10 : style.form == Form.Wave ? 1.4f : .6f * style.weight;
        Glow(hitSigil, end, style.form == Form.Storm ? 21 : radius * 2, fade * (style.form == Form.Storm ? .16f : .7f), stormAge);
        for (int i = 0; i < splinters.Length; i++)
        {
            float angle = i * 2.39996f; Vector3 dir = new Vector3(Mathf.Cos(angle), .3f + i % 3 * .2f, Mathf.Sin(angle)), p = end + Vector3.up * .65f + dir * stormAge * 2.4f + Vector3.down * stormAge * stormAge * 2;
            splinters[i].SetPosition(0, p - dir * .12f); splinters[i].SetPosition(1, p); splinters[i].SetPosition(2, p + Vector3.down * .06f);
            ColorLine(splinters[i], i % 3 == 0 ? white : tint, .025f * style.weight, Mathf.Clamp01(1 - stormAge / .32f));
        }
        // Missile, Earth and Arrow have no case here and fall through to ElementalImpact.
        switch (style.form)
        {
            case Form.Chain: Chain(stormAge, fade); break;
            case Form.Beam: Beam(stormAge, fade); break;
            case Form.Wave: Wave(stormAge, fade); break;
            case Form.Nova: Nova(stormAge, fade); break;
            case Form.Healing: case Form.Renewal: Restoration(stormAge, fade); break;
            case Form.Ward: Ward(stormAge, fade); break;
            case Form.Smite: Smite(stormAge, fade); break;
            case Form.Slash: Slash(stormAge, fade); break;
            case Form.Evade: Evade(stormAge, fade); break;
            case Form.Wall: Wall(stormAge, fade); break;
            default: ElementalImpact(stormAge, fade); break;
        }
        // Shards fan out around the impact point and grow over 0.09 s. They shrink to nothing over
        // the last 0.25 s of the aftermath and hide when fade reaches 0.01.
        for (int i = 0; i < shards.Count; i++)
        {
            Transform shard = shards[i]; shard.gameObject.SetActive(fade > .01f);
            float angle = i * 2.39996f, r = style.form == Form.Nova ? style.radius * .7f : .25f + i % 3 * .15f;
            shard.position = end + new Vector3(Mathf.Cos(angle) * r, -.08f, Mathf.Sin(angle) * r);
            shard.rotation = Quaternion.Euler(Mathf.Sin(angle) * 17, angle * Mathf.Rad2Deg, Mathf.Cos(angle) * 17);
            // With an aftermath of 0.8, a shard is full height from 0.09 s to 0.55 s after impact
            // and gone at 0.8 s. Every third shard is drawn taller.
            shard.localScale = new Vector3(.38f, 1.25f * Mathf.Min(1, stormAge / .09f) * Mathf.Clamp01((style.aftermath - stormAge) / .25f) * (i % 3 == 0 ? 1.1f : .65f), .38f);
        }
    }
    GameObject authoredImpact;
    ParticleSystem[] authoredSystems;
    bool authoredStopped;
    /// <summary>
    /// Adds a prefab from the magic library, matched by family name, at impact. It is skipped when
    /// reduced and for storms. Its lights, scripts and audio are disabled, only the first four
    /// particle systems are kept, and those are made short, non-looping and on unscaled time, so
    /// the prefab only adds a brief burst.
    /// </summary>
    void AuthoredImpact()
    {
        if (reduced || style.form == Form.Storm) return;
        // Form is checked before element. A holy Smite gives holy, a Wave gives flame_wave, a fire
        // Nova gives fire_area, and any element without a branch, such as Steel, Energy or Venom
        // outside the named forms, gives sparks.
        string family = style.form == Form.Healing ? "healing" : style.form == Form.Renewal ? "renew" : style.form == Form.Ward ? "shield" : style.form == Form.Smite ? "holy" : style.form == Form.Slash ? "slash" :
            style.form == Form.Wave ? "flame_wave" : style.element == Element.Fire ? (style.form == Form.Nova ? "fire_area" : "fire") :
            style.element == Element.Ice ? (style.form == Form.Nova ? "ice_area" : "ice_hit") : style.element == Element.Earth ? "stone" :
            style.element == Element.Death ? "death_smoke" : style.element == Element.Holy ? "holy" : "sparks";
        var library = Resources.Load<TownMagicLibrary>("QuaradorMagic");
        var entry = library ? library.Find(family) : null;
        if (!entry?.prefab) return;
        // A wave's prefab is placed at the caster, because the wave spreads outward from there.
        Vector3 impactPoint = style.form == Form.Wave ? origin : end;
        authoredImpact = Instantiate(entry.prefab, impactPoint + Vector3.up * .18f, Quaternion.LookRotation(direction), transform);
        authoredImpact.name = "Bounded authored " + family;
        authoredImpact.transform.localScale = Vector3.one * entry.scale * .85f;
        // Lights are disabled so the prefab cannot go beyond the shared light budget that
        // Initialize keeps.
        foreach (var light in authoredImpact.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var monoBehaviour in authoredImpact.GetComponentsInChildren<MonoBehaviour>(true)) monoBehaviour.enabled = false;
        foreach (var audio in authoredImpact.GetComponentsInChildren<AudioSource>(true)) { audio.Stop(); audio.enabled = false; }
        authoredSystems = authoredImpact.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < authoredSystems.Length; i++)
        {
            var system = authoredSystems[i]; system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // Systems past the fourth are deactivated rather than trimmed.
            if (i >= 4) { system.gameObject.SetActive(false); continue; }
            // maxParticles caps each system at 24 particles.
            main.loop = false; main.maxParticles = 24; main.startLifetime = new ParticleSystem.MinMaxCurve(.18f, .42f); main.useUnscaledTime = true; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Continuous emission is capped at 35 per second and bursts are removed, so each
            // system's output is limited to the 18 particles emitted below plus a short trickle.
            var emission = system.emission; emission.rateOverTime = Mathf.Min(35, emission.rateOverTime.constantMax); emission.burstCount = 0;
            system.Play(false); system.Emit(Mathf.Min(18, main.maxParticles));
        }
    }
    /// <summary>
    /// Default aftermath. Fire draws swirling arches that rise and sink with fade. Death draws
    /// bolts drawn inward from a 0.8 ring that shrinks to nothing after 1 s toward a rising point
    /// above the impact. Every other element draws 75° rings that widen and fade out over 0.42 s.
    /// </summary>
    void ElementalImpact(float t, float fade)
    {
        Color c = EffectTint;
        if (style.element == Element.Fire)
            for (int i = 0; i < arcs.Length; i++)
            {
                float angle = i * 2.39996f;
                for (int j = 0; j < 25; j++)
                {
                    float f = j / 24f, r = (.08f + f * .35f) * style.weight;
                    arcs[i].SetPosition(j, end + new Vector3(Mathf.Cos(angle + f * 3 - t * 17) * r, .1f + Mathf.Sin(f * Mathf.PI) * (.7f + i * .08f) * fade, Mathf.Sin(angle + f * 3 - t * 17) * r));
                }
                ColorLine(arcs[i], i % 2 == 0 ? new Color(1.8f, .65f, .08f) : c, .08f, fade * .8f);
            }
        else if (style.element == Element.Death)
            for (int i = 0; i < arcs.Length; i++)
            {
                float angle = i * 2.39996f;
                Vector3 from = end + new Vector3(Mathf.Cos(angle), .1f, Mathf.Sin(angle)) * .8f * (1 - t), to = end + Vector3.up * (.3f + t);
                Bolt(arcs[i], from, to, .05f, t + i); ColorLine(arcs[i], c, .045f, fade * .7f);
            }
        else
            for (int i = 0; i < arcs.Length; i++)
            {
                float radius = (.12f + t * (style.element == Element.Fire ? 2 : 1.1f)) * (1 + i * .04f);
                Ring(arcs[i], end, radius, .15f + i * .035f, i * 31 + t * 30, 75); ColorLine(arcs[i], i % 2 == 0 ? c : Color.Lerp(c, Color.white, .5f), .035f, fade * Mathf.Clamp01(1 - t / .42f));
            }
    }
    /// <summary>
    /// The rings reach the full style radius 0.22 s after impact; frost_nova reaches 2.5 units
    /// then. Motes spiral around the rim during the first 0.25 s.
    /// </summary>
    void Nova(float t, float fade)
    {
        Color c = EffectTint;
        float r = style.radius * Mathf.Clamp01(t / .22f);
        for (int i = 0; i < arcs.Length; i++) { Ring(arcs[i], end, r * (1 - i * .035f), .1f + i * .045f, i * 60 + t * 15, 55); ColorLine(arcs[i], i % 2 == 0 ? c : Color.Lerp(c, Color.white, .5f), .08f, fade * .7f); }
        if (!Manual() && t < .25f) Emit(end + new Vector3(Mathf.Cos(t * 49) * r, .2f, Mathf.Sin(t * 49) * r), reduced ? 1 : 3, .7f, .11f);
    }
    /// <summary>
    /// Fans the arcs across ±28° around the cast direction, each reaching from half to full radius
    /// as a low arch. A negative t is the flight phase, in which the reach scales from 0 up to
    /// full.
    /// </summary>
    void Wave(float t, float fade)
    {
        // When the target is at the caster's own position, the caster's facing gives the fan
        // direction.
        Vector3 flat = end - origin; flat.y = 0; if (flat.sqrMagnitude < .01f) flat = direction; flat.Normalize(); Color c = EffectTint;
        for (int i = 0; i < arcs.Length; i++)
        {
            // With six arcs the lane offsets are -28, -16.8, -5.6, 5.6, 16.8 and 28 degrees.
            float offset = Mathf.Lerp(-28, 28, i / (float)Mathf.Max(1, arcs.Length - 1));
            Vector3 lane = Quaternion.Euler(0, offset, 0) * flat;
            for (int j = 0; j < 25; j++)
            {
                // For flame_wave, radius 6 and flight 0.14: at t = -0.07 the reach is half, so an
                // arc spans 1.5 to 3 units from the origin.
                float f = j / 24f, dist = (t < 0 ? Mathf.Clamp01(1 + t / style.flight) : 1) * style.radius * (.5f + f * .5f);
                arcs[i].SetPosition(j, origin + lane * dist + Vector3.up * (.12f + Mathf.Sin(f * Mathf.PI) * .65f * fade));
            }
            ColorLine(arcs[i], c, .16f * fade, .8f * fade);
        }
    }
    /// <summary>
    /// The core bolts from the cast point to the first destination, and each arc then hops to the
    /// next destination in order, wrapping around. With targets A, B and C the arcs go caster→A,
    /// A→B and B→C. All of it fades within 0.3 s.
    /// </summary>
    void Chain(float t, float fade)
    {
        Bolt(core, from, destinations[0] + Vector3.up * .8f, .16f, t); ColorLine(core, new Color(1.7f, 1.9f, 2), .035f, Mathf.Clamp01(1 - t / .3f));
        Vector3 previous = from;
        for (int i = 0; i < arcs.Length; i++) { Vector3 next = destinations[i % destinations.Count] + Vector3.up * .8f; Bolt(arcs[i], previous, next, .16f, t + i); ColorLine(arcs[i], i % 2 == 0 ? EffectTint : new Color(.8f, .9f, 1.6f), .09f, Mathf.Clamp01(1 - t / .3f)); previous = next; }
    }
    /// <summary>
    /// Draws spirals rising 1.5 units around the target, or around the impact point if the target
    /// is gone, turning over time. Single motes rise until 60% of the aftermath has passed.
    /// </summary>
    void Restoration(float t, float fade)
    {
        Color c = EffectTint; Vector3 p = target ? target.position : end;
        for (int i = 0; i < arcs.Length; i++)
        {
            for (int j = 0; j < 25; j++)
            {
                float f = j / 24f, a = f * 4 + t * 6 + i * Mathf.PI * 2 / arcs.Length, r = .42f + .1f * Mathf.Sin(f * Mathf.PI);
                arcs[i].SetPosition(j, p + new Vector3(Mathf.Cos(a) * r, f * 1.5f + .12f, Mathf.Sin(a) * r));
            }
            ColorLine(arcs[i], i % 2 == 0 ? c : new Color(1.3f, 1.15f, .45f), .028f, fade * .7f);
        }
        if (!Manual() && t < style.aftermath * .6f) Emit(p + Vector3.up * .15f, 1, .5f, .06f);
    }
    /// <summary>
    /// Each arc is a half-ellipse from one side of the caster to the other, 0.65 out and peaking
    /// about 1.75 up. The set forms a dome that turns at 14°/s around the caster, or around the
    /// origin once the caster is gone.
    /// </summary>
    void Ward(float t, float fade)
    {
        Vector3 p = source ? source.position : origin;
        for (int i = 0; i < arcs.Length; i++)
        {
            for (int j = 0; j < 25; j++)
            {
                float f = j / 24f * Mathf.PI, r = .65f;
                Vector3 dir = Quaternion.Euler(0, i * 360f / arcs.Length + t * 14, 0) * Vector3.right;
                arcs[i].SetPosition(j, p + dir * Mathf.Cos(f) * r + Vector3.up * (.15f + Mathf.Sin(f) * 1.6f));
            }
            ColorLine(arcs[i], EffectTint, .027f, fade * .55f);
        }
    }
    /// <summary>
    /// Draws thin bolts dropping from about 4 units above the impact down to 0.15. The first is
    /// thick and bright and the others are narrow gold, and all fade within 0.28 s.
    /// </summary>
    void Smite(float t, float fade)
    {
        for (int i = 0; i < arcs.Length; i++)
        {
            float angle = i * 2.39996f; Vector3 offset = new Vector3(Mathf.Cos(angle) * .15f, 0, Mathf.Sin(angle) * .15f);
            Bolt(arcs[i], end + offset + Vector3.up * (4 + i * .15f), end + offset + Vector3.up * .15f, .015f, t);
            ColorLine(arcs[i], i == 0 ? new Color(1.8f, 1.7f, .95f) : new Color(1.3f, .88f, .25f), i == 0 ? .13f : .04f, Mathf.Clamp01(1 - t / .28f));
        }
    }
    /// <summary>
    /// Spread 0 makes core and corona straight lines from the cast point to 1 unit above the
    /// impact. The arcs corkscrew around the beam with an amplitude that is 0 at both ends and 0.3
    /// in the middle.
    /// </summary>
    void Beam(float t, float fade)
    {
        Vector3 to = end + Vector3.up; Vector3 side = Vector3.Cross((to - from).normalized, Vector3.up).normalized;
        Bolt(core, from, to, 0, t); Bolt(corona, from, to, 0, t);
        ColorLine(core, new Color(1.5f, 1.8f, 2), .42f * fade, fade); ColorLine(corona, EffectTint, .95f * fade, .65f * fade);
        for (int i = 0; i < arcs.Length; i++)
        {
            for (int j = 0; j < 25; j++)
            {
                float f = j / 24f, phase = f * 25 - t * 30 + i * 2.1f, amp = .3f * Mathf.Sin(f * Mathf.PI);
                arcs[i].SetPosition(j, Vector3.Lerp(from, to, f) + (side * Mathf.Cos(phase) + Vector3.up * Mathf.Sin(phase)) * amp);
            }
            ColorLine(arcs[i], new Color(.4f, .8f, 1.7f), .035f, fade);
        }
    }
    /// <summary>
    /// The yaw comes from the caster's facing in the same cos/sin convention Ring uses. Each 100°
    /// arc starts 70° to one side and sweeps at 180°/s, and all fade within 0.18 s.
    /// </summary>
    void Slash(float t, float fade)
    {
        float yaw = Mathf.Atan2(direction.z, direction.x) * Mathf.Rad2Deg;
        for (int i = 0; i < arcs.Length; i++) { Ring(arcs[i], end, .38f + i * .045f, .75f + i * .035f, yaw - 70 + t * 180, 100); ColorLine(arcs[i], i % 2 == 0 ? EffectTint : new Color(1.5f, 1.4f, 1.1f), .05f, fade * Mathf.Clamp01(1 - t / .18f)); }
    }
    /// <summary>
    /// Streaks are stacked in height and drift backward from the caster's original spot at 1.4
    /// units per second, each 0.5 long, along the facing captured at cast.
    /// </summary>
    void Evade(float t, float fade)
    {
        for (int i = 0; i < arcs.Length; i++)
        {
            Bolt(arcs[i], origin - direction * t * 1.4f + Vector3.up * (.2f + i * .18f), origin - direction * (t * 1.4f + .5f) + Vector3.up * (.3f + i * .18f), .03f, t);
            ColorLine(arcs[i], new Color(.4f, .38f, .65f), .05f, fade * .5f);
        }
    }
    /// <summary>
    /// Spreads the arcs across 0.8 units along world X at the impact point and raises them to 1.6
    /// units tall within 0.1 s.
    /// </summary>
    void Wall(float t, float fade)
    {
        for (int i = 0; i < arcs.Length; i++)
        {
            float x = (i / (float)Mathf.Max(1, arcs.Length - 1) - .5f) * .8f;
            Bolt(arcs[i], end + new Vector3(x, .1f, 0), end + new Vector3(x, 1.6f * Mathf.Clamp01(t / .1f), 0), .06f, t);
            ColorLine(arcs[i], EffectTint, .04f, fade);
        }
    }
    /// <summary>
    /// Returns false, so Update always advances the effect and the charge, nova and restoration
    /// motes always emit.
    /// </summary>
    bool Manual() => false;
    /// <summary>
    /// Advances on unscaled time, so game pause or slow motion does not stall the effect. For
    /// firebolt the object is destroyed after 0.32 + 0.65 + 0.6 = 1.57 s.
    /// </summary>
    void Update()
    {
        if (Manual()) return;
        Evaluate(age + Time.unscaledDeltaTime);
        if (age > style.Impact + style.aftermath + .6f) Destroy(gameObject);
    }
    /// <summary>
    /// Releases the storm slot, the effect slot and any rented light. The counters are clamped at
    /// zero.
    /// </summary>
    void OnDestroy() { ReleaseGreatThunderstorm(); ActiveEffects = Mathf.Max(0, ActiveEffects - 1); if (rentedLight) ActiveLights = Mathf.Max(0, ActiveLights - 1); }
}
}
