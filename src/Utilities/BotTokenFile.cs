using System.IO;
using BepInEx;
using UnityEngine;

namespace DordeBex.Utilities
{
    /// <summary>
    /// Holds the Discord bot token in a file that lives OUTSIDE BepInEx/config/,
    /// so the token is not part of mod-manager profile exports.
    ///
    /// File location (lookup order — first filled key wins):
    ///   1. BepInEx.Paths.GameRootPath
    ///   2. BepInEx.Paths.BepInExRootPath
    /// File name: DordeBex_BotToken.cfg
    /// Format inside: "BotToken = &lt;value&gt;"; lines starting with '#' are comments.
    ///
    /// Only read on dedicated servers (batch mode). When no file carries a
    /// token and the first location holds no file, an empty template is written there.
    /// </summary>
    public static class BotTokenFile
    {
        private const string TokenFileName = "DordeBex_BotToken.cfg";
        private const string TokenKey      = "BotToken";

        private const string EmptyTemplateContents =
            "# DordeBex bot token\n" +
            "#\n" +
            "# This file deliberately lives OUTSIDE BepInEx/config/ so it can't get\n" +
            "# included in a modpack / profile export by Thunderstore Mod Manager or\n" +
            "# r2modman.  DO NOT share this file.  DO NOT commit it to a public repo.\n" +
            "#\n" +
            "# Get your token from https://discord.com/developers/applications:\n" +
            "#   1. Open your bot application\n" +
            "#   2. Sidebar -> Bot -> Reset Token\n" +
            "#   3. Copy the long string\n" +
            "#   4. Paste it after the '=' below, save the file, restart your server\n" +
            "#\n" +
            "# Make sure the bot's Server Members intent is enabled (same page as the\n" +
            "# token reset button) — that's what lets the mod read each Discord user's\n" +
            "# role color so chat messages get their author colour in-game.\n" +
            "\n" +
            "BotToken = \n";

        /// <summary>
        /// Empty and null both read as "no token" through the Token property.
        /// </summary>
        private static string _cachedToken;
        private static bool   _loaded;

        /// <summary>Returns the bot token, or empty when none is configured. Reads on first access and caches.</summary>
        public static string Token
        {
            get
            {
                // Not synchronized; concurrent first access may load twice.
                if (!_loaded) LoadFromDisk();
                return _cachedToken ?? string.Empty;
            }
        }

        /// <summary>Absolute path of the primary token file location.</summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(Paths.GameRootPath, TokenFileName);
            }
        }

        /// <summary>Search paths checked at load time, in priority order.</summary>
        private static string[] CandidatePaths
        {
            get
            {
                return new[]
                {
                    Path.Combine(Paths.GameRootPath, TokenFileName),
                    Path.Combine(Paths.BepInExRootPath, TokenFileName),
                };
            }
        }

        /// <summary>Drops the cache so the file is re-read on next access.</summary>
        public static void InvalidateCache()
        {
            _loaded = false;
            _cachedToken = null;
        }

        private static void LoadFromDisk()
        {
            // Set before reading, so a failed or client load is not retried until InvalidateCache.
            _loaded = true;

            // On clients the token stays empty and no template is written.
            if (!Application.isBatchMode)
            {
                // Client: don't log or create anything — there's no token to
                // need.
                return;
            }

            try
            {
                foreach (var candidate in CandidatePaths)
                {
                    if (!File.Exists(candidate)) continue;
                    foreach (var line in File.ReadAllLines(candidate))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Skip # comments — operator's notes must never be parsed as key/value pairs.
                        string trimmed = line.TrimStart();
                        if (trimmed.StartsWith("#")) continue;
                        int eq = trimmed.IndexOf('=');
                        // Lines starting with '=' or without one are ignored.
                        if (eq <= 0) continue;
                        string key = trimmed.Substring(0, eq).Trim();
                        string val = trimmed.Substring(eq + 1).Trim();
                        if (string.Equals(key, TokenKey, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // An empty key (such as the template's) gives way to the next file.
                            if (string.IsNullOrEmpty(val)) break;
                            _cachedToken = val;
                            UnityEngine.Debug.Log($"[DordeBex] Bot token loaded from {candidate}");
                            // The first filled key wins.
                            return;
                        }
                    }
                }

                // No candidate file carries a token → create an empty template
                // in the primary location so the operator has somewhere to
                // paste the token later.
                string primary = CandidatePaths[0];
                // A primary file that already exists is the operator's (or the template) and is
                // never overwritten.
                if (File.Exists(primary)) return;
                try { File.WriteAllText(primary, EmptyTemplateContents); }
                catch (System.Exception templateEx)
                {
                    UnityEngine.Debug.LogWarning($"[DordeBex] Failed to create bot token template at '{primary}': {templateEx.Message}");
                    return;
                }
                UnityEngine.Debug.Log($"[DordeBex] Bot token file not found — created empty template at: {primary}\n(It may also be placed at the BepInEx root: {CandidatePaths[1]}.)\nOpen it, paste your Discord bot token after 'BotToken = ', save, and restart the server. Until then the bot listener / status panel / reaction features stay disabled (webhook events still work).");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[DordeBex] Failed to read bot token file: {ex.Message}");
            }
        }
    }
}
