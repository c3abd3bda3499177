/*
 * Declares the Discord integration settings as static BepInEx config entries, binds each one to
 * the config file with a default and a description, and picks which of them are handed to a shared
 * sync object. Initialize has to run first. It strips any leftover BotToken key from the file and
 * then assigns every field; until then every field is null. BindToSync then passes a subset of
 * those already-bound entries to the given ConfigSync. ResolveWebhookUrl reads the bound URL
 * entries when a message is sent, and uses the general URL when a category's own URL is empty.
 */
using BepInEx.Configuration;

namespace DordeBex.Discord
{
    /// <summary>
    /// All members are static, so the whole process shares one set of entries. Calling Initialize
    /// again reassigns the fields, and every reader then sees the new entry objects.
    /// </summary>
    public static class DiscordIntegrationConfig
    {
        // General
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> VerboseLogging;

        // Webhook URLs
        public static ConfigEntry<string> GeneralWebhookUrl;
        public static ConfigEntry<string> AntiCheatWebhookUrl;
        public static ConfigEntry<string> ChatWebhookUrl;
        /// <summary>
        /// Read through the ClientLog category in ResolveWebhookUrl and, like the other category
        /// URLs, replaced there by GeneralWebhookUrl when empty.
        /// </summary>
        public static ConfigEntry<string> ClientLogWebhookUrl;

        // Event toggles
        public static ConfigEntry<bool> NotifyServerStart;
        public static ConfigEntry<bool> NotifyServerStop;
        public static ConfigEntry<bool> NotifyServerSave;
        public static ConfigEntry<bool> NotifyPlayerJoin;
        public static ConfigEntry<bool> NotifyPlayerLeave;
        public static ConfigEntry<bool> NotifyPlayerDeath;
        public static ConfigEntry<bool> NotifyPlayerShout;
        public static ConfigEntry<bool> NotifyPlayerSay;
        public static ConfigEntry<bool> NotifyPlayerWhisper;
        public static ConfigEntry<bool> NotifyRandomEvent;
        public static ConfigEntry<bool> NotifyNewDay;
        public static ConfigEntry<bool> NotifyAntiCheatKick;
        public static ConfigEntry<bool> NotifyAntiCheatViolation;
        public static ConfigEntry<bool> NotifyAdminCheatDetected;
        public static ConfigEntry<bool> NotifyAdminCommandSnapshot;
        public static ConfigEntry<bool> NotifyServerListChanged;

        // Screenshots (death shot, achievement, skill level-up, EWP 'screenshot' action)
        public static ConfigEntry<string> ScreenshotsWebhookUrl;
        public static ConfigEntry<bool> DeathScreenshots;
        public static ConfigEntry<bool> AchievementScreenshots;
        public static ConfigEntry<bool> SkillLevelUpScreenshots;
        /// <summary>
        /// Stored as given. Bind receives only a description, with no acceptable-value range, so
        /// zero or negative values are kept as entered.
        /// </summary>
        public static ConfigEntry<int> SkillLevelUpMinLevel;   // spam guard: only announce level-ups at/above this
        public static ConfigEntry<int> SkillLevelUpStep;        // only every Nth level (5 -> 10,15,20); 1 = every level
        public static ConfigEntry<bool> EwpPokeScreenshots;     // EWP 'screenshot' rule action -> player screenshot

        // Kick forensics
        public static ConfigEntry<bool> SendModListOnKick;
        public static ConfigEntry<bool> SendBepInExLogOnKick;

        // Status summaries
        public static ConfigEntry<bool> NotifyHourlySummary;
        public static ConfigEntry<bool> NotifyDailySummary;
        public static ConfigEntry<bool> EnableStatusHeartbeat;
        /// <summary>
        /// A float measured in minutes, default 15. The 1-60 range appears only in the description
        /// text, because no value range is attached to the binding.
        /// </summary>
        public static ConfigEntry<float> StatusHeartbeatIntervalMinutes;

