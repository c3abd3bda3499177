/*
 * Shows, above the chat, the roles and members whose names match the mention being typed.
 * EnsureCreated builds one instance under Chat or Hud on clients, Build makes the panel and its
 * MaxRows text rows once, and Update polls the chat input every frame through
 * CurrentMentionFragment. It asks DiscordRoleNameCache.FilterForHint for matches, then fills the
 * rows or hides the panel.
 */
using System;
using System.Collections.Generic;
using DordeBex.Discord;
using UnityEngine;
using UnityEngine.UI;

namespace DordeBex.ChatRelay
{
    /// <summary>
    /// Client-only overlay beside the chat: while the word at the end of the chat input starts
    /// with "@", lists up to MaxRows matching Discord roles and members, each in its colour.
    /// </summary>
    public class ChatMentionHint : MonoBehaviour
    {
        private const int MaxRows = 6;
        private const float RowHeight = 22f;
        private const float PanelWidth = 320f;
        private const int FontSize = 16;

        /// <summary>
        /// Single shared overlay; while it is null EnsureCreated keeps trying, so a call made
        /// before Chat or Hud exists can succeed on a later call.
        /// </summary>
        private static ChatMentionHint _instance;

        private GameObject _panel;
        private readonly List<Text> _rows = new List<Text>();

        public static void EnsureCreated()
        {
            if (_instance != null) return;
            // Batch-mode runs and server hosts get no overlay.
            if (Application.isBatchMode) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;

            Transform parent = null;
            if (Chat.instance != null) parent = Chat.instance.transform;
            else if (Hud.instance != null) parent = Hud.instance.transform;
            if (parent == null) return;

            var root = new GameObject("VA_ChatMentionHint");
            root.transform.SetParent(parent, false);
            var rootRect = root.AddComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.zero;
            rootRect.pivot = Vector2.zero;
            // Anchored at the parent's bottom-left corner and raised 20 by 240 units; the height 6
            // × 22 + 8 = 140 fits every row plus the vertical padding.
            rootRect.anchoredPosition = new Vector2(20f, 240f);
            rootRect.sizeDelta = new Vector2(PanelWidth, MaxRows * RowHeight + 8f);

            _instance = root.AddComponent<ChatMentionHint>();
            _instance.Build();
        }

        private void Build()
        {
            _panel = new GameObject("Panel");
            _panel.transform.SetParent(transform, false);
            var panelRect = _panel.AddComponent<RectTransform>();
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            _panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);

            // Rows stack from the bottom-left, so a few matches sit at the bottom of the panel;
            // the 8-unit side padding is why each row is PanelWidth - 16 wide.
            var layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 4, 4);
            layout.childAlignment = TextAnchor.LowerLeft;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            Font font = LoadFont();
            for (int i = 0; i < MaxRows; i++)
            {
                var rowGo = new GameObject("Row" + i);
                rowGo.transform.SetParent(_panel.transform, false);
                rowGo.AddComponent<RectTransform>().sizeDelta = new Vector2(PanelWidth - 16f, RowHeight);
                rowGo.AddComponent<LayoutElement>().preferredHeight = RowHeight;

                var text = rowGo.AddComponent<Text>();
                text.font = font;
                text.fontSize = FontSize;
                text.alignment = TextAnchor.MiddleLeft;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Rich text is off so a name holding markup tags is shown literally.
                text.supportRichText = false;
                _rows.Add(text);
            }

            _panel.SetActive(false);
        }

        private void Update()
        {
            string fragment = CurrentMentionFragment();
            // FilterForHint gets MaxRows as its limit; rows past the match count are hidden below.
            List<DiscordRoleSummary> matches = fragment != null
                ? DiscordRoleNameCache.FilterForHint(fragment, MaxRows)
                : null;

            if (matches == null || matches.Count == 0)
            {
                // SetActive is only called when the state changes, not every frame.
                if (_panel.activeSelf) _panel.SetActive(false);
                return;
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                Text row = _rows[i];
                bool used = i < matches.Count;
                row.gameObject.SetActive(used);
                if (!used) continue;

                row.text = "@" + matches[i].Name;
                // A missing or unparseable colour string shows the row in white.
                row.color = matches[i].ColorHex != null && ColorUtility.TryParseHtmlString(matches[i].ColorHex, out Color color)
                    ? color
                    : Color.white;
            }
            if (!_panel.activeSelf) _panel.SetActive(true);
        }

        // The text after the "@" of the input's last word, or null when that word is no mention.
        private static string CurrentMentionFragment()
        {
            if (Chat.instance == null || Chat.instance.m_input == null) return null;
            string text = Chat.instance.m_input.text;
            if (string.IsNullOrEmpty(text)) return null;

            // The word starts after the last space, tab or newline, and with none LastIndexOfAny
            // gives -1, so start is 0. For "hi @Mo" start is 3 and "Mo" is returned; "hi @"
            // returns an empty fragment; "hi " puts start at the end and returns null.
            int start = text.LastIndexOfAny(new[] { ' ', '\t', '\n' }) + 1;
            if (start >= text.Length || text[start] != '@') return null;
            return text.Substring(start + 1);
        }

        private static Font LoadFont()
        {
            // Tried in order; GetBuiltinResource throws for a name the running Unity lacks, so the
            // next one is tried, and null comes back when neither loads.
            foreach (string name in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
            {
                try
                {
                    Font font = Resources.GetBuiltinResource<Font>(name);
                    if (font != null) return font;
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
