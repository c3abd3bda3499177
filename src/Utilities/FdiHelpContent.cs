/*
 * Registers four help pages with a shared help registry on clients only: one page for players and
 * three for admins. Each page is filled by a builder method that writes headers, paragraphs,
 * bullets and dividers through the writer it is handed. Register passes these builders as
 * delegates rather than running them, and they keep no state of their own. A static flag plus a
 * batch-mode check stop dedicated servers and repeated calls from adding pages. The page text
 * names the token file and wrapper script that BotTokenFile and WrapperBatExtractor handle, so
 * renaming those files means editing this text as well.
 */
using FiresCore.Help;

namespace DordeBex.Utilities
{
    // ====================================================================
    // DordeBex — Help content.
    //
    // Registers one player page (overview) and three admin-only pages
    // (server setup, events & screenshots, bot / panel / client logs)
    // with the shared HelpRegistry. Skipped on dedicated servers.
    // ====================================================================

    internal static class FdiHelpContent
    {
        /// <summary>
        /// Passed as the first argument of every RegisterSection call, so all four pages are filed
        /// under the same id.
        /// </summary>
        private const string ModId = "DordeBex";
        /// <summary>
        /// Stays false on a batch-mode process because the guard returns before setting it. Once
        /// set, later Register calls add nothing.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            // Batch mode is how a dedicated server runs, with no screen to show help on. The flag
            // is set only after this check passes, so duplicates are blocked only on clients.
            if (_registered || UnityEngine.Application.isBatchMode) return;
            _registered = true;

            // The integer argument runs 0 to 3 across the four calls in the order the pages are
            // listed here. The last argument is false only for this player page and true for the
            // three pages whose builders open with AdminHeader.
            HelpRegistry.RegisterSection(
                ModId,
                "",
                "Discord Integration",
                0,
                BuildOverview,
                false);

            HelpRegistry.RegisterSection(
                ModId,
                "",
                "Server Setup",
                1,
                BuildSetup,
                true);

            HelpRegistry.RegisterSection(
                ModId,
                "",
                "Events & Screenshots",
                2,
                BuildEvents,
                true);

            HelpRegistry.RegisterSection(
                ModId,
                "",
                "Bot, Panel & Client Logs",
                3,
                BuildBot,
                true);
        }

        // ============ PLAYER ============

        private static void BuildOverview(HelpContentWriter w)
        {
            w.Header("Discord Integration");
            w.Paragraph("The bridge between the server and its Discord. As a player you'll notice:");
            w.Bullet("Your shouts, says, and whispers can relay to Discord channels (and Discord chat can flow back into the game).");
            w.Bullet("Deaths post to Discord as an embed — cause, attacker, damage — with a screenshot captured from YOUR screen the moment you died.");
            w.Bullet("Achievements, big skill level-ups, joins/leaves, and world events can post too.");
            w.Paragraph("Everything is configured server-side; there is nothing you need to set up as a player.");
        }

        // ============ ADMIN ============

        private static void BuildSetup(HelpContentWriter w)
        {
            w.AdminHeader("Server Setup");

            w.SubHeader("Webhooks");
            // Section and key names in brackets are plain strings. Nothing checks them against the
            // real config entries, so renaming a config entry means changing this text by hand.
            w.Paragraph("Everything posts through Discord webhooks configured under [Discord.Webhooks]: GeneralWebhookUrl, plus optional dedicated ChatWebhookUrl, ScreenshotsWebhookUrl, AntiCheatWebhookUrl, and ClientLogWebhookUrl (each falls back to General when empty). These are SECRETS — they are deliberately never synced to clients; keep them out of modpack exports.");
            w.Bullet("[Discord] Enabled — master switch (server/host only)");
            w.Bullet("[Discord.Appearance] WebhookDisplayName / WebhookAvatarUrl — how posts look");

            w.AdminDivider();

            w.SubHeader("The Bot Token");
            // DordeBex_BotToken.cfg and the BotToken key match the constants BotTokenFile reads.
            // The install root named here is that class's first lookup path, Paths.GameRootPath.
            // The BepInEx root fallback is not mentioned.
            w.Paragraph("The two-way bot (Discord → game chat, reaction controls) needs a bot token. It is NEVER a config entry: it lives in its own file, DordeBex_BotToken.cfg (key BotToken), at the server install root — deliberately OUTSIDE BepInEx/config so config exports can't leak it. The server scrubs any stray BotToken key found in old configs.");
        }

        private static void BuildEvents(HelpContentWriter w)
        {
            w.AdminHeader("Events & Screenshots");

            w.Paragraph("Every post type has its own toggle under [Discord.Events]:");
            w.Bullet("Server lifecycle — NotifyServerStart / Stop / Save, EnableStatusHeartbeat + interval");
            w.Bullet("Players — NotifyPlayerJoin / Leave / Death, NotifyRandomEvent, NotifyNewDay");
            w.Bullet("Chat relay — NotifyPlayerShout / Say / Whisper (each direction-configurable)");
            w.Bullet("Summaries — NotifyHourlySummary, NotifyDailySummary (midnight ET)");
            w.Bullet("Anti-cheat — NotifyAntiCheatKick / Violation, NotifyAdminCheatDetected, NotifyAdminCommandSnapshot, SendModListOnKick, SendBepInExLogOnKick");

            w.AdminDivider();

            w.SubHeader("Screenshots");
            w.Paragraph("Captured on the CLIENT and shipped to the server, which authors the embed:");
            w.Bullet("DeathScreenshots — the dying player's screen ~0.7s after death, posted with cause/attacker/damage (a respawn fallback posts the death even if no image arrives)");
            w.Bullet("AchievementScreenshots — requires FiresRPGmaker on the client");
            w.Bullet("SkillLevelUpScreenshots — gated by SkillLevelUpMinLevel and Step");
            w.Bullet("EwpPokeScreenshots — Expand World Prefabs poke events");
        }

        private static void BuildBot(HelpContentWriter w)
        {
            w.AdminHeader("Bot, Panel & Client Logs");

            w.SubHeader("Two-Way Chat Bot");
            w.Bullet("[Discord.BotListener] EnableBotListener + ChatChannelId — relay a Discord channel's messages into server chat, with mentions, role colors, and emoji resolved.");
            // Defaults quoted in this text, such as the 3 second polling interval and the emoji
            // below, are literals. They must be updated by hand if the code that sets them
            // changes.
            w.Bullet("BotPollIntervalSeconds — polling cadence (default 3s).");

            w.AdminDivider();

            w.SubHeader("Server-Manager Panel");
            // The script named here is the file WrapperBatExtractor writes under the BepInEx
            // config folder in a DordeBex subfolder.
            w.Paragraph("A private admin channel ([Discord.ServerManager] ServerManagerWebhookUrl + ChannelId) gets a live status message with reaction controls — restart/stop the server from Discord, backed by the shipped valheim_server_wrapper.bat.");

            w.AdminDivider();

            w.SubHeader("Client-Log Relay");
            w.Bullet("[Discord.ClientLogs] — per-login artifacts: mod list, errors/warnings, or the full client log, posted per player connect.");
            w.Bullet("EnableLogRequestReaction — react with the configured emoji (default 📥) on a kick post to pull that player's full client log on demand.");
            w.Bullet("BotAdminDiscordIds — the allowlist of Discord users whose reactions count.");
        }
    }
}
