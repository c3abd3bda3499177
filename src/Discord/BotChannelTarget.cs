/*
 * Accepts a target only when it is the scheme prefix followed by a channel ID of 17 to 20 ASCII
 * digits. It then builds the messages URL and Bot header from that ID and the token.
 */
using System;
using DordeBex.Utilities;

namespace DordeBex.Discord
{
    // Parses bot-channel targets and builds the channel messages endpoint and the Bot
    // authorization header.
    public static class BotChannelTarget
    {
        public const string Scheme = "discord-bot-channel:";
        private const string ApiBase = "https://discord.com/api/v10/channels/";

        public static string CleanId(string raw)
        {
            string id = (raw ?? string.Empty).Trim();
            // For example, "  12345678901234567 " trims to 17 digits and passes, while a 16-digit
            // value returns null.
            if (id.Length < 17 || id.Length > 20)
                return null;
            // Only '0' to '9' are accepted, so signs, letters and inner spaces are rejected.
            foreach (char c in id)
                if (c < '0' || c > '9')
                    return null;
            return id;
        }

        public static bool TryParse(string target, out string channelId)
        {
            channelId = null;
            // The prefix match is ordinal and case-sensitive. Whitespace after the prefix is
            // trimmed later by CleanId.
            if (string.IsNullOrEmpty(target) || !target.StartsWith(Scheme, StringComparison.Ordinal))
                return false;
            channelId = CleanId(target.Substring(Scheme.Length));
            return channelId != null;
        }

        public static string MessagesUrl(string channelId)
        {
            // The ID is not checked here, so callers should pass a value from CleanId or TryParse.
            return ApiBase + channelId + "/messages";
        }

        public static string Short(string channelId)
        {
            // For example, an 18-digit ID becomes "…" plus its last 10 digits. IDs of 10
            // characters or fewer are returned unchanged.
            return string.IsNullOrEmpty(channelId) || channelId.Length <= 10
                ? channelId
                : "…" + channelId.Substring(channelId.Length - 10);
        }

        public static string AuthHeader()
        {
            return "Bot " + BotTokenFile.Token;
        }
    }
}
