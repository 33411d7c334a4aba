/*
 * Draws procedural UGUI visuals for the town screen: ability badges and a level-advancement
 * celebration. The badge rebuilds its mesh from Code by stacking a fixed set of polygons and
 * strokes for each group of codes, and it draws a default blade for any other code. The
 * celebration builds its panel, labels and starburst once in Initialize. Each Play then restarts a
 * 3.25-second scale-and-fade animation, which Update drives on unscaled time, and plays a chime
 * that was synthesised during Initialize.
 */
using System;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador.Town;

/// <summary>Small UGUI ability badge drawn from procedural geometry in place of PNG assets.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TownAbilityIcon : MaskableGraphic
{
    /// <summary>
    /// An equal value is skipped to avoid a rebuild; a new value marks the vertices dirty so
    /// OnPopulateMesh redraws at the next canvas update.
    /// </summary>
    public string Code { get => code; set { if (code == value) return; code = value; SetVerticesDirty(); } }
    /// <summary>
    /// Blends every shape between grayscale (0) and its full tint (1), and Color.Lerp clamps values
    /// outside that range. It is read only during a mesh rebuild, so a change shows at the next
    /// rebuild.
    /// </summary>
    public float Saturation = 1f;
    private string code = "firebolt";

    /// <summary>
    /// Adds one filled shape as a triangle fan from the first point, so the points must run around
    /// the outline in order; ±1 reaches half the rect's width or height from the pivot.
    /// </summary>
    private void Polygon(VertexHelper v, Color tint, params Vector2[] points)
    {
        float gray = tint.grayscale;
        // Desaturates and then multiplies by the Graphic's color. Example: flame (1, .38, .1) has
        // grayscale about .533, so at Saturation .5 its red becomes about .767.
        tint = Color.Lerp(new Color(gray, gray, gray, tint.a), tint, Saturation) * color;
        int first = v.currentVertCount;
        foreach (var p in points)
            v.AddVert(new Vector3(p.x * rectTransform.rect.width * 0.5f,
                p.y * rectTransform.rect.height * 0.5f), tint, Vector2.zero);
        // A shape of n points yields n - 2 triangles, and fewer than three points add vertices but
        // no triangles.
        for (int i = 1; i < points.Length - 1; i++) v.AddTriangle(first, first + i, first + i + 1);
    }

    /// <summary>
    /// Draws a bar from a to b as a quad; width is the half-thickness on each side, so the bar is 2
    /// × width across.
    /// </summary>
    private void Stroke(VertexHelper v, Color tint, Vector2 a, Vector2 b, float width)
    {
        Vector2 direction = (b - a).normalized;
        // Turning the direction 90° gives the sideways offset. Example: (0, -.65) to (0, .7) with
        // width .15 gives corners at x = ±.15. Equal end points normalise to zero and give a
        // zero-area quad.
        Vector2 side = new(-direction.y, direction.x);
        Vector2 offset = side * width;
        Polygon(v, tint,
            a - offset, b - offset, b + offset, a + offset);
    }

    protected override void OnPopulateMesh(VertexHelper v)
    {
        // Drops any geometry from an earlier build before redrawing.
        v.Clear();
        Color steel = new(0.93f, 0.85f, 0.65f);
        Color light = new(0.33f, 0.76f, 1f);
        Color flame = new(1f, 0.38f, 0.1f);
        if (code == "staff_strike")
        {
            Stroke(v, new Color(0.46f, 0.31f, 0.17f), new Vector2(-.5f, -.8f), new Vector2(.38f, .7f), .085f);
            Stroke(v, steel, new Vector2(.28f, .5f), new Vector2(.44f, .78f), .13f);
            Polygon(v, light, new Vector2(.35f, .7f), new Vector2(.22f, .9f), new Vector2(.4f, 1f), new Vector2(.55f, .85f));
        }
        else if (code == "chain_lightning")
        {
            Stroke(v, light, new Vector2(.3f, .9f), new Vector2(-.3f, .1f), .1f);
            Stroke(v, steel, new Vector2(-.3f, .1f), new Vector2(.35f, .1f), .08f);
            Stroke(v, light, new Vector2(.35f, .1f), new Vector2(-.3f, -.9f), .1f);
        }
        else if (code is "firebolt" or "flame_wave" or "ember_rune" or "fireburst_rune")
        {
            Polygon(v, new Color(.6f, .12f, .035f), new Vector2(-.6f, -.6f), new Vector2(.4f, -.55f),
                new Vector2(.72f, .1f), new Vector2(.42f, .72f), new Vector2(.18f, .2f),
                new Vector2(.05f, 1f), new Vector2(-.3f, .42f), new Vector2(-.7f, -.05f));
            Polygon(v, flame, new Vector2(-.38f, -.58f), new Vector2(.28f, -.55f),
                new Vector2(.45f, -.1f), new Vector2(.05f, .65f), new Vector2(-.1f, .1f), new Vector2(-.4f, -.14f));
            Polygon(v, new Color(1f, .9f, .42f), new Vector2(-.17f, -.55f), new Vector2(.19f, -.53f), new Vector2(.03f, .12f));
        }
        else if (code is "frost_shard" or "frost_nova" or "frostburst_rune")
        {
            Polygon(v, light, new Vector2(0, -.85f), new Vector2(.44f, 0), new Vector2(0, .95f), new Vector2(-.4f, 0));
            Polygon(v, new Color(.8f, .97f, 1f), new Vector2(0, -.85f), new Vector2(.44f, 0), new Vector2(0, .95f));
            foreach (int side in new[] { -1, 1 })
            {
                Stroke(v, light, new Vector2(side * .55f, -.3f), new Vector2(side * .85f, .1f), .025f);
                Stroke(v, light, new Vector2(side * .6f, .35f), new Vector2(side * .8f, .55f), .02f);
            }
        }
        else if (code is "ward" or "guard" or "shield_bash")
        {
            Polygon(v, steel, new Vector2(0, -.9f), new Vector2(.65f, -.1f), new Vector2(.7f, .65f), new Vector2(0, .85f), new Vector2(-.7f, .65f), new Vector2(-.65f, -.1f));
            Polygon(v, new Color(.1f, .27f, .35f), new Vector2(0, -.65f), new Vector2(.48f, -.02f), new Vector2(.52f, .5f), new Vector2(0, .64f), new Vector2(-.52f, .5f), new Vector2(-.48f, -.02f));
            Stroke(v, light, new Vector2(0, -.42f), new Vector2(0, .46f), .04f);
            Stroke(v, light, new Vector2(-.28f, .1f), new Vector2(.28f, .1f), .04f);
        }
        else if (code is "heal" or "light_heal" or "smite" or "renew" or "cleanse" or "mending_rune")
        {
            // Only smite turns the cross gold; the other codes in this group share the green
            // cross.
            Color holy = code == "smite" ? new Color(1f, .78f, .26f) : new Color(.32f, .88f, .52f);
            Stroke(v, holy, new Vector2(0, -.65f), new Vector2(0, .7f), .15f);
            Stroke(v, holy, new Vector2(-.62f, .08f), new Vector2(.62f, .08f), .15f);
            // Draws eight ticks at 45° steps as a ring from radius .79 to .97. For example, i = 2
            // gives π/2 and a tick from (0, .79) to (0, .97).
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * .25f;
                Stroke(v, steel, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * .79f,
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * .97f, .02f);
            }
        }
        else if (code is "aimed_shot" or "poison_arrow" or "piercing_shot")
        {
            Color tip = code == "poison_arrow" ? new Color(.53f, .85f, .22f) : steel;
            Stroke(v, tip, new Vector2(-.7f, -.65f), new Vector2(.6f, .7f), .055f);
            Polygon(v, tip, new Vector2(.7f, .85f), new Vector2(.06f, .51f), new Vector2(.52f, .15f));
            Stroke(v, steel, new Vector2(-.75f, -.4f), new Vector2(-.38f, -.77f), .07f);
        }
        else if (code is "evade" or "kick")
        {
            // Three chevrons .5 apart start at x = -.7, -.2 and .3, and each tip sits .35 to the
            // right.
            for (int i = 0; i < 3; i++)
            {
                float x = -.7f + i * .5f;
                Stroke(v, steel, new Vector2(x, -.6f), new Vector2(x + .35f, 0), .07f);
                Stroke(v, steel, new Vector2(x + .35f, 0), new Vector2(x, .6f), .07f);
            }
        }
        else
        {
            // Any other code, null included, draws the default blade with a brown grip and steel
            // crossguard; cleave and backstab add a red slash.
            Polygon(v, steel, new Vector2(-.18f, -.4f), new Vector2(.04f, -.56f),
                new Vector2(.78f, .65f), new Vector2(.7f, .92f), new Vector2(.43f, .75f));
            Stroke(v, new Color(.64f, .48f, .25f), new Vector2(-.35f, -.73f), new Vector2(-.03f, -.29f), .08f);
            Stroke(v, steel, new Vector2(-.42f, -.13f), new Vector2(.22f, -.6f), .08f);
            if (code is "cleave" or "backstab") Stroke(v, new Color(.69f, .32f, .2f), new Vector2(-.6f, .7f), new Vector2(.15f, -.4f), .045f);
        }
    }
}

