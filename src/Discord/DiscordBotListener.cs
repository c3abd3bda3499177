using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using DordeBex.ClientLogRelay;
using DordeBex.ClientLogRelay.Interactions;
using DordeBex.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordeBex.Discord
{
    public static class DiscordBotListener
    {
        private const string DiscordApiBase = "https://discord.com/api/v10";

        private static readonly HashSet<string> _processedReactionPairs = new HashSet<string>(StringComparer.Ordinal);

        private const int MaxChatChunkLength = 400;

        internal const char DiscordUserInfoNameDelimiter = '|';
        internal const string DiscordUserInfoNamePrefix = "[Discord]";

        private static MonoBehaviour _host;
        private static Coroutine _pollCoroutine;
        private static string _lastMessageId;
        private static bool _running;
        private static string _selfBotUserId;
        private static bool _selfIdResolved;
        private static readonly HashSet<string> _seededMessageIds = new HashSet<string>(StringComparer.Ordinal);
        private static string _webhookId;

        /// <summary>Whether the production bot listener is currently polling.</summary>
        internal static bool Running => _running;

        public static void Start()
        {
            if (_running) return;
            if (!DiscordIntegrationCore.IsActive()) return;
            if (DiscordIntegrationConfig.EnableBotListener?.Value != true) return;

            var token = BotTokenFile.Token;
            var channelId = DiscordIntegrationConfig.ChatChannelId?.Value;
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(channelId))
            {
                Debug.LogWarning("[Discord] Bot listener enabled but BotToken or ChatChannelId is empty");
                return;
            }

            // Extract webhook ID from the chat webhook URL to filter out own messages
            _webhookId = ExtractWebhookId(DiscordIntegrationConfig.ChatWebhookUrl?.Value);

            EnsureHost();
            if (_host == null) return;

            _running = true;
            // The self ID is cleared before the resolve coroutine starts so a stale ID from an
            // earlier run is never used.
            _selfIdResolved = false;
            _selfBotUserId = null;

            // Resolve the bot's own user ID so we can skip its own messages (belt & suspenders with webhook_id filter)
            _host.StartCoroutine(ResolveSelfUserId(token));

            // Pre-fill the role cache so mentioned roles resolve to names and
            // paint their Discord colour without a request at message time.
            DiscordMentionResolver.FetchRoles();

            // Only the poll coroutine is kept for Stop; ResolveSelfUserId is not stopped and may
            // still set the self ID after Stop.
            _pollCoroutine = _host.StartCoroutine(PollLoop(token, channelId));
            Debug.Log($"[Discord] Bot listener started - polling channel {channelId}");
        }

        public static void Stop()
        {
            // Clearing the flag also ends a poll loop that is suspended mid-request, since the
            // loop checks it after every wait.
            _running = false;
            if (_pollCoroutine != null && _host != null)
            {
                _host.StopCoroutine(_pollCoroutine);
                _pollCoroutine = null;
            }
            _lastMessageId = null;
            _selfIdResolved = false;
            _selfBotUserId = null;
            // Clearing these sets means a restart seeds and dispatches pending log requests again.
            _processedReactionPairs.Clear();
            _seededMessageIds.Clear();
            DiscordMentionResolver.ClearCache();
            DiscordRoleColorResolver.ClearCache();
            Debug.Log("[Discord] Bot listener stopped");
        }

        /// <summary>
        /// Fetch the bot's own Discord user ID via GET /users/@me so we can
        /// reliably skip our own messages even if webhook_id filtering fails.
        /// </summary>
        private static IEnumerator ResolveSelfUserId(string token)
        {
            const string url = DiscordApiBase + "/users/@me";
            using var request = UnityWebRequest.Get(url);
            request.SetRequestHeader("Authorization", "Bot " + token);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.responseCode == (long)System.Net.HttpStatusCode.OK)
            {
                try
                {
                    var json = request.downloadHandler.text;
                    var obj = JObject.Parse(json);
                    _selfBotUserId = obj["id"]?.ToString();
                    _selfIdResolved = true;
                    LogVerbose("Bot user ID resolved: " + _selfBotUserId);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Discord] Failed to parse bot user info: " + ex.Message);
                    // Polling does not wait on this flag, so own messages are still filtered by
                    // webhook_id and the bot flag either way.
                    _selfIdResolved = true; // Allow polling to continue
                }
            }
            else
            {
                Debug.LogWarning($"[Discord] Failed to resolve bot user ID ({request.responseCode}): {request.error}");
                _selfIdResolved = true; // Allow polling to continue - webhook_id filter still works
            }
        }

        // ------------------------------------------------------------------
        // Polling
        // ------------------------------------------------------------------

        private static IEnumerator PollLoop(string token, string channelId)
        {
            // Seed the last message id from the latest message so we don't relay history
            yield return SeedLastMessageId(token, channelId);

            // A missing setting falls back to 3 seconds; any value is kept between 1 and 30
            // seconds.
            var interval = Mathf.Clamp(DiscordIntegrationConfig.BotPollIntervalSeconds?.Value ?? 3f, 1f, 30f);

            while (_running)
            {
                // The wait comes before the first fetch, so the seed request and the first poll
                // are at least one interval apart.
                yield return new WaitForSecondsRealtime(interval);
                if (!_running) break;
                // While the integration is inactive the loop keeps waiting instead of exiting, so
                // it resumes by itself once active again.
                if (!DiscordIntegrationCore.IsActive()) continue; // Skip while the integration is inactive

                yield return FetchNewMessages(token, channelId);
                yield return PollLogRequestReactions(token, channelId);
            }
        }

        /// <summary>
        /// Poll reactions on every pending log-request message we posted.
        /// When a non-bot user has reacted with the configured emoji (default 📥),
        /// dispatch the request once per message and user.
        /// </summary>
        private static IEnumerator PollLogRequestReactions(string token, string channelId)
        {
            if (!ClientLogRelay.ClientLogRelay.HasLogRequestHandler) yield break;

            var snapshot = LogRequestRegistry.Snapshot();
            if (snapshot == null || snapshot.Length == 0) yield break;

            string emojiLiteral = DiscordIntegrationConfig.LogRequestReactionEmoji?.Value;
            // An empty or missing setting falls back to the inbox-tray emoji, which is also the
            // literal passed on to the dispatcher.
            if (string.IsNullOrEmpty(emojiLiteral)) emojiLiteral = "📥";

            string emojiEncoded;
            try { emojiEncoded = UnityWebRequest.EscapeURL(emojiLiteral); }
            catch { emojiEncoded = emojiLiteral; }

            // Seed each new interaction once with the bot's own reaction so players
            // can react with one tap. Seeding happens only for brand-new messages.
            for (int s = 0; s < snapshot.Length; s++)
            {
                var ctx = snapshot[s];
                if (ctx == null || string.IsNullOrEmpty(ctx.MessageId)) continue;
                // A message is marked seeded even when the PUT failed, so seeding is tried at most
                // once per message while the listener runs.
                if (_seededMessageIds.Contains(ctx.MessageId)) continue;

                // A context posted to another channel (e.g. the client-log webhook) carries its own
                // channel id; the chat channel is only the fallback.
                yield return SeedReaction(token, string.IsNullOrEmpty(ctx.ChannelId) ? channelId : ctx.ChannelId, ctx.MessageId, emojiEncoded);
                _seededMessageIds.Add(ctx.MessageId);
            }

            // Each pending message costs one GET per poll interval; only the first
            // MaxReactionUsersPerRequest (100) reactors are read.
            for (int s = 0; s < snapshot.Length; s++)
            {
                var ctx = snapshot[s];
                if (ctx == null || string.IsNullOrEmpty(ctx.MessageId)) continue;

                string ctxChannelId = string.IsNullOrEmpty(ctx.ChannelId) ? channelId : ctx.ChannelId;
                string url = DiscordApiBase + "/channels/" + ctxChannelId + "/messages/" + ctx.MessageId +
                             "/reactions/" + emojiEncoded + "?limit=" + DiscordReactionAllowlist.MaxReactionUsersPerRequest;

                using var req = UnityWebRequest.Get(url);
                req.SetRequestHeader("Authorization", "Bot " + token);
                req.timeout = 10;
                yield return req.SendWebRequest();

                // 404 = message/emoji gone (someone deleted it, channel reset, etc.) - skip silently.
                if (req.responseCode == 404) continue;
                if (req.responseCode != 200)
                {
                    LogVerbose($"Reaction poll {ctx.MessageId}: HTTP {req.responseCode}");
                    continue;
                }

                string text = req.downloadHandler?.text;
                if (string.IsNullOrEmpty(text)) continue;

                JArray users = null;
                try { users = JArray.Parse(text); }
                catch (Exception ex)
                {
                    LogVerbose("Reaction poll parse failed: " + ex.Message);
                    continue;
                }

                if (users == null || users.Count == 0) continue;

                for (int u = 0; u < users.Count; u++)
                {
                    var user = users[u] as JObject;
                    string reactorId = user?.Value<string>("id");
                    if (string.IsNullOrEmpty(reactorId)) continue;

                    // Ignore the bot's own initial seed reaction and other bots - only real users count.
                    if (!string.IsNullOrEmpty(_selfBotUserId) && reactorId == _selfBotUserId) continue;
                    if (user.Value<bool?>("bot") == true) continue;

                    // Per-user idempotency: each message/user pair is dispatched only once.
                    string key = ctx.MessageId + "|" + reactorId;
                    // HashSet.Add returns false for a pair seen before, so a user who keeps or
                    // re-adds the reaction is dispatched only once until Stop clears the set.
                    if (!_processedReactionPairs.Add(key)) continue;

                    if (!ClientLogRelay.ClientLogRelay.TryDispatchLogRequest(ctx.MessageId, reactorId, emojiLiteral))
                        LogVerbose("Reaction from " + reactorId + " on " + ctx.MessageId + " not dispatched");
                }
            }
        }

        /// <summary>
        /// Put the configured emoji down on the message so players see a single
        /// obvious "tap this" target when they scroll to it. Fire-and-forget on
        /// the HTTP side - if it fails we still poll for reactions afterwards,
        /// and users can always add their own reaction regardless.
        /// </summary>
        private static IEnumerator SeedReaction(string token, string channelId, string messageId, string emojiEncoded)
        {
            string url = DiscordApiBase + "/channels/" + channelId + "/messages/" + messageId +
                         "/reactions/" + emojiEncoded + "/@me";

            // UnityWebRequest.Put with an empty body sends the request with zero length, as
            // Discord expects for adding a reaction.
            using var req = UnityWebRequest.Put(url, Array.Empty<byte>());
            req.method = "PUT";
            req.SetRequestHeader("Authorization", "Bot " + token);
            req.SetRequestHeader("Content-Length", "0");
            req.timeout = 10;
            yield return req.SendWebRequest();

            // 204 = reaction added. 403 = no ADD_REACTIONS in this channel - logged
            // at verbose only, users can still add their own reaction.
            if (req.responseCode == 204)
                LogVerbose("Seeded reaction on message " + messageId);
            else if (req.responseCode == 403)
                LogVerbose("Cannot seed reaction on " + messageId + ": missing ADD_REACTIONS permission in this channel (users can still add their own reaction)");
            else
                LogVerbose($"Seed reaction PUT {messageId} -> HTTP {req.responseCode}: " + (req.downloadHandler?.text ?? req.error));
        }

        private static IEnumerator SeedLastMessageId(string token, string channelId)
        {
            string url = DiscordApiBase + "/channels/" + channelId + "/messages?limit=1";
            using var request = UnityWebRequest.Get(url);
            request.SetRequestHeader("Authorization", "Bot " + token);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.responseCode == (long)System.Net.HttpStatusCode.OK)
            {
                try
                {
                    var json = request.downloadHandler?.text;
                    if (string.IsNullOrEmpty(json)) yield break;
                    var arr = JArray.Parse(json);
                    if (arr != null && arr.Count > 0)
                    {
                        // When the channel is empty no id is seeded, and the first poll then
                        // relays the channel's latest message.
                        _lastMessageId = (arr[0] as JObject)?.Value<string>("id");
                        LogVerbose("Seeded last message ID: " + _lastMessageId);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Discord] Failed to seed message ID: {ex.Message}\n{ex.StackTrace}");
                }
            }
            else
            {
                Debug.LogWarning($"[Discord] Failed to seed messages ({request.responseCode}): " + (request.downloadHandler?.text ?? request.error));
            }
        }

        /// <summary>
        /// Split the chat message after <see cref="DiscordEmojiConverter.ConvertEmoji"/>.
        /// When the combined line exceeds <paramref name="maxLen"/>, prefer to break
        /// at the last newline, then the last space, within the limit.
        /// </summary>
        private static List<string> SplitChatMessage(string message, int maxLen)
        {
            // A floor of 50 keeps chunks usable when a long author name eats most of the
            // 400-character line budget; the prefix plus chunk may then exceed 400.
            if (maxLen < 50) maxLen = 50;
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(message))
            {
                chunks.Add(string.Empty);
                return chunks;
            }

            if (message.Length <= maxLen)
            {
                chunks.Add(message);
                return chunks;
            }

            int start = 0;
            while (start < message.Length)
            {
                if (message.Length - start <= maxLen)
                {
                    chunks.Add(message.Substring(start));
                    break;
                }

                int windowEnd = start + maxLen;
                int breakAt = -1;

                // The search covers exactly the window [start, windowEnd); a break only counts
                // when it lies past start, so each chunk is non-empty and the loop always
                // advances. Example: maxLen 380 with a space at start+200 gives a 201-character
                // chunk ending in that space.
                int lastNewline = message.LastIndexOf('\n', windowEnd - 1, maxLen);
                if (lastNewline > start)
                    breakAt = lastNewline + 1;

                if (breakAt < 0)
                {
                    int lastSpace = message.LastIndexOf(' ', windowEnd - 1, maxLen);
                    if (lastSpace > start)
                        breakAt = lastSpace + 1;
                }

                // With no usable newline or space inside the window the text is cut hard at maxLen
                // characters, which can split a word or a URL.
                if (breakAt <= start)
                    breakAt = windowEnd;

                chunks.Add(message.Substring(start, breakAt - start));
                start = breakAt;
            }

            return chunks;
        }

        private static IEnumerator FetchNewMessages(string token, string channelId)
        {
            // Use ?after=<last id> to get only new messages
            string url;
            if (!string.IsNullOrEmpty(_lastMessageId))
                url = DiscordApiBase + "/channels/" + channelId + "/messages?after=" + _lastMessageId + "&limit=10";
            else
                url = DiscordApiBase + "/channels/" + channelId + "/messages?limit=1";

            using var request = UnityWebRequest.Get(url);
            request.SetRequestHeader("Authorization", "Bot " + token);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.responseCode == (long)System.Net.HttpStatusCode.OK)
            {
                // Parse everything synchronously and buffer the relays. Nothing inside
                // the try block may yield; relaying happens afterwards.
                var pending = new List<PendingRelay>();
                string newestMessageId = null;
                bool parseFailed = false;

                try
                {
                    var json = request.downloadHandler?.text;
                    if (string.IsNullOrEmpty(json))
                    {
                        LogVerbose("Bot poll returned empty response body");
                        parseFailed = true;
                    }
                    else
                    {
                        var arr = JArray.Parse(json);
                        if (arr != null && arr.Count > 0)
                        {
                            // Process oldest first (Discord returns newest-first)
                            for (int i = arr.Count - 1; i >= 0; i--)
                                TryQueueRelay(arr[i] as JObject, pending);

                            // Discord returns newest first, so element 0 holds the id the next
                            // poll should continue after.
                            var newest = arr[0] as JObject;
                            newestMessageId = newest?.Value<string>("id");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Discord] Failed to parse messages: {ex.Message}\n{ex.StackTrace}");
                    parseFailed = true;
                }

                // On a parse failure nothing is relayed and the last id stays put, so the same
                // batch is fetched again next poll.
                if (!parseFailed)
                {
                    foreach (var entry in pending)
                    {
                        // Resolve the author's role colours so the chat line can be
                        // painted with the user's Discord name colour. Relaying is
                        // never dropped if the fetch fails - it just stays uncoloured.
                        yield return DiscordRoleColorResolver.EnsureUserFetched(entry.AuthorId);

                        DiscordRoleColorResolver.TryGetUserColorHex(entry.AuthorId, out string nameColor);
                        RelayToGameChat(entry.AuthorName, entry.Content, nameColor);
                    }

                    // Only advance once the batch was relayed.
                    if (!string.IsNullOrEmpty(newestMessageId))
                        _lastMessageId = newestMessageId;
                }
            }
            else if (request.responseCode == (long)System.Net.HttpStatusCode.TooManyRequests)
            {
                LogVerbose("Bot listener rate limited, backing off");
                // The 5-second wait is added on top of the regular poll interval; the retry-after
                // value Discord sends is not read.
                yield return new WaitForSecondsRealtime(5f);
            }
            else if (request.responseCode > 0)
            {
                Debug.LogWarning($"[Discord] Bot poll failed ({request.responseCode}): " + (request.downloadHandler?.text ?? request.error));
            }
        }

        private struct PendingRelay
        {
            public string AuthorId;
            public string AuthorName;
            public string Content;
        }

        /// <summary>
        /// Appends the image URLs of message embeds to the content, unless the
        /// content already holds a resolvable GIF share URL.
        /// </summary>
        private static string AppendEmbeddedMediaUrls(string content, JArray embeds)
        {
            if (embeds == null || embeds.Count == 0) return content;
            // A tenor, giphy or klipy share link in the text already stands for the GIF, so the
            // embed image URLs are not added twice.
            if (ContentHasResolvableShareUrl(content)) return content;

            foreach (JToken token in embeds)
            {
                var embed = token as JObject;
                if (embed == null) continue;

                string url = ExtractPlayableImageUrl(embed);
                if (string.IsNullOrEmpty(url) || !LooksLikeImageUrl(url)) continue;

                content = string.IsNullOrEmpty(content) ? url : content + " " + url;
            }
            return content;
        }

        private static bool ContentHasResolvableShareUrl(string content)
        {
            if (string.IsNullOrEmpty(content)) return false;
            return content.IndexOf("tenor.com/view/", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("giphy.com/gifs/", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("klipy.com/gifs/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Discord GIF embed body is <c>embeds[].image.url</c>; <c>thumbnail.url</c> is a
        /// poster fallback. The <c>proxy_url</c> is preferred when present.</summary>
        private static string ExtractPlayableImageUrl(JObject embed)
        {
            string url = ReadUrl(embed["image"] as JObject, preferProxy: true);
            if (!string.IsNullOrEmpty(url)) return url;
            // The thumbnail is read only when the embed has no image URL.
            return ReadUrl(embed["thumbnail"] as JObject, preferProxy: true);
        }

        private static string ReadUrl(JObject node, bool preferProxy)
        {
            if (node == null) return null;
            if (preferProxy)
            {
                string proxy = node.Value<string>("proxy_url");
                if (!string.IsNullOrEmpty(proxy)) return proxy;
            }
            return node.Value<string>("url");
        }

        private static bool LooksLikeImageUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            int q = url.IndexOf('?');
            // The query string is cut off first so signed proxy URLs such as "a.gif?ex=1" still
            // count as images.
            string path = q >= 0 ? url.Substring(0, q) : url;
            return path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
        }

        private static void TryQueueRelay(JObject msg, List<PendingRelay> pending)
        {
            if (msg == null) return;

            string content = msg.Value<string>("content");
            string authorWebhookId = msg.Value<string>("webhook_id");
            var author = msg["author"] as JObject;
            string authorId = author?.Value<string>("id");
            // author["bot"] is checked first because Value<bool> on a missing key would fail to
            // convert null to bool.
            bool isBot = author != null && author["bot"] != null && author.Value<bool>("bot");

            // Media-only posts (GIF, image, sticker) have no text - still queue them.
            var attachments = msg["attachments"] as JArray;
            bool hasAttachments = attachments != null && attachments.Count > 0;
            // A message with neither text nor attachments is dropped here, before embeds are read,
            // so an embed-only post with empty content is not relayed.
            if (string.IsNullOrEmpty(content) && !hasAttachments)
                return;

            // Skip our own bot's messages (self ID check first, then webhook check as fallback)
            if (!string.IsNullOrEmpty(_selfBotUserId) && authorId == _selfBotUserId)
                return;
            // Any webhook post is skipped, including webhooks other than the chat one whose id was
            // extracted at start.
            if (!string.IsNullOrEmpty(authorWebhookId))
                return;
            if (isBot)
                return;

            var authorName = author?.Value<string>("global_name");
            // global_name is the display name; the username is only a fallback and loses a short
            // numeric suffix.
            if (string.IsNullOrEmpty(authorName))
                authorName = StripDiscriminator(author?.Value<string>("username") ?? "Unknown");

            // Append attachment/media URLs to content so Discord gifs, images and
            // stickers are relayed.
            if (hasAttachments)
            {
                foreach (var attachment in attachments)
                {
                    var url = attachment?.Value<string>("url");
                    if (!string.IsNullOrEmpty(url))
                        content = string.IsNullOrEmpty(content) ? url : content + " " + url;
                }
            }
            content = AppendEmbeddedMediaUrls(content, msg["embeds"] as JArray);

            if (string.IsNullOrEmpty(content))
                return;

            // Convert standard emoji and custom Discord emojis into media URLs
            content = DiscordEmojiConverter.ConvertEmoji(content);

            pending.Add(new PendingRelay { AuthorId = authorId, AuthorName = authorName, Content = content });
        }

        /// <summary>
        /// Sends the Discord-&gt;game chat line to everybody as a normal chat message
        /// from the fake Discord user. The author's name colour, when known, is
        /// carried inside the <see cref="UserInfo.Name"/> string after the
        /// <c>[Discord]</c> prefix.
        /// </summary>
        private static void RelayToGameChat(string discordUsername, string message, string nameColorHex)
        {
            // Only the server relays, so each line reaches players once through the routed RPC.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;

            var userId = DiscordFakePlayerInjector.FakeUserId;
            // Without a colour only the plain prefix is sent.
            string name = string.IsNullOrEmpty(nameColorHex)
                ? DiscordUserInfoNamePrefix
                : DiscordUserInfoNamePrefix + DiscordUserInfoNameDelimiter + nameColorHex;
            var userInfo = new UserInfo { Name = name, UserId = userId };

            // Split before adding Discord's "name: " so the author prefix stays on
            // the first chunk and continuation lines start immediately after it.
            var prefix = discordUsername + ": ";
            // The budget is the chunk limit minus the "name: " prefix, so a 10-character name
            // leaves 388 characters per chunk before the floor in SplitChatMessage applies.
            var chunks = SplitChatMessage(message, MaxChatChunkLength - prefix.Length);
            foreach (var chunk in chunks)
            {
                var chatMessage = prefix + chunk;
                LogVerbose("Relaying to game chat: " + chatMessage);
                // One RPC is sent per chunk, all carrying the same user info and author prefix.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", new object[]
                {
                    new Vector3(0f, 1000f, 0f),
                    (int)Talker.Type.Normal,
                    userInfo,
                    chatMessage,
                    userId.ToString()
                });
            }
        }

        /// <summary>
        /// Returns the cached server Steam ID, resolving it once on first call.
        /// </summary>
        private static string _cachedServerSteamId;

        private static string GetServerSteamId()
        {
            // Only a successful lookup is cached; a null result is retried on every call.
            if (_cachedServerSteamId != null) return _cachedServerSteamId;

            // m_serverSteamID is not public, so it is read via reflection.
            try
            {
                var field = typeof(ZNet).GetField("m_serverSteamID", BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null)
                {
                    ulong val = (ulong)field.GetValue(null);
                    // A zero ID is treated as not yet assigned and falls through to the host
                    // socket.
                    if (val != 0)
                    {
                        _cachedServerSteamId = val.ToString();
                        LogVerbose("Resolved server Steam ID: " + _cachedServerSteamId);
                        return _cachedServerSteamId;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Discord] Failed to get server Steam ID via reflection: " + ex.Message);
            }

            // Fallback - use the host name of ZNet's host socket
            try
            {
                var field = typeof(ZNet).GetField("m_hostSocket", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null && ZNet.instance != null)
                {
                    var socket = field.GetValue(ZNet.instance) as ISocket;
                    if (socket != null)
                    {
                        var hostName = socket.GetHostName();
                        if (!string.IsNullOrEmpty(hostName))
                        {
                            _cachedServerSteamId = hostName;
                            LogVerbose("Resolved server Steam ID from host socket: " + _cachedServerSteamId);
                            return _cachedServerSteamId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Discord] Failed to get server host socket: " + ex.Message);
            }

            return null;
        }

        /// <summary>Strip Discord discriminator suffixes like #1234 or _1234.</summary>
        private static string StripDiscriminator(string username)
        {
            if (string.IsNullOrEmpty(username)) return username;
            var idx = username.LastIndexOf('#');
            // The suffix must be 1 to 4 digits after a separator that is not the first character,
            // so "#1234" or "a_b" are left unchanged.
            if (idx > 0 && idx < username.Length - 1)
            {
                var suffix = username.Substring(idx + 1);
                if (suffix.Length <= 4 && int.TryParse(suffix, out _))
                    return username.Substring(0, idx);
            }
            // The '_' check runs even when a '#' was found but its suffix did not qualify.
            idx = username.LastIndexOf('_');
            if (idx > 0 && idx < username.Length - 1)
            {
                var suffix = username.Substring(idx + 1);
                if (suffix.Length <= 4 && int.TryParse(suffix, out _))
                    return username.Substring(0, idx);
            }
            return username;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static string ExtractWebhookId(string webhookUrl)
        {
            if (string.IsNullOrEmpty(webhookUrl)) return null;
            try
            {
                var uri = new Uri(webhookUrl);
                var segments = uri.AbsolutePath.Split('/');
                // The last segment is never tested, so the id is always the segment directly after
                // "webhooks"; a malformed URL yields null.
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    if (segments[i] == "webhooks" && i + 1 < segments.Length)
                        return segments[i + 1];
                }
            }
            catch { }
            return null;
        }

        private static void EnsureHost()
        {
            if (_host != null) return;
            // An existing webhook host is reused when it carries any MonoBehaviour, so both parts
            // share one coroutine runner.
            var existing = GameObject.Find("DiscordWebhookHost");
            if (existing != null)
            {
                _host = existing.GetComponent<MonoBehaviour>();
                if (_host != null) return;
            }

            var go = new GameObject("DiscordBotListenerHost");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // HideAndDontSave together with DontDestroyOnLoad keeps the host alive across scene
            // loads and out of the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            _host = go.AddComponent<CoroutineHost>();
        }

        /// <summary>Trigger cleanup of old status messages after server shutdown.</summary>
        public static void TriggerMessageCleanup(string channelId, TimeSpan maxAge)
        {
            if (string.IsNullOrEmpty(channelId)) return;

            var token = BotTokenFile.Token;
            if (string.IsNullOrEmpty(token)) return;

            EnsureHost();
            if (_host == null) return;

            _host.StartCoroutine(CleanupOldMessages(token, channelId, maxAge));
        }

        private static IEnumerator CleanupOldMessages(string token, string channelId, TimeSpan maxAge)
        {
            // The cutoff is taken once at start, so the 0.5-second waits between deletes do not
            // move it.
            var cutoffTime = DateTime.UtcNow - maxAge;
            // Only the latest 100 messages are examined; older ones stay until a later cleanup
            // run.
            string url = DiscordApiBase + "/channels/" + channelId + "/messages?limit=100";

            using var request = UnityWebRequest.Get(url);
            request.SetRequestHeader("Authorization", "Bot " + token);
            request.timeout = 15;

            yield return request.SendWebRequest();

            if (request.responseCode != (long)System.Net.HttpStatusCode.OK)
            {
                LogVerbose($"Failed to fetch messages for cleanup ({request.responseCode}): {request.error}");
                yield break;
            }

            JArray messages = null;
            try { messages = JArray.Parse(request.downloadHandler.text); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Discord] Message cleanup parse failed: {ex.Message}");
                yield break;
            }

            int deletedCount = 0;

            foreach (var msgToken in messages)
            {
                var msg = msgToken as JObject;
                if (msg == null) continue;

                var msgId = msg.Value<string>("id");
                var timestampStr = msg.Value<string>("timestamp");

                // Parse timestamp (format: 2024-01-15T14:30:00.000000+00:00)
                if (!string.IsNullOrEmpty(msgId) && !string.IsNullOrEmpty(timestampStr))
                {
                    // JArray.Parse has already turned the timestamp into local time text without
                    // its offset; AssumeLocal with AdjustToUniversal brings it back to UTC (text that
                    // keeps its offset is converted from it), so the comparison with the UTC cutoff
                    // is made in UTC.
                    if (DateTime.TryParse(timestampStr, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime msgTime))
                    {
                        if (msgTime < cutoffTime)
                        {
                            // Message is older than maxAge - delete it
                            yield return DeleteMessage(token, channelId, msgId);
                            // The count includes deletes that failed, since DeleteMessage only
                            // logs its result.
                            deletedCount++;
                            // Rate limit: wait a bit between deletes to avoid hitting limits
                            yield return new WaitForSecondsRealtime(0.5f);
                        }
                    }
                }
            }

            if (deletedCount > 0)
                LogVerbose($"Cleaned up {deletedCount} old message(s) from status channel");
        }

        private static IEnumerator DeleteMessage(string token, string channelId, string messageId)
        {
            string url = DiscordApiBase + "/channels/" + channelId + "/messages/" + messageId;

            using var request = UnityWebRequest.Delete(url);
            request.SetRequestHeader("Authorization", "Bot " + token);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.responseCode != (long)System.Net.HttpStatusCode.NoContent &&
                request.responseCode != (long)System.Net.HttpStatusCode.NotFound) // 404 is OK (already deleted)
            {
                LogVerbose($"Failed to delete message {messageId} ({request.responseCode}): {request.error}");
            }
        }

        private static void LogVerbose(string msg)
        {
            // The null check lets this run before the config entries are bound.
            if (DiscordIntegrationConfig.VerboseLogging != null && DiscordIntegrationConfig.VerboseLogging.Value)
                Debug.Log("[Discord] " + msg);
        }

        /// <summary>
        /// Persistent host for bot listener coroutines.
        /// </summary>
        private class CoroutineHost : MonoBehaviour { }
    }
}