        // Client log webhook
        public static ConfigEntry<bool> NotifyClientLoginArtifacts;
        public static ConfigEntry<bool> AttachFullClientLogOnLogin;
        public static ConfigEntry<bool> AttachModListOnLogin;
        public static ConfigEntry<bool> AttachErrorsWarningsOnLogin;
        public static ConfigEntry<bool> OnlyNotifyLoginIfErrorsOrWarnings;

        // Reaction-triggered full-log upload
        public static ConfigEntry<bool> EnableLogRequestReaction;
        /// <summary>
        /// The default is a single code point above U+FFFF written with a \U escape, so the .NET
        /// string stores it as a surrogate pair of two chars.
        /// </summary>
        public static ConfigEntry<string> LogRequestReactionEmoji;
        /// <summary>
        /// Held as plain comma-separated text. Nothing in this class parses or validates it.
        /// </summary>
        public static ConfigEntry<string> BotAdminDiscordIds;

        // Server admin (Server Manager panel)
        public static ConfigEntry<string> ServerManagerWebhookUrl;
        public static ConfigEntry<string> ServerManagerChannelId;

        // Webhook appearance
        public static ConfigEntry<string> WebhookDisplayName;
        public static ConfigEntry<string> WebhookAvatarUrl;

        // Discord bot listener (inbound Discord -> game chat relay + server status)
        public static ConfigEntry<bool> EnableBotListener;
        public static ConfigEntry<string> ChatChannelId;
        public static ConfigEntry<string> StatusChannelId;
        /// <summary>
        /// A float measured in seconds, default 3. The 1-30 range is descriptive text only, with no
        /// range attached to the entry.
        /// </summary>
        public static ConfigEntry<float> BotPollIntervalSeconds;
        public static ConfigEntry<string> DiscordGuildId;

        /// <summary>
        /// Clears the legacy key first, then binds each entry in order. BepInEx identifies an entry
        /// by its section plus its key, so renaming either one leaves an existing saved value
        /// orphaned and the default is used instead. Changing only a description or a default keeps
        /// values already stored in the file.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // Drop an orphaned leftover "BotToken" key from older builds before binding,
            // and write the shared config back so the file matches without a restart.
            StripLegacyBotTokenKey(config);

            // General
            Enabled = config.Bind("Discord", "Enabled", false,
                "Enable Discord webhook integration. Only active on server/host.");
            VerboseLogging = config.Bind("Discord", "VerboseLogging", false,
                "Enable detailed Discord integration debug logging.");

            // Webhook URLs
            GeneralWebhookUrl = config.Bind("Discord.Webhooks", "GeneralWebhookUrl", "",
                "Discord webhook URL for general events (join, leave, death, server status). " +
                "Must be a valid Discord webhook URL (https://discord.com/api/webhooks/...).");
            // The fallback this description mentions happens in ResolveWebhookUrl. The bound entry
            // itself just holds an empty string.
            AntiCheatWebhookUrl = config.Bind("Discord.Webhooks", "AntiCheatWebhookUrl", "",
                "Discord webhook URL for anti-cheat notifications (kicks, violations). " +
                "Falls back to GeneralWebhookUrl if empty.");
            ChatWebhookUrl = config.Bind("Discord.Webhooks", "ChatWebhookUrl", "",
                "Discord webhook URL for in-game chat relay (shout messages). " +
                "Falls back to GeneralWebhookUrl if empty.");
            ClientLogWebhookUrl = config.Bind("Discord.Webhooks", "ClientLogWebhookUrl", "",
                "Discord webhook URL for per-login client log forwarding (full BepInEx log, mod list, errors+warnings report). " +
                "Fires on every successful client login so admins can audit what mods the client is running and whether their session is clean. " +
                "Falls back to GeneralWebhookUrl if empty.");
            ScreenshotsWebhookUrl = config.Bind("Discord.Webhooks", "ScreenshotsWebhookUrl", "",
                "Discord webhook URL for ALL screenshot posts - deaths, achievements, skill level-ups, and EWP-triggered screenshots all go here. " +
                "Falls back to GeneralWebhookUrl if empty.");

