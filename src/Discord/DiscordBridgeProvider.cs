using System;
using System.Collections;
using System.Collections.Generic;
using FiresCore.Bridge;
using DordeBex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordeBex.Discord
{
    // The Discord end of the FiresCore DiscordBridge, using the plugin's bot token read from its token file (no second sign-in, no prompt). Its
    // whole job is ferrying, with no judgement about what gets sent. The two things it does: POST one message to one channel as the bot, with an
    // optional reply target and an optional file; and watch a channel for messages, reporting each one as raised. If there is no bot token the
    // provider just doesn't install. Stop() undoes Start in place - plugins that load later can still start it.
    public static class DiscordBridgeProvider
    {
        /// <summary>
        /// Every REST call the watcher makes is built from this base; post URLs come from
        /// BotChannelTarget.MessagesUrl instead.
        /// </summary>
        const string ApiBase = "https://discord.com/api/v10";
        const float WatchSeconds = 2f;
        /// <summary>
        /// Ten under the 2000-character message cap; longer text is cut to this many characters, so
        /// a 2500-character post goes out as its first 1990.
        /// </summary>
        const int TextLimit = 1990;
        static Host _host;
        /// <summary>
        /// Keyed by cleaned channel id, so one channel never gets two watch loops; cleared by Stop
        /// along with the coroutines it points to.
        /// </summary>
        static readonly Dictionary<string, Coroutine> _watching = new Dictionary<string, Coroutine>();
        /// <summary>Done callbacks of posts still in flight, answered by Stop.</summary>
        static readonly List<Action<bool, string>> _pendingDone = new List<Action<bool, string>>();

        public static void Start()
        {
            // A second Start while running is a no-op, so the bridge handlers are set once per
            // host.
            if (_host != null) return;
            if (string.IsNullOrEmpty(BotTokenFile.Token))
            {
                UnityEngine.Debug.Log("[Discord] bridge: no bot token; private tools can't post");
                return;
            }
            var go = new GameObject("FDI_DiscordBridge");
            // Keeps the host alive across scene loads; otherwise every watch loop and in-flight
            // post would die with the scene.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<Host>();
            DiscordBridge.PostAsBot = PostAsBot;
            DiscordBridge.Watch = Watch;
            DiscordBridge.Unwatch = Unwatch;
            UnityEngine.Debug.Log("[Discord] bridge: ready (post as the bot, watch channels)");
        }

        /// <summary>
        /// Handlers are cleared first so no new post or watch can start against a host that is
        /// being torn down.
        /// </summary>
        public static void Stop()
        {
            DiscordBridge.PostAsBot = null;
            DiscordBridge.Watch = null;
            DiscordBridge.Unwatch = null;
            if (_host != null)
            {
                // Stopping coroutines ends any pending post, so its done callback is answered here.
                _host.StopAllCoroutines();
                foreach (var pending in _pendingDone.ToArray())
                    try { pending(false, "the bridge stopped"); } catch (Exception e) { UnityEngine.Debug.LogWarning("[Discord] bridge post callback threw: " + e.Message); }
                _pendingDone.Clear();
                UnityEngine.Object.Destroy(_host.gameObject);
                _host = null;
            }
            _watching.Clear();
        }

        // ---------------------------------------------------------------- the handlers FiresCore.Bridge calls

        static void PostAsBot(string channelId, string text, string replyTo, string fileName, byte[] file, string contentType, Action<bool, string> done)
        {
            string channel = BotChannelTarget.CleanId(channelId);
            // The callback always gets exactly one answer, including on a rejected id or a stopped
            // bridge.
            if (channel == null || _host == null) { done?.Invoke(false, "bad channel id or the bridge is stopped"); return; }
            if (done != null) _pendingDone.Add(done);
            _host.StartCoroutine(Post(channel, text ?? string.Empty, replyTo, fileName, file, contentType, done));
        }

        static IEnumerator Post(string channel, string text, string replyTo, string fileName, byte[] file, string contentType, Action<bool, string> done)
        {
            // A single message here is bounded to Discord's 2000-character limit rather than trusted.
            if (text.Length > TextLimit) text = text.Substring(0, TextLimit);
            var payload = new Dictionary<string, object>
            {
                ["content"] = text,
                ["allowed_mentions"] = new Dictionary<string, object> { ["parse"] = new List<string>() }, // never ping anyone
            };
            // The reply target is checked but the raw replyTo is sent; fail_if_not_exists false
            // lets the message post even if the target is gone.
            if (BotChannelTarget.CleanId(replyTo) != null)
                payload["message_reference"] = new Dictionary<string, object> { ["message_id"] = replyTo, ["fail_if_not_exists"] = false };

            var form = new List<IMultipartFormSection>
            {
                // payload_json carries the JSON; a file rides along as files[0].
                new MultipartFormDataSection("payload_json", JsonConvert.SerializeObject(payload), "application/json"),
            };
            // An empty byte array counts as no file, so the request stays plain payload_json.
            if (file != null && file.Length > 0)
                form.Add(new MultipartFormFileSection("files[0]", file, string.IsNullOrEmpty(fileName) ? "file.bin" : fileName,
                                                      string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType));

            bool ok = false;
            string error;
            using (var req = UnityWebRequest.Post(BotChannelTarget.MessagesUrl(channel), form))
            {
                req.SetRequestHeader("Authorization", BotChannelTarget.AuthHeader());
                // Long timeout leaves room for a large attachment upload; reads in Get use 15
                // seconds.
                req.timeout = 120;
                yield return req.SendWebRequest();
                if (req.responseCode >= 200 && req.responseCode < 300)
                {
                    ok = true;
                    error = null;
                    // On success the second value handed back is the new message's id.
                    try { error = JObject.Parse(req.downloadHandler.text).Value<string>("id"); }
                    catch { }
                }
                else
                {
                    string body = null;
                    try { body = req.downloadHandler?.text; } catch { }
                    // Error body is capped at 300 characters to keep the returned message short.
                    if (!string.IsNullOrEmpty(body) && body.Length > 300) body = body.Substring(0, 300);
                    error = $"HTTP {req.responseCode}: {req.error} {body}".Trim();
                    UnityEngine.Debug.LogWarning("[Discord] bridge post to channel " + BotChannelTarget.Short(channel) + " FAILED: HTTP " + req.responseCode);
                }
            }
            // A throwing callback is logged and swallowed so it can't break the coroutine host.
            _pendingDone.Remove(done);
            try { done?.Invoke(ok, error); } catch (Exception e) { UnityEngine.Debug.LogWarning("[Discord] bridge post callback threw: " + e.Message); }
        }

        static void Watch(string channelId)
        {
            string channel = BotChannelTarget.CleanId(channelId);
            // Watching an already watched channel is ignored, not restarted.
            if (channel == null || _host == null || _watching.ContainsKey(channel)) return;
            _watching[channel] = _host.StartCoroutine(WatchLoop(channel));
            UnityEngine.Debug.Log("[Discord] bridge: watching channel " + BotChannelTarget.Short(channel) + " every " + WatchSeconds.ToString("0.#") + " s");
        }

        static void Unwatch(string channelId)
        {
            string channel = BotChannelTarget.CleanId(channelId);
            if (channel == null || _host == null || !_watching.TryGetValue(channel, out var co)) return;
            // Unwatch of an unknown channel does nothing.
            if (co != null) _host.StopCoroutine(co);
            _watching.Remove(channel);
        }

        static UnityWebRequest Get(string url)
        {
            var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", BotChannelTarget.AuthHeader());
            req.timeout = 15;
            return req;
        }

        static IEnumerator WatchLoop(string channel)
        {
            // Establish a "caught up to here" point first, so messages already in the channel when watching starts aren't replayed as if they'd just
            // arrived; after that the loop reports only what comes later. For a handful of operator channels a couple-of-second poll is plenty.
            string since = null;
            using (var snap = Get(ApiBase + "/channels/" + channel + "/messages?limit=1"))
            {
                yield return snap.SendWebRequest();
                if (snap.responseCode == 200)
                {
                    // Here an empty channel leaves since null, so the loop retries the snapshot
                    // and then starts from "0".
                    try { var last = JArray.Parse(snap.downloadHandler.text); since = last.Count > 0 ? last[0].Value<string>("id") : null; }
                    catch { }
                }
                else
                    UnityEngine.Debug.LogWarning("[Discord] bridge: can't read channel " + BotChannelTarget.Short(channel) + " (HTTP " + snap.responseCode + "); the bot needs View Channel + Read Message History");
            }

            while (true)
            {
                yield return new WaitForSecondsRealtime(WatchSeconds);
                if (since == null) // no starting point yet: ask again; an empty channel starts from "0", so any message will then be newer
                {
                    using (var snap = Get(ApiBase + "/channels/" + channel + "/messages?limit=1"))
                    {
                        yield return snap.SendWebRequest();
                        if (snap.responseCode == 200)
                        {
                            try { var last = JArray.Parse(snap.downloadHandler.text); since = last.Count > 0 ? last[0].Value<string>("id") : "0"; }
                            catch { }
                        }
                    }
                    // Nothing is polled for new messages until a starting point exists.
                    continue;
                }
                using (var req = Get(ApiBase + "/channels/" + channel + "/messages?after=" + since + "&limit=20"))
                {
                    yield return req.SendWebRequest();
                    // On rate limiting an extra 5 seconds are waited on top of the normal 2-second
                    // interval.
                    if (req.responseCode == 429) { yield return new WaitForSecondsRealtime(5f); continue; }
                    // Any other failure just retries next tick with since unchanged, so no message
                    // is skipped or repeated.
                    if (req.responseCode != 200) continue;
                    JArray msgs = null;
                    try { msgs = JArray.Parse(req.downloadHandler.text); }
                    catch { }
                    if (msgs == null) continue;
                    // Oldest first (Discord returns newest first).
                    for (int i = msgs.Count - 1; i >= 0; i--)
                    {
                        if (!(msgs[i] is JObject m)) continue;
                        string id = m.Value<string>("id");
                        // since only moves forward; with at most 20 per poll, a burst larger than
                        // that is caught up over later ticks.
                        if (Newer(id, since)) since = id;
                        var author = m["author"] as JObject;
                        // Webhook posts count as bot messages even with no bot flag on the author.
                        bool fromBot = m["webhook_id"] != null || (author?["bot"] != null && author.Value<bool>("bot"));
                        DiscordBridge.RaiseChannelMessage(channel, id, author?.Value<string>("id") ?? "", fromBot, m.Value<string>("content") ?? string.Empty);
                    }
                }
            }
        }

        // Snowflakes are decimal strings without leading zeros, so a longer one is a later id, and equal lengths compare like the numbers do.
        static bool Newer(string a, string b)
            => a != null && (b == null || a.Length > b.Length || (a.Length == b.Length && string.CompareOrdinal(a, b) > 0));

        /// <summary>
        /// Empty component that exists only to run coroutines.
        /// </summary>
        sealed class Host : MonoBehaviour { }
    }
}
