// DiscordStatusTracker.cs - Tracks server events and sends periodic summaries to Discord.
// Features:
//   - Hourly server reports (joins, leaves, deaths, uptime, peak players)
//   - Daily summary at midnight EST (comprehensive 24h report)
//   - Server status heartbeat embed

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DordeBex.Discord
{
    /// <summary>
    /// Event hooks call the Record methods, which bump three tiers of counters. The hourly counters
    /// are reset after each hourly report and the daily counters after each daily summary. Session
    /// totals are never reset. Tick has to be called periodically to drive the hourly report, the
    /// heartbeat and the daily summary. Initialize should run first: until it does, the timestamps
    /// hold DateTime.MinValue, so the first Tick would send the hourly report and the heartbeat
    /// straight away.
    /// </summary>
    public static class DiscordStatusTracker
    {
        // ========================================================================
        //  Counters - reset each report cycle
        // ========================================================================
        private static int _joins;
        private static int _leaves;
        private static int _deaths;
        private static int _shouts;
        private static int _eventsStarted;
        private static int _worldSaves;

        // Timing
        private static DateTime _serverStartTimeUtc;
        /// <summary>
        /// This is the baseline for the 60-minute hourly interval. Tick moves it forward after each
        /// hourly attempt, whether or not a report was actually sent.
        /// </summary>
        private static DateTime _lastReportTimeUtc;
        /// <summary>
        /// This is the baseline for the configurable heartbeat interval. It only moves when the
        /// heartbeat is enabled and the interval has elapsed.
        /// </summary>
        private static DateTime _lastHeartbeatTimeUtc;

        // Peak players tracking (reset per hourly report cycle)
        private static int _peakPlayersThisHour;

        // Cumulative totals (never reset, shown as overall session stats in hourly reports)
        private static int _totalJoinsSession;
        /// <summary>
        /// Neither reset method, Initialize nor Shutdown clears these two fields, so they keep
        /// accumulating for as long as the process runs.
        /// </summary>
        private static int _totalDeathsSession;

        // ========================================================================
        //  Daily summary at Eastern Standard Time (UTC-5) midnight.
        //  The offset is fixed at UTC-5; daylight saving time is not applied.
        // ========================================================================
        private const int EasternStandardUtcOffsetHours = -5;
        /// <summary>
        /// GetEstNow adds this offset to UtcNow. For example, 04:30 UTC becomes 23:30 on the
        /// previous day.
        /// </summary>
        private static readonly TimeSpan EasternOffset = TimeSpan.FromHours(EasternStandardUtcOffsetHours);
        private const double HourlyReportIntervalMinutes = 60.0;
        private const int DailyReportHourEst = 0; // Midnight.
        // Daily counters (separate from hourly - never reset until daily summary)
        private static int _dailyJoins;
        private static int _dailyLeaves;
        private static int _dailyDeaths;
        private static int _dailyShouts;
        private static int _dailyEvents;
        private static int _dailyWorldSaves;
        private static int _dailyPeakPlayers;
        private static double _dailyPlayMinutes;
        private static readonly List<string> _dailyPlayerNames = new List<string>();
        /// <summary>
        /// This holds only the day of the month, not a full date. Tick compares it with the current
        /// EST day, and the value is -1 until Initialize runs.
        /// </summary>
        private static int _lastDailyReportEstDay = -1;

        /// <summary>
        /// Maps a platform id to its session baseline. That is the join time until the first hourly
        /// reset, and the reset time after that. Keys are compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _activeSessions = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each name appears once in this list. The Contains check in RecordJoin is case-sensitive,
        /// so names that differ only in case count as separate players.
        /// </summary>
        private static readonly List<string> _playerNamesThisHour = new List<string>();
        /// <summary>
        /// Holds the minutes from sessions that ended this hour. Sessions still open are added to
        /// this value at report time.
        /// </summary>
        private static double _playMinutesThisHour;

        // ========================================================================
        //  Initialization
        // ========================================================================

        public static void Initialize()
        {
            // All three baselines share the same moment, so the first hourly report comes one hour
            // after Initialize.
            _serverStartTimeUtc = DateTime.UtcNow;
            _lastReportTimeUtc = DateTime.UtcNow;
            _lastHeartbeatTimeUtc = DateTime.UtcNow;
            // Track per-EST-day firing to prevent double-fire.
            _lastDailyReportEstDay = GetEstNow().Day;
            ResetHourlyCounters();
            // ResetDailyCounters runs second, so it zeroes any minutes that ResetHourlyCounters
            // just moved into _dailyPlayMinutes.
            ResetDailyCounters();
        }

        public static void Shutdown()
        {
            // Sessions are cleared before the resets, so the time of players still connected is
            // discarded instead of being folded into the daily minutes.
            _activeSessions.Clear();
            _playerNamesThisHour.Clear();
            _dailyPlayerNames.Clear();
            ResetHourlyCounters();
            ResetDailyCounters();
        }

        // ========================================================================
        //  Event Tracking Methods
        // ========================================================================

        public static void RecordJoin(string playerName, string platformId)
        {
            // The counters go up even when the name or the id is empty; only the name lists and
            // the session map depend on those values.
            _joins++;
            _totalJoinsSession++;
            _dailyJoins++;
            if (!string.IsNullOrEmpty(playerName) && !_playerNamesThisHour.Contains(playerName))
                _playerNamesThisHour.Add(playerName);
            if (!string.IsNullOrEmpty(playerName) && !_dailyPlayerNames.Contains(playerName))
                _dailyPlayerNames.Add(playerName);
            // If the same id joins again, its start time is overwritten and none of the earlier
            // time is recorded.
            if (!string.IsNullOrEmpty(platformId))
                _activeSessions[platformId] = DateTime.UtcNow;
            // The peak is taken from ZNet's peer count, not from the size of _activeSessions.
            UpdatePeakPlayers();
        }

        public static void RecordLeave(string playerName, string platformId)
        {
            _leaves++;
            _dailyLeaves++;

            // A leave whose id is unknown only bumps the counters. For a known id, minutes are
            // measured from the baseline. For example: join at 10:20, hourly reset at 11:00, leave
            // at 11:15. The reset already moved 40 minutes into the daily total, and now 15
            // minutes are added to both the hourly and the daily totals.
            if (!string.IsNullOrEmpty(platformId) && _activeSessions.TryGetValue(platformId, out DateTime joinTime))
            {
                double sessionMinutes = (DateTime.UtcNow - joinTime).TotalMinutes;
                _playMinutesThisHour += sessionMinutes;
                _dailyPlayMinutes += sessionMinutes;
                _activeSessions.Remove(platformId);
            }
        }

        /// <summary>
        /// Deaths are the only event here that also updates a session total.
        /// </summary>
        public static void RecordDeath()    { _deaths++;          _totalDeathsSession++;  _dailyDeaths++; }
        public static void RecordShout()         { _shouts++;              _dailyShouts++; }
        public static void RecordEventStarted()  { _eventsStarted++;            ++_dailyEvents; }
        public static void RecordWorldSave()     { _worldSaves++;              ++_dailyWorldSaves; }

        // ========================================================================
        //  Timer & Report Generation
        // ========================================================================

        public static void Tick()
        {
            // Hourly summary
            if ((DateTime.UtcNow - _lastReportTimeUtc).TotalMinutes >= HourlyReportIntervalMinutes)
            {
                // When the hourly report is disabled or the integration is inactive,
                // SendHourlySummary returns before resetting. The hourly counters then keep
                // growing, even though this timestamp still moves forward.
                SendHourlySummary();
                _lastReportTimeUtc = DateTime.UtcNow;
            }

            // Status heartbeat
            if (DiscordIntegrationConfig.EnableStatusHeartbeat?.Value == true &&
                (DateTime.UtcNow - _lastHeartbeatTimeUtc).TotalMinutes >= DiscordIntegrationConfig.StatusHeartbeatIntervalMinutes.Value)
            {
                // The interval is read from config in minutes on every tick, so a changed value
                // takes effect without a restart.
                SendStatusHeartbeat();
                _lastHeartbeatTimeUtc = DateTime.UtcNow;
            }

            // Daily summary - fires once per EST calendar day, on the first tick in the midnight hour.
            DateTime estNow = GetEstNow();
            // Every tick from 00:00 to 00:59 EST passes the hour test, and the day comparison lets
            // only the first one fire. If no tick happens during that hour, that day gets no
            // summary.
            if (estNow.Hour == DailyReportHourEst && estNow.Day != _lastDailyReportEstDay)
            {
                SendDailySummary(estNow);
                // The day is recorded even when the daily summary is turned off, so this block
                // runs at most once per EST day.
                _lastDailyReportEstDay = estNow.Day;
            }
        }

        /// <summary>Send a simple status heartbeat embed.</summary>
        private static void SendStatusHeartbeat()
        {
            if (!DiscordIntegrationCore.IsActive()) return;
            if (DiscordIntegrationConfig.EnableStatusHeartbeat?.Value != true) return;

            try
            {
                // Uptime is measured from Initialize, not from process start.
                TimeSpan uptime = DateTime.UtcNow - _serverStartTimeUtc;
                int playerCount = GetCurrentPlayerCount();
                int gameDay = GetInGameDay();

                // The embed is green when anyone is online and yellow when the server is empty.
                var embed = new DiscordEmbed()
                    .SetTitle("💓 Server Status")
                    .SetColor(playerCount > 0 ? DiscordColors.Green : DiscordColors.Yellow)
                    .AddField("Server", GetServerName(), inline: true)
                    .AddField("Uptime", FormatDuration(uptime), inline: true)
                    .AddField("Players Online", playerCount.ToString(), inline: true);

                // GetInGameDay returns -1 when the world or time is not available, and the field
                // is then left out.
                if (gameDay >= 0)
                    embed.AddField("In-Game Day", gameDay.ToString(), inline: true);

                string playerList = GetOnlinePlayerList();
                if (!string.IsNullOrEmpty(playerList))
                    embed.AddField("Currently Online", playerList);
                else
                    embed.AddField("Currently Online", "*No players connected*");

                // This footer uses the server's local clock, not the fixed EST offset.
                embed.SetFooter($"Last updated: {DateTime.Now:HH:mm:ss}");

                // Unlike the hourly and daily reports, the heartbeat reads the display name and
                // avatar straight from config instead of going through ResolveBotIdentity.
                string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(Discord.WebhookCategory.General);
                string botName = DiscordIntegrationConfig.WebhookDisplayName?.Value ?? "Valheim Server";
                string avatarUrl = DiscordIntegrationConfig.WebhookAvatarUrl?.Value;
                DiscordWebhookService.SendEmbed(webhookUrl, embed, botName,
                    string.IsNullOrEmpty(avatarUrl) ? null : avatarUrl);

                LogVerbose($"Sent status heartbeat: uptime={FormatDuration(uptime)}, online={playerCount}");

                // Clean up old messages (24 hours)
                TriggerOldMessageCleanup();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Discord] Failed to send status heartbeat: {e.Message}");
            }
        }

        /// <summary>Trigger cleanup of messages older than 24 hours.</summary>
        private static void TriggerOldMessageCleanup()
        {
            // Deleting messages goes through the bot listener, so nothing happens while the
            // listener is disabled.
            if (DiscordIntegrationConfig.EnableBotListener?.Value != true) return;

            string token = Utilities.BotTokenFile.Token;
            // The status channel is preferred, and the chat channel is used when no status channel
            // is configured.
            string channelId = DiscordIntegrationConfig.StatusChannelId?.Value;
            if (string.IsNullOrEmpty(channelId))
                channelId = DiscordIntegrationConfig.ChatChannelId?.Value;

            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(channelId)) return;

            // Asks for removal of messages in that channel that are older than 24 hours.
            DiscordBotListener.TriggerMessageCleanup(channelId, TimeSpan.FromHours(24));
        }

        /// <summary>Build and send the hourly server report embed.</summary>
        private static void SendHourlySummary()
        {
            // Both early returns skip the ResetHourlyCounters call at the end of this method.
            if (!DiscordIntegrationCore.IsActive()) return;
            // Honor the per-feature toggle. The daily summary has its own toggle
            // (NotifyDailySummary), gated separately in SendDailySummary.
            if (DiscordIntegrationConfig.NotifyHourlySummary?.Value != true) return;

            try
            {
                // Accumulate active session time
                double currentSessionMinutes = 0;
                // Open sessions count from their baseline, so time already folded in at an earlier
                // hourly reset is not counted twice.
                foreach (var kvp in _activeSessions)
                    currentSessionMinutes += (DateTime.UtcNow - kvp.Value).TotalMinutes;

                // For example, a player who left after 25 minutes plus another who has been online
                // 30 minutes since the baseline gives 55, shown as "55m".
                double totalPlayMinutes = _playMinutesThisHour + currentSessionMinutes;
                int currentPlayers = GetCurrentPlayerCount();
                TimeSpan uptime = DateTime.UtcNow - _serverStartTimeUtc;

                var embed = new DiscordEmbed()
                    .SetTitle("📊 Hourly Server Report")
                    .SetColor(DiscordColors.Blue)
                    .AddField("Uptime", FormatDuration(uptime), inline: true)
                    .AddField("Online Now", currentPlayers.ToString(), inline: true)
                    .AddField("Peak This Hour", _peakPlayersThisHour.ToString(), inline: true)
                    .AddField("Joins", _joins.ToString(), inline: true)
                    .AddField("Leaves", _leaves.ToString(), inline: true)
                    .AddField("Deaths", _deaths.ToString(), inline: true)
                    .AddField("Shouts", _shouts.ToString(), inline: true)
                    .AddField("Events", _eventsStarted.ToString(), inline: true)
                    .AddField("World Saves", _worldSaves.ToString(), inline: true);

                if (totalPlayMinutes > 0)
                    embed.AddField("Total Play Time", FormatDuration(TimeSpan.FromMinutes(totalPlayMinutes)), inline: true);

                // Session-wide totals (across all hours since server start)
                embed.AddField("Session Joins", _totalJoinsSession.ToString(), inline: true);
                embed.AddField("Session Deaths", _totalDeathsSession.ToString(), inline: true);

                if (_playerNamesThisHour.Count > 0)
                {
                    // Names are listed in join order, and only the first 20 are shown. With 23
                    // names the field ends with " (+3 more)".
                    string playerList = string.Join(", ", _playerNamesThisHour.Take(20));
                    if (_playerNamesThisHour.Count > 20)
                        playerList += $" (+{_playerNamesThisHour.Count - 20} more)";
                    embed.AddField("Active Players This Hour", playerList);
                }

                string currentOnline = GetOnlinePlayerList();
                if (!string.IsNullOrEmpty(currentOnline))
                    embed.AddField("Currently Online", currentOnline);

                int gameDay = GetInGameDay();
                if (gameDay >= 0)
                    embed.AddField("In-Game Day", gameDay.ToString(), inline: true);

                string serverName = GetServerName();
                // This footer text assumes the fixed 60-minute interval.
                embed.SetFooter($"{serverName} • Next report in 1 hour");

                string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(Discord.WebhookCategory.General);
                ResolveBotIdentity(out string botName, out string avatarUrl);
                DiscordWebhookService.SendEmbed(webhookUrl, embed, botName, avatarUrl);
                LogVerbose($"Sent hourly summary: {_joins}j/{_leaves}l/{_deaths}d, peak={_peakPlayersThisHour}, online={currentPlayers}");
            }
            catch (Exception e)
            {
                // The exception is only logged. The reset below sits outside the try, so it still
                // runs after a failed send.
                Debug.LogWarning($"[Discord] Failed to send hourly summary: {e.Message}");
            }

            // Reset local hourly counters
            ResetHourlyCounters();
        }

        /// <summary>
        /// Send the once-per-EST-day summary covering ALL of yesterday's activity.
        ///
        /// Reads from daily counters (only ever reset at midnight).
        /// </summary>
        private static void SendDailySummary(DateTime estNow)
        {
            if (!DiscordIntegrationCore.IsActive()) return;
            // Both early returns skip ResetDailyCounters, so the daily totals carry over into the
            // next day.
            if (DiscordIntegrationConfig.NotifyDailySummary?.Value != true) return;

            try
            {
                // Accumulate active session time
                double currentSessionMinutes = 0;
                // Adds time from open sessions since the last hourly baseline. Time before that
                // baseline is already in _dailyPlayMinutes.
                foreach (var kvp in _activeSessions)
                    currentSessionMinutes += (DateTime.UtcNow - kvp.Value).TotalMinutes;

                // Session minutes are measured from the last hourly baseline; the time before it
                // was added to the daily minutes at that reset.
                double totalPlayMinutes = _dailyPlayMinutes + currentSessionMinutes;
                int currentPlayers = GetCurrentPlayerCount();
                TimeSpan uptime = DateTime.UtcNow - _serverStartTimeUtc;
                // The summary fires during the EST midnight hour, so it is labeled with the
                // previous EST date.
                DateTime yesterdayEst = estNow.AddDays(-1);
                string dateLabel = yesterdayEst.ToString("MMMM d, yyyy");

                var embed = new DiscordEmbed()
                    .SetTitle("📅 Daily Server Report — " + dateLabel)
                    .SetColor(DiscordColors.Purple)
                    .AddField("Server Uptime", FormatDuration(uptime), inline: true)
                    .AddField("Online Now", currentPlayers.ToString(), inline: true)
                    .AddField("Peak Players", _dailyPeakPlayers.ToString(), inline: true)
                    .AddField("Joins", _dailyJoins.ToString(), inline: true)
                    .AddField("Leaves", _dailyLeaves.ToString(), inline: true)
                    .AddField("Deaths", _dailyDeaths.ToString(), inline: true)
                    .AddField("Shouts", _dailyShouts.ToString(), inline: true)
                    .AddField("Raids", _dailyEvents.ToString(), inline: true)
                    .AddField("World Saves", _dailyWorldSaves.ToString(), inline: true);

                if (totalPlayMinutes > 0)
                    embed.AddField("Total Play Time", FormatDuration(TimeSpan.FromMinutes(totalPlayMinutes)), inline: true);

                embed.AddField("Session Joins", _totalJoinsSession.ToString(), inline: true);
                embed.AddField("Session Deaths", _totalDeathsSession.ToString(), inline: true);

                if (_dailyPlayerNames.Count > 0)
                {
                    // Up to 30 names are listed here, compared with 20 in the hourly report.
                    string playerList = string.Join(", ", _dailyPlayerNames.Take(30));
                    if (_dailyPlayerNames.Count > 30)
                        playerList += $" (+{_dailyPlayerNames.Count - 30} more)";
                    // The field header shows the full count, even when the list itself is cut
                    // short.
                    embed.AddField($"Players Active Today ({_dailyPlayerNames.Count})", playerList);
                }

                string currentOnline = GetOnlinePlayerList();
                if (!string.IsNullOrEmpty(currentOnline))
                    embed.AddField("Currently Online", currentOnline);

                int gameDay = GetInGameDay();
                if (gameDay >= 0)
                    embed.AddField("In-Game Day", gameDay.ToString(), inline: true);

                string serverName = GetServerName();
                embed.SetFooter($"{serverName} • Next daily report in ~24 hours (midnight EST)");

                string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(Discord.WebhookCategory.General);
                ResolveBotIdentity(out string botName, out string avatarUrl);
                DiscordWebhookService.SendEmbed(webhookUrl, embed, botName, avatarUrl);
                LogVerbose($"Sent daily summary for {dateLabel}: {_dailyJoins}j/{_dailyLeaves}l/{_dailyDeaths}d, peak={_dailyPeakPlayers}, online={currentPlayers}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Discord] Failed to send daily summary: {e.Message}");
            }

            // Reset daily counters for the new day.
            ResetDailyCounters();
        }

        // ========================================================================
        //  Helpers
        // ========================================================================

        /// <summary>
        /// Resolve the bot username and avatar URL for the periodic reports.
        /// The operator's configured display name and avatar URL win when set;
        /// otherwise the bot identity defaults are used.
        /// </summary>
        private static void ResolveBotIdentity(out string username, out string avatarUrl)
        {
            // Operator settings win when set; otherwise fall back to the defaults.
            string operatorName = DiscordIntegrationConfig.WebhookDisplayName?.Value;
            // An empty configured name counts as unset and falls back to the bot identity default.
            username = !string.IsNullOrEmpty(operatorName)
                ? operatorName
                : DiscordBotIdentity.ResolveUsername("Valheim Server");

            string operatorAvatar = DiscordIntegrationConfig.WebhookAvatarUrl?.Value;
            // The avatar follows the same rule as the name: a non-empty configured value wins,
            // otherwise the default is resolved.
            avatarUrl = !string.IsNullOrEmpty(operatorAvatar)
                ? operatorAvatar
                : DiscordBotIdentity.ResolveAvatarUrl(null);
        }

        /// <summary>Full reset of all daily counters. Called once per day at midnight EST.</summary>
        private static void ResetDailyCounters()
        {
            _dailyJoins = 0;
            _dailyLeaves = 0;
            _dailyDeaths = 0;
            _dailyShouts = 0;
            _dailyEvents = 0;
            _dailyWorldSaves = 0;
            // The peak starts at the number of players online now, so it can never report fewer
            // than were present at the reset.
            _dailyPeakPlayers = GetCurrentPlayerCount();
            _dailyPlayMinutes = 0;
            _dailyPlayerNames.Clear();

            // Pre-populate the daily player list with anyone currently online, so that
            // anyone who has already been online for a while is represented.
            if (ZNet.instance != null)
            {
                // Players still connected at the reset are added without any Contains check. Later
                // joins go through RecordJoin's duplicate check.
                var peers = ZNet.instance.GetPeers();
                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        if (!string.IsNullOrEmpty(peer?.m_playerName))
                            _dailyPlayerNames.Add(peer.m_playerName);
                    }
                }
            }
        }

        /// <summary>
        /// No daylight saving is applied. For example, 05:10 UTC becomes 00:10 EST, which is the
        /// hour the daily summary looks for.
        /// </summary>
        private static DateTime GetEstNow()
        {
            // Fixed UTC-5 offset from the server's UTC clock
            return DateTime.UtcNow + EasternOffset;
        }

        // Cumulative totals are NEVER reset. Shown as "session totals" in hourly reports.
        // Daily summaries need _daily ones at midnight only. Separate functions, not shared globals.
        private static void ResetHourlyCounters()
        {
            _joins = 0;
            _leaves = 0;
            _deaths = 0;
            _shouts = 0;
            _eventsStarted = 0;
            _worldSaves = 0;
            // The hourly peak is seeded with the current player count for the same reason as the
            // daily peak.
            _peakPlayersThisHour = GetCurrentPlayerCount();
            _playMinutesThisHour = 0;
            _playerNamesThisHour.Clear();

            // Keep active sessions but reset their timing baseline; the time before it goes to
            // the daily play minutes first, so it is not lost from the daily total.
            var ids = _activeSessions.Keys.ToList();
            // A single timestamp is used, so every session gets the same new baseline.
            var now = DateTime.UtcNow;
            foreach (var id in ids)
            {
                // For example, a baseline of 10:20 and a reset at 11:00 add 40 minutes to the
                // daily total before the baseline moves to 11:00.
                _dailyPlayMinutes += (now - _activeSessions[id]).TotalMinutes;
                _activeSessions[id] = now;
            }
        }

        private static void UpdatePeakPlayers()
        {
            // Both the hourly and the daily peaks only ever rise between their resets.
            int current = GetCurrentPlayerCount();
            if (current > _peakPlayersThisHour) _peakPlayersThisHour = current;
            if (current > _dailyPeakPlayers) _dailyPeakPlayers = current;
        }

        private static int GetCurrentPlayerCount()
        {
            // Any exception, or a missing ZNet, gives 0 instead of propagating.
            try { return ZNet.instance?.GetPeers()?.Count ?? 0; }
            catch { return 0; }
        }

        private static string GetOnlinePlayerList()
        {
            try
            {
                var peers = ZNet.instance?.GetPeers();
                // Returns null when there are no peers, and each caller either shows a placeholder
                // or leaves the field out.
                if (peers == null || peers.Count == 0) return null;

                // Collect player names
                var names = new List<string>();
                foreach (var peer in peers)
                {
                    if (!string.IsNullOrEmpty(peer?.m_playerName))
                        names.Add(peer.m_playerName);
                }

                if (names.Count == 0) return null;
                // Shows 20 names at most and adds a "+N more" suffix for the rest, the same as the
                // hourly list.
                string list = string.Join(", ", names.Take(20));
                if (names.Count > 20)
                    list += $" (+{names.Count - 20} more)";
                return list;
            }
            catch { return null; }
        }

        private static int GetInGameDay()
        {
            try
            {
                if (EnvMan.instance == null || ZNet.instance == null) return -1;
                // The in-game day comes from EnvMan, computed from the network time of ZNet.
                return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            }
            catch { return -1; }
        }

        private static string GetServerName()
        {
            return Utilities.ServerNameResolver.GetOperatorServerName();
        }

        private static string FormatDuration(TimeSpan ts)
        {
            // The whole days, or the whole hours, come from the total, and the rest come from the
            // components. For example, 26h05m gives "1d 2h 5m", 90 minutes gives "1h 30m", and 45
            // seconds gives "0m".
            if (ts.TotalDays >= 1)
                return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
            else if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}h {ts.Minutes}m";
            else
                return $"{ts.Minutes}m";
        }

        private static void LogVerbose(string msg)
        {
            // Messages are only written when VerboseLogging exists and is turned on.
            if (DiscordIntegrationConfig.VerboseLogging != null && DiscordIntegrationConfig.VerboseLogging.Value)
                Debug.Log($"[Discord] {msg}");
        }
    }
}
