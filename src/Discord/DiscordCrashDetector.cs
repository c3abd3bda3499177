/*
 * Reports a dedicated server's liveness to Discord in two independent ways. OnServerStart picks a
 * channel and writes a "running" status file holding the process ID. It then launches a hidden
 * PowerShell watchdog that waits for this process to exit and posts a crash embed to the General
 * webhook if the file still says "running". When a bot token and channel exist, it also posts an
 * Online embed and edits it every 60 seconds from a coroutine. OnServerStop writes "stopped" first
 * so the watchdog stays silent, stops the loop, and synchronously edits the message to Offline.
 * These paths share all state through static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using BepInEx;
using DordeBex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Networking;

namespace DordeBex.Discord
{
    public static class DiscordCrashDetector
    {
        // ── Bot API state ─────────────────────────────────────────────────────
        private const string DiscordApiBase        = "https://discord.com/api/v10";
        /// <summary>
        /// Also exposed through IntervalSeconds; the Online embed footer spells out its 60s text
        /// separately from this constant.
        /// </summary>
        private const float  HeartbeatIntervalSeconds = 60f;
        /// <summary>
        /// Written inside the config folder's "ZenlaTra" subfolder; the watchdog script reads this
        /// same file after the server process exits.
        /// </summary>
        private const string SentinelFileName      = "server_heartbeat.json";

        /// <summary>
        /// Set only by InitSentinel; while null or empty, WriteSentinel does nothing and
        /// SpawnCrashNotifier returns before launching the watchdog.
        /// </summary>
        private static string              _sentinelPath;
        /// <summary>
        /// ID of the posted status message; while empty, each heartbeat only refreshes the sentinel
        /// and shutdown skips the Offline edit.
        /// </summary>
        private static string              _statusMessageId;
        /// <summary>
        /// Token and channel are captured once in OnServerStart and reused for every request header
        /// and URL afterwards.
        /// </summary>
        private static string              _botToken;
        private static string              _channelId;
        /// <summary>
        /// Handle of the running HeartbeatLoop, kept so OnServerStop can stop it.
        /// </summary>
        private static Coroutine           _heartbeatCoroutine;
        /// <summary>
        /// MonoBehaviour that runs both coroutines; EnsureHost reuses another Discord host object
        /// or creates a hidden one.
        /// </summary>
        private static MonoBehaviour       _host;
        /// <summary>
        /// Start time used for the Uptime field while running and the Session Duration field at
        /// shutdown.
        /// </summary>
        private static DateTime            _serverStartUtc;
        /// <summary>
        /// Set by OnServerStop; HeartbeatLoop checks it before and after each wait, so it exits
        /// without writing "running" over "stopped".
        /// </summary>
        private static bool                _cleanShutdown = false;

        /// <summary>
        /// True once the Online post coroutine was started, whether or not the post later succeeds.
        /// </summary>
        public static bool  HeartbeatArmed     { get; private set; }
        /// <summary>
        /// True only after the watchdog process started and received its script on standard input.
        /// </summary>
        public static bool  CrashNotifierArmed { get; private set; }
        public static float IntervalSeconds    => HeartbeatIntervalSeconds;

        // ── Entry points ──────────────────────────────────────────────────────

        public static void OnServerStart()
        {
            // When the integration is inactive, nothing is set up: no sentinel, no watchdog and no
            // status message.
            if (!DiscordIntegrationCore.IsActive())
                return;

            _serverStartUtc = DateTime.UtcNow;
            _botToken       = BotTokenFile.Token;
            // Channel preference is server manager, then status, then chat; each null or empty
            // value falls through to the next.
            _channelId      = DiscordIntegrationConfig.ServerManagerChannelId?.Value;
            if (string.IsNullOrEmpty(_channelId)) _channelId = DiscordIntegrationConfig.StatusChannelId?.Value;
            if (string.IsNullOrEmpty(_channelId)) _channelId = DiscordIntegrationConfig.ChatChannelId?.Value;

            // The sentinel must exist before the watchdog is spawned, because SpawnCrashNotifier
            // returns when no sentinel path is set.
            InitSentinel();
            SpawnCrashNotifier();

            // The status message and its heartbeat loop need both the bot token and a channel.
            if (!string.IsNullOrEmpty(_botToken) && !string.IsNullOrEmpty(_channelId))
            {
                EnsureHost();
                _host.StartCoroutine(PostStatusMessage());
                HeartbeatArmed = true;
            }
        }

        public static void OnServerStop()
        {
            // Set first, so a heartbeat iteration resuming after this call breaks out instead of
            // writing "running" again.
            _cleanShutdown = true;

            // Write clean-shutdown sentinel before anything else so the watchdog
            // sees "stopped" and does not fire a crash post.
            try { WriteSentinel("stopped"); } catch { }

            // The loop only exists when a bot token and channel were present at start, so both
            // handles may be null here.
            if (_heartbeatCoroutine != null && _host != null)
            {
                _host.StopCoroutine(_heartbeatCoroutine);
                _heartbeatCoroutine = null;
            }

            // Edit the status message to Offline — synchronous since the coroutine host
            // is being destroyed and async would be killed before the request fires.
            if (!string.IsNullOrEmpty(_statusMessageId)
                && !string.IsNullOrEmpty(_botToken)
                && !string.IsNullOrEmpty(_channelId))
            {
                // Blocks the calling thread until the PATCH completes or fails.
                try { EditStatusMessageSync(_statusMessageId, BuildOfflineEmbed()); }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Discord] CrashDetector: failed to edit status on shutdown: {ex.Message}");
                }
            }
        }

        // ── Bot API coroutines ───────────────────────────────────────────────

        /// <summary>Posts the initial Online embed and starts the heartbeat loop.</summary>
        private static IEnumerator PostStatusMessage()
        {
            // The body is {"embeds":[embed]}, the same shape every later edit sends.
            var payload = BuildEmbedPayload(BuildOnlineEmbed());
            var url     = $"{DiscordApiBase}/channels/{_channelId}/messages";

            using (var req = new UnityWebRequest(url, "POST"))
            {
                var bodyRaw = Encoding.UTF8.GetBytes(payload);
                req.uploadHandler   = new UploadHandlerRaw(bodyRaw);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", $"Bot {_botToken}");
                req.SetRequestHeader("Content-Type", "application/json");
                // Timeout in seconds.
                req.timeout = 15;

                yield return req.SendWebRequest();

                // Any other status, including a transport failure, takes the else branch and
                // leaves _statusMessageId empty. Later heartbeats then only refresh the sentinel.
                if (req.responseCode == 200 || req.responseCode == 201)
                {
                    try
                    {
                        var text = req.downloadHandler?.text;
                        if (!string.IsNullOrEmpty(text))
                        {
                            // The "id" of the created message is what each later PATCH URL
                            // targets.
                            _statusMessageId = JObject.Parse(text).Value<string>("id");
                            LogVerbose($"status message posted to channel {_channelId} (msg ID: {_statusMessageId})");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Discord] CrashDetector: posted but failed to parse message ID: {ex.Message}");
                    }
                }
                else
                {
                    // Prefers the response body, which carries Discord's error JSON, over Unity's
                    // transport error text.
                    var err = req.downloadHandler?.text ?? req.error;
                    Debug.LogWarning($"[Discord] CrashDetector: failed to post status message ({req.responseCode}): {err}");
                    if (req.responseCode == 403)
                        Debug.LogWarning($"[Discord] CrashDetector: 403 Forbidden — the bot does not have Send Messages permission in channel {_channelId}. Add the bot to that channel in your Discord server settings → Channels → Permissions.");
                    else if (req.responseCode == 404)
                        Debug.LogWarning($"[Discord] CrashDetector: 404 — channel {_channelId} not found. Check that StatusChannelId (or ChatChannelId) is correct.");
                }
            }

            // Starts whether or not the post succeeded, so the sentinel keeps being refreshed
            // every interval even without a status message.
            _heartbeatCoroutine = _host.StartCoroutine(HeartbeatLoop());
        }

        // ── Heartbeat coroutine ───────────────────────────────────────────────

        private static IEnumerator HeartbeatLoop()
        {
            // Each pass waits one interval, rewrites the sentinel, then edits the status message
            // if one exists.
            while (!_cleanShutdown)
            {
                // A realtime wait, so changes to Time.timeScale do not stretch the interval.
                yield return new WaitForSecondsRealtime(HeartbeatIntervalSeconds);
                // Checked again after the wait because OnServerStop may have run during it.
                if (_cleanShutdown) yield break;

                // Refresh sentinel so the watchdog sees we're still alive
                try { WriteSentinel("running"); } catch { }

                if (string.IsNullOrEmpty(_statusMessageId)) continue;

                var payload = BuildEmbedPayload(BuildOnlineEmbed());
                var url     = $"{DiscordApiBase}/channels/{_channelId}/messages/{_statusMessageId}";

                using (var req = new UnityWebRequest(url, "PATCH"))
                {
                    var bodyRaw = Encoding.UTF8.GetBytes(payload);
                    req.uploadHandler   = new UploadHandlerRaw(bodyRaw);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Authorization", $"Bot {_botToken}");
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 10;

                    yield return req.SendWebRequest();

                    // A 429 is only logged; there is no backoff or retry, and the next attempt is
                    // the next interval.
                    if (req.responseCode == 429)
                    {
                        LogVerbose("Status message edit rate limited");
                    }
                    else if (req.responseCode != 200)
                    {
                        LogVerbose($"Status message edit failed ({req.responseCode}): {req.downloadHandler?.text ?? req.error}");
                    }
                }
            }
        }

        // ── Embed builders ────────────────────────────────────────────────────

        private static Dictionary<string, object> BuildOnlineEmbed()
        {
            var serverName  = GetServerName();
            int playerCount = 0;
            // Player count is the number of connected peers. A missing ZNet instance or any
            // exception leaves it at 0.
            try { playerCount = ZNet.instance?.GetPeers()?.Count ?? 0; } catch { }
            var uptime      = DateTime.UtcNow - _serverStartUtc;
            // Example: 2 hours 5 minutes 40 seconds gives "2h 5m", with the minutes taken from
            // uptime.Minutes; 45 minutes 30 seconds gives "45m".
            var uptimeStr   = uptime.TotalHours >= 1
                ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m"
                : $"{(int)uptime.TotalMinutes}m";

            // Keys follow Discord's embed object fields, so JSON serialization yields the embed
            // directly.
            return new Dictionary<string, object>
            {
                { "title",       "🟢 Server Online" },
                { "description", $"**{serverName}** is running." },
                { "color",       DiscordColors.Green },
                { "fields", new List<object>
                    {
                        new Dictionary<string, object> { { "name", "Players"          }, { "value", playerCount.ToString() }, { "inline", true } },
                        new Dictionary<string, object> { { "name", "Uptime"           }, { "value", uptimeStr              }, { "inline", true } },
                        new Dictionary<string, object> { { "name", "Last Heartbeat"   }, { "value", DateTime.UtcNow.ToString("HH:mm:ss") + " UTC" }, { "inline", true } }
                    }
                },
                { "footer", new Dictionary<string, object> { { "text", $"Updates every 60s · {serverName} CrashDetector" } } }
            };
        }

        private static Dictionary<string, object> BuildOfflineEmbed()
        {
            var serverName = GetServerName();
            var uptime     = DateTime.UtcNow - _serverStartUtc;
            // Uses the same uptime format as BuildOnlineEmbed, measured from _serverStartUtc to
            // the moment of shutdown.
            var uptimeStr  = uptime.TotalHours >= 1
                ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m"
                : $"{(int)uptime.TotalMinutes}m";

            return new Dictionary<string, object>
            {
                { "title",       "🔴 Server Offline" },
                { "description", $"**{serverName}** shut down cleanly." },
                { "color",       DiscordColors.Red },
                { "fields", new List<object>
                    {
                        new Dictionary<string, object> { { "name", "Session Duration" }, { "value", uptimeStr }, { "inline", true } },
                        new Dictionary<string, object> { { "name", "Stopped At"       }, { "value", DateTime.UtcNow.ToString("HH:mm:ss") + " UTC" }, { "inline", true } }
                    }
                },
                { "footer", new Dictionary<string, object> { { "text", $"{serverName} CrashDetector" } } }
            };
        }

        private static string BuildEmbedPayload(Dictionary<string, object> embed)
        {
            var payload = new Dictionary<string, object>
            {
                { "embeds", new List<object> { embed } }
            };
            return JsonConvert.SerializeObject(payload);
        }

        // ── Synchronous editor (for shutdown path) ───────────────────────────

        private static void EditStatusMessageSync(string messageId, Dictionary<string, object> embed)
        {
            var payload = BuildEmbedPayload(embed);
            var url     = $"{DiscordApiBase}/channels/{_channelId}/messages/{messageId}";

            try
            {
                // Any exception, including an HTTP error status, is swallowed here. The caller's
                // catch therefore only sees failures from building the payload.
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", $"Bot {_botToken}");
                    wc.Headers.Add("Content-Type",  "application/json");
                    wc.UploadString(url, "PATCH", payload);
                }
            }
            catch { }
        }

        // ── Sentinel file helpers ─────────────────────────────────────────────

        private static void InitSentinel()
        {
            try
            {
                // Subfolder of BepInEx's config path; CreateDirectory does nothing if the folder
                // already exists.
                var dir  = Path.Combine(Paths.ConfigPath, "ZenlaTra");
                Directory.CreateDirectory(dir);
                _sentinelPath = Path.Combine(dir, SentinelFileName);
                // The initial "running" marks the session live before the watchdog ever reads the
                // file.
                WriteSentinel("running");
            }
            catch (Exception ex)
            {
                // If the folder cannot be created, _sentinelPath stays empty, which disables
                // sentinel writes and the watchdog.
                Debug.LogWarning($"[Discord] CrashDetector sentinel write failed: {ex.Message}");
            }
        }

        private static void WriteSentinel(string status)
        {
            if (string.IsNullOrEmpty(_sentinelPath)) return;
            var pid  = Process.GetCurrentProcess().Id;
            // Example output: {"status":"running","heartbeat":"<round-trip ISO 8601 UTC
            // time>","pid":1234}. The watchdog only looks for the quoted word "running" in it.
            var json = $@"{{""status"":""{status}"",""heartbeat"":""{DateTime.UtcNow:O}"",""pid"":{pid}}}";
            // Overwrites the whole file on each call.
            File.WriteAllText(_sentinelPath, json);
        }

        /// <summary>
        /// Spawns a detached PowerShell process that monitors the server PID and
        /// posts a one-shot crash webhook if the sentinel shows "running" after exit.
        /// Clean shutdown writes "stopped" to the sentinel first, so the watchdog
        /// skips the crash post in that case.
        /// </summary>
        private static void SpawnCrashNotifier()
        {
            try
            {
                // Without a valid General webhook URL no watchdog is started. This check is
                // independent of the bot token used for the status message.
                var webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
                if (!DiscordWebhookService.IsValidWebhookUrl(webhookUrl))
                    return;

                if (string.IsNullOrEmpty(_sentinelPath))
                    return;

                var serverPid    = Process.GetCurrentProcess().Id;
                var serverName   = GetServerName();
                // Escape single-quotes for PowerShell string literals
                var sentinelEsc  = EscapeForPowerShell(_sentinelPath);
                var webhookEsc   = EscapeForPowerShell(webhookUrl);
                var nameEsc      = EscapeForPowerShell(serverName);
                var displayEsc   = EscapeForPowerShell(DiscordIntegrationConfig.WebhookDisplayName?.Value ?? "Valheim Server");

                var sb = new System.Text.StringBuilder();
                // Blocks until the server process exits. If that PID is already gone, the error is
                // swallowed and the script continues at once.
                sb.AppendLine($"try{{ (Get-Process -Id {serverPid} -EA SilentlyContinue).WaitForExit() }}catch{{}}");
                // Short pause after the exit before the sentinel is read.
                sb.AppendLine("Start-Sleep 3");
                sb.AppendLine($"$s=Get-Content '{sentinelEsc}' -Raw -EA SilentlyContinue");
                // Exits silently when the file holds "stopped" or is missing or unreadable; only a
                // "running" status leads to the crash post.
                sb.AppendLine("if($s -notmatch '\"running\"'){exit}");
                sb.AppendLine("$t=(Get-Date).ToUniversalTime().ToString('HH:mm:ss')");
                // Builds the emoji character from a code point at runtime instead of embedding it
                // in the script text.
                sb.AppendLine("$emoji=[char]::ConvertFromUtf32(0x1F4A5)");
                // Builds the webhook body as a PowerShell hashtable and converts it to compact
                // JSON. Depth 5 keeps the nested embeds, fields and footer from being turned into
                // plain strings.
                sb.AppendLine($"$b=@{{username='{displayEsc}';embeds=@(@{{title=\"$emoji Server Crash Detected\";description='**{nameEsc}** crashed or was killed.';color={DiscordColors.Orange};fields=@(@{{name='Detected At';value=\"$t UTC\";inline=$true}});footer=@{{text='{nameEsc} CrashDetector'}}}})}}|ConvertTo-Json -Depth 5 -Compress");
                sb.AppendLine($"try{{(New-Object Net.WebClient).UploadString('{webhookEsc}','POST',$b)|Out-Null}}catch{{}}");
                // After posting, replaces the sentinel contents with a "crashed" status.
                sb.AppendLine($"try{{Set-Content '{sentinelEsc}' '{{\"status\":\"crashed\"}}' -EA SilentlyContinue}}catch{{}}");

                // The script is fed through standard input ("-Command -") rather than arguments,
                // so it needs no command-line quoting.
                var psi = new ProcessStartInfo
                {
                    FileName               = "powershell.exe",
                    Arguments              = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -Command -",
                    UseShellExecute        = false,
                    RedirectStandardInput  = true,
                    CreateNoWindow         = true
                };
                var proc = Process.Start(psi);
                if (proc != null)
                {
                    // Closing standard input ends the script text, which lets PowerShell run it.
                    proc.StandardInput.Write(sb.ToString());
                    proc.StandardInput.Close();
                    CrashNotifierArmed = true;
                    LogVerbose($"background notifier spawned (watchdog PID {proc.Id}, monitoring server PID {serverPid})");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Discord] CrashDetector: failed to spawn crash notifier: {ex.Message}");
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string EscapeForPowerShell(string value)
        {
            // PowerShell treats these quote characters as single quotes; doubling escapes them.
            var sb = new System.Text.StringBuilder(value.Length);
            // Example: O'Brien becomes O''Brien; every other character is copied unchanged.
            foreach (var ch in value)
            {
                sb.Append(ch);
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string GetServerName()
        {
            return ServerNameResolver.GetOperatorServerName();
        }

        private static void EnsureHost()
        {
            // Later calls reuse the host found or created on the first call.
            if (_host != null) return;
            // Prefers a MonoBehaviour on another Discord host object, looked up by name, before
            // creating its own.
            var go = GameObject.Find("DiscordBotListenerHost");
            if (go != null) { _host = go.GetComponent<MonoBehaviour>(); if (_host != null) return; }
            go = GameObject.Find("DiscordWebhookHost");
            if (go != null) { _host = go.GetComponent<MonoBehaviour>(); if (_host != null) return; }
            var newGo = new GameObject("DiscordCrashDetectorHost");
            // Kept across scene loads, so a scene change does not end the heartbeat coroutine.
            UnityEngine.Object.DontDestroyOnLoad(newGo);
            // HideAndDontSave keeps the object out of the hierarchy view and out of saved scenes.
            newGo.hideFlags = HideFlags.HideAndDontSave;
            _host = newGo.AddComponent<CoroutineHost>();
        }

        private static void LogVerbose(string msg)
        {
            // Verbose messages are dropped when the setting is off or missing.
            if (DiscordIntegrationConfig.VerboseLogging?.Value ?? false)
                Debug.Log($"[Discord] CrashDetector: {msg}");
        }

        /// <summary>
        /// Empty component whose only job is to run coroutines.
        /// </summary>
        private class CoroutineHost : MonoBehaviour { }
    }
}
