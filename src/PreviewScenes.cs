using ArMmo.Presentation;
using Quarador.AssetReview;
using UnityEngine;
using UnityEngine.UI;

namespace Quarador
{
    /// <summary>The preview scenes nothing loads: what their scene files hold, built with the real components and the fields the inspector sets.</summary>
    public static partial class Program
    {
        /// <summary>
        /// Anchor presets for boxes pinned to the top-left, top centre and bottom centre of their
        /// parent.
        /// </summary>
        static readonly Vector2 TopLeft = new(0, 1), TopCentre = new(.5f, 1), BottomCentre = new(.5f, 0);

        /// <summary>The presentation preview: the field HUD on its canvas, the camera, the "Grave Ghoul" dummy and the spell prefabs.</summary>
        static void BuildPresentationDemo()
        {
            var canvas = new GameObject("Preview HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The canvas is kept inactive while the HUD's fields are filled, so FieldHud's Awake
            // and OnEnable run only once every reference is set. It is activated when the HUD is
            // complete.
            canvas.SetActive(false);
            var hud = canvas.AddComponent<FieldHud>();
            var safe = hud.safeArea = Box(canvas.transform, "Safe area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            hud.identityText = Words(Box(safe, "Identity", TopLeft, TopLeft, new Vector2(20, -50), new Vector2(420, -20)), "");
            hud.goldText = Words(Box(safe, "Gold", TopLeft, TopLeft, new Vector2(430, -50), new Vector2(560, -20)), "");
            var health = Box(safe, "Health", TopLeft, TopLeft, new Vector2(20, -80), new Vector2(420, -58));
            // The lag bar is created first so the red fill, a later sibling, draws over it.
            hud.healthLag = Fill(health, "Health lag", new Color(.8f, .55f, .2f)); hud.healthFill = Fill(health, "Health fill", new Color(.75f, .12f, .1f));
            hud.healthText = Words(Box(health, "Health value", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), "");
            var mana = Box(safe, "Mana", TopLeft, TopLeft, new Vector2(20, -108), new Vector2(420, -86));
            hud.manaFill = Fill(mana, "Mana fill", new Color(.15f, .35f, .85f));
            hud.manaText = Words(Box(mana, "Mana value", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), "");
            var target = Box(safe, "Target", TopCentre, TopCentre, new Vector2(-200, -80), new Vector2(200, -20));
            target.gameObject.AddComponent<Image>().color = new Color(.05f, .08f, .11f, .9f);
            // The name takes the top 55% of the target panel and the bar the bottom 45%.
            hud.targetText = Words(Box(target, "Target name", new Vector2(0, .45f), Vector2.one, new Vector2(10, 0), new Vector2(-10, 0)), "");
            hud.targetFill = Fill(Box(target, "Target bar", Vector2.zero, new Vector2(1, .45f), new Vector2(10, 6), new Vector2(-10, -2)), "Target fill", new Color(.75f, .12f, .1f));
            hud.statusText = Words(Box(safe, "Status", BottomCentre, BottomCentre, new Vector2(-400, 130), new Vector2(400, 160)), "");
            string[] names = { "FIREBOLT", "FROST SHARD", "POTION" };
            RuneGraphic.Shape[] icons = { RuneGraphic.Shape.Flame, RuneGraphic.Shape.Frost, RuneGraphic.Shape.Heal };
            // These arrays are sized to the three names and icons above, and the loop fills one
            // entry of each.
            hud.slots = new Button[3]; hud.slotBackgrounds = new Image[3]; hud.slotStatus = new Text[3];
            for (int i = 0; i < 3; i++)
            {
                // Slots are 120 px wide on a 130 px step: −380..−260, −250..−130, −120..0. That
                // leaves 10 px before the cast button, which starts at 10.
                var slot = Box(safe, "Slot " + names[i], BottomCentre, BottomCentre, new Vector2(-380 + 130 * i, 20), new Vector2(-260 + 130 * i, 110));
                hud.slotBackgrounds[i] = slot.gameObject.AddComponent<Image>(); hud.slots[i] = slot.gameObject.AddComponent<Button>();
                Words(Box(slot, "Name", new Vector2(0, .45f), new Vector2(1, .7f), Vector2.zero, Vector2.zero), names[i]);
                Box(slot, "Icon", new Vector2(0, .7f), Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<RuneGraphic>().shape = icons[i];
                hud.slotStatus[i] = Words(Box(slot, "Cost", Vector2.zero, new Vector2(1, .45f), Vector2.zero, Vector2.zero), "");
            }
            hud.castButton = Press(Box(safe, "Cast", BottomCentre, BottomCentre, new Vector2(10, 20), new Vector2(250, 110)), "", out hud.castText);
            hud.campButton = Press(Box(safe, "Camp", BottomCentre, BottomCentre, new Vector2(260, 20), new Vector2(360, 110)), "CAMP", out _);
            // The border is stretched over the whole safe area and added last so it draws on top.
            // With raycasts off it does not block taps on the slots and buttons.
            hud.hurtBorder = Box(safe, "Hurt border", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<RuneGraphic>();
            hud.hurtBorder.shape = RuneGraphic.Shape.Hurt; hud.hurtBorder.raycastTarget = false;
            canvas.SetActive(true);

            var view = new GameObject("Preview camera", typeof(Camera)).GetComponent<Camera>();
            // The camera sits at eye height 1.6 m, 3 m behind the origin. The ghoul stands 4 m
            // beyond the origin, 7 m in front of the camera.
            view.transform.position = new Vector3(0, 1.6f, -3);
            var ghoul = new GameObject("Grave Ghoul").transform;
            ghoul.position = new Vector3(0, 0, 4);
            // The Animator sits on a child model object, not on the ghoul's root.
            new GameObject("Grave Ghoul model", typeof(Animator)).transform.SetParent(ghoul, false);
            var demo = new GameObject("Presentation preview").AddComponent<PresentationDemo>();
            demo.hud = hud; demo.view = view; demo.target = ghoul;
            // Bolts are projectiles; impacts and healing are not.
            demo.fire = Spell("Fire spell", true); demo.frost = Spell("Frost spell", true);
            demo.fireImpact = Spell("Fire impact", false); demo.frostImpact = Spell("Frost impact", false); demo.healing = Spell("Healing", false);
        }

        /// <summary>The asset review bench: its orthographic camera, and placeholder prefabs for the candidate and the three references.</summary>
        static void BuildAssetReview()
        {
            var camera = new GameObject("Review camera", typeof(Camera)).GetComponent<Camera>();
            camera.orthographic = true; camera.orthographicSize = QuaradorAssetReview.NormalZoom;
            var review = new GameObject("Asset review").AddComponent<QuaradorAssetReview>();
            review.ReviewCamera = camera; review.CandidatePrefab = Animated(Prefab("Candidate"));
            review.PlayerReference = Animated(Prefab("Player")); review.TreeReference = Prefab("Oak tree"); review.CivicReference = Prefab("Civic hall");
        }

        /// <summary>A placeholder that walks and acts: its Animator with the controller's Speed and Attack, Hit and Shoot parameters.</summary>
        static GameObject Animated(GameObject prefab) { prefab.AddComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("AssetReview/Character"); return prefab; }

        /// <summary>A spell prefab: a placeholder with its effect script (bolts travel, impacts fade out after their lifetime).</summary>
        static GameObject Spell(string name, bool projectile) { var prefab = Prefab(name); prefab.AddComponent<SpellEffect>().projectile = projectile; return prefab; }

        static RectTransform Box(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // worldPositionStays false keeps the anchors and offsets relative to the parent.
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
            return rect;
        }

        static Text Words(RectTransform box, string text) { var words = box.gameObject.AddComponent<Text>(); words.text = text; words.fontSize = 16; words.alignment = TextAnchor.MiddleCenter; return words; }

        /// <summary>A bar's fill: anchored at the bar's left edge, the HUD moves its right anchor.</summary>
        static RectTransform Fill(RectTransform bar, string name, Color color)
        {
            var fill = Box(bar, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var image = fill.gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false;
            return fill;
        }

        static Button Press(RectTransform box, string label, out Text text)
        {
            // The Image is added before the Button and is what receives its taps. The label is a
            // stretched child.
            box.gameObject.AddComponent<Image>();
            text = Words(Box(box, "Label", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), label);
            return box.gameObject.AddComponent<Button>();
        }
    }
}
