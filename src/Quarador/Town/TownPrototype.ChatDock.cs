using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>The dock's tabs; "private" is the whisper channel and "combat" is read-only.</summary>
        static readonly string[] ChatChannels = { "local", "party", "private", "combat" };

        /// <summary>
        /// The lower-left chat window: channel tabs, options gear and minimise in the header, the
        /// selectable history, the compose row (prompt, input, Send, Copy) and the hint line.
        /// </summary>
        void BuildChatDock()
        {
            if (chatDock) return;
            chatDock = UIRect(safe, "Chat dock", Vector2.zero, Vector2.zero, new Vector2(12, 14), new Vector2(340, 250));
            Plate(chatDock, Ink); Stone(chatDock, true);
            var window = chatDock.gameObject.AddComponent<TownDesktopWindow>();
            window.Minimum = new Vector2(310, 180); window.DefaultSize = new Vector2(340, 250); window.DefaultPosition = new Vector2(12, 14);
            window.TitleDragHeight = 30; window.HeaderButtonsWidth = 96; window.ControlSize = 22; window.LockButtonPosition = new Vector2(-36, -5);
            window.Initialize("quarador.window.chat.v1", () => suppressWorldUntil = Time.frameCount + 2);
            // Built after the window handles, so the tabs and fields sit above the drag strip.
            for (int i = 0; i < ChatChannels.Length; i++)
            {
                string channel = ChatChannels[i];
                var tab = UIButton(chatDock, channel, Vector2.up, Vector2.up, new Vector2(8 + i * 52, -5), new Vector2(50, 22), () => ChooseChatChannel(channel));
                tab.GetComponent<Image>().color = new Color(.06f, .075f, .09f, .95f);
                chatTabs[channel] = tab.GetComponentInChildren<Text>();
            }
            TownWindowIcon.Button(chatDock, "Chat options", new Vector2(-62, -5), 22, TownWindowIcon.Symbol.Options, ToggleChatOptions);
            UIButton(chatDock, "–", Vector2.one, Vector2.one, new Vector2(-8, -5), new Vector2(24, 22), MinimizeChatDock);

            chatBody = UIRect(chatDock, "Chat history", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            chatBody.anchorMax = Vector2.one; chatBody.offsetMin = new Vector2(8, 62); chatBody.offsetMax = new Vector2(-8, -32);
            chatBody.gameObject.AddComponent<Image>().color = new Color(.025f, .03f, .037f, .8f); chatBody.gameObject.AddComponent<RectMask2D>();
            chatScroll = chatBody.gameObject.AddComponent<ScrollRect>(); chatScroll.horizontal = false; chatScroll.viewport = chatBody;
            chatScroll.movementType = ScrollRect.MovementType.Clamped;
            chatHistoryRoot = UIRect(chatBody, "History", Vector2.up, Vector2.up, Vector2.zero, Vector2.zero); chatHistoryRoot.anchorMax = Vector2.one;
            var rows = chatHistoryRoot.gameObject.AddComponent<VerticalLayoutGroup>(); rows.padding = new RectOffset(6, 14, 4, 4);
            rows.childControlWidth = rows.childControlHeight = true; rows.childForceExpandHeight = false;
            chatHistoryRoot.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            chatScroll.content = chatHistoryRoot; ArMmo.InventoryWidgets.AddScrollbar(chatScroll, chatBody);
            // The history is a read-only field so old lines can be selected and copied.
            var log = UIRect(chatHistoryRoot, "Chat log", Vector2.up, Vector2.up, Vector2.zero, Vector2.zero);
            chatHistoryHeight = log.gameObject.AddComponent<LayoutElement>();
            chatHistoryText = UIText(log, "", 12); chatHistoryText.alignment = TextAnchor.UpperLeft; chatHistoryText.supportRichText = false; chatHistoryText.raycastTarget = true;
            chatHistoryInput = log.gameObject.AddComponent<InputField>(); chatHistoryInput.textComponent = chatHistoryText;
            chatHistoryInput.lineType = InputField.LineType.MultiLineNewline; chatHistoryInput.readOnly = true;

            var compose = UIRect(chatDock, "Compose", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            compose.anchorMax = Vector2.right; compose.offsetMin = new Vector2(8, 28); compose.offsetMax = new Vector2(-8, 56);
            chatPrompt = UIText(UIRect(compose, "Channel prompt", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(58, 28)), "", 12); chatPrompt.color = Trim;
            var field = UIRect(compose, "Chat input", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            field.anchorMax = Vector2.one; field.offsetMin = new Vector2(60, 0); field.offsetMax = new Vector2(-98, 0);
            Plate(field, new Color(.055f, .068f, .076f));
            chatInput = field.gameObject.AddComponent<InputField>(); chatInput.characterLimit = 240; chatInput.lineType = InputField.LineType.SingleLine;
            var typed = UIText(field, "", 13); typed.supportRichText = false;
            var placeholder = UIText(field, "Press Enter to chat", 12); placeholder.color = Muted;
            foreach (var text in new[] { typed, placeholder }) { text.rectTransform.offsetMin = new Vector2(8, 0); text.rectTransform.offsetMax = new Vector2(-8, 0); }
            chatInput.textComponent = typed; chatInput.placeholder = placeholder;
            // A single-line field ends its edit on Return; that is the submit path.
            chatInput.onEndEdit.AddListener(_ => { var keys = Keyboard.current; if (keys != null && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame)) HandleChatEnter(); });
            UIButton(compose, "Send", Vector2.right, Vector2.right, new Vector2(-48, 0), new Vector2(46, 28), SendChatDraft);
            UIButton(compose, "Copy", Vector2.right, Vector2.right, Vector2.zero, new Vector2(46, 28), CopyChatChannel);

            var hint = UIRect(chatDock, "Chat hint", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            hint.anchorMax = Vector2.right; hint.offsetMin = new Vector2(10, 6); hint.offsetMax = new Vector2(-30, 24);
            chatHint = UIText(hint, "0/240  ·  Enter: send  ·  Esc: return to game", 11); chatHint.color = Muted; chatHint.supportRichText = false;

            FormatChatHeaderButtons(); CaptureChatBackgrounds(); ApplyChatOpacity();
            ChooseChatChannel(chatChannel);
        }

        /// <summary>
        /// Shows the dock (building it on first use) on the current channel; focus puts the caret
        /// in the input, false only shows it.
        /// </summary>
        void OpenChatDock(bool focus)
        {
            if (!chatDock) BuildChatDock();
            chatDock.gameObject.SetActive(true); chatDock.SetAsLastSibling();
            ChooseChatChannel(chatChannel);
            if (!focus) return;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(chatInput.gameObject);
            chatInput.ActivateInputField(); QueueChatCaret();
        }

        /// <summary>Shows one channel's history; the next TickChatDock redraws tabs and lines.</summary>
        void ChooseChatChannel(string channel)
        {
            chatChannel = channel; chatUnread[channel] = 0; chatFollowBottom = true; chatDirty = true;
            if (chatPrompt) chatPrompt.text = channel == "party" ? "Party" : channel == "private" ? "Whisper" : channel == "combat" ? "Log only" : "Say";
        }

        /// <summary>Takes keyboard focus away from the chat input and history, back to the world.</summary>
        void BlurChat()
        {
            if (chatInput && chatInput.isFocused) chatInput.DeactivateInputField();
            if (chatHistoryInput && chatHistoryInput.isFocused) chatHistoryInput.DeactivateInputField();
            var events = EventSystem.current;
            if (events && chatInput && (events.currentSelectedGameObject == chatInput.gameObject || events.currentSelectedGameObject == chatHistoryInput.gameObject))
                events.SetSelectedGameObject(null);
        }

        /// <summary>
        /// A server "chat" packet {channel, source_id, name, text}: "whisper" files under the
        /// private tab, unknown channels under local. Our own line coming back means the draft was
        /// accepted, so it is no longer kept for an error to restore.
        /// </summary>
        void ReceiveChatLine(TownPacket packet)
        {
            string channel = packet.channel == "whisper" ? "private" : packet.channel is "party" or "private" ? packet.channel : "local";
            if (!string.IsNullOrEmpty(worldSelf) && packet.source_id == worldSelf) chatPendingDraft = null;
            AddChatLine(channel, SafeChat(packet.name), SafeChat(packet.text));
        }

        /// <summary>
        /// Server text made fit for one chat row: control characters (line breaks included)
        /// become spaces, and it is trimmed and cut to the 240-character chat limit.
        /// </summary>
        string SafeChat(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++) if (char.IsControl(chars[i])) chars[i] = ' ';
            text = new string(chars).Trim();
            return text.Length > 240 ? text.Substring(0, 240) : text;
        }
    }
}