            // Event toggles
            NotifyServerStart = config.Bind("Discord.Events", "NotifyServerStart", true,
                "Send webhook when server starts.");
            NotifyServerStop = config.Bind("Discord.Events", "NotifyServerStop", true,
                "Send webhook when server stops.");
            NotifyServerSave = config.Bind("Discord.Events", "NotifyServerSave", false,
                "Send webhook when world is saved. Disabled by default (frequent).");
            NotifyPlayerJoin = config.Bind("Discord.Events", "NotifyPlayerJoin", true,
                "Send webhook when a player joins.");
            NotifyPlayerLeave = config.Bind("Discord.Events", "NotifyPlayerLeave", true,
                "Send webhook when a player leaves.");
            NotifyPlayerDeath = config.Bind("Discord.Events", "NotifyPlayerDeath", true,
                "Send webhook when a player dies.");

            DeathScreenshots = config.Bind("Discord.Events", "DeathScreenshots", true,
                "Attach a screenshot of the dying player's screen to the death webhook. The client captures the shot at the moment of death and ships it to the server (synced to clients).");

            AchievementScreenshots = config.Bind("Discord.Events", "AchievementScreenshots", true,
                "Post achievement completions (with a screenshot of the player's screen at the moment) to the progress webhook. Requires FiresRPGmaker on the client for achievement detection - without it nothing fires (synced to clients).");
            SkillLevelUpScreenshots = config.Bind("Discord.Events", "SkillLevelUpScreenshots", true,
                "Post skill level-ups (with a screenshot showing the level-up toast) to the progress webhook (synced to clients).");
            SkillLevelUpMinLevel = config.Bind("Discord.Events", "SkillLevelUpMinLevel", 10,
                "Only announce skill level-ups at or above this level (spam control; synced to clients).");
            SkillLevelUpStep = config.Bind("Discord.Events", "SkillLevelUpStep", 5,
                "Only announce skill levels divisible by this (10, 15, 20... with the default 5). Set 1 to announce every level (synced to clients).");
            EwpPokeScreenshots = config.Bind("Discord.Events", "EwpPokeScreenshots", true,
                "ExpandWorldPrefabs integration: an EWP rule that pokes a Player with parameter 'screenshot' (or 'screenshot:caption') makes that player's client capture its screen and post it to the progress webhook. Inert when EWP isn't installed. Per-player 5s cooldown.");

            NotifyPlayerShout = config.Bind("Discord.Events", "NotifyPlayerShout", true,
                "Send webhook when a player shouts in chat (/s, global range).");
            NotifyPlayerSay = config.Bind("Discord.Events", "NotifyPlayerSay", true,
                "Send webhook when a player uses normal local-range chat (/say, the default Enter-key chat).");
            NotifyPlayerWhisper = config.Bind("Discord.Events", "NotifyPlayerWhisper", true,
                "Send webhook when a player whispers (/w, private to nearest player). Turn off if your server treats whispers as private and shouldn't surface them in Discord.");
            NotifyRandomEvent = config.Bind("Discord.Events", "NotifyRandomEvent", true,
                "Send webhook when a random event (raid) starts/stops.");
            NotifyNewDay = config.Bind("Discord.Events", "NotifyNewDay", false,
                "Send webhook on each new in-game day. Disabled by default (frequent).");
            NotifyAntiCheatKick = config.Bind("Discord.Events", "NotifyAntiCheatKick", true,
                "Send webhook when VAngarde kicks a player.");
            NotifyAntiCheatViolation = config.Bind("Discord.Events", "NotifyAntiCheatViolation", true,
                "Send webhook when VAngarde detects a violation (even in log-only mode).");
            NotifyAdminCheatDetected = config.Bind("Discord.Events", "NotifyAdminCheatDetected", true,
                "Send webhook when an admin trips a behavioral cheat detection (logged, not kicked — monitor mode).");
            NotifyAdminCommandSnapshot = config.Bind("Discord.Events", "NotifyAdminCommandSnapshot", true,
                "Send webhook when an admin toggles a cheat/debug command (devcommands/debugmode/god/ghost/fly/nocost).");
            NotifyServerListChanged = config.Bind("Discord.Events", "NotifyServerListChanged", true,
                "Send a readout to the anti-cheat channel when a server-side VAngarde mod list changes (enforced/exact-match, whitelist, server-only, blacklist), so players can see what's allowed.");

