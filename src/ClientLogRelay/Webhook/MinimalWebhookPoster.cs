/*
 * Sends a webhook message with one embed and reads the created message back. Post builds a payload
 * from Embed.ToDictionary plus an optional username and avatar, appends wait=true and starts
 * PostCoroutine. That coroutine sends JSON or multipart form data and passes the parsed message id
 * and channel id to the callback through Report. AddReaction runs ReactionCoroutine with a bot
 * token. Both start their coroutines on a hidden CoroutineHost, which EnsureHost creates on first
 * use and so must be called before StartCoroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DordeBex.Discord;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordeBex.ClientLogRelay.Webhook
{
    /// <summary>
    /// Posts one embed (with optional files) to a webhook and reports the created message's id and
    /// channel id, so a caller can react to it or watch it later. Uses Unity Coroutines for HTTP,
    /// like DiscordWebhookService.
    /// </summary>
    public static class MinimalWebhookPoster
    {
        /// <summary>
        /// Base of the bot API route used by AddReaction; webhook posts go to the caller's URL
        /// instead.
        /// </summary>
        private const string DiscordApiBase = "https://discord.com/api/v10";
        /// <summary>
        /// Created on first use by EnsureHost and shared by every post and reaction.
        /// </summary>
        private static CoroutineHost _host;

        /// <summary>Chainable embed builder; each setter returns the same embed.</summary>
        public class Embed
        {
            /// <summary>
            /// Top-level embed keys set by the setters; calling a setter again replaces its value.
            /// </summary>
            private readonly Dictionary<string, object> _data = new Dictionary<string, object>();
            /// <summary>
            /// Fields in the order added; sent under "fields" only when there is at least one.
            /// </summary>
            private readonly List<Dictionary<string, object>> _fields = new List<Dictionary<string, object>>();

            /// <summary>
            /// Each text setter cuts its input with Clip: 256 characters for the title, 4096 for
            /// the description, 2048 for the footer.
            /// </summary>
            public Embed SetTitle(string title) { _data["title"] = Clip(title, 256); return this; }
            public Embed SetDescription(string description) { _data["description"] = Clip(description, 4096); return this; }
            public Embed SetColor(int color) { _data["color"] = color; return this; }
            public Embed SetImage(string url) { _data["image"] = new Dictionary<string, object> { { "url", url } }; return this; }
            public Embed SetFooter(string text) { _data["footer"] = new Dictionary<string, object> { { "text", Clip(text, 2048) } }; return this; }

            public Embed AddField(string name, string value, bool inline)
            {
                // Discord rejects empty names and values, so a zero-width space stands in for them.
                _fields.Add(new Dictionary<string, object>
                {
                    { "name", string.IsNullOrEmpty(name) ? "\u200B" : Clip(name, 256) },
                    { "value", string.IsNullOrEmpty(value) ? "\u200B" : Clip(value, 1024) },
                    { "inline", inline }
                });
                return this;
            }

            internal Dictionary<string, object> ToDictionary()
            {
                // A copy, so the stamp and fields added here leave the builder's own dictionary
                // unchanged.
                var embed = new Dictionary<string, object>(_data);
                if (_fields.Count > 0) embed["fields"] = _fields;
                // Stamped when ToDictionary runs, that is when Post is called, in round-trip ISO
                // 8601 form.
                embed["timestamp"] = DateTime.UtcNow.ToString("o");
                return embed;
            }

            private static string Clip(string text, int max)
            {
                // Null and short text pass through; longer text keeps max - 3 characters plus
                // "...", so a 300-character title becomes 253 characters and "..." for exactly
                // 256.
                if (text == null || text.Length <= max) return text;
                return text.Substring(0, max - 3) + "...";
            }
        }

        /// <summary>A file sent as files[i]; an embed can show it through "attachment://fileName".</summary>
        public class Attachment
        {
            public readonly string FileName;
            public readonly byte[] Bytes;
            public readonly string ContentType;

            public Attachment(string fileName, byte[] bytes, string contentType)
            {
                FileName = fileName;
                Bytes = bytes;
                ContentType = contentType;
            }
        }

        /// <summary>
        /// Posts the embed, as JSON or, when files are given, as multipart payload_json + files[i].
        /// onPosted runs exactly once: with the message id and channel id, or with (null, null)
        /// when the URL is invalid or the post fails.
        /// </summary>
        public static void Post(string url, Embed embed, List<Attachment> files, string username, string avatarUrl,
            Action<string, string> onPosted = null)
        {
            // An invalid URL or a missing embed still reports (null, null), so the callback runs
            // once on this path too.
            if (!DiscordWebhookService.IsValidWebhookUrl(url) || embed == null)
            {
                Report(onPosted, null, null);
                return;
            }

            var payload = new Dictionary<string, object>
            {
                { "embeds", new List<Dictionary<string, object>> { embed.ToDictionary() } }
            };
            if (!string.IsNullOrEmpty(username)) payload["username"] = username;
            if (!string.IsNullOrEmpty(avatarUrl)) payload["avatar_url"] = avatarUrl;

            // wait=true makes Discord answer with the created message instead of 204 No Content.
            string waitUrl = url + (url.Contains("?") ? "&" : "?") + "wait=true";

            EnsureHost();
            _host.StartCoroutine(PostCoroutine(waitUrl, JsonConvert.SerializeObject(payload), files, onPosted));
        }

        /// <summary>Adds the bot's own reaction to a message. Failures are only logged.</summary>
        public static void AddReaction(string botToken, string channelId, string messageId, string emoji)
        {
            // Any empty argument makes this return without sending a request.
            if (string.IsNullOrEmpty(botToken) || string.IsNullOrEmpty(channelId)
                || string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(emoji)) return;

            // The emoji is URL-escaped for the path; "@me" names the bot's own reaction.
            string url = DiscordApiBase + "/channels/" + channelId + "/messages/" + messageId +
                         "/reactions/" + UnityWebRequest.EscapeURL(emoji) + "/@me";
            EnsureHost();
            _host.StartCoroutine(ReactionCoroutine(url, botToken));
        }

        // ============================================================
        // HTTP
        // ============================================================

        private static IEnumerator PostCoroutine(string url, string json, List<Attachment> files, Action<string, string> onPosted)
        {
            // Both stay null unless a 2xx reply is parsed, so every failure path reports (null,
            // null).
            string messageId = null;
            string channelId = null;
            // The finally also runs when the coroutine is stopped or throws, so the callback is
            // never skipped.
            try
            {
                UnityWebRequest request;
                // With files, the form holds payload_json first, then each file as files[i].
                if (files != null && files.Count > 0)
                {
                    var form = new List<IMultipartFormSection>
                    {
                        new MultipartFormDataSection("payload_json", json, "application/json")
                    };
                    for (int i = 0; i < files.Count; i++)
                    {
                        var f = files[i];
                        // A null or empty file is left out but keeps its index, so files[0] and
                        // files[2] can be sent without files[1].
                        if (f != null && f.Bytes != null && f.Bytes.Length > 0)
                            form.Add(new MultipartFormFileSection($"files[{i}]", f.Bytes, f.FileName, f.ContentType));
                    }
                    request = UnityWebRequest.Post(url, form);
                    // Multipart uploads get 30 seconds, plain JSON 10.
                    request.timeout = 30;
                }
                else
                {
                    // Without files the JSON string is the raw UTF-8 body, with an explicit
                    // content type and a buffer to read the reply.
                    request = new UnityWebRequest(url, "POST");
                    request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.timeout = 10;
                }

                // Disposes the request once the reply is handled, in either branch.
                using (request)
                {
                    yield return request.SendWebRequest();

                    long code = request.responseCode;
                    string body = request.downloadHandler?.text;
                    // Only a 2xx reply with a body counts; a readable JSON body supplies id and
                    // channel_id, and a parse error still leaves both null.
                    if (code >= 200 && code < 300 && !string.IsNullOrEmpty(body))
                    {
                        try
                        {
                            var message = JObject.Parse(body);
                            messageId = message.Value<string>("id");
                            channelId = message.Value<string>("channel_id");
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[Discord] Webhook posted but the reply was not readable: " + ex.Message);
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Discord] Webhook post failed ({code}): {body ?? request.error}");
                    }
                }
            }
            finally
            {
                Report(onPosted, messageId, channelId);
            }
        }

        private static IEnumerator ReactionCoroutine(string url, string botToken)
        {
            // An empty PUT body, as Discord expects for adding a reaction.
            using (var request = UnityWebRequest.Put(url, Array.Empty<byte>()))
            {
                request.SetRequestHeader("Authorization", "Bot " + botToken);
                request.timeout = 10;
                yield return request.SendWebRequest();

                // Either 204 or 200 counts as success; anything else, including a timeout with
                // code 0, is only logged.
                if (request.responseCode != 204 && request.responseCode != 200)
                    Debug.LogWarning($"[Discord] Adding reaction failed ({request.responseCode}): {request.downloadHandler?.text ?? request.error}");
            }
        }

        private static void Report(Action<string, string> onPosted, string messageId, string channelId)
        {
            // Exceptions from the callback are logged and swallowed, so they cannot escape the
            // finally in PostCoroutine.
            if (onPosted == null) return;
            try { onPosted(messageId, channelId); }
            catch (Exception ex) { Debug.LogWarning("[Discord] Webhook post callback failed: " + ex.Message); }
        }

        // ============================================================
        // COROUTINE HOST
        // ============================================================

        private class CoroutineHost : MonoBehaviour { }

        /// <summary>
        /// DontDestroyOnLoad keeps the host, and with it any running request, across scene loads;
        /// HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
        /// </summary>
        private static void EnsureHost()
        {
            if (_host != null) return;
            var go = new GameObject("MinimalWebhookPosterHost");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _host = go.AddComponent<CoroutineHost>();
        }
    }
}
