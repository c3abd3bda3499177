/*
 * Reads the comma-separated admin ID list from config again on each call and matches user IDs
 * exactly. When a reaction is ignored, it always logs a verbose line and warns once per process if
 * the list is empty.
 */
using System;
using System.Collections.Generic;

namespace DordeBex.Discord
{
    // Decides which Discord users' reactions are accepted, based on BotAdminDiscordIds.
    internal static class DiscordReactionAllowlist
    {
        public const int MaxReactionUsersPerRequest = 100;

        private const char ListedIdSeparator = ',';
        private const string EmptyListWarning = "Ignored a Discord reaction because [Discord.ClientLogs] BotAdminDiscordIds is empty. Add the Discord user IDs allowed to request client logs and restart or stop the server. With VerboseLogging on, every ignored reaction logs the reacting user's ID.";
        private static bool _emptyListWarningLogged;

        public static bool Allows(string discordUserId)
        {
            // An empty list allows no one, and a null ID never matches, because every listed ID is
            // non-empty.
            foreach (string listedId in ReadListedIds())
            {
                if (string.Equals(listedId, discordUserId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // Logs the ignored reaction, and warns once if the allowlist is empty.
        public static void LogIgnoredReaction(string reactionDescription)
        {
            FiresLogger.LogVerbose(reactionDescription + " ignored: not in BotAdminDiscordIds");
            // The flag is never reset, so an empty list warns only once even across many ignored
            // reactions.
            if (_emptyListWarningLogged || ReadListedIds().Count > 0)
                return;
            _emptyListWarningLogged = true;
            FiresLogger.LogWarning(EmptyListWarning);
        }

        private static List<string> ReadListedIds()
        {
            var ids = new List<string>();
            // For example, " 111 , ,222" yields "111" and "222". Blank entries are dropped after
            // trimming.
            foreach (string entry in DiscordIntegrationConfig.BotAdminDiscordIds.Value.Split(ListedIdSeparator))
            {
                string id = entry.Trim();
                if (id.Length > 0)
                    ids.Add(id);
            }
            return ids;
        }
    }
}
