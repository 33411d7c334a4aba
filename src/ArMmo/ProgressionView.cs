/*
 * Builds a scrolling text page of level, XP, attributes and skill ranks. Initialize creates the
 * heading and a masked scroll view whose text grows with its content. Open picks the page and the
 * optional character header and looks up the town once. Render composes the text from the town's
 * world profile when there is one, and from the account character otherwise. Update renders again
 * whenever the town replaces its profile object.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>The character's skills and level page, shown in the town's Skills window and the world map.</summary>
    public sealed class ProgressionView : MonoBehaviour
    {
        [Serializable] public class Stats { public int max_health, max_resource, capacity; public string resource_code; }
        [Serializable] public class Skill { public string code, name, effect_summary; public int rank; }
        [Serializable] public class Progression { public Stats stats; public Skill[] skills; }

        RectTransform root;
        Text heading, body;
        ScrollRect scroll;
        string page = "Skills";
        /// <summary>
        /// Whether the account character header is shown and the bottom inset raised to make room
        /// for it.
        /// </summary>
        bool character;
        // The world server's profile reaches only the town; outside it level and XP come from the account character.
        Quarador.Town.TownPrototype town;
        /// <summary>
        /// The profile object last rendered, compared by reference in Update.
        /// </summary>
        object shownProfile;

        public void Initialize(RectTransform parent)
        {
            root = (RectTransform)transform;
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            // The bottom 70 is left to the page's Back to Map button, as the inventory view leaves it.
            root.offsetMin = new Vector2(10, 70); root.offsetMax = new Vector2(-10, -10);
            heading = InventoryWidgets.Label(root, "Progression title", "", 13, Vector2.up, Vector2.one, new Vector2(0, -26), Vector2.zero);
            heading.alignment = TextAnchor.MiddleLeft;
            if (InventoryWidgets.TitleFont) heading.font = InventoryWidgets.TitleFont;
            // The viewport fills root below a 34-unit strip kept for the heading.
            var viewport = InventoryWidgets.Rect(root, "Progression viewport", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -34));
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(InventoryWidgets.Ink.r, InventoryWidgets.Ink.g, InventoryWidgets.Ink.b, .92f);
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = viewport;
            body = InventoryWidgets.Label(viewport, "Progression details", "", 14, Vector2.up, Vector2.one, new Vector2(14, 0), new Vector2(-18, -12));
            body.alignment = TextAnchor.UpperLeft; body.color = new Color(.84f, .89f, .85f);
            body.rectTransform.pivot = new Vector2(.5f, 1);
            // With a top pivot and a preferred-height fitter, the text grows downward, so the
            // scroll view can move it.
            body.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = body.rectTransform;
            InventoryWidgets.AddScrollbar(scroll, viewport);
        }

        /// <summary>Shows "Skills" (ranks first) or "Level" (level and attributes first); character adds the account character's name, class and gold.</summary>
        public void Open(string page, bool character)
        {
            // The character overview sits above the map's sign-out button (up to 136, as the map's journal does).
            if (character != this.character) root.offsetMin += new Vector2(0, character ? 66 : -66);
            this.page = page; this.character = character;
            // The town is looked up only while none has been found.
            if (!town) town = FindObjectsByType<Quarador.Town.TownPrototype>(FindObjectsSortMode.None).FirstOrDefault();
            gameObject.SetActive(true);
            Render();
            // 1 scrolls to the top.
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>Redraws when the town has received a newer profile.</summary>
        void Update() { if (town && !ReferenceEquals(town.CharacterProfile, shownProfile)) Render(); }

        void Render()
        {
            if (!root) return;
            var profile = town ? town.CharacterProfile : null;
            shownProfile = profile;
            var account = OnlineSession.Active ? OnlineSession.Character : null;
            // Level and XP come from the world profile first, then from the account character, and
            // are 0 when neither exists.
            int level = profile != null ? profile.level : account?.level ?? 0, xp = profile != null ? profile.xp : account?.xp ?? 0;
            // Stats come from the profile's own field, or else from its progression.
            Stats stats = profile?.stats ?? profile?.progression?.stats;
            Skill[] skills = profile?.progression?.skills;
            heading.text = page == "Level" ? "LEVEL & ATTRIBUTES" : "SKILLS & PRACTICE";

            var levelText = new StringBuilder();
            levelText.Append("LEVEL ").Append(level).Append('\n').Append(xp.ToString("N0")).Append(" total XP\n");
            if (stats != null)
            {
                // The resource code is capitalized with underscores shown as spaces, for example
                // "inner_fire" becomes "Inner fire"; an empty code reads "Mana".
                string resource = string.IsNullOrEmpty(stats.resource_code) ? "Mana" : char.ToUpperInvariant(stats.resource_code[0]) + stats.resource_code.Substring(1).Replace('_', ' ');
                levelText.Append("\nATTRIBUTES\nHealth  ").Append(stats.max_health).Append('\n').Append(resource).Append("  ").Append(stats.max_resource)
                    .Append("\nCapacity  ").Append(stats.capacity).Append('\n');
            }
            var skillText = new StringBuilder("SKILLS\n");
            // With no profile a hint is shown; with a profile but no skills, "No skills practised
            // yet".
            if (skills == null || skills.Length == 0) skillText.Append(profile == null ? "Skill ranks are shown while your character is in the world.\n" : "No skills practised yet.\n");
            else foreach (Skill skill in skills)
            {
                if (skill == null) continue;
                // Falls back to the code with spaces when the skill has no name.
                skillText.Append(skill.name ?? skill.code?.Replace('_', ' ')).Append(" · Rank ").Append(skill.rank).Append('\n');
                if (!string.IsNullOrEmpty(skill.effect_summary)) skillText.Append("    ").Append(skill.effect_summary).Append('\n');
            }

            var text = new StringBuilder();
            if (character && account != null) text.Append(account.name).Append('\n').Append(account.@class).Append(" · ").Append(account.gold.ToString("N0")).Append(" gold\n\n");
            // The chosen page's section comes first and the other follows.
            if (page == "Level") text.Append(levelText).Append('\n').Append(skillText);
            else text.Append(skillText).Append('\n').Append(levelText);
            // TrimEnd drops the trailing newlines.
            body.text = text.ToString().TrimEnd();
        }
    }
}
