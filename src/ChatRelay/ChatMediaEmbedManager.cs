/*
 * Shows chat media embeds in a scrollable panel pinned to the top-right of the HUD, keeping at
 * most three of them at once. QueueEmbed builds the panel on first use through EnsureOverlay and
 * BuildOverlay, evicts the oldest embeds, adds a new child under the content rect, loads it and
 * scrolls to the newest. All methods share the static panel references and the embed list, which
 * is kept in arrival order with the oldest at index 0. ResetOverlay drops the panel so the next
 * QueueEmbed builds a fresh one, and PruneDestroyed removes entries whose objects were destroyed
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DordeBex.ChatRelay
{
    public static class ChatMediaEmbedManager
    {
        private static GameObject _overlayRoot;
        private static RectTransform _overlayRect;
        private static ScrollRect _scrollRect;
        private static RectTransform _contentRect;
        private static readonly List<ChatMediaEmbed> _activeEmbeds = new List<ChatMediaEmbed>();
        private const int MaxVisibleEmbeds = 3;
        private const float EmbedPadding = 8f;
        private const float ContainerWidth = 713.06f;
        private const float ContainerHeight = 783.27f;
        private const float ContainerPosX = -80f;
        private const float ContainerPosY = -200f;

        public static void QueueEmbed(string url, ChatMediaDetector.MediaType mediaType)
        {
            if (string.IsNullOrEmpty(url)) return;
            EnsureOverlay();
            // EnsureOverlay leaves this null when neither a Hud nor a Chat instance exists, so the
            // embed is dropped.
            if (_contentRect == null) return;

            // Evicts from the front until there is room, so the count is at most three after the
            // add below; with three active, index 0 is removed and the new embed makes three
            // again.
            while (_activeEmbeds.Count >= MaxVisibleEmbeds)
            {
                var oldest = _activeEmbeds[0];
                _activeEmbeds.RemoveAt(0);
                if (oldest != null) oldest.Cleanup();
            }

            var embedGo = new GameObject("ChatMediaEmbed");
            embedGo.transform.SetParent(_contentRect, false);
            var le = embedGo.AddComponent<LayoutElement>();
            // 713.06 minus 2 × 8 gives a preferred width of 697.06.
            le.preferredWidth = ContainerWidth - (EmbedPadding * 2f);
            le.preferredHeight = 200f;
            le.flexibleWidth = 0f;

            ChatMediaEmbed embed = embedGo.AddComponent<ChatMediaEmbed>();
            embed.Load(url, mediaType);
            // Appending keeps the newest embed at the end, which eviction and the bottom-aligned
            // layout both rely on.
            _activeEmbeds.Add(embed);
            ScrollToBottom();
        }

        /// <summary>
        /// Cleans up the embeds but leaves the panel itself in place for reuse.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var embed in _activeEmbeds)
            {
                if (embed != null) embed.Cleanup();
            }
            _activeEmbeds.Clear();
        }

        public static void PruneDestroyed()
        {
            int before = _activeEmbeds.Count;
            // Unity's overloaded equality reports destroyed components as null, so this catches
            // embeds destroyed outside this class.
            _activeEmbeds.RemoveAll(e => e == null);
            if (_activeEmbeds.Count != before) RebuildLayout();
        }

        public static void ResetOverlay()
        {
            // Cleanup is not called here; destroying the root also destroys the embed objects
            // parented beneath it.
            _activeEmbeds.Clear();
            if (_overlayRoot != null) UnityEngine.Object.Destroy(_overlayRoot);
            _overlayRoot = null;
            _overlayRect = null;
            _scrollRect = null;
            _contentRect = null;
        }

        private static void EnsureOverlay()
        {
            // If the root was destroyed outside this class, the cached child references are stale,
            // so they are cleared to force a rebuild.
            if (_overlayRoot == null) { _overlayRect = null; _scrollRect = null; _contentRect = null; }
            if (_overlayRect != null) return;

            Transform parent = null;
            // Prefers the HUD; otherwise the panel is attached to the topmost ancestor of the chat
            // window.
            if (Hud.instance != null)
                parent = Hud.instance.transform;
            else if (Chat.instance != null)
            {
                var t = Chat.instance.transform;
                while (t.parent != null) t = t.parent;
                parent = t;
            }
            if (parent == null) return;

            BuildOverlay(parent);
        }

        private static void BuildOverlay(Transform parent)
        {
            _overlayRoot = new GameObject("VA_ChatMediaOverlay");
            _overlayRoot.transform.SetParent(parent, false);
            _overlayRect = _overlayRoot.AddComponent<RectTransform>();
            // With anchors and pivot at the top-right, the position (-80, -200) puts the panel's
            // top-right corner 80 units left of and 200 units below the parent's top-right corner.
            _overlayRect.anchorMin = new Vector2(1f, 1f);
            _overlayRect.anchorMax = new Vector2(1f, 1f);
            _overlayRect.pivot = new Vector2(1f, 1f);
            _overlayRect.sizeDelta = new Vector2(ContainerWidth, ContainerHeight);
            _overlayRect.anchoredPosition = new Vector2(ContainerPosX, ContainerPosY);

            var scrollGo = new GameObject("Scroll");
            scrollGo.transform.SetParent(_overlayRoot.transform, false);
            var scrollRT = scrollGo.AddComponent<RectTransform>();
            scrollRT.anchorMin = Vector2.zero;
            scrollRT.anchorMax = Vector2.one;
            scrollRT.sizeDelta = Vector2.zero;
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;
            // Clips embeds to the scroll area so scrolled-out content is hidden.
            scrollGo.AddComponent<RectMask2D>();

            _scrollRect = scrollGo.AddComponent<ScrollRect>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.scrollSensitivity = 30f;

            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(scrollGo.transform, false);
            _contentRect = contentGo.AddComponent<RectTransform>();
            // Stretched across the width and pinned to the top; the height comes from the
            // ContentSizeFitter below, so it grows as embeds are added.
            _contentRect.anchorMin = new Vector2(0f, 1f);
            _contentRect.anchorMax = new Vector2(1f, 1f);
            _contentRect.pivot = new Vector2(0f, 1f);
            _contentRect.sizeDelta = new Vector2(0f, 0f);

            var vlg = contentGo.AddComponent<VerticalLayoutGroup>();
            // Lower-left alignment with 8 units of bottom padding keeps embeds stacked toward the
            // bottom edge.
            vlg.childAlignment = TextAnchor.LowerLeft;
            vlg.spacing = EmbedPadding;
            vlg.padding = new RectOffset(0, 0, 0, 8);
            vlg.childForceExpandWidth = false;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = false;
            vlg.childControlHeight = false;

            var csf = contentGo.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scrollRect.content = _contentRect;
            _scrollRect.viewport = scrollRT;
        }

        private static void ScrollToBottom()
        {
            if (_scrollRect != null)
            {
                // Refreshes the layout first so the content height includes the new embed; a
                // normalized position of 0 is the bottom.
                Canvas.ForceUpdateCanvases();
                _scrollRect.verticalNormalizedPosition = 0f;
            }
        }

        private static void RebuildLayout()
        {
            if (_contentRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_contentRect);
        }
    }
}
