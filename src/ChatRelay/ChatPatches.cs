using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DordeBex.ChatRelay
{
    // Harmony hooks on the in-game chat window:
    //   • Discord-relayed lines (text or sender name carrying the "[Discord]"
    //     prefix) are recolored in the chat buffer.
    //   • Media URLs are stripped from the rendered line, a loading caption is
    //     added, and each URL is queued as an embed.
    //   • The embed overlay is pruned every frame and torn down with the chat.
    //   • The mention hint is created when the chat wakes up.
    //   • A client's own Say / Whisper lines are forwarded to the server peer.
    [HarmonyPatch]
    public static class ChatPatches
    {
        /// <summary>
        /// Wraps whole lines; a relayed author whose color equals this value is treated as the bot
        /// identity and gets no separate speaker color.
        /// </summary>
        private const string DiscordBrandColorHex = "#7289DA";
        private const string MediaLoadingColorHex = "#888888";
        private const string DiscordPrefixToken = "[Discord]";
        /// <summary>
        /// Used only by the recolor search, which is case-insensitive anyway; its length (9) fixes
        /// where the speaker scan starts.
        /// </summary>
        private const string DiscordPrefixTokenUpper = "[DISCORD]";
        private const string DiscordSenderNamePrefix = "[Discord]";
        /// <summary>
        /// Sender names arrive as "[Discord]NAME|#HEX"; only the first '|' is taken as the split,
        /// so a '|' inside NAME moves the color start.
        /// </summary>
        private const char DiscordSenderNameDelimiter = '|';

        // Recolor a Discord-relayed chat line. Existing <color> tags are
        // stripped first. When the author color is the brand color, or the
        // line has no "[Discord]" prefix followed by "SPEAKER: ", the whole
        // line is wrapped in the brand color. Otherwise the line stays in the
        // brand color and only the speaker name after the prefix takes the
        // author color.
        private static string RecolorDiscordChatLine(string entry, string authorColorHex)
        {
            // Strip any existing <color> wrappers first.
            entry = System.Text.RegularExpressions.Regex.Replace(entry, @"<color=[^>]*>", "");
            // Both tag kinds are removed before re-wrapping so nested colors can't leave the brand
            // color unbalanced or overridden.
            entry = entry.Replace("</color>", "");

            // Case-insensitive, so "#7289da" from a lowercase source also counts as the bot
            // identity.
            bool isDiscordBotIdentity = string.Equals(
                authorColorHex, DiscordBrandColorHex, StringComparison.OrdinalIgnoreCase);

            if (isDiscordBotIdentity)
            {
                // Everything #7289DA, including the author slot.
                return $"<color={DiscordBrandColorHex}>{entry}</color>";
            }

            int prefixIdx = entry.IndexOf(DiscordPrefixTokenUpper, StringComparison.OrdinalIgnoreCase);
            if (prefixIdx < 0) return $"<color={DiscordBrandColorHex}>{entry}</color>";

            // Skips spaces and colons after the prefix, e.g. "[Discord]: Ann: hi" puts the cursor
            // on "A".
            int cursor = prefixIdx + DiscordPrefixTokenUpper.Length;
            while (cursor < entry.Length && (entry[cursor] == ' ' || entry[cursor] == ':')) cursor++;

            int sepIdx = entry.IndexOf(": ", cursor, StringComparison.Ordinal);
            // An empty speaker name (": " right at the cursor) or no separator at all falls back
            // to a single brand-color wrap.
            if (sepIdx <= cursor)
                return $"<color={DiscordBrandColorHex}>{entry}</color>";

            string literalPrefixPart = entry.Substring(0, cursor);
            string speakerName       = entry.Substring(cursor, sepIdx - cursor);
            // Keeps the ": " separator so the rest reads "Ann: hi" with only "Ann" in the author
            // color.
            string messageRest       = entry.Substring(sepIdx);

            return $"<color={DiscordBrandColorHex}>{literalPrefixPart}<color={authorColorHex}>{speakerName}</color>{messageRest}</color>";
        }

        // Pulls the author-color hex out of an encoded `[Discord]NAME|#HEX`
        // sender name. Falls back to the generic brand color when the value is
        // missing, the prefix marker is absent, or the suffix after the
        // delimiter is empty. Returns hex with the leading "#" included.
        private static string ReadDiscordAuthorColorOrDefault(UserInfo sender)
        {
            string name = sender?.Name;
            if (string.IsNullOrEmpty(name)) return DiscordBrandColorHex;
            if (!name.StartsWith(DiscordSenderNamePrefix, StringComparison.Ordinal)) return DiscordBrandColorHex;

            int delimiterIdx = name.IndexOf(DiscordSenderNameDelimiter);
            // A trailing '|' with nothing after it counts as absent.
            if (delimiterIdx < 0 || delimiterIdx >= name.Length - 1) return DiscordBrandColorHex;

            string authorColor = name.Substring(delimiterIdx + 1).Trim();
            if (authorColor.Length == 0) return DiscordBrandColorHex;
            // Bare hex like "FF0000" becomes "#FF0000"; the value is not otherwise validated.
            if (!authorColor.StartsWith("#")) return "#" + authorColor;
            return authorColor;
        }

        /// <summary>
        /// Runs after Valheim has appended the received text to the chat
        /// buffer. We:
        ///   1. Strip media URLs from the last buffer line.
        ///   2. Recolor the line when it is Discord-relayed.
        ///   3. Append an italic gray "Loading…" caption when media was found.
        ///   4. Queue an embed request for every detected media URL.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
        [HarmonyPostfix]
        private static void Chat_OnNewChatMessage_Postfix(
            GameObject go, long senderID, Vector3 pos,
            Talker.Type type, UserInfo sender, string text)
        {
            List<ChatMediaDetector.DetectedMedia> media = null;
            // Detection failure leaves media null, which hasMedia treats the same as no media.
            try { media = ChatMediaDetector.ExtractImageUrls(text); } catch { /* never crash the host */ }

            bool hasMedia = media != null && media.Count > 0;

            // A line is Discord-relayed when either the text or the sender
            // name carries the "[Discord]" prefix.
            bool hasDiscordPrefix =
                (text != null
                 && text.IndexOf(DiscordPrefixToken, StringComparison.OrdinalIgnoreCase) >= 0)
                || (sender != null
                    && !string.IsNullOrEmpty(sender.Name)
                    && sender.Name.StartsWith(DiscordSenderNamePrefix, StringComparison.OrdinalIgnoreCase));

            // Author color is encoded in sender.Name as "[Discord]<SpeakerName>|<#HEX>".
            string authorColorHex = hasDiscordPrefix
                ? ReadDiscordAuthorColorOrDefault(sender)
                : null;

            if (hasDiscordPrefix || hasMedia)
            {
                // OnNewChatMessage has ALREADY appended `text` to m_chatBuffer
                // before this postfix runs. Mutate the last element in place
                // and re-render the chat.
                try
                {
                    // Only the last buffer entry is touched; this relies on the appended line
                    // still being last when the postfix runs.
                    if (Chat.instance != null)
                    {
                        var buffer = Chat.instance.m_chatBuffer;
                        if (buffer != null && buffer.Count > 0)
                        {
                            int lastIdx = buffer.Count - 1;
                            var line = buffer[lastIdx];
                            // The author colour rides in the sender name; the line keeps only the
                            // "[Discord]" prefix so the speaker after it is found.
                            string senderName = sender?.Name;
                            if (senderName != null && senderName.Length > DiscordSenderNamePrefix.Length
                                && senderName.StartsWith(DiscordSenderNamePrefix, StringComparison.Ordinal))
                                line = line.Replace(senderName, DiscordSenderNamePrefix);
                            if (hasMedia)
                            {
                                line = ChatMediaDetector.StripMediaUrls(line);
                            }
                            // Rechecked after stripping: a prefix that was only on the sender
                            // name, or inside a stripped URL, leaves the line uncolored.
                            if (hasDiscordPrefix && line.IndexOf(DiscordPrefixToken, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                line = RecolorDiscordChatLine(line, authorColorHex);
                            }
                            buffer[lastIdx] = line;

                            Chat.instance.UpdateChat();
                        }
                    }
                }
                catch { /* chat mutation is cosmetic; don't crash the postfix */ }
            }

            if (hasMedia)
            {
                // Drop a small "loading…" caption so the chat log shows
                // something right away; the GIF wording is used when any
                // detected medium is an animated GIF.
                try
                {
                    // The caption is appended as a separate buffer line after the recolored
                    // message, so it must run after the edit above.
                    if (Chat.instance != null)
                    {
                        bool anyGif = false;
                        foreach (var m in media)
                        {
                            if (m.Type == ChatMediaDetector.MediaType.AnimatedGif) { anyGif = true; break; }
                        }
                        string label = anyGif ? "Loading GIF…" : "Loading image…";
                        string loadHint = $"<color={MediaLoadingColorHex}><i>{label}</i></color>";
                        Chat.instance.m_chatBuffer?.Add(loadHint);
                        Chat.instance.UpdateChat();
                    }
                }
                catch { /* cosmetic */ }

                // Queue an embed request per URL, tagged with its media type.
                foreach (var medium in media)
                {
                    // Runs outside the try blocks, so embeds are queued even when the chat caption
                    // could not be written.
                    ChatMediaEmbedManager.QueueEmbed(medium.Url, medium.Type);
                }
            }
        }

        // Runs every frame: drops tracked embeds that are no longer alive.
        [HarmonyPatch(typeof(Chat), "Update")]
        [HarmonyPostfix]
        private static void Chat_Update_Postfix()
        {
            // Not wrapped in try; an exception here would propagate out of the per-frame postfix.
            ChatMediaEmbedManager.PruneDestroyed();
        }

        // Tears down any leftover embeds and the overlay when the chat is
        // destroyed, so nothing leaks across world loads.
        [HarmonyPatch(typeof(Chat), "OnDestroy")]
        [HarmonyPostfix]
        private static void Chat_OnDestroy_Postfix()
        {
            try
            {
                // Embeds are cleared before the overlay is reset.
                ChatMediaEmbedManager.ClearAll();
                ChatMediaEmbedManager.ResetOverlay();
            }
            catch { /* cleanup — never crash the destroy path */ }
        }

        // Creates the mention hint when the chat wakes up. Cosmetic: failures
        // are logged and never propagate.
        [HarmonyPatch(typeof(Chat), "Awake")]
        [HarmonyPostfix]
        private static void Chat_Awake_Postfix()
        {
            try { ChatMentionHint.EnsureCreated(); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DordeBex] ChatMentionHint create failed: {ex.Message}");
            }
        }

        // Client-side: forwards the local player's Say and Whisper lines to
        // the server peer as (author, text, type) over the
        // "RallaLia_ChatRelay" routed RPC.
        [HarmonyPatch(typeof(Chat), "SendText")]
        [HarmonyPostfix]
        private static void Chat_SendText_Postfix(Talker.Type type, string text)
        {
            // The server itself sends nothing; also bail when ZNet or the
            // routed RPC layer isn't initialised yet.
            try
            {
                // Shouts and other talker types are never forwarded.
                if (type != Talker.Type.Normal && type != Talker.Type.Whisper) return;
                if (string.IsNullOrEmpty(text)) return;

                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null) return;
                if (ZNet.instance == null) return;
                // A listen-server host is also the server, so its own lines are not forwarded.
                if (ZNet.instance.IsServer()) return;  // server peer IS the relay receiver
                if (ZRoutedRpc.instance == null) return;

                long serverPeer = ZRoutedRpc.instance.GetServerPeerID();
                // Zero means no server peer is known yet.
                if (serverPeer == 0) return;

                string authorName = localPlayer.GetPlayerName();
                if (string.IsNullOrEmpty(authorName)) authorName = "Unknown";

                // The receiver must read in the same order: string author, string text, int type.
                ZPackage package = new ZPackage();
                package.Write(authorName);
                package.Write(text);
                package.Write((int)type);

                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer, ChatRelayRpc.RpcName, package);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DordeBex] Chat.SendText postfix threw: {ex.Message}");
            }
        }
    }
}