            // Kick forensics
            SendModListOnKick = config.Bind("Discord.Events", "SendModListOnKick", true,
                "Attach the kicked player's mod list as a text file to the kick webhook. Useful for debugging which mods caused the violation.");
            SendBepInExLogOnKick = config.Bind("Discord.Events", "SendBepInExLogOnKick", true,
                "Attach the kicked client's BepInEx output log to the kick webhook. The client sends the tail of their log with their challenge response. Falls back to the server's log if the client's log wasn't received.");

            // Status summaries
            NotifyHourlySummary = config.Bind("Discord.Events", "NotifyHourlySummary", true,
                "Send a rich status embed every hour with player activity, uptime, and session stats.");
            NotifyDailySummary = config.Bind("Discord.Events", "NotifyDailySummary", true,
                "Send a daily recap embed at midnight Eastern Time (EST/EDT) with a full 24-hour summary.");

            // Status heartbeat
            EnableStatusHeartbeat = config.Bind("Discord.Events", "EnableStatusHeartbeat", false,
                "Send periodic status heartbeat messages to the status channel showing server uptime and online players. " +
                "Automatically cleans up messages older than 24 hours. Independent from hourly summaries.");
            // The 15f literal makes this a float entry. An int default here would produce a
            // ConfigEntry<int>, which cannot be assigned to the ConfigEntry<float> field.
            StatusHeartbeatIntervalMinutes = config.Bind("Discord.Events", "StatusHeartbeatIntervalMinutes", 15f,
                "How often (in minutes) to send status heartbeat updates. Range: 1-60. Default: 15 minutes.");

            // Client log webhook
            NotifyClientLoginArtifacts = config.Bind("Discord.ClientLogs", "NotifyClientLoginArtifacts", false,
                "Send a Discord embed with the client's BepInEx log, mod list, and errors/warnings summary on every successful client login. " +
                "Routes to ClientLogWebhookUrl (or GeneralWebhookUrl).");
            AttachFullClientLogOnLogin = config.Bind("Discord.ClientLogs", "AttachFullClientLogOnLogin", false,
                "Attach the client's full BepInEx LogOutput.log as a .log file. Can be large (1-10 MB). " +
                "Default OFF: enable EnableLogRequestReaction below to fetch the log on demand by reacting to the login snapshot in Discord instead of auto-attaching it every time.");
            AttachModListOnLogin = config.Bind("Discord.ClientLogs", "AttachModListOnLogin", true,
                "Attach the client's mod list (GUID=Version) as a .txt file.");
            AttachErrorsWarningsOnLogin = config.Bind("Discord.ClientLogs", "AttachErrorsWarningsOnLogin", true,
                "Attach only the Error/Warning/Exception lines extracted from the client log as a .txt file.");
            OnlyNotifyLoginIfErrorsOrWarnings = config.Bind("Discord.ClientLogs", "OnlyNotifyLoginIfErrorsOrWarnings", false,
                "If true, only fire the login webhook when the client's log contains at least one error or warning. " +
                "Recommended for busy servers to reduce Discord noise.");

