/*
 * Runs the online account panel: it builds its own uGUI widgets in code and leads the player from
 * a service health check through sign-in or registration, the character list and character
 * creation to entering the world. Each screen is rebuilt by Clear followed by Line, Field, Action
 * and Footer calls. Every server call goes through the Request coroutine, whose busy flag and
 * retryAt gate new calls, Update's interactivity and all button clicks. A 401 anywhere drops the
 * token and returns to sign-in. When a loopback base URL is supplied through the environment, all
 * calls go there and the remembered email stays in memory only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Quarador.Local;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ArMmo
{
    /// <summary>Account sign-in, registration and character selection panel for the online service.</summary>
    public sealed class QuaradorAccount : MonoBehaviour
    {
        public const string ProductionBaseUrl = "https://us-1.accounts.example/api/v1";
        public const string LocalBaseUrl = "http://127.0.0.1:18080/api/v1";
        /// <summary>
        /// Remembered email in isolated test mode. Because it is static, it outlives the panel for
        /// the life of the process, and it is never written to LocalPreferences.
        /// </summary>
        private static string isolatedRememberedEmail;

        /// <summary>
        /// Accepts only an absolute http or https URL whose host is loopback and which has no user
        /// info, query or fragment. Anything else, including null, returns false and leaves uri
        /// null. A remote host or a value with a query string is rejected, so the test override can
        /// only target this machine.
        /// </summary>
        public static bool TryLoopbackTestUrl(string value, out Uri uri)
        {
            uri = null;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) || !parsed.IsLoopback ||
                !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) ||
                !string.IsNullOrEmpty(parsed.Fragment))
            {
                return false;
            }
            uri = parsed;
            return true;
        }

        /// <summary>
        /// QUARADOR_TEST_BASE_URL when TryLoopbackTestUrl accepts it, else null.
        /// </summary>
        public static string IsolatedTestBaseUrl { get { var value = Environment.GetEnvironmentVariable("QUARADOR_TEST_BASE_URL"); return TryLoopbackTestUrl(value, out _) ? value : null; } }
        /// <summary>
        /// True while IsolatedTestBaseUrl is set; BaseUrl is then the loopback test service instead of
        /// the production URL.
        /// </summary>
        public static bool IsolatedTestMode { get { return IsolatedTestBaseUrl != null; } }
        /// <summary>
        /// Read on every access, so a change to the environment variable takes effect on the next
        /// request. An unset or rejected value falls back to the production URL.
        /// </summary>
        public static string BaseUrl { get { return IsolatedTestBaseUrl ?? ProductionBaseUrl; } }
        /// <summary>
        /// Label shown on each screen in test mode. GetLeftPart(Authority) keeps the scheme, host
        /// and port and drops the path.
        /// </summary>
        public static string ServerIdentity
        {
            get
            {
                return IsolatedTestMode
                    ? "ISOLATED TEST SERVER · " + new Uri(BaseUrl).GetLeftPart(UriPartial.Authority)
                    : "US · Region 1";
            }
        }
        /// <summary>
        /// Preference key for the email of the last successful sign-in outside test mode.
        /// </summary>
        public const string EmailKey = "quarador.account.lastEmail";
        private RectTransform panel, content, footer;
        private ScrollRect formScroll;
        private Text heading, status;
        private CanvasGroup controls, footerControls;
        private Font font;
        /// <summary>
        /// closed and enterWorld come from Initialize. submitForm is the current screen's Enter-key
        /// action, and Clear resets it to null.
        /// </summary>
        private Action closed, submitForm;
        private Action enterWorld;
        private InputField accountName, email, password, confirmation, characterName;
        /// <summary>
        /// Bearer token that Request attaches to every call when it is non-empty. It is dropped on
        /// sign-out, on expiry and when the panel is destroyed.
        /// </summary>
        private string token;
        /// <summary>
        /// busy is true while Request has a call in flight. register records which auth form is
        /// showing. enteringSelected stays true for the whole EnterSelected sequence.
        /// </summary>
        private bool busy, register, enteringSelected;
        /// <summary>
        /// Realtime timestamp before which Request refuses to start and Update keeps the controls
        /// disabled. It is set from a 429 reply.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// The in-flight web request, kept so OnDisable and OnDestroy can abort it.
        /// </summary>
        private UnityWebRequest pending;
        /// <summary>
        /// Minimum panel height for the current screen, which Clear chooses from the title.
        /// </summary>
        private float preferredHeight = 520f;
        public bool Busy { get { return busy; } }
        public string Status { get { return status.text; } }

        [Serializable] public class Character { public string id, name, @class; public int level, xp, gold; }
        [Serializable] public class Characters { public Character[] data; }
        [Serializable] public class CharacterReply { public Character data; }
        [Serializable] public class TokenData { public string access_token, expires_at; }
        [Serializable] public class TokenReply { public TokenData data; }
        [Serializable] public class HealthData { public string status, database; }
        [Serializable] public class HealthReply { public HealthData data; }
        [Serializable] private class AuthBody
        {
            public string name;
            public string email;
            public string password;
            /// <summary>
            /// Evaluated per instance, so each request names the running platform.
            /// </summary>
            public string device_name = "Quarador " + Application.platform;
        }
        [Serializable] private class CharacterBody
        {
            public string name;
            public string @class;
        }
        [Serializable] public class ClassOption
        {
            public string id;
            public string name;
            public string description;
        }
        [Serializable] public class ClassCatalog { public ClassOption[] data; }
        /// <summary>
        /// Per-field validation messages. Problem appends the name, email, password and class lists
        /// beneath the main message.
        /// </summary>
        [Serializable] private class ErrorDetails
        {
            public string[] name, email, password, device_name;
            public string[] @class;
        }
        [Serializable] private class ApiError { public string code, message; public ErrorDetails details; }
        [Serializable] private class ErrorReply { public ApiError error; }

        /// <summary>
        /// Must run once before Open. It builds the static frame, the scroll area that each screen
        /// refills, the footer row and the back button, then hides the panel. The panel's own
        /// RectTransform is reparented, and FitAccountPanel replaces the stretch anchors set here
        /// on every frame.
        /// </summary>
        public void Initialize(RectTransform parent, Action onClose, Action onEnter = null)
        {
            closed = onClose;
            enterWorld = onEnter;
            font = Resources.Load<Font>("UI/Cinzel");
            panel = GetComponent<RectTransform>();
            panel.SetParent(parent, false);
            panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one;
            panel.offsetMin = new Vector2(12, 14); panel.offsetMax = new Vector2(-12, -14);
            gameObject.AddComponent<Image>();
            FantasyFrame.Attach(panel, FantasyFrame.Style.Panel);
            heading = Text(panel, "Account", 25); Place(heading.rectTransform, Vector2.up, Vector2.one, new Vector2(20, -65), new Vector2(-20, -18)); heading.font = font;
            status = Text(panel, "", 13); status.color = new Color(.79f,.84f,.79f); Place(status.rectTransform, Vector2.zero, Vector2.right, new Vector2(24,68), new Vector2(-24,124));

            // The form area sits between the heading and the footer. RectMask2D clips fields that
            // scroll out of view.
            var viewport = Rect(panel, "Account form viewport"); Place(viewport, Vector2.zero, Vector2.one, new Vector2(24, 190), new Vector2(-24, -78));
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = viewport;
            formScroll = scroll;
            // The content is top-anchored and sized to its children by the ContentSizeFitter, so
            // the ScrollRect only scrolls when the form is taller than the viewport.
            content = Rect(viewport, "Form"); content.anchorMin = Vector2.up; content.anchorMax = Vector2.one; content.pivot = Vector2.up; content.offsetMin = content.offsetMax = Vector2.zero; scroll.content = content;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 6; layout.padding = new RectOffset(0,14,0,0); layout.childControlHeight = true; layout.childForceExpandHeight = false; layout.childControlWidth = true; layout.childForceExpandWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Update toggles this CanvasGroup and footerControls to lock input while a request
            // runs.
            controls = content.gameObject.AddComponent<CanvasGroup>();
            InventoryWidgets.AddScrollbar(scroll, viewport);
            footer = Rect(panel, "Persistent account actions"); Place(footer, Vector2.zero, Vector2.right, new Vector2(24, 132), new Vector2(-24, 178));
            var row = footer.gameObject.AddComponent<HorizontalLayoutGroup>(); row.spacing = 8; row.childControlWidth = true; row.childForceExpandWidth = true; row.childControlHeight = true; row.childForceExpandHeight = true;
            footerControls = footer.gameObject.AddComponent<CanvasGroup>();
            // Ignored while a request or world entry is in progress, so the panel cannot close
            // mid-call. Hiding the panel triggers OnDisable, which clears the password fields.
            var close = MakeButton(panel, "Back to title", () => { if (!busy && !enteringSelected) { gameObject.SetActive(false); closed?.Invoke(); } });
            Place(close.transform as RectTransform, Vector2.zero, Vector2.right, new Vector2(20, 16), new Vector2(-20, 60));
            // Hidden until Open. This also runs OnDisable once, while nothing is pending yet.
            gameObject.SetActive(false);
        }
        private void Update()
        {
            // Interaction is blocked by an in-flight request, a world entry or an active
            // rate-limit wait. The rate-limit block lifts by itself once the clock passes retryAt.
            bool canInteract = !busy && !enteringSelected && Time.realtimeSinceStartup >= retryAt;
            controls.interactable = footerControls.interactable = canInteract;
            FitAccountPanel();
            if (canInteract) HandleKeyboard();
        }

        /// <summary>
        /// Centers and sizes the panel every frame. Width is at most 560 and 24 less than the
        /// parent. Height is the larger of preferredHeight and the content's preferred height plus
        /// 268 for the heading, status and footer, then capped at the parent height minus 28.
        /// Example: an 800 by 600 parent with 300 of content gives a width of 560 and a height of
        /// max(520, 568) = 568, which is under the 572 cap.
        /// </summary>
        private void FitAccountPanel()
        {
            // Assumes the parent passed to Initialize is a RectTransform; the cast throws
            // otherwise.
            var safeArea = (RectTransform)panel.parent;
            float width = Mathf.Max(1, Mathf.Min(560, safeArea.rect.width - 24));
            float height = Mathf.Max(preferredHeight, LayoutUtility.GetPreferredHeight(content) + 268);
            float fittedHeight = Mathf.Max(1f, Mathf.Min(height, safeArea.rect.height - 28));
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
            panel.pivot = new Vector2(.5f, .5f);
            panel.sizeDelta = new Vector2(width, fittedHeight);
            panel.anchoredPosition = Vector2.zero;
        }

        private void HandleKeyboard()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Tab ends the handling for this frame, so the same frame cannot also submit.
            if (keyboard.tabKey.wasPressedThisFrame) { NavigateFocus(keyboard.shiftKey.isPressed); return; }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) SubmitFocusedField();
        }

        /// <summary>
        /// Enter submits only while an InputField has focus, so Enter on a focused button does
        /// nothing here. The action is whatever the current screen stored in submitForm.
        /// </summary>
        private void SubmitFocusedField()
        {
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (selected && selected.GetComponent<InputField>()) submitForm?.Invoke();
        }

        /// <summary>
        /// Builds the tab order from active, interactable selectables in hierarchy order, including
        /// the footer and back button. With nothing focused, Tab goes to the first control and
        /// Shift+Tab to the last. Otherwise the index wraps: with four controls, going back from
        /// index 0 gives (0 - 1 + 4) % 4 = 3.
        /// </summary>
        private void NavigateFocus(bool reverse)
        {
            var events = EventSystem.current;
            if (events == null) return;
            var selected = events.currentSelectedGameObject;
            var controls = new List<Selectable>();
            foreach (var candidate in panel.GetComponentsInChildren<Selectable>())
                if (candidate.IsActive() && candidate.IsInteractable()) controls.Add(candidate);
            if (controls.Count == 0) return;
            int index = controls.FindIndex(x => x.gameObject == selected);
            int direction = reverse ? -1 : 1;
            index = index < 0 ? (direction > 0 ? 0 : controls.Count - 1) : (index + direction + controls.Count) % controls.Count;
            var next = controls[index];
            events.SetSelectedGameObject(next.gameObject);
            if (next is InputField field) field.ActivateInputField();
            // Forces a layout pass so the bounds below use current positions, then scrolls just
            // enough to reveal the control. If its bottom sits 30 units below the viewport's
            // bottom edge, delta is 30 and the content moves up by 30. A control already inside
            // the viewport gives a delta of 0.
            Canvas.ForceUpdateCanvases();
            if (next.transform.IsChildOf(content))
            {
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(formScroll.viewport, next.transform);
                float delta = bounds.min.y < formScroll.viewport.rect.yMin
                    ? formScroll.viewport.rect.yMin - bounds.min.y
                    : (bounds.max.y > formScroll.viewport.rect.yMax ? formScroll.viewport.rect.yMax - bounds.max.y : 0f);
                content.anchoredPosition += new Vector2(0f, delta);
            }
        }
        /// <summary>
        /// Footer buttons share the row equally. primary switches the frame to the highlighted
        /// style.
        /// </summary>
        private Button Footer(string label, Action callback, bool primary = false)
        { var button = MakeButton(footer, label, callback); if (primary) button.GetComponentInChildren<FantasyFrame>().style = FantasyFrame.Style.Primary; return button; }

        /// <summary>
        /// Reuses a live online session's token, or else a stored one, and goes straight to the
        /// character list. With no token it starts from the service health check.
        /// </summary>
        public void Open()
        {
            gameObject.SetActive(true);
            if (OnlineSession.Active) token = OnlineSession.Token;
            if (string.IsNullOrEmpty(token)) token = SavedSession.Load();
            if (!string.IsNullOrEmpty(token)) LoadCharacters(); else CheckService();
        }
        /// <summary>
        /// Resets the screen before each new view. It sets the heading, empties the status and the
        /// Enter action, picks the minimum height by title (400 for any title not listed), and
        /// removes every form and footer child.
        /// </summary>
        private void Clear(string title)
        {
            heading.text = title; status.text = "";
            submitForm = null;
            preferredHeight = title == "Create account" ? 660 :
                              title == "Create character" ? 600 :
                              title == "Your characters" ? 640 :
                              title == "Sign in" || title == "Ready for adventure" ? 520 : 400;
            // Children are deactivated before Destroy because Destroy only takes effect at the end
            // of the frame. Without this, the old widgets would still show and still count in
            // layout and tab order for that frame.
            foreach (Transform child in footer) { var item = child.gameObject; item.SetActive(false); Destroy(item); }
            foreach (Transform child in content) { var item = child.gameObject; item.SetActive(false); Destroy(item); }
            // Scrolls back to the top for the new screen.
            content.anchoredPosition = Vector2.zero;
            // In test mode every screen starts with the server label.
            if (IsolatedTestMode)
                Line(ServerIdentity + "\nTest character progress stays on this isolated server. Sign-in lasts only while this app is open.", 62);
        }
        /// <summary>
        /// Ignored while busy. Only a 200 reply whose data.status is ready opens the sign-in form.
        /// Any other code, a parse failure or a different status shows the error screen with a
        /// retry button.
        /// </summary>
        public void CheckService()
        {
            if (busy) return;
            Clear("Connecting"); Line(IsolatedTestMode ? "Local development account service" : "US • Region 1\nSecure account service", 70);
            StartCoroutine(Request("GET", "/health", null, (code, json) =>
            {
                bool ready = false;
                try { ready = code == 200 && JsonUtility.FromJson<HealthReply>(json)?.data?.status == "ready"; }
                catch { }
                if (ready) { Auth(false); return; }
                Clear("Service unavailable"); Line("We couldn’t reach the account service. Please retry when the service is available.", 110);
                Action("Retry connection", CheckService); status.text = Problem(code, json);
            }));
        }

        private void Auth(bool creating)
        {
            // The typed email carries over when switching between sign-in and registration,
            // because the old field still exists until Clear's deferred destroy. Otherwise the
            // remembered value is used, from memory in test mode or from preferences.
            string remembered = email ? email.text : (IsolatedTestMode ? isolatedRememberedEmail ?? "" : LocalPreferences.GetString(EmailKey, ""));
            register = creating;
            Clear(creating ? "Create account" : "Sign in");
            Line(creating ? "Your first step into Quarador. Create an account, then choose who you’ll become."
                          : "Welcome back. Sign in to reunite with your characters.", 38);
            // The account name and confirmation fields exist only on the registration form and are
            // null on sign-in. SubmitAuth relies on this by checking register first.
            accountName = creating ? Field("Account name", false, 80) : null;
            email = Field("Email", false, 254); email.contentType = InputField.ContentType.EmailAddress; email.text = remembered;
            password = Field("Password", true, 72);
            confirmation = creating ? Field("Confirm password", true, 72) : null;
            if (creating) Line("12–72 characters • Include a letter and a number.", 24);
            // Enter and the primary footer button both call SubmitAuth.
            submitForm = SubmitAuth;
            Footer(creating ? "Create account" : "Sign in", SubmitAuth, true);
            Footer(creating ? "Sign in instead" : "Create account", () => Auth(!creating));
            Line("Tab to move between fields • Enter to submit\n" +
                 (IsolatedTestMode
                    ? "Your email is remembered only while this app is open."
                    : "Your email is remembered on this device.") +
                 " Passwords are never saved.", 38);
        }
        /// <summary>
        /// Validates locally before sending. An email containing @ and a non-blank password are
        /// always required. Registration also needs an account name, a password that passes
        /// ValidPassword and a matching confirmation. Each failure stops with a message and, where
        /// there is a field at fault, focuses it.
        /// </summary>
        private void SubmitAuth()
        {
            var mail = email.text.Trim(); var secret = password.text;
            if (!mail.Contains("@") || string.IsNullOrWhiteSpace(secret)) { status.text = "Enter your email and password."; return; }
            if (register && string.IsNullOrWhiteSpace(accountName.text)) { status.text = "Choose an account name."; accountName.Select(); return; }
            if (register && (!ValidPassword(secret))) { status.text = "Use 12–72 characters with a letter and a number for your password."; password.Select(); return; }
            if (register && secret != confirmation.text) { status.text = "Your passwords don’t match. Please check the confirmation."; confirmation.Select(); return; }
            var account = new AuthBody { name = register ? accountName.text.Trim() : null, email = mail, password = secret };
            // Captured because register can change if the form is switched before the reply
            // arrives.
            bool creating = register;
            StartCoroutine(Request("POST", creating ? "/auth/register" : "/auth/login", JsonUtility.ToJson(account), (code, json) =>
            {
                // Password fields are wiped on every reply, success or failure. The null checks
                // skip fields that do not exist or were already destroyed.
                if (password) password.text = ""; if (confirmation) confirmation.text = "";
                // Register answers 201 and login answers 200. Either reply must carry an access
                // token, or it is treated as unusable.
                if (code == 200 || code == 201)
                {
                    TokenReply reply = null; try { reply = JsonUtility.FromJson<TokenReply>(json); } catch { }
                    if (string.IsNullOrEmpty(reply?.data?.access_token)) { status.text = "Unexpected account response. Please sign in again."; return; }
                    if (IsolatedTestMode) isolatedRememberedEmail = mail;
                    else { LocalPreferences.SetString(EmailKey, mail); LocalPreferences.Save(); }
                    token = reply.data.access_token;
                    // SavedSession.Save reports whether the token was persisted. The warning is
                    // set after LoadCharacters because that call's Clear and Request would
                    // otherwise overwrite it.
                    bool save = SavedSession.Save(token, reply.data.expires_at);
                    LoadCharacters();
                    if(!save) status.text="Signed in. Secure storage unavailable; you may need to sign in again after closing the app.";
                }
                else
                    status.text = Problem(code, json) + (creating && (code <= 0 || code >= 500)
                        ? " Registration may have completed. Try signing in before registering again."
                        : "");
            }));
        }
        /// <summary>
        /// The length must be 12 to 72 characters and the UTF-8 encoding at most 72 bytes, with at
        /// least one letter and one digit. A 30-character password made of 3-byte characters passes
        /// the first check but is 90 bytes, so it fails the second. Letters and digits are judged
        /// by Unicode category, so non-ASCII letters and digits count.
        /// </summary>
        public static bool ValidPassword(string value)
        {
            if (value == null || value.Length < 12 || value.Length > 72) return false;
            if (Encoding.UTF8.GetByteCount(value) > 72) return false;
            bool hasLetter = false, hasDigit = false;
            foreach (char character in value)
            {
                hasLetter |= char.IsLetter(character);
                hasDigit |= char.IsDigit(character);
            }
            return hasLetter && hasDigit;
        }

        private void LoadCharacters()
        {
            // Does nothing while busy, so a Refresh click during a call is dropped.
            if (busy) return; Clear("Your characters");
            StartCoroutine(Request("GET", "/characters", null, (code, json) =>
            {
                // A 401 sends the user back to sign-in and skips the rest.
                if (Expired(code, json)) return;
                Characters reply = null; try { if(code==200) reply=JsonUtility.FromJson<Characters>(json); }
                catch { }
                // A non-200 reply or an unparseable list shows retry and sign-out buttons instead
                // of the usual footer.
                if (reply?.data == null) { status.text = Problem(code, json); Action("Retry character list", LoadCharacters); Action("Sign out", SignOut); return; }
                if (reply.data.Length == 0) Line("Your adventure begins here. Create your first character.", 70);
                // Each button captures its own character. Picking one fetches it again in Select
                // before the ready screen appears.
                foreach (var item in reply.data) { var selected = item; Action($"{selected.name}  ·  Lv {selected.level} {selected.@class}", () => Select(selected)); }
                Footer("Create character", CreateCharacter, true); Footer("Refresh", LoadCharacters); Footer("Sign out", SignOut);
            }));
        }

        /// <summary>
        /// Loads the class list from the server before building the form. A failed or empty list
        /// shows retry and back buttons.
        /// </summary>
        private void CreateCharacter()
        {
            Clear("Create character");
            StartCoroutine(Request("GET", "/classes", null, (code, json) =>
            {
                ClassCatalog reply = null;
                try { if (code == 200) reply = JsonUtility.FromJson<ClassCatalog>(json); } catch { }
                if (reply?.data == null || reply.data.Length == 0)
                {
                    status.text = Problem(code, json);
                    Action("Retry classes", CreateCharacter); Action("Back to characters", LoadCharacters);
                    return;
                }
                BuildCharacterForm(reply.data);
            }));
        }

        /// <summary>
        /// Builds the name field and one toggle button per class, two per row. count++ % 2 opens a
        /// new row on the 1st, 3rd and 5th class, so five classes give rows of 2, 2 and 1. The
        /// first class starts selected. The local selected is changed by the button handlers and
        /// read by submitForm, so the posted class is whichever was clicked last. Callers must pass
        /// a non-empty array.
        /// </summary>
        private void BuildCharacterForm(ClassOption[] classes)
        {
            Clear("Create character");
            characterName = Field("Character name", false, 24);
            Line("3–24 letters, spaces or hyphens. Start with a letter.", 24);
            Line("Choose your vocation", 20);
            var selected = classes[0];
            var details = Text(content, selected.name + "\n" + selected.description, 15);
            details.gameObject.AddComponent<LayoutElement>().minHeight = 48f;
            var buttons = new List<Button>();
            RectTransform row = null;
            int count = 0;
            foreach (var choice in classes)
            {
                if (count++ % 2 == 0)
                {
                    row = Rect(content, "Classes");
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
                    var rowLayout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
                    rowLayout.spacing = 8f; rowLayout.childControlWidth = true; rowLayout.childForceExpandWidth = true;
                    rowLayout.childControlHeight = true; rowLayout.childForceExpandHeight = true;
                }
                // Declared before assignment so the handler can compare each button with itself
                // when toggling the highlight.
                Button button = null;
                button = MakeButton(row, choice.name, () =>
                {
                    selected = choice;
                    details.text = choice.name + "\n" + choice.description;
                    foreach (var item in buttons) item.GetComponentInChildren<FantasyFrame>().Select(item == button);
                });
                buttons.Add(button);
            }
            buttons[0].GetComponentInChildren<FantasyFrame>().Select(true);
            submitForm = () =>
            {
                var name = characterName.text.Trim();
                // The first character must be an ASCII letter, followed by 2 to 23 ASCII letters,
                // spaces or hyphens, for 3 to 24 in total. This matches the field's 24-character
                // limit. A name such as Al fails on length.
                if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z][A-Za-z -]{2,23}$"))
                { status.text = "Use 3–24 letters, spaces or hyphens, starting with a letter."; return; }
                StartCoroutine(Request("POST", "/characters", JsonUtility.ToJson(new CharacterBody
                { name = name, @class = selected.id }), (code, json) =>
                {
                    if (Expired(code, json)) return;
                    CharacterReply reply = null;
                    // Only a 201 with a character id counts as created. The new character then
                    // goes through Select like a picked one.
                    try { if (code == 201) reply = JsonUtility.FromJson<CharacterReply>(json); } catch { }
                    if (!string.IsNullOrEmpty(reply?.data?.id)) Select(reply.data);
                    else status.text = Problem(code, json) + (code <= 0 || code >= 500
                        ? " Creation may have completed. Check your character list before trying again."
                        : "");
                }));
            };
            Footer("Create character", submitForm, true); Footer("Back to characters", LoadCharacters);
        }

        /// <summary>
        /// Fetches the character again by its escaped id. On success it shows the ready screen; on
        /// failure it offers retry and back buttons.
        /// </summary>
        private void Select(Character selected)
        {
            Clear("Loading character");
            StartCoroutine(Request("GET", "/characters/" + UnityWebRequest.EscapeURL(selected.id), null, (code, json) =>
            {
                if (Expired(code, json)) return;
                CharacterReply reply = null; try { if(code==200) reply=JsonUtility.FromJson<CharacterReply>(json); }
                catch { }
                if (string.IsNullOrEmpty(reply?.data?.id)) { status.text = Problem(code, json); Action("Retry", () => Select(selected)); Action("Back to characters", LoadCharacters); return; }
                ShowReady(reply.data);
            }));
        }

        /// <summary>
        /// Ready screen. Enter world starts EnterSelected, which fetches everything again rather
        /// than using this copy.
        /// </summary>
        private void ShowReady(Character character)
        {
            Clear("Ready for adventure");
            Line(character.name,34); Line($"{character.@class}  ·  Level {character.level}\n{character.xp} XP  ·  {character.gold} gold",48);
            Line(IsolatedTestMode
                ? "Your character and progress belong to this isolated test server."
                : "Your character and progress are saved online.",38);
            Line("New adventurers begin at Dunmere’s temple. Open Starting guide for the next step: leave the temple, meet Warden Maelis, then prepare for the Northgate Commons patrol.\nReopen Starting guide from Game Menu → Help at any time.",80);
            Footer("Enter world", () => StartCoroutine(EnterSelected(character)), true);
            Footer("Characters", LoadCharacters);
            Footer("Sign out", SignOut);
        }

        /// <summary>
        /// Runs three GETs in order: character, inventory, then abilities. Each is awaited inline
        /// by yielding Request's enumerator, so they never overlap. Any failure stops the sequence:
        /// a 401 returns to sign-in through Expired, and anything else turns the recorded code and
        /// body into a status message. Only when all three succeed does it start the online session
        /// with the token and data and invoke enterWorld.
        /// </summary>
        private IEnumerator EnterSelected(Character chosen)
        {
            // enteringSelected blocks a second run and, through Update and MakeButton, all other
            // input until this finishes.
            if (enteringSelected) yield break;
            enteringSelected = true;
            var inventory = null as OnlineSession.Inventory;
            var abilities = null as OnlineSession.Abilities;
            Character fresh = null;
            // Filled in by whichever callback fails, for use by Expired and Problem after the
            // yield.
            long failure = 0; string error = "";
            yield return Request("GET", "/characters/" + UnityWebRequest.EscapeURL(chosen.id),
                null, (code, json) => {
                    try { if (code == 200) fresh =
                        JsonUtility.FromJson<CharacterReply>(json)?.data; } catch { }
                    if (fresh == null) { failure = code; error = json; } });
            if (fresh == null) {
                if (!Expired(failure, error)) status.text = Problem(failure, error);
                enteringSelected = false; yield break;
            }
            yield return Request("GET", "/characters/" + chosen.id + "/inventory", null, (code, json) => {
                try { if (code == 200) inventory = JsonUtility.FromJson<OnlineSession.Inventory>(json); }
                catch { }
                if (inventory?.data == null) { failure = code; error = json; } });
            if (inventory?.data == null) {
                if (!Expired(failure, error)) status.text = Problem(failure, error);
                enteringSelected = false; yield break;
            }
            yield return Request("GET", "/characters/" + chosen.id + "/abilities", null, (code, json) => {
                try { if (code == 200) abilities = JsonUtility.FromJson<OnlineSession.Abilities>(json); }
                catch { }
                if (abilities?.data == null) { failure = code; error = json; } });
            if (abilities?.data == null) {
                if (!Expired(failure, error)) status.text = Problem(failure, error);
                enteringSelected = false; yield break;
            }
            // Begin receives the freshly fetched character, not the one shown on the ready screen.
            OnlineSession.Begin(token, fresh, inventory.data, abilities.data);
            enterWorld?.Invoke();
            enteringSelected = false;
        }

        /// <summary>
        /// Asks the server to end the session first. A 200, or a 401 meaning the token is already
        /// invalid, clears the token, the stored session and the online session, then returns to
        /// sign-in. Any other result keeps everything so the user can retry.
        /// </summary>
        private void SignOut()
        {
            StartCoroutine(Request("POST", "/auth/logout", "{}", (code, json) =>
            {
                if(code==200 || code==401)
                {
                    token=null;
                    SavedSession.Clear();
                    OnlineSession.Clear(); Auth(false); status.text="Signed out.";
                }
                else { status.text = Problem(code,json) + " Sign-out was not confirmed. Retry Sign out."; }
            }));
        }

        /// <summary>
        /// Only 401 counts as expired. It clears every copy of the token, rebuilds the sign-in form
        /// and returns true so the caller stops handling the reply.
        /// </summary>
        private bool Expired(long code, string json)
        {
            if (code != 401) return false;
            token=null;
            SavedSession.Clear();
            OnlineSession.Clear();
            Auth(false);
            status.text="Your session expired. Please sign in again.";
            return true;
        }

        /// <summary>
        /// Single-flight HTTP helper. While another call is busy or a rate-limit wait is running,
        /// it does nothing and never calls done. Otherwise it shows a progress message chosen by
        /// path and sends with a 20 s timeout, no redirects, JSON headers and the bearer token when
        /// one is set. It clears busy before invoking done, so the callback can start the next
        /// request.
        /// </summary>
        private IEnumerator Request(string method, string path, string body, Action<long,string> done)
        {
            if (busy || Time.realtimeSinceStartup < retryAt) yield break;
            // Locks the form immediately rather than waiting for the next Update.
            busy = true; controls.interactable = false;
            status.text = path == "/health" ? "Checking the account service…" :
                          path == "/auth/login" ? "Signing you in…" :
                          path == "/auth/register" ? "Creating your account…" :
                          path.EndsWith("/inventory") ? "Preparing your backpack…" :
                          path.EndsWith("/abilities") ? "Preparing your spellbook…" : "Contacting Quarador…";
            using (var request = new UnityWebRequest(BaseUrl + path, method))
            {
            // Stored so OnDisable or OnDestroy can abort it. The using block disposes the request
            // once done returns.
            pending = request; request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 20; request.redirectLimit = 0;
            request.SetRequestHeader("Accept", "application/json");
            if (body != null) { request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)); request.SetRequestHeader("Content-Type", "application/json"); }
            if (!string.IsNullOrEmpty(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
            yield return request.SendWebRequest();
            // responseCode is 0 when no HTTP reply arrived, which Problem reports as a connection
            // failure.
            long code = request.responseCode; string json = request.downloadHandler.text;
            // A 429 sets retryAt from Retry-After in seconds, clamped to 1 through 3600. With the
            // header missing the wait is 60 s. A value that is not a plain number makes TryParse
            // leave seconds at 0, which the clamp raises to 1.
            if (code == 429)
            {
                float seconds = 60f;
                float.TryParse(request.GetResponseHeader("Retry-After") ?? "60", out seconds);
                retryAt = Time.realtimeSinceStartup + Mathf.Clamp(seconds, 1f, 3600f);
            }
            pending = null; busy = false; status.text = ""; done(code, json);
            }
        }

        /// <summary>
        /// Turns a reply into user text. It checks for no reply, then 429, then the server's error
        /// message with each field message on its own line, and finally falls back to a generic
        /// text split at status 500. Example: a message of Invalid input with one password detail
        /// gives that message, a newline and the detail. A body that does not parse into an error
        /// object falls through to the generic text.
        /// </summary>
        public static string Problem(long code, string json)
        {
            if (code <= 0) return "Cannot reach the secure server. Check your connection and try again. If this persists, the service may be unavailable.";
            if (code == 429) return "Too many attempts. Please wait before trying again.";
            try
            {
                var error = JsonUtility.FromJson<ErrorReply>(json)?.error;
                if (error != null)
                {
                    string result = error.message;
                    var details = error.details;
                    if (details != null)
                        foreach (var field in new[] { details.name, details.email, details.password,
                                                      details.@class })
                        {
                            if (field != null) foreach (var value in field) result += "\n" + value;
                        }
                    return result;
                }
            }
            catch { }
            return code >= 500 ? "The account service is unavailable. Please retry shortly."
                               : "The request could not be completed. Please refresh and try again.";
        }

        /// <summary>
        /// Runs on close, on going back to the title and whenever the object is disabled. It aborts
        /// the in-flight call, stops every coroutine including EnterSelected, resets the flags
        /// those would have cleared, and wipes typed passwords.
        /// </summary>
        private void OnDisable()
        {
            pending?.Abort(); pending = null; StopAllCoroutines();
            busy = false; enteringSelected = false;
            if (password) password.text = "";
            if (confirmation) confirmation.text = "";
        }

        /// <summary>
        /// Drops the in-memory token; the stored session is not touched here.
        /// </summary>
        private void OnDestroy()
        {
            pending?.Abort();
            token = null;
        }

        /// <summary>
        /// Creates a named child with a RectTransform under parent, keeping local layout.
        /// </summary>
        private static RectTransform Rect(Transform parent,string name){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);return r;}
        /// <summary>
        /// Sets the anchors and edge offsets in one call.
        /// </summary>
        private static void Place(RectTransform r,Vector2 min,Vector2 max,Vector2 lo,Vector2 hi){r.anchorMin=min;r.anchorMax=max;r.offsetMin=lo;r.offsetMax=hi;}
        /// <summary>
        /// Plain, non-interactive label. raycastTarget is off so clicks reach the button beneath,
        /// rich text is off so server text shows literally, and wrapping is on.
        /// </summary>
        private static Text Text(Transform parent,string value,int size)
        {
            var t=Rect(parent,"Text").gameObject.AddComponent<Text>();t.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.text=value;t.fontSize=size;t.color=new Color(.93f,.86f,.71f);t.raycastTarget=false;t.supportRichText=false;
            t.horizontalOverflow=HorizontalWrapMode.Wrap;return t;
        }
        /// <summary>
        /// Label in the form column with a minimum height; longer text can grow it through the
        /// layout.
        /// </summary>
        private void Line(string value,float height){var t=Text(content,value,13);t.gameObject.AddComponent<LayoutElement>().minHeight=height;}
        /// <summary>
        /// Full-width button in the form column.
        /// </summary>
        private Button Action(string label,Action callback){var b=MakeButton(content,label,callback);b.gameObject.AddComponent<LayoutElement>().preferredHeight=42;return b;}
        /// <summary>
        /// Framed button whose handler is wrapped to ignore clicks while busy or entering the
        /// world. This guards every button, including those built by Action and Footer.
        /// </summary>
        private Button MakeButton(Transform parent,string label,Action callback)
        {
            var r=Rect(parent,label);
            var image = r.gameObject.AddComponent<Image>();
            var frame = FantasyFrame.Attach(r, FantasyFrame.Style.Button);
            var b=r.gameObject.AddComponent<Button>();
            b.targetGraphic=frame;
            b.onClick.AddListener(()=>{if(!busy && !enteringSelected) callback();});
            var text=Text(r,label,13);text.font=font;
            Place(text.rectTransform,Vector2.zero,Vector2.one,new Vector2(10f,4f),new Vector2(-10f,-4f));text.alignment = TextAnchor.MiddleCenter;return b;
        }
        /// <summary>
        /// Adds a caption line and a bordered input with a character limit. The placeholder is
        /// chosen from the label or secret, and the input masks its text when secret is true.
        /// </summary>
        private InputField Field(string label,bool secret,int limit)
        {
            Line(label,18); var r=Rect(content,label); r.gameObject.AddComponent<LayoutElement>().preferredHeight=36; r.gameObject.AddComponent<Image>().color=new Color(.075f,.095f,.098f);
            var text=Text(r,"",15);Place(text.rectTransform,Vector2.zero,Vector2.one,new Vector2(12,8),new Vector2(-12,-8));text.supportRichText=false;
            var outline=r.gameObject.AddComponent<Outline>();outline.effectColor=new Color(.32f,.29f,.2f,.75f);outline.effectDistance=new Vector2(1,-1);
            var hint=Text(r,secret?"Enter password" : label=="Email"?"you@example.com" : label=="Character name"?"Your adventurer’s name" : "Your account name",15);Place(hint.rectTransform,Vector2.zero,Vector2.one,new Vector2(12,8),new Vector2(-12,-8));hint.color=new Color(.48f,.53f,.53f);
            var input=r.gameObject.AddComponent<InputField>();input.placeholder=hint;input.caretColor=new Color(.5f,.8f,.72f);
            input.selectionColor=new Color(.22f,.5f,.44f,.5f);
            input.textComponent=text;input.characterLimit=limit;input.contentType=secret?InputField.ContentType.Password:InputField.ContentType.Standard;
            return input;
        }
    }
}