/// <summary>Level advancement celebration with UGUI geometry and a procedural fanfare.</summary>
public sealed class TownAdvancementVisual : MonoBehaviour
{
    public bool Busy { get; private set; }

    private CanvasGroup group;
    private RectTransform panel;
    private Text heading, detail;
    private TownAdvancementBurst burst;
    private AudioSource audioSource;
    private AudioClip fanfare;
    private float started;
    private bool level;

    private RectTransform Rect(string name, Vector2 min, Vector2 max, Vector2 low, Vector2 high) => ArMmo.InventoryWidgets.Rect(transform, name, min, max, low, high);

    private Text Label(string name, string text, Font font, int size, Vector2 min, Vector2 max, Vector2 low, Vector2 high)
    {
        var label = Rect(name, min, max, low, high).gameObject.AddComponent<Text>();
        label.text = text; label.font = font; label.fontSize = size;
        label.color = new Color(.97f, .91f, .73f); label.alignment = TextAnchor.MiddleCenter;
        label.raycastTarget = false; label.supportRichText = false;
        return label;
    }

    /// <summary>
    /// Must run once before Play, which uses the panel, burst, labels and audio source made here.
    /// The cast needs a RectTransform on this object.
    /// </summary>
    public void Initialize(Font body)
    {
        panel = (RectTransform)transform;
        group = gameObject.AddComponent<CanvasGroup>();
        // Starts invisible and never blocks or takes pointer input, so clicks reach whatever lies
        // beneath.
        group.blocksRaycasts = false; group.interactable = false; group.alpha = 0;

        var starburst = Rect("Gold starburst", Vector2.zero, Vector2.one, new Vector2(-70, -80), new Vector2(70, 80));
        burst = starburst.gameObject.AddComponent<TownAdvancementBurst>();
        burst.raycastTarget = false;

        var backdrop = Rect("Celebration backdrop", Vector2.zero, Vector2.one, new Vector2(16, 30), new Vector2(-16, -30))
            .gameObject.AddComponent<Image>();
        backdrop.color = new Color(.025f, .031f, .04f, .88f); backdrop.raycastTarget = false;
        // The burst was created before the backdrop, so moving it last makes UGUI draw it above
        // the backdrop.
        starburst.SetAsLastSibling();
        foreach (bool top in new[] { true, false })
        {
            var rule = Rect("Gold rule", new Vector2(0, top ? 1 : 0), new Vector2(1, top ? 1 : 0),
                new Vector2(54, top ? -32 : 32), new Vector2(-54, top ? -30 : 34))
                .gameObject.AddComponent<Image>();
            rule.color = new Color(.68f, .51f, .24f, .85f); rule.raycastTarget = false;
        }
        var banner = Label("Congratulations", "CONGRATULATIONS", body, 17,
            Vector2.up, Vector2.one, new Vector2(20, -72), new Vector2(-20, -40));
        banner.fontStyle = FontStyle.Bold; banner.color = new Color(.95f, .73f, .35f);
        heading = Label("Advancement", "", Resources.Load<Font>("UI/Cinzel") ?? body, 34,
            Vector2.zero, Vector2.one, new Vector2(24, 76), new Vector2(-24, -70));
        heading.resizeTextForBestFit = true; heading.resizeTextMinSize = 22; heading.resizeTextMaxSize = 34;
        var warmGlow = heading.gameObject.AddComponent<Shadow>();
        warmGlow.effectColor = new Color(.85f, .5f, .15f, .28f);
        warmGlow.effectDistance = new Vector2(0, -2);
        detail = Label("Progress gained", "", body, 14,
            Vector2.zero, Vector2.right, new Vector2(30, 42), new Vector2(-30, 74));
        detail.color = new Color(.7f, .81f, .79f);
        detail.resizeTextForBestFit = true; detail.resizeTextMinSize = 11; detail.resizeTextMaxSize = 14;

        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 0;
        audioSource.volume = .24f;
        fanfare = CreateFanfare();
    }