            EnableLogRequestReaction = config.Bind("Discord.ClientLogs", "EnableLogRequestReaction", true,
                "Show a \"React with {emoji} to request the full log\" footer on every login snapshot. " +
                "When an authorised Discord user (see BotAdminDiscordIds) adds that reaction, the server posts the cached full LogOutput.log to the same webhook. " +
                "Requires the bot listener to be enabled.");
            LogRequestReactionEmoji = config.Bind("Discord.ClientLogs", "LogRequestReactionEmoji", "\U0001F4E5",
                "Emoji used for log-request reactions. Any single-codepoint Unicode emoji works. Default is the ??  inbox-tray glyph.");
            BotAdminDiscordIds = config.Bind("Discord.ClientLogs", "BotAdminDiscordIds", "",
                "Comma-separated Discord user IDs allowed to trigger full-log uploads via reaction. " +
                "Right-click a user in Discord (with developer mode on) ? Copy User ID. Leave empty to block every request.");

            // Bound in its own "Discord.ServerManager" section, not with the other URLs under
            // "Discord.Webhooks", so it is edited there in the file.
            ServerManagerWebhookUrl = config.Bind("Discord.ServerManager", "ServerManagerWebhookUrl", "",
                "PRIVATE admin-only Discord webhook URL for the Server Manager control panel. " +
                "This is where the live-updating 'Server Online' heartbeat posts (player list, uptime, last heartbeat) AND the restart/stop reaction controls live. " +
                "DO NOT point this at a public channel - anyone with reaction perms there could trigger a restart/stop. Use a private admin-only channel. " +
                "Leave empty to disable the manager panel entirely.");
            ServerManagerChannelId = config.Bind("Discord.ServerManager", "ServerManagerChannelId", "",
                "Discord channel ID for the Server Manager control panel. Right-click the channel in Discord (developer mode on) -> Copy Channel ID. " +
                "Required so the bot can edit the rolling heartbeat message and poll reactions. Falls back to BotListener.StatusChannelId if empty.");

            // Webhook appearance
            WebhookDisplayName = config.Bind("Discord.Appearance", "WebhookDisplayName", "Valheim Server",
                "Display name shown on Discord webhook messages.");
            WebhookAvatarUrl = config.Bind("Discord.Appearance", "WebhookAvatarUrl", "",
                "Avatar image URL for webhook messages. Leave empty for default.");

            // Bot listener
            EnableBotListener = config.Bind("Discord.BotListener", "EnableBotListener", false,
                "Enable the Discord bot listener that relays messages from a Discord channel into the game server chat. " +
                "Requires a valid bot token (set in DordeBex_BotToken.cfg at the Valheim install root, NOT in this config file) and a ChatChannelId set below.");
            ChatChannelId = config.Bind("Discord.BotListener", "ChatChannelId", "",
                "Discord Channel ID to listen for messages. Right-click the channel in Discord ? Copy Channel ID. " +
                "This should be the same channel your ChatWebhookUrl posts to.");
            StatusChannelId = config.Bind("Discord.BotListener", "StatusChannelId", "",
                "Discord Channel ID where the crash detector posts its live-updating status message. " +
                "The bot must have Send Messages permission in this channel. Leave empty to use ChatChannelId instead.");
            BotPollIntervalSeconds = config.Bind("Discord.BotListener", "BotPollIntervalSeconds", 3f,
                "How often (in seconds) to poll Discord for new messages. Lower = faster relay, more API calls. " +
                "Range: 1-30. Discord rate limit is ~5 requests/second.");
            DiscordGuildId = config.Bind("Discord.BotListener", "DiscordGuildId", "",
                "Your Discord Server (Guild) ID. Required for @mention resolution in chat webhooks. " +
                "Right-click your server name in Discord ? Copy Server ID.");
        }

