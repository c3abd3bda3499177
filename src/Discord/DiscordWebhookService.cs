/*
 * Posts text, embeds and file uploads to Discord webhooks from Unity, each request running as a
 * coroutine on one hidden host object made on first use. Text is split into chunks of at most 1990
 * characters and posted as separate JSON bodies; embeds go as one JSON body; embeds with files go
 * as a multipart form whose payload_json part carries the JSON. All coroutines share
 * _rateLimitUntil: a 429 reply moves it forward and triggers a resend after it, and new sends wait
 * for it when it is under 30 seconds away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace DordeBex.Discord
{
    /// <summary>
    /// Sends messages to a Discord channel via webhook.
    /// Uses Unity Coroutines for HTTP. Supports text messages, rich embeds and file attachments.
    /// Auto-splits long messages at line boundaries.
    /// </summary>
    public static class DiscordWebhookService
    {
        /// <summary>
        /// Deadline in Time.unscaledTime seconds, shared by every coroutine, so one 429 delays each
        /// post that checks it afterwards. It starts at zero, so the first sends never wait.
        /// </summary>
        private static float _rateLimitUntil;
        /// <summary>
        /// Created lazily by EnsureHost; every coroutine in this class runs on it.
        /// </summary>
        private static CoroutineHost _host;
        private const int MaxContentLength = 1990; // Discord limit is 2000; leave room

        // ============================================================
        // PUBLIC API
        // ============================================================

        /// <summary>
        /// Validates a Discord webhook URL. Must be an https discord.com or discordapp.com webhook URL.
        /// </summary>
        public static bool IsValidWebhookUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://"))
                return false;
            return url.Contains("discord.com/api/webhooks/") || url.Contains("discordapp.com/api/webhooks/");
        }

        /// <summary>
        /// Sends a text message to the webhook. Automatically splits long content.
        /// forceAllowedRoleIds: when set, only these roles may be mentioned, even if
        ///   they are not mentionable server-side.
        /// </summary>
        public static void SendMessage(string webhookUrl, string content, string username = null, string avatarUrl = null, IReadOnlyList<string> forceAllowedRoleIds = null)
        {
            // An invalid URL or empty text is dropped without posting, and this method has no
            // callback to report it.
            if (!IsValidWebhookUrl(webhookUrl)) return;
            if (string.IsNullOrEmpty(content)) return;

            // Each chunk becomes its own post with the same username, avatar and mention rules;
            // content of exactly 1990 characters still goes out as one chunk.
            var chunks = SplitMessage(content, MaxContentLength);
            foreach (var chunk in chunks)
            {
                var payload = new Dictionary<string, object>
                {
                    { "content", chunk },
                    { "allowed_mentions", BuildAllowedMentions(forceAllowedRoleIds) }
                };
                if (!string.IsNullOrEmpty(username)) payload["username"] = username;
                if (!string.IsNullOrEmpty(avatarUrl)) payload["avatar_url"] = avatarUrl;
                // Every chunk starts its own coroutine inside this loop, so all of them check the
                // rate-limit deadline in the same frame.
                EnqueuePost(webhookUrl, payload);
            }
        }

        /// <summary>
        /// When forceAllowedRoleIds is set, build an allowed_mentions block that restricts
        /// role mentions to ONLY those role IDs (bypasses the mentionable=false requirement).
        /// Otherwise, parse roles+users from content (default safety: { parse: [roles, users] }).
        /// </summary>
        private static Dictionary<string, object> BuildAllowedMentions(IReadOnlyList<string> forceAllowedRoleIds)
        {
            // An empty list counts as no list and falls back to the default parse block.
            if (forceAllowedRoleIds != null && forceAllowedRoleIds.Count > 0)
            {
                // Allow only these specific roles (strings) + parse users normally
                return new Dictionary<string, object>
                {
                    { "roles", forceAllowedRoleIds },
                    { "parse", new List<string> { "users" } }
                };
            }
            // Default: allow all role + user mentions in message body
            return new Dictionary<string, object>
            {
                { "parse", new List<string> { "roles", "users" } }
            };
        }

        /// <summary>
        /// Splits a long message into chunks at line boundaries,
        /// falling back to space then hard split.
        /// </summary>
        private static List<string> SplitMessage(string content, int maxLen)
        {
            var chunks = new List<string>();
            if (content.Length <= maxLen)
            {
                chunks.Add(content);
                return chunks;
            }

            int pos = 0;
            while (pos < content.Length)
            {
                if (content.Length - pos <= maxLen)
                {
                    chunks.Add(content.Substring(pos));
                    break;
                }

                int splitAt = -1;
                // searchEnd is one past the last index a chunk may reach, so each chunk holds at
                // most maxLen characters.
                int searchEnd = pos + maxLen;

                // Try to split at last newline within maxLen
                int lastNewline = content.LastIndexOf('\n', searchEnd - 1, maxLen);
                // LastIndexOf scans backward from searchEnd - 1 over maxLen characters, which
                // covers indexes pos to searchEnd - 1. A newline exactly at pos is not used, and
                // the newline stays at the end of the chunk. With maxLen 1990, 3000 characters
                // with one newline at index 1500 give chunks of 1501 and 1499 characters.
                if (lastNewline > pos)
                    splitAt = lastNewline + 1;

                // Fallback: split at last space
                if (splitAt < 0)
                {
                    // Same window, searched for a space only when no newline qualified; the space
                    // also stays at the end of its chunk.
                    int lastSpace = content.LastIndexOf(' ', searchEnd - 1, maxLen);
                    if (lastSpace > pos)
                        splitAt = lastSpace + 1;
                }

                // Hard split as last resort
                if (splitAt <= pos)
                    splitAt = searchEnd;

                // When neither separator was found past pos, splitAt equals searchEnd here, so the
                // chunk is exactly maxLen characters and may be cut mid-word.
                chunks.Add(content.Substring(pos, splitAt - pos));
                pos = splitAt;
            }
            return chunks;
        }

        /// <summary>
        /// Sends an embed to the webhook.
        /// </summary>
        public static void SendEmbed(string webhookUrl, DiscordEmbed embed, string username = null, string avatarUrl = null)
        {
            SendEmbed(webhookUrl, embed, username, avatarUrl, null);
        }

        /// <summary>
        /// Sends an embed to the webhook with callback on completion.
        /// </summary>
        public static void SendEmbed(string webhookUrl, DiscordEmbed embed, string username, string avatarUrl, Action onComplete)
        {
            // Early exits still invoke onComplete, so a caller chaining work on the callback goes
            // on even when nothing is sent.
            if (!IsValidWebhookUrl(webhookUrl)) { if (onComplete != null) onComplete(); return; }
            if (embed == null) { if (onComplete != null) onComplete(); return; }

            // ToDictionary runs now, so the embed's timestamp is the enqueue time, not the time
            // the post leaves after any rate-limit wait.
            var payload = new Dictionary<string, object>
            {
                { "embeds", new List<Dictionary<string, object>> { embed.ToDictionary() } }
            };

            if (!string.IsNullOrEmpty(username)) payload["username"] = username;
            if (!string.IsNullOrEmpty(avatarUrl)) payload["avatar_url"] = avatarUrl;

            EnqueuePost(webhookUrl, payload, onComplete);
        }

        /// <summary>
        /// Sends an embed with file attachments using multipart/form-data.
        /// Files are attached as files[0], files[1], etc. in the request.
        /// </summary>
        public static void SendEmbedWithFiles(string webhookUrl, DiscordEmbed embed, List<DiscordFileAttachment> files,
            string username = null, string avatarUrl = null)
        {
            SendEmbedWithFiles(webhookUrl, embed, files, username, avatarUrl, null);
        }

        /// <summary>
        /// Sends an embed with file attachments using multipart/form-data with callback.
        /// </summary>
        public static void SendEmbedWithFiles(string webhookUrl, DiscordEmbed embed, List<DiscordFileAttachment> files,
            string username, string avatarUrl, Action onComplete)
        {
            if (!IsValidWebhookUrl(webhookUrl)) { if (onComplete != null) onComplete(); return; }
            // Files without an embed, or an embed without files, are both accepted; the request is
            // dropped only when both are missing.
            if (embed == null && (files == null || files.Count == 0)) { if (onComplete != null) onComplete(); return; }

            EnsureHost();
            if (_host == null) { if (onComplete != null) onComplete(); return; }

            // Unlike SendEmbed, the embed is serialized inside the coroutine after any rate-limit
            // wait, so its timestamp is the send time.
            _host.StartCoroutine(PostMultipartCoroutine(webhookUrl, embed, files, username, avatarUrl, onComplete));
        }

        // ============================================================
        // HTTP
        // ============================================================

        private static void EnqueuePost(string webhookUrl, Dictionary<string, object> payload, Action onComplete = null)
        {
            // Creates the host on first use; a null host drops the post but still calls back.
            EnsureHost();
            if (_host == null) { if (onComplete != null) onComplete(); return; }
            _host.StartCoroutine(PostCoroutine(webhookUrl, payload, onComplete));
        }

        private static IEnumerator PostCoroutine(string webhookUrl, Dictionary<string, object> payload, Action onComplete = null)
        {
            // Waits only when the deadline is less than 30 seconds away; a later deadline is
            // ignored and the post goes out at once. For example, a deadline 45 s ahead sends
            // immediately, while one 3 s ahead waits 3 s.
            if (Time.unscaledTime < _rateLimitUntil)
            {
                float waitTime = _rateLimitUntil - Time.unscaledTime;
                if (waitTime > 0 && waitTime < 30f)
                    yield return new WaitForSecondsRealtime(waitTime);
            }

            string json;
            try
            {
                // A serialize failure ends the coroutine here without invoking onComplete.
                json = JsonConvert.SerializeObject(payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Discord] JSON serialize error: " + ex.Message);
                yield break;
            }

            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);

            bool resend = false;
            using (var request = new UnityWebRequest(webhookUrl, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = 10;

                yield return request.SendWebRequest();

                // responseCode is 0 when no response arrived, and none of the branches below
                // treats that as success.
                long code = request.responseCode;
                if (code >= 200 && code < 300)
                {
                    LogVerbose("Webhook sent successfully");
                }
                else if (code == 429)
                {
                    // On a 429 the body is read for retry_after in seconds, and the deadline
                    // becomes now + retry_after + 0.5, so a retry_after of 1.2 puts it 1.7 s
                    // ahead. A missing key or an unreadable body uses 5 s instead.
                    string respBody = request.downloadHandler?.text ?? "";
                    LogVerbose("Rate limited by Discord: " + respBody);
                    try
                    {
                        var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(respBody);
                        if (data != null && data.ContainsKey("retry_after"))
                        {
                            double retryAfter = Convert.ToDouble(data["retry_after"]);
                            _rateLimitUntil = Time.unscaledTime + (float)retryAfter + 0.5f;
                        }
                        else
                        {
                            _rateLimitUntil = Time.unscaledTime + 5f;
                        }
                    }
                    catch { _rateLimitUntil = Time.unscaledTime + 5f; }
                    // Marks the payload for resending once the using block has disposed of this
                    // request.
                    resend = true;
                }
                else if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    // Transport errors and HTTP errors other than 429 are logged and not retried.
                    Debug.LogWarning($"[Discord] Webhook failed ({code}): {request.error}");
                }
                else if (code > 0)
                {
                    string errBody = request.downloadHandler?.text ?? request.error ?? "unknown";
                    Debug.LogWarning($"[Discord] Webhook failed ({code}): {errBody}");
                }
            }

            // A rate-limited payload is sent again once the deadline has passed; the resend
            // calls back.
            if (resend)
            {
                // The nested call repeats the whole send, including the pre-send wait check, and
                // may resend again on another 429.
                yield return new WaitForSecondsRealtime(Math.Max(0f, _rateLimitUntil - Time.unscaledTime));
                yield return PostCoroutine(webhookUrl, payload, onComplete);
                // Ending here keeps onComplete from firing twice, because the nested call is the
                // one that invokes it.
                yield break;
            }

            // Runs for success and for every other kind of failure alike; the caller cannot tell
            // which one happened.
            onComplete?.Invoke();
        }

        /// <summary>
        /// Multipart counterpart of PostCoroutine, with the same wait, 429 and callback handling; a
        /// resend rebuilds the JSON and the form from the original arguments.
        /// </summary>
        private static IEnumerator PostMultipartCoroutine(string webhookUrl, DiscordEmbed embed, List<DiscordFileAttachment> files,
            string username, string avatarUrl, Action onComplete = null)
        {
            if (Time.unscaledTime < _rateLimitUntil)
            {
                float waitTime = _rateLimitUntil - Time.unscaledTime;
                if (waitTime > 0 && waitTime < 30f)
                    yield return new WaitForSecondsRealtime(waitTime);
            }

            // Build the JSON payload (Discord will see it as payload_json field)
            string json;
            try
            {
                // With no embed, the payload may hold only the username and avatar, or be an empty
                // object when files alone are sent.
                var payload = new Dictionary<string, object>();
                if (embed != null)
                    payload["embeds"] = new List<Dictionary<string, object>> { embed.ToDictionary() };
                if (!string.IsNullOrEmpty(username)) payload["username"] = username;
                if (!string.IsNullOrEmpty(avatarUrl)) payload["avatar_url"] = avatarUrl;
                json = JsonConvert.SerializeObject(payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Discord] JSON serialize error (multipart): " + ex.Message);
                yield break;
            }

            var formData = new List<IMultipartFormSection>();
            // Discord reads the message JSON from the payload_json part, and the file parts follow
            // it.
            formData.Add(new MultipartFormDataSection("payload_json", json, "application/json"));

            if (files != null)
            {
                // A null or empty Content is skipped, but the part name keeps the list index, so a
                // list whose second entry is empty posts files[0] and files[2].
                for (int i = 0; i < files.Count; i++)
                {
                    var f = files[i];
                    if (f.Content != null && f.Content.Length > 0)
                    {
                        formData.Add(new MultipartFormFileSection(
                            $"files[{i}]", f.Content, f.FileName, f.ContentType));
                    }
                }
            }

            bool resend = false;
            // UnityWebRequest.Post builds the multipart body and its Content-Type header with
            // boundary from formData.
            using (var request = UnityWebRequest.Post(webhookUrl, formData))
            {
                // Thirty seconds, against the JSON post's 10, for requests that carry file data.
                request.timeout = 30;

                yield return request.SendWebRequest();

                long code = request.responseCode;
                if (code >= 200 && code < 300)
                {
                    LogVerbose("Webhook (multipart) sent successfully");
                }
                else if (code == 429)
                {
                    string respBody = request.downloadHandler?.text ?? "";
                    LogVerbose("Rate limited by Discord (multipart): " + respBody);
                    try
                    {
                        var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(respBody);
                        if (data != null && data.ContainsKey("retry_after"))
                        {
                            double retryAfter = Convert.ToDouble(data["retry_after"]);
                            _rateLimitUntil = Time.unscaledTime + (float)retryAfter + 0.5f;
                        }
                        else
                        {
                            _rateLimitUntil = Time.unscaledTime + 5f;
                        }
                    }
                    catch { _rateLimitUntil = Time.unscaledTime + 5f; }
                    resend = true;
                }
                else if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogWarning($"[Discord] Webhook (multipart) failed ({code}): {request.error}");
                }
                else if (code > 0)
                {
                    string errBody = request.downloadHandler?.text ?? request.error ?? "unknown";
                    Debug.LogWarning($"[Discord] Webhook (multipart) failed ({code}): {errBody}");
                }
            }

            if (resend)
            {
                yield return new WaitForSecondsRealtime(Math.Max(0f, _rateLimitUntil - Time.unscaledTime));
                // Rebuilding from the arguments calls embed.ToDictionary again, so the resent
                // embed gets a fresh timestamp and any changes made to the embed object since the
                // first try.
                yield return PostMultipartCoroutine(webhookUrl, embed, files, username, avatarUrl, onComplete);
                yield break;
            }

            onComplete?.Invoke();
        }

        // ============================================================
        // COROUTINE HOST
        // ============================================================

        private class CoroutineHost : MonoBehaviour { }

        /// <summary>
        /// By Unity's overloaded equality, _host compares equal to null once its GameObject is
        /// destroyed, so a new host is created at that point.
        /// </summary>
        private static void EnsureHost()
        {
            if (_host != null) return;
            var go = new GameObject("DiscordWebhookHost");
            // Kept across scene loads and hidden from the hierarchy and from scene saving, so
            // running coroutines survive level changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _host = go.AddComponent<CoroutineHost>();
        }

        private static void LogVerbose(string msg)
        {
            // Logs only when the config entry exists and its Value is true; failures go to
            // Debug.LogWarning directly and ignore this switch.
            if (DiscordIntegrationConfig.VerboseLogging != null && DiscordIntegrationConfig.VerboseLogging.Value)
                Debug.Log("[Discord] " + msg);
        }
    }
}