    /// <summary>
    /// Restarts even while a celebration is running. Unscaled time keeps the animation moving when
    /// timeScale is 0.
    /// </summary>
    public void Play(string title, string gains, bool isLevel)
    {
        level = isLevel;
        heading.text = title; detail.text = gains;
        started = Time.unscaledTime; Busy = true;
        transform.SetAsLastSibling(); group.alpha = 0;
        panel.localScale = Vector3.one * .7f;
        burst.Elapsed = 0; burst.Level = level;
        // Non-level advancements play the chime 18% higher, which also shortens it.
        audioSource.pitch = level ? 1f : 1.18f;
        audioSource.PlayOneShot(fanfare);
    }

    /// <summary>
    /// Unity's null checks let Stop run before Initialize or after destruction.
    /// </summary>
    public void Stop() { Busy = false; if (group) group.alpha = 0; if (audioSource) audioSource.Stop(); }

    private void Update()
    {
        if (!Busy) return;
        float age = Time.unscaledTime - started;
        float appear = Mathf.Clamp01(age / .22f);
        float ease = 1 - Mathf.Pow(1 - appear, 3);
        float bounce = Mathf.Sin(appear * Mathf.PI) * .15f;
        // A cubic ease-out plus a sine overshoot. Example: at .11 s, appear is .5, ease .875 and
        // bounce .15, so the scale is 1.1125. From .22 s on it settles at 1.
        panel.localScale = Vector3.one * (.7f + .3f * ease + bounce);
        // Fades in over .1 s and out over the last .55 s; at 3.0 s alpha is .25 / .55 ≈ .45.
        group.alpha = Mathf.Clamp01(age / .1f) * Mathf.Clamp01((3.25f - age) / .55f);
        burst.Elapsed = age; burst.SetVerticesDirty();
        // Ends once the fade-out reaches zero.
        if (age >= 3.25f) Stop();
    }