        /// <summary>
        /// Register config entries with the shared configuration sync.
        /// Called after Initialize() so all BepInEx.Config entries are already bound.
        /// </summary>
        public static void BindToSync(ConfigSync configSync)
        {
            // A null sync object makes this method a no-op that registers nothing. The bindings
            // made by Initialize are not affected.
            if (configSync == null) return;

            // General
            configSync.AddConfigEntry(Enabled);
            configSync.AddConfigEntry(VerboseLogging);

            // Event toggles
            configSync.AddConfigEntry(NotifyServerStart);
            configSync.AddConfigEntry(NotifyServerStop);
            configSync.AddConfigEntry(NotifyServerSave);
            configSync.AddConfigEntry(NotifyPlayerJoin);
            configSync.AddConfigEntry(NotifyPlayerLeave);
            configSync.AddConfigEntry(NotifyPlayerDeath);
            // DeathScreenshots is registered with the event toggles here, although its field is
            // declared with the screenshot settings.
            configSync.AddConfigEntry(DeathScreenshots);

            // Achievements / skill level-ups / EWP-poke screenshots
            configSync.AddConfigEntry(AchievementScreenshots);
            configSync.AddConfigEntry(SkillLevelUpScreenshots);
            configSync.AddConfigEntry(SkillLevelUpMinLevel);
            configSync.AddConfigEntry(SkillLevelUpStep);
            configSync.AddConfigEntry(EwpPokeScreenshots);

            configSync.AddConfigEntry(NotifyPlayerShout);
            configSync.AddConfigEntry(NotifyPlayerSay);
            configSync.AddConfigEntry(NotifyPlayerWhisper);
            configSync.AddConfigEntry(NotifyRandomEvent);
            configSync.AddConfigEntry(NotifyNewDay);
            configSync.AddConfigEntry(NotifyAntiCheatKick);
            configSync.AddConfigEntry(NotifyAntiCheatViolation);
            configSync.AddConfigEntry(NotifyAdminCheatDetected);
            configSync.AddConfigEntry(NotifyAdminCommandSnapshot);
            configSync.AddConfigEntry(NotifyServerListChanged);

            // Kick forensics
            configSync.AddConfigEntry(SendModListOnKick);
            configSync.AddConfigEntry(SendBepInExLogOnKick);

            // Status summaries
            configSync.AddConfigEntry(NotifyHourlySummary);
            configSync.AddConfigEntry(NotifyDailySummary);

            // Status heartbeat
            configSync.AddConfigEntry(EnableStatusHeartbeat);
            configSync.AddConfigEntry(StatusHeartbeatIntervalMinutes);

            // Webhook appearance
            configSync.AddConfigEntry(WebhookDisplayName);
            configSync.AddConfigEntry(WebhookAvatarUrl);

            // Client login webhook
            configSync.AddConfigEntry(NotifyClientLoginArtifacts);
            configSync.AddConfigEntry(AttachFullClientLogOnLogin);
            configSync.AddConfigEntry(AttachModListOnLogin);
            configSync.AddConfigEntry(AttachErrorsWarningsOnLogin);
            configSync.AddConfigEntry(OnlyNotifyLoginIfErrorsOrWarnings);
            // The reaction toggle is synced, but the emoji and BotAdminDiscordIds it works with
            // are only bound in Initialize and never registered here.
            configSync.AddConfigEntry(EnableLogRequestReaction);

            // NOTE: webhook URLs, BotAdminDiscordIds, LogRequestReactionEmoji,
            // ServerManagerWebhookUrl/ServerManagerChannelId and the bot listener
            // settings are deliberately NOT synced.
        }

