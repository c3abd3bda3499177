/*
 * Turns one client's reported artifacts into a Discord login post. OnClientArtifacts returns early
 * unless the integration is active and login notices are on. It builds an embed of counts coloured
 * by severity, attaches the mod list, the error and warning lines and the full log as the settings
 * allow, and posts through MinimalWebhookPoster. The post callback registers the message in
 * LogRequestRegistry when reactions are on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DordeBex.ClientLogRelay.Interactions;
using DordeBex.ClientLogRelay.Webhook;
using DordeBex.Discord;
using DordeBex.Utilities;

namespace DordeBex.ClientLogRelay
{
    // Posts the login snapshot to the client-log webhook, as the [Discord.ClientLogs] settings say,
    // and registers the posted message for the full-log reaction.
    internal class DiscordLoginConsumer : IClientLogConsumer
    {
        /// <summary>
        /// FullLogRequestHandler compares a context's Kind with this value and ignores any other
        /// kind.
        /// </summary>
        internal const string ContextKind = "client_full_log";

        public string ConsumerId => "discord";

        public void OnClientArtifacts(ClientLogArtifacts artifacts)
        {
            if (!DiscordIntegrationCore.IsActive()) return;
            if (DiscordIntegrationConfig.NotifyClientLoginArtifacts?.Value != true) return;

            int errors = artifacts.ErrorLines.Count;
            int warnings = artifacts.WarningLines.Count;
            // With this setting on, a login with 0 errors and 0 warnings posts nothing.
            if (DiscordIntegrationConfig.OnlyNotifyLoginIfErrorsOrWarnings?.Value == true && errors + warnings == 0) return;

            // The id goes into attachment file names, so ':', '/' and '\\' become '_': "a:b/c"
            // gives "a_b_c", and a null id gives "unknown".
            string safeId = (artifacts.PlatformId ?? "unknown").Replace(':', '_').Replace('/', '_').Replace('\\', '_');
            // The colour follows the worst finding: red with any error, orange with only warnings,
            // green with neither.
            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("🔌 Client Login")
                .SetColor(errors > 0 ? DiscordColors.Red : warnings > 0 ? DiscordColors.Orange : DiscordColors.Green)
                .AddField("Player", artifacts.PlayerName ?? "Unknown", true)
                .AddField("Platform ID", artifacts.PlatformId ?? "Unknown", true)
                .AddField("Mods", artifacts.ModList.Count.ToString(), true)
                .AddField("Errors", errors.ToString(), true)
                .AddField("Warnings", warnings.ToString(), true);

            // Passed as null when empty, which makes the poster send plain JSON instead of
            // multipart.
            var files = new List<MinimalWebhookPoster.Attachment>();
            if (DiscordIntegrationConfig.AttachModListOnLogin?.Value == true && artifacts.ModList.Count > 0)
            {
                files.Add(new MinimalWebhookPoster.Attachment("modlist_" + safeId + ".txt", Encoding.UTF8.GetBytes(artifacts.ModListText()), "text/plain"));
            }
            if (DiscordIntegrationConfig.AttachErrorsWarningsOnLogin?.Value == true && errors + warnings > 0)
            {
                string text = "Errors (" + errors + "):\n" + string.Join("\n", artifacts.ErrorLines) +
                              "\n\nWarnings (" + warnings + "):\n" + string.Join("\n", artifacts.WarningLines);
                files.Add(new MinimalWebhookPoster.Attachment("errors_warnings_" + safeId + ".txt", Encoding.UTF8.GetBytes(text), "text/plain"));
            }
            if (DiscordIntegrationConfig.AttachFullClientLogOnLogin?.Value == true && artifacts.FullLog != null && artifacts.FullLog.Length > 0)
            {
                files.Add(new MinimalWebhookPoster.Attachment("client_log_" + safeId + ".log", artifacts.FullLog, "text/plain"));
            }

            bool reactive = DiscordIntegrationConfig.EnableLogRequestReaction?.Value == true;
            if (reactive)
            {
                string emoji = DiscordIntegrationConfig.LogRequestReactionEmoji?.Value;
                // An unset or empty emoji setting falls back to 📥 for the footer text.
                if (string.IsNullOrEmpty(emoji)) emoji = "📥";
                embed.SetFooter("React with " + emoji + " to request the full log");
            }
            else
            {
                embed.SetFooter(ServerNameResolver.GetOperatorServerName());
            }

            string username = DiscordIntegrationConfig.WebhookDisplayName?.Value;
            string avatarUrl = DiscordIntegrationConfig.WebhookAvatarUrl?.Value;
            // The callback runs when the request completes and builds its context from these
            // copies.
            string platformId = artifacts.PlatformId;
            string playerName = artifacts.PlayerName;
            // The callback gets (null, null) when the post fails, so nothing is registered then;
            // IsActive is checked again at that later time, before registering.
            MinimalWebhookPoster.Post(DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.ClientLog), embed,
                files.Count > 0 ? files : null, username, string.IsNullOrEmpty(avatarUrl) ? null : avatarUrl,
                (messageId, channelId) =>
                {
                    // The reaction poll finds the post through this context, in its own channel.
                    if (reactive && !string.IsNullOrEmpty(messageId) && DiscordIntegrationCore.IsActive())
                        LogRequestRegistry.Register(new LogRequestContext(messageId, platformId, playerName, DateTime.UtcNow, ContextKind, channelId));
                });
        }
    }
}