    /// <summary>
    /// Builds a mono 1.2 s clip at 22050 Hz (26460 samples) from four tones entering .065 s apart,
    /// each a sine plus a weaker partial at 2.01 times its frequency.
    /// </summary>
    private AudioClip CreateFanfare()
    {
        const int rate = 22050;
        const float Tau = 2 * Mathf.PI;
        var note = new[] { 523.25f, 659.25f, 783.99f, 1046.5f };
        var data = new float[rate * 12 / 10];
        for (int i = 0; i < data.Length; i++)
        {
            float time = i / (float)rate;
            float value = 0;
            for (int n = 0; n < note.Length; n++)
            {
                float local = time - n * .065f;
                if (local < 0) continue;
                // Rises to full in about 11 ms and then decays; at local .2 s the envelope is e^-1
                // ≈ .37.
                float envelope = Mathf.Min(1, local * 90) * Mathf.Exp(-local * 5);
                value += envelope * (Mathf.Sin(Tau * note[n] * local) + .24f * Mathf.Sin(Tau * note[n] * 2.01f * local)) * .13f;
            }
            data[i] = Mathf.Clamp(value, -.65f, .65f);
        }
        var clip = AudioClip.Create("Quarador advancement chime", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A clip from AudioClip.Create is not released with the GameObject, so it is destroyed here.
    /// </summary>
    private void OnDestroy() { if (fanfare) Destroy(fanfare); }
}