        /// <summary>
        /// Resolve the appropriate webhook URL for a given category.
        /// Falls back to GeneralWebhookUrl if the category-specific URL is empty.
        /// </summary>
        public static string ResolveWebhookUrl(WebhookCategory category)
        {
            // Starts as null, so any category value without its own case below goes straight to
            // the general URL.
            string url = null;
            // For example, Chat with an empty ChatWebhookUrl gives url "", which IsNullOrEmpty
            // rejects, so GeneralWebhookUrl's value is returned. If that is also empty, "" is
            // returned.
            switch (category)
            {
                case WebhookCategory.AntiCheat:
                    // The null-conditional access makes an unassigned field yield null instead of
                    // throwing, and null then falls through to the general URL.
                    url = AntiCheatWebhookUrl?.Value;
                    break;
                case WebhookCategory.Chat:
                    url = ChatWebhookUrl?.Value;
                    break;
                case WebhookCategory.ClientLog:
                    url = ClientLogWebhookUrl?.Value;
                    break;
                case WebhookCategory.Screenshots:
                    url = ScreenshotsWebhookUrl?.Value;
                    break;
            }

            // Only null or empty triggers the fallback. A value made of spaces is returned as it
            // stands.
            if (string.IsNullOrEmpty(url))
                url = GeneralWebhookUrl?.Value;

            // The result is null when called before Initialize and empty when no general URL is
            // set. This method does no further checks.
            return url;
        }

        /// <summary>
        /// Removes the pre-move "BotToken" key if an older build left one in the
        /// shared config. Such a key is now an orphan (BepInEx keeps the entry
        /// around because no Bind() call owns it any more) - we log it once
        /// to Debug so server owners can see why it stopped reappearing, then
        /// drop it and re-save so the file matches the in-memory state.
        /// </summary>
        private static void StripLegacyBotTokenKey(ConfigFile config)
        {
            // Everything below runs inside one try, so a reflection or save failure only logs a
            // warning and Initialize goes on to bind the entries.
            try
            {
                // OrphanedEntries is looked up by reflection.
                var orphansProp = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance);
                // The property is looked up by name with public and non-public instance flags. If
                // it is absent or is not an IDictionary, the cast yields null and the method
                // returns without touching the file.
                var orphansObj = orphansProp?.GetValue(config) as System.Collections.IDictionary;
                if (orphansObj == null || orphansObj.Count == 0) return;

                // Matches are collected first and removed in a second pass, because removing
                // entries from a dictionary while enumerating it invalidates the enumerator and
                // throws.
                var toRemove = new System.Collections.Generic.List<object>();
                foreach (System.Collections.DictionaryEntry d in orphansObj)
                {
                    var keyDef = d.Key;
                    // Each dictionary key is handled as an object, and its Key property is read by
                    // reflection. A key without such a property, or with a non-string value, gives
                    // null and does not match.
                    var keyName = keyDef?.GetType().GetProperty("Key")?.GetValue(keyDef) as string;
                    // The comparison is ordinal and case-insensitive, so "bottoken" also matches.
                    // The section is never checked, so a BotToken key in any section is removed.
                    if (!string.Equals(keyName, "BotToken", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    toRemove.Add(keyDef);
                }
                // When nothing matched, the method returns before Save, so a file without the
                // legacy key is not rewritten.
                if (toRemove.Count == 0) return;

                foreach (var k in toRemove) orphansObj.Remove(k);
                // Save runs before any Bind call in Initialize, so it writes the file from the
                // in-memory state at that moment, which no longer holds the removed key.
                config.Save();
                // Logged only on the path where at least one key was actually dropped, so a clean
                // file produces no message.
                UnityEngine.Debug.Log(
                    "[DordeBex] Removed a leftover 'BotToken' key from the shared config. " +
                    "The bot token is read ONLY from DordeBex_BotToken.cfg (game root or BepInEx root) so it can never ride along in a packaged/shared config.");
            }
            catch (System.Exception e)
            {
                // Only the exception message is logged, not the stack trace, and the exception is
                // not rethrown.
                UnityEngine.Debug.LogWarning(
                    $"[DordeBex] Legacy BotToken cleanup failed: {e.Message}");
            }
        }
    }
}
