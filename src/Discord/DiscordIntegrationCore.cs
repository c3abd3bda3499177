/*
 * Turns server-side game events into Discord webhook posts. Each public event method checks
 * IsActive and its own config flag, then builds an embed, a plain message or an embed with
 * attachments. It resolves a webhook URL by category (General, Chat, Screenshots or AntiCheat) and
 * hands the post to DiscordWebhookService or MinimalWebhookPoster. The username, avatar and server
 * name are looked up again for every post, so config edits apply to the next message. Chat lines
 * may be deferred by a coroutine until mention roles are loaded. The kick and list-change methods
 * take an onComplete callback that is invoked on every early return and otherwise passed on with
 * the post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using DordeBex.ClientLogRelay.Webhook;

namespace DordeBex.Discord
{
    /// <summary>
    /// Core business logic for all Discord webhook event notifications.
    /// Each public method corresponds to an event that can trigger a Discord message.
    /// Methods are no-ops when Discord integration is disabled or when event-specific flags are off.
    /// </summary>
    public static class DiscordIntegrationCore
    {
        /// <summary>Returns true when Discord integration is enabled and the bot is running.</summary>
        public static bool IsActive()
        {
            // A missing Enabled entry counts as disabled, so the check never dereferences a null
            // config entry and returns false instead.
            if (DiscordIntegrationConfig.Enabled == null || !DiscordIntegrationConfig.Enabled.Value)
                return false;

            // Only the server instance sends notifications — not the client or a LAN peer that
            // happens to have this BepInEx plugin load (e.g. the host's own game client in standalone).
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return false;

            // The enabled flag and a running server are both required; the event methods below
            // return early whenever this is false, before any config lookup or network work.
            return true;
        }

        // ---- Helpers ----

        private static string GetUsername()
        {
            // A configured name that is non-empty and differs from the built-in default is used as
            // is.
            string configured = DiscordIntegrationConfig.WebhookDisplayName?.Value;
            if (!string.IsNullOrEmpty(configured) && configured != "Valheim Server")
                return configured;
            // An empty or default name goes to DiscordBotIdentity.ResolveUsername, so that service
            // decides the final name; a null entry is replaced by the default first, while an
            // empty string is passed through unchanged.
            return DiscordBotIdentity.ResolveUsername(configured ?? "Valheim Server");
        }

        private static string GetAvatarUrl()
        {
            // An explicit avatar URL in config always wins over the resolved identity.
            string configured = DiscordIntegrationConfig.WebhookAvatarUrl?.Value;
            if (!string.IsNullOrEmpty(configured))
                return configured;
            // With no configured URL, the bot identity service supplies the avatar, given null as
            // its fallback.
            return DiscordBotIdentity.ResolveAvatarUrl(null);
        }

        private static string GetServerName()
        {
            // Resolved on every call rather than cached, so an event that uses it twice
            // (description and footer) asks the resolver twice.
            return DordeBex.Utilities.ServerNameResolver.GetOperatorServerName();
        }

        /// <summary>Short tag used in attachment filenames for this log origin.</summary>
        private static string LogSourceFilenamePrefix(AttachedLogSource source)
        {
            // Values outside the enum fall through to the generic "log" prefix, so the attachment
            // filename is always built.
            switch (source)
            {
                case AttachedLogSource.ClientFresh:   return "client";
                case AttachedLogSource.ClientCached:  return "client_cached";
                case AttachedLogSource.ServerFallback: return "server";
                default:                                return "log";
            }
        }

        /// <summary>Field label rendered on the Discord embed so admins know whether they're seeing the live client log, a cached one, or the server fallback.</summary>
        private static string LogSourceFieldLabel(AttachedLogSource source)
        {
            // Mirrors LogSourceFilenamePrefix case for case, so the embed label and the attachment
            // name always describe the same source.
            switch (source)
            {
                case AttachedLogSource.ClientFresh:   return "Client Log";
                case AttachedLogSource.ClientCached:  return "Client Log (cached)";
                case AttachedLogSource.ServerFallback: return "Server Log (fallback)";
                default:                                return "Log";
            }
        }

        // ---- Server Lifecycle Events ----

        public static void OnServerStart()
        {
            // The active check comes first so role fetching and webhook work never happen on a
            // client or with the integration off.
            if (!IsActive()) return;

            // Roles are fetched before the start-notification flag is checked, so the mention
            // roster is requested on every active start even when the start post itself is turned
            // off; chat mention resolution later depends on it.
            DiscordMentionResolver.FetchRoles();

            // Comparing the nullable Value with true treats a missing config entry the same as
            // false; every handler below uses this pattern.
            if (DiscordIntegrationConfig.NotifyServerStart?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            var embed = new DiscordEmbed()
                .SetTitle("🟢 Server Started")
                .SetDescription($"**{GetServerName()}** is now online.")
                .SetColor(DiscordColors.Green)
                .SetFooter(GetServerName());

            // Username and avatar are resolved here, at send time, not when the class loads.
            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose("Sent ServerStart webhook");
        }

        public static void OnServerStop()
        {
            // Same gating order as start: global active state first, then the per-event flag.
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyServerStop?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            var embed = new DiscordEmbed()
                .SetTitle("🔴 Server Stopped")
                .SetDescription($"**{GetServerName()}** has gone offline.")
                .SetColor(DiscordColors.Red)
                .SetFooter(GetServerName());

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose("Sent ServerStop webhook");
        }

        public static void OnServerSave()
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyServerSave?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            // World saves are posted as a one-line plain message rather than an embed.
            DiscordWebhookService.SendMessage(webhookUrl,
                $"💾 **World saved** — {GetServerName()}",
                GetUsername(), GetAvatarUrl());
            LogVerbose("Sent ServerSave webhook");
        }

        // ---- Player Events ----

        public static void OnPlayerJoin(string playerName, string steamId)
        {
            if (!IsActive()) return;
            // Join and leave share the General webhook and differ only in title, color and flag.
            if (DiscordIntegrationConfig.NotifyPlayerJoin?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            // A null steamId is shown as "Unknown"; playerName is passed to the field as given.
            var embed = new DiscordEmbed()
                .SetTitle("👋 Player Joined")
                .SetColor(DiscordColors.Green)
                .AddField("Player", playerName, true)
                .AddField("Steam ID", steamId ?? "Unknown", true)
                .SetFooter(GetServerName());

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent PlayerJoin webhook: {playerName}");
        }

        /// <summary>
        /// Mirror of OnPlayerJoin using the leave flag and the red color.
        /// </summary>
        public static void OnPlayerLeave(string playerName, string steamId)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyPlayerLeave?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            var embed = new DiscordEmbed()
                .SetTitle("👋 Player Left")
                .SetColor(DiscordColors.Red)
                .AddField("Player", playerName, true)
                .AddField("Steam ID", steamId ?? "Unknown", true)
                .SetFooter(GetServerName());

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent PlayerLeave webhook: {playerName}");
        }

        public static void OnPlayerDeath(string playerName, string platformId = null)
        {
            // The death flag is checked before the recent-post check, so a disabled flag never
            // consumes a pending post marker.
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyPlayerDeath?.Value != true) return;

            // A death post for this player may already have been sent recently. If so we just drop out.
            if (DeathScreenshots.TryConsumeRecentPost(platformId))
            {
                return;
            }

            // Death details are looked up by platformId after the duplicate check; a null result
            // gives the generic "has fallen" text and no Last Hit field.
            DeathScreenshots.DeathInfo info = DeathScreenshots.TryGetDeathInfo(platformId);

            // Death posts go to the Screenshots category, so they land beside the screenshot
            // variant rather than in General.
            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Screenshots);
            var embed = new DiscordEmbed()
                .SetTitle("💀 Player Died")
                .SetDescription(DescribeDeath(playerName, info))
                .SetColor(DiscordColors.Red)
                .SetFooter(GetServerName());

            // The format 0.# keeps at most one decimal: 12.345 becomes "12.3 damage" and 40
            // becomes "40 damage"; zero or negative damage leaves the field out.
            if (info != null && info.Damage > 0)
                embed.AddField("💥 Last Hit", $"{info.Damage:0.#} damage", true);

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent PlayerDeath webhook: {playerName}");
        }

        // Sends a rich embed with the cause-of-death line and the death screenshot
        // embedded inside the same embed. Does nothing when no screenshot bytes are given.
        public static void OnPlayerDeathScreenshot(string playerName, string platformId, byte[] jpgBytes)
        {
            // Shares the NotifyPlayerDeath flag with OnPlayerDeath but does not consume the
            // recent-post marker.
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyPlayerDeath?.Value != true) return;
            // A null or empty image returns before any lookup, since this post is built around the
            // picture.
            if (jpgBytes == null || jpgBytes.Length == 0) return;

            DeathScreenshots.DeathInfo info = DeathScreenshots.TryGetDeathInfo(platformId);

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Screenshots);
            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("💀 Player Died")
                .SetDescription(DescribeDeath(playerName, info))
                .SetColor(DiscordColors.Red)
                .SetImage("attachment://death.jpg")
                .SetFooter(GetServerName());

            if (info != null && info.Damage > 0)
                embed.AddField("💥 Last Hit", $"{info.Damage:0.#} damage", true);

            // One JPEG attachment whose name, death.jpg, is the one the embed image points at.
            var files = new List<MinimalWebhookPoster.Attachment>
            {
                new MinimalWebhookPoster.Attachment("death.jpg", jpgBytes, "image/jpeg")
            };
            MinimalWebhookPoster.Post(webhookUrl, embed, files, GetUsername(), GetAvatarUrl());
            // Size is logged in whole kilobytes by integer division: 150000 bytes logs as 146KB.
            LogVerbose($"Sent PlayerDeath webhook with screenshot ({jpgBytes.Length / 1024}KB): {playerName}");
        }

        /// <summary>
        /// Brag-worthy achievement. Optionally includes the player's screenshot
        /// at the moment they earned it. Sends a plain embed without the image
        /// when no screenshot bytes are given.
        /// </summary>
        public static void OnPlayerAchievement(
            string playerName,
            string platformId,
            string achievementName,
            string achievementDescription,
            byte[] jpgBytes)
        {
            if (!IsActive()) return;
            // Gated only by the AchievementScreenshots flag, so achievements are not posted at all
            // when it is off, even without an image.
            if (DiscordIntegrationConfig.AchievementScreenshots?.Value != true) return;
            // An empty achievement name drops the event, since the description has nothing to
            // name.
            if (string.IsNullOrEmpty(achievementName)) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Screenshots);

            string desc = $"**{playerName}** unlocked **{achievementName}**!";
            // The optional description goes on its own italic line under the unlock text.
            if (!string.IsNullOrEmpty(achievementDescription))
                desc += $"\n*{achievementDescription}*";

            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("🏆 Achievement Unlocked")
                .SetDescription(desc)
                .SetColor(DiscordColors.Yellow)
                .SetFooter(GetServerName());

            // Stays null when there is no image, and Post is then called with no attachments and
            // no embed image.
            List<MinimalWebhookPoster.Attachment> files = null;
            if (jpgBytes != null && jpgBytes.Length > 0)
            {
                // The embed image is set only together with the matching attachment, so the embed
                // never points at a file that is not sent.
                embed.SetImage("attachment://achievement.jpg");
                files = new List<MinimalWebhookPoster.Attachment>
                {
                    new MinimalWebhookPoster.Attachment("achievement.jpg", jpgBytes, "image/jpeg")
                };
            }

            MinimalWebhookPoster.Post(webhookUrl, embed, files, GetUsername(), GetAvatarUrl());
            // jpgBytes is read only when files is non-null, which implies the image was non-empty,
            // so the length lookup cannot hit null.
            LogVerbose($"Sent Achievement webhook: {playerName} - {achievementName}" +
                       (files != null ? $" (+shot {jpgBytes.Length / 1024}KB)" : " (no shot)"));
        }

        /// <summary>
        /// Player just leveled a skill up. The screenshot is optional, same as achievements.
        /// </summary>
        public static void OnPlayerSkillLevelUp(
            string playerName,
            string platformId,
            string skillName,
            int level,
            byte[] jpgBytes)
        {
            if (!IsActive()) return;
            // Same shape as achievements, gated by the SkillLevelUpScreenshots flag.
            if (DiscordIntegrationConfig.SkillLevelUpScreenshots?.Value != true) return;
            // A missing skill name or a level of zero or below is rejected before any webhook
            // work.
            if (string.IsNullOrEmpty(skillName) || level <= 0) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Screenshots);

            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("📈 Skill Level Up")
                .SetDescription($"**{playerName}** reached **{skillName}** level **{level}**!")
                .SetColor(DiscordColors.Green)
                .SetFooter(GetServerName());

            // As with achievements, the attachment and embed image are added together or not at
            // all.
            List<MinimalWebhookPoster.Attachment> files = null;
            if (jpgBytes != null && jpgBytes.Length > 0)
            {
                embed.SetImage("attachment://levelup.jpg");
                files = new List<MinimalWebhookPoster.Attachment>
                {
                    new MinimalWebhookPoster.Attachment("levelup.jpg", jpgBytes, "image/jpeg")
                };
            }

            MinimalWebhookPoster.Post(webhookUrl, embed, files, GetUsername(), GetAvatarUrl());
            // The suffix reports the shot size in kilobytes, or "(no shot)" when no image was
            // sent.
            LogVerbose($"Sent SkillLevelUp webhook: {playerName} - {skillName} {level}" +
                       (files != null ? $" (+shot {jpgBytes.Length / 1024}KB)" : " (no shot)"));
        }

        // PlayerTriggeredScreenshot — a screenshot of a player taken on a server-side trigger,
        // uploaded as a JPEG to the same Screenshots webhook the death/achievement posts use.
        //
        // jpgBytes is REQUIRED. Without a screenshot we silently skip — no embed-only
        // fallback. The whole point of this event is the image.
        public static void OnPlayerTriggeredScreenshot(
            string playerName,
            string platformId,
            string reason,
            byte[] jpgBytes)
        {
            if (!IsActive()) return;
            // Gated by the EwpPokeScreenshots flag as it stands.
            if (DiscordIntegrationConfig.EwpPokeScreenshots?.Value != true) return;

            // No image -> skip. The whole point of this event is a screenshot of the
            // player at the moment of the trigger; an embed-only message wouldn't be useful.
            if (jpgBytes == null || jpgBytes.Length == 0)
            {
                // Unlike the other image-optional events, a missing image is logged verbosely
                // before skipping.
                LogVerbose($"Triggered screenshot from {playerName} had no image (capture failed) - skipped.");
                return;
            }

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Screenshots);

            // The player name is bolded; the reason, when present, follows after a dash.
            string desc = $"**{playerName}**";
            if (!string.IsNullOrEmpty(reason))
                desc += $" — {reason.Replace('_', ' ')}";

            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("📸 Screenshot")
                .SetDescription(desc)
                .SetColor(DiscordColors.Blue) // distinct from death-red / achievement-yellow / anticheat-orange
                .SetImage("attachment://snapshot.jpg")
                .SetFooter(GetServerName());

            var files = new List<MinimalWebhookPoster.Attachment>
            {
                new MinimalWebhookPoster.Attachment("snapshot.jpg", jpgBytes, "image/jpeg")
            };

            // One attachment, snapshot.jpg, matching the embed image reference above.
            MinimalWebhookPoster.Post(webhookUrl, embed, files, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent triggered screenshot ({jpgBytes.Length / 1024}KB): {playerName}" +
                       (string.IsNullOrEmpty(reason) ? "" : $" ({reason})"));
        }

        /// <summary>
        /// Builds a one-sentence cause of death from the hit type; the attacker name is used only
        /// for enemy, PvP and turret hits and for the default case.
        /// </summary>
        private static string DescribeDeath(string playerName, DeathScreenshots.DeathInfo info)
        {
            string player = $"**{playerName}**";
            // With no recorded death info, every death reads as "has fallen".
            if (info == null)
                return $"{player} has fallen.";

            // An empty attacker name counts as unknown, and each attacker-aware case then falls
            // back to wording without a name.
            bool attackerKnown = !string.IsNullOrEmpty(info.Attacker);
            string attacker = attackerKnown ? $"**{info.Attacker}**" : null;

            // Each listed hit type maps to a fixed sentence; the player name is always bolded.
            switch (info.HitType)
            {
                case HitData.HitType.EnemyHit:
                    return attackerKnown
                        ? $"{player} was slain by {attacker}."
                        : $"{player} was slain.";

                case HitData.HitType.PlayerHit:
                    return attackerKnown
                        ? $"{player} was killed by {attacker} in PvP."
                        : $"{player} was killed in PvP.";

                case HitData.HitType.Fall:
                    return $"{player} fell to their death.";

                case HitData.HitType.Drowning:
                    return $"{player} drowned.";

                case HitData.HitType.Burning:
                    return $"{player} burned to death.";

                case HitData.HitType.Freezing:
                    return $"{player} froze to death.";

                case HitData.HitType.Poisoned:
                    return $"{player} succumbed to poison.";

                case HitData.HitType.Water:
                    return $"{player} was claimed by the water.";

                case HitData.HitType.Smoke:
                    return $"{player} suffocated in smoke.";

                case HitData.HitType.EdgeOfWorld:
                    return $"{player} fell off the edge of the world.";

                case HitData.HitType.Impact:
                    return $"{player} died on impact.";

                case HitData.HitType.Cart:
                    return $"{player} was crushed by a cart.";

                case HitData.HitType.Tree:
                    return $"{player} was crushed by a falling tree.";

                case HitData.HitType.Self:
                    return $"{player} died by their own hand.";

                case HitData.HitType.Structural:
                    return $"{player} was crushed by a collapsing structure.";

                case HitData.HitType.Turret:
                    return attackerKnown
                        ? $"{player} was shot down by {attacker}."
                        : $"{player} was shot down by a turret.";

                case HitData.HitType.Boat:
                    return $"{player} was crushed by a boat.";

                case HitData.HitType.Stalagtite:
                    return $"{player} was impaled by a stalactite.";

                case HitData.HitType.Catapult:
                    return $"{player} was launched by a catapult.";

                case HitData.HitType.CinderFire:
                    return $"{player} burned in cinder.";

                case HitData.HitType.AshlandsOcean:
                    return $"{player} was boiled in the Ashlands ocean.";

                // Any hit type not listed above reads as "slain by" when an attacker is known,
                // else "has fallen".
                default:
                    return attackerKnown
                        ? $"{player} was slain by {attacker}."
                        : $"{player} has fallen.";
            }
        }

        public static void OnPlayerChat(string playerName, string message, ChatLineType lineType)
        {
            // Unlike the other handlers, chat logs every skip reason through Debug.Log whether or
            // not verbose logging is on.
            if (!IsActive())
            {
                Debug.Log($"[Discord] OnPlayerChat skipped: IsActive() == false (Discord.Enabled is off in cfg). lineType={lineType}");
                return;
            }

            // Each chat line type has its own flag; see IsChatTypeEnabled.
            if (!IsChatTypeEnabled(lineType))
            {
                Debug.Log($"[Discord] OnPlayerChat skipped: {lineType} disabled in cfg (NotifyPlayer{lineType} == false). Flip it on under [Discord.Events] to relay this chat type.");
                return;
            }

            // Any '@' anywhere in the text counts as a possible mention, so an address such as
            // "a@b" also triggers the wait.
            bool hasMentionLikeToken = !string.IsNullOrEmpty(message) && message.IndexOf('@') >= 0;
            // Resolution is pending while roles are not yet loaded or the member fetch has not yet
            // been attempted.
            bool rolesPendingResolution = !DiscordMentionResolver.HasRoles || !DiscordMentionResolver.HasAttemptedMembersFetch;

            // Lines without '@' skip the wait, since there is nothing to resolve.
            if (hasMentionLikeToken && rolesPendingResolution)
            {
                // Mentions need the role/member roster: wait briefly for it before relaying.
                var host = DiscordMentionResolver.CoroutineHostInstance();
                // With no coroutine host, the line is sent at once with whatever roster is already
                // loaded.
                if (host != null)
                {
                    // The name, message and line type are captured in the closure, so the deferred
                    // send uses the values from this call; the wait is given
                    // MentionResolveWaitTimeoutSeconds as its limit.
                    host.StartCoroutine(DiscordMentionResolver.WaitForRolesThen(
                        MentionResolveWaitTimeoutSeconds,
                        () => SendChatLineToDiscord(playerName, message, lineType)));
                    // Returning here keeps the line from being sent a second time by the call
                    // below.
                    return;
                }
            }

            SendChatLineToDiscord(playerName, message, lineType);
        }

        private static void SendChatLineToDiscord(string playerName, string message, ChatLineType lineType)
        {
            // Known @Name tokens are turned into Discord mentions; unknown names stay as text.
            DiscordMentionResolver.MentionResolutionResult resolution = DiscordMentionResolver.ResolveMentions(message);

            // The body is built from the resolved text, so the mention tokens produced by the
            // resolver are what is posted.
            string body = FormatChatLineBody(playerName, resolution.Message, lineType);
            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.Chat);
            // Chat is the only handler here that checks for an empty webhook URL itself, and it
            // logs the config keys to set.
            if (string.IsNullOrEmpty(webhookUrl))
            {
                Debug.Log("[Discord] OnPlayerChat skipped: no webhook URL resolved for category Chat. Set [Discord.Webhooks] ChatWebhookUrl (or GeneralWebhookUrl as fallback).");
                return;
            }
            // The resolved role ids are passed along with the text, separate from the body string.
            DiscordWebhookService.SendMessage(webhookUrl, body, GetUsername(), GetAvatarUrl(), resolution.ResolvedRoleIds);
            Debug.Log($"[Discord] Relayed {lineType} from '{playerName}' to Discord ({resolution.ResolvedRoleIds.Count} role mention(s) resolved).");
        }

        public static void OnPlayerShout(string playerName, string message)
        {
            // Convenience entry point that routes through the same gating and mention handling as
            // OnPlayerChat.
            OnPlayerChat(playerName, message, ChatLineType.Shout);
        }

        private static bool IsChatTypeEnabled(ChatLineType lineType)
        {
            // Any line type other than the three listed is treated as disabled.
            switch (lineType)
            {
                case ChatLineType.Shout:
                    return DiscordIntegrationConfig.NotifyPlayerShout?.Value == true;
                case ChatLineType.Say:
                    return DiscordIntegrationConfig.NotifyPlayerSay?.Value == true;
                case ChatLineType.Whisper:
                    return DiscordIntegrationConfig.NotifyPlayerWhisper?.Value == true;
                default:
                    return false;
            }
        }

        private static string FormatChatLineBody(string playerName, string message, ChatLineType lineType)
        {
            // Examples for player "Ann" and message "hi": Shout gives "📢 **Ann:** hi", and Whisper
            // italicizes the message and adds a "(whisper)" tag.
            switch (lineType)
            {
                case ChatLineType.Shout:
                    return $"📢 **{playerName}:** {message}";
                case ChatLineType.Whisper:
                    return $"🤫 **{playerName}** *(whisper)*: *{message}*";
                case ChatLineType.Say:
                // Say and any unlisted type share the speech-bubble format.
                default:
                    return $"💬 **{playerName}:** {message}";
            }
        }

        // ---- Random Events ----

        public static void OnRandomEventStart(string eventName, string startMessage, Vector3 position)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyRandomEvent?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            // The position uses F0, so each axis is rounded to a whole number: (123.6, 30.2,
            // -45.4) gives "124, 30, -45".
            var embed = new DiscordEmbed()
                .SetTitle("⚔️ Event Started")
                .SetColor(DiscordColors.Purple)
                .AddField("Event", eventName, true)
                .AddField("Message", startMessage, true)
                .AddField("Location", $"{position.x:F0}, {position.y:F0}, {position.z:F0}", true)
                .SetFooter(GetServerName());

            // The event name, start message and location go in inline fields of the General
            // webhook.
            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent EventStart webhook: {eventName}");
        }

        public static void OnRandomEventStop(string eventName, string endMessage)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyRandomEvent?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            var embed = new DiscordEmbed()
                .SetTitle("🛑 Event Ended")
                .SetDescription(endMessage)
                .SetColor(DiscordColors.Yellow)
                .AddField("Event", eventName, true)
                .SetFooter(GetServerName());

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent EventStop webhook: {eventName}");
        }

        public static void OnNewDay(int dayNumber)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyNewDay?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.General);
            // Day changes are a plain one-line message, like world saves.
            DiscordWebhookService.SendMessage(webhookUrl,
                $"🌅 **New day: {dayNumber}**",
                GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent NewDay webhook: day {dayNumber}");
        }

        public static void OnAntiCheatViolation(string playerName, string platformId, string reason, int violationCount)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyAntiCheatViolation?.Value != true) return;

            // Anti-cheat events use the AntiCheat webhook category, keeping them apart from
            // general posts.
            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            // Every text field falls back to "Unknown" when null; the violation count is printed
            // as given.
            var embed = new DiscordEmbed()
                .SetTitle("⚠️ Anti-Cheat Violation")
                .SetColor(DiscordColors.Orange)
                .AddField("Player", playerName ?? "Unknown", true)
                .AddField("Steam ID", platformId ?? "Unknown", true)
                .AddField("Violation #", violationCount.ToString(), true)
                .AddField("Reason", reason ?? "Unknown", false)
                .SetFooter($"VAngarde � {GetServerName()}");

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent AntiCheatViolation webhook: {platformId} � {reason}");
        }

        public static void OnAdminCheatDetected(
            string playerName,
            string platformId,
            string reason,
            int detectionCount,
            IReadOnlyList<string> activeAdminCommands)
        {
            if (!IsActive()) return;
            // This event reports detected admin commands without a kick, using its own flag and
            // yellow color.
            if (DiscordIntegrationConfig.NotifyAdminCheatDetected?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            var embed = new DiscordEmbed()
                .SetTitle("🧠 Admin Cheat Detected (Not Kicked)")
                .SetColor(DiscordColors.Yellow)
                .AddField("Player", playerName ?? "Unknown", true)
                .AddField("Steam ID", platformId ?? "Unknown", true)
                .AddField("Detection #", detectionCount.ToString(), true)
                .AddField("Reason", reason ?? "Unknown", false)
                .AddField("Active Admin Commands", FormatAdminCommands(activeAdminCommands), false)
                .SetFooter($"VAngarde - {GetServerName()}");

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent AdminCheatDetected webhook: {platformId} - {reason}");
        }

        public static void OnAdminCommandSnapshot(
            string playerName,
            string platformId,
            string changedCommand,
            bool enabled,
            IReadOnlyList<string> activeAdminCommands)
        {
            if (!IsActive()) return;
            if (DiscordIntegrationConfig.NotifyAdminCommandSnapshot?.Value != true) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            // The literal "(login)" passed as changedCommand marks a full snapshot taken at login
            // rather than a single toggle.
            bool isLoginSnapshot = changedCommand == "(login)";
            // Login snapshots are always blue; toggles are orange when a command is turned on and
            // blue when it is turned off.
            var embed = new DiscordEmbed()
                .SetTitle(isLoginSnapshot ? "📢 Admin Logged In - Active Commands" : "📢 Admin Command Toggled")
                .SetColor(isLoginSnapshot ? DiscordColors.Blue : (enabled ? DiscordColors.Orange : DiscordColors.Blue))
                .AddField("Player", playerName ?? "Unknown", true)
                .AddField("Steam ID", platformId ?? "Unknown", true);

            // Command and State fields appear only for toggles, since a login snapshot has no
            // single changed command.
            if (!isLoginSnapshot)
            {
                embed.AddField("Command", changedCommand ?? "?", true)
                    .AddField("State", enabled ? "ENABLED" : "DISABLED", true);
            }

            // The same full list is shown in both modes; only its label changes.
            embed.AddField(isLoginSnapshot ? "Loaded Commands" : "All Active Commands", FormatAdminCommands(activeAdminCommands), false)
                 .SetFooter($"VAngarde - {GetServerName()}");

            DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent AdminCommandSnapshot webhook: {platformId} - {changedCommand} {(enabled ? "ON" : "OFF")}");
        }

        private static string FormatAdminCommands(IReadOnlyList<string> commands)
        {
            // A null or empty list gives "None"; otherwise the items are comma-joined: ["god",
            // "fly"] gives "god, fly".
            if (commands == null || commands.Count == 0)
                return "None";

            return string.Join(", ", commands);
        }

        // ---- Server config-list change notification ---------------------------------
        // Fires when the server's enforced-mod / whitelist / admin-only / server-only / blacklist
        // lists are reloaded, so the moderator channel sees what changed and the full current
        // list of the affected kind. When a bot token is available, a 🧩 reaction is added to
        // the post and the message is registered for follow-up requests.
        public static void OnServerListChanged(LanriLia.Bridge.DiscordListChangeInfo info, Action onComplete = null)
        {
            // Each early exit still invokes onComplete, so a caller waiting on it is released even
            // when nothing is posted.
            if (!IsActive()) { onComplete?.Invoke(); return; }
            if (DiscordIntegrationConfig.NotifyServerListChanged?.Value != true) { onComplete?.Invoke(); return; }
            if (info == null) { onComplete?.Invoke(); return; }

            var webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            var style = ListStyle(info.Kind);

            // Null lists count as zero, both for the summary and for the field helpers below.
            int added = info.Added?.Count ?? 0;
            int removed = info.Removed?.Count ?? 0;
            int changed = info.Changed?.Count ?? 0;

            var summary = new List<string>();
            if (added > 0) summary.Add($"➕ {added} added");
            if (removed > 0) summary.Add($"➖ {removed} removed");
            if (changed > 0) summary.Add($"🔄 {changed} version-changed");
            // With 2 added, 0 removed and 1 changed, the description is "➕ 2 added  •  🔄 1
            // version-changed"; with no changes it reads "list reloaded".
            string description = summary.Count > 0 ? string.Join("  •  ", summary) : "list reloaded";
            // The trigger, when given, is added on its own line below the summary.
            if (!string.IsNullOrEmpty(info.Trigger)) description += $"\nTrigger: {info.Trigger}";

            // The post is only made reactive when a bot token is configured.
            var botToken = DordeBex.Utilities.BotTokenFile.Token;
            // Reactive mode decides both the footer hint and whether the post-send callback
            // registers the message.
            bool reactive = !string.IsNullOrEmpty(botToken);

            // This embed type is the one MinimalWebhookPoster.Post accepts, which is needed for
            // the message-id callback below.
            var embed = new MinimalWebhookPoster.Embed()
                .SetTitle("🛡 " + style.Title + " updated")
                .SetColor(style.Color)
                .SetDescription(description);

            // Each call skips null or empty lists, so categories with no entries add no fields.
            AddListFields(embed, "➕ Added", info.Added);
            AddListFields(embed, "➖ Removed", info.Removed);
            AddListFields(embed, "🔄 Version changed", info.Changed);
            // Always include the full current list of the affected kind as well (1000-char chunks per field).
            AddListFields(embed, $"{style.Icon} {style.Title} now ({info.Current?.Count ?? 0})", info.Current);

            // A one-field summary of the sizes of all five lists, whichever kind changed.
            embed.AddField("📋 Lists", $"✅ Enforced {info.EnforcedCount}  •  🟢 Whitelist {info.WhitelistCount}  •  " +
                           $"🔒 Admin-only {info.AdminOnlyCount}  •  " + $"🖥️ Server-only {info.ServerOnlyCount}  •  ⛔ Blacklist {info.BlacklistCount}", false);
            // The "Full list" hint goes in the footer only when the post will get the matching
            // reaction.
            embed.SetFooter(reactive ? $"VAngarde - {GetServerName()}\n🧩 Full list" : $"VAngarde - {GetServerName()}");

            // The callback receives the posted message id and channel id; registration and the
            // reaction can only happen once both are known.
            MinimalWebhookPoster.Post(webhookUrl, embed, null, GetUsername(), GetAvatarUrl(),
                (msgId, channelId) =>
                {
                    try
                    {
                        // Both ids are needed, because the reaction call addresses the message by
                        // channel and message id.
                        if (reactive && !string.IsNullOrEmpty(msgId) && !string.IsNullOrEmpty(channelId))
                        {
                            // The context records the message id, a "server" source, a label, the
                            // UTC time, a fixed kind key and the channel.
                            var ctx = new DordeBex.ClientLogRelay.Interactions.LogRequestContext(
                                msgId, "server", "Server mod lists",
                                DateTime.UtcNow, "vangarde_serverlists",
                                channelId);
                            // Registration comes before the reaction, so the message is already in
                            // the registry when the reaction appears on it.
                            DordeBex.ClientLogRelay.Interactions.LogRequestRegistry.Register(ctx);
                            // The reaction call is given the bot token read above.
                            MinimalWebhookPoster.AddReaction(botToken, channelId, msgId, "🧩");
                        }
                    }
                    finally
                    {
                        // The finally block invokes onComplete even if registration or the
                        // reaction throws.
                        onComplete?.Invoke();
                    }
                });

            // Newlines in the description are flattened to spaces so the log entry stays on one
            // line.
            LogVerbose($"Sent ServerListChanged webhook{(reactive ? " (reactive)" : "")}: {info.Kind} ({description.Replace("\n", " ")})");
        }

        /// <summary>
        /// Maps a list kind to its title, icon and color; an unknown kind gets a generic "Server
        /// list" style in blue.
        /// </summary>
        private static (string Title, string Icon, int Color) ListStyle(LanriLia.Bridge.DiscordListKind kind)
        {
            switch (kind)
            {
                case LanriLia.Bridge.DiscordListKind.Enforced:    return ("Enforced mod list (exact match)", "✅", DiscordColors.Blue);
                case LanriLia.Bridge.DiscordListKind.Whitelist:   return ("Whitelist (allowed extras)", "🟢", DiscordColors.Green);
                case LanriLia.Bridge.DiscordListKind.ServerOnly:  return ("Server-only mods", "🖥️", DiscordColors.Purple);
                case LanriLia.Bridge.DiscordListKind.Blacklist:   return ("Blacklist (banned)", "⛔", DiscordColors.DarkRed);
                case LanriLia.Bridge.DiscordListKind.AdminOnly:   return ("Admin-only mods", "🔒", DiscordColors.Orange);
                default:                                           return ("Server list", "📋", DiscordColors.Blue);
            }
        }

        // Appends GUID lists into fields, chunking to <=maxChars per field and at most
        // maxFields fields, with a trailing "…and N more" note when the list is cut short.
        private static void AddListFields(MinimalWebhookPoster.Embed embed, string header, IReadOnlyList<string> items, int maxChars = 1000, int maxFields = 5)
        {
            // Null or empty lists add nothing, which lets callers pass every list without checking
            // it first.
            if (items == null || items.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            int fields = 0, counted = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Null items become empty lines instead of failing the append.
                var line = items[i] ?? string.Empty;
                // A chunk is flushed when the next item plus its newline would exceed maxChars;
                // the sb.Length check means a single item longer than maxChars still gets its own
                // field, unsplit. With items of 300 chars, three fit (902 chars) and the fourth
                // (1203) starts a new field.
                if (sb.Length > 0 && sb.Length + line.Length + 1 > maxChars)
                {
                    // The first field carries the plain header and later ones carry "(cont.)".
                    embed.AddField(fields == 0 ? header : header + " (cont.)", sb.ToString(), false);
                    sb.Length = 0;
                    // After maxFields flushed fields, the loop stops: 20 items of 300 chars fill
                    // five fields of three, leaving 5 for the note.
                    if (++fields >= maxFields)
                    {
                        // counted is increased only after an item is appended, so the item that
                        // caused the flush is included in the remaining count.
                        int remaining = items.Count - counted;
                        if (remaining > 0) embed.AddField(header + " (cont.)", $"*…and {remaining} more*", false);
                        return;
                    }
                }
                // Items are separated by newlines, with none before the first item of each chunk.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
                counted++;
            }
            // Flushes the last partial chunk, which is also the only field when the whole list
            // fits under maxChars.
            if (sb.Length > 0)
                embed.AddField(fields == 0 ? header : header + " (cont.)", sb.ToString(), false);
        }

        public static void OnAntiCheatKick(string playerName, string platformId, string reason, Action onComplete = null)
        {
            // Forwards with no mod list and no client log, so with the log flag on the server's
            // own log is attached as the fallback.
            OnAntiCheatKick(playerName, platformId, reason, null, null, onComplete);
        }

        /// <summary>
        /// Fires when a player is kicked by the anti-cheat system. Always builds a
        /// human-friendly embed (player + steam ID + reason) and, when configured,
        /// attaches:
        /// <list type="bullet">
        /// <item><c>modlist_*.txt</c> — client mod list report</item>
        /// <item>the client BepInEx log, or the server's own log as a fallback</item>
        /// </list>
        /// </summary>
        public static void OnAntiCheatKick(string playerName, string platformId, string reason,
        Dictionary<string, string> clientModList, byte[] clientBepInExLog, Action onComplete = null)
        {
            // As in OnServerListChanged, every early exit releases the caller through onComplete.
            if (!IsActive()) { onComplete?.Invoke(); return; }
            if (DiscordIntegrationConfig.NotifyAntiCheatKick?.Value != true) { onComplete?.Invoke(); return; }

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            var embed = new DiscordEmbed()
                .SetTitle("🚫 Player Kicked — Anti-Cheat")
                .SetColor(DiscordColors.DarkRed)
                .AddField("Player", playerName ?? "Unknown", true)
                .AddField("Steam ID", platformId ?? "Unknown", true)
                .AddField("Reason", reason ?? "Unknown", false)
                .SetFooter($"VAngarde — {GetServerName()}");

            // ---- Mod list comparison (client vs server) ----
            var attachments = new List<DiscordFileAttachment>();
            // Slashes, backslashes and colons in the id become underscores so it can sit in a
            // filename: "a:b/c" becomes "a_b_c".
            string safeName = (platformId ?? "unknown").Replace('/', '_').Replace('\\', '_').Replace(':', '_');

            // The mod report needs a non-empty client list and the SendModListOnKick flag.
            if (clientModList != null && clientModList.Count > 0)
            {
                // Build a report of the client mods (compared against the server mod list if present)
                if (DiscordIntegrationConfig.SendModListOnKick?.Value == true)
                {
                    Dictionary<string, string> validModList = null;

                    string report = BuildModListText(playerName, platformId, clientModList, validModList);
                    // The UTC timestamp in yyyyMMdd_HHmmss form gives each report a filename with
                    // one-second resolution.
                    attachments.Add(new DiscordFileAttachment(
                        $"modlist_{safeName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt",
                        report, "text/plain"));
                    // The client mod count is shown as an inline field next to the attached
                    // report.
                    embed.AddField("Client Mods", $"{clientModList.Count}", true);
                    if (validModList != null)
                        embed.AddField("Server Mods", $"{validModList.Count}", true);
                }
            }

            // Diagnostic logs: client is the source of truth (mods/plugins are client-side);
            // the server fallback only helps when the client couldn't produce a file at all.
            if (DiscordIntegrationConfig.SendBepInExLogOnKick?.Value == true)
            {
                // The client log is preferred; only a null or empty client log switches to reading
                // the server's own log.
                byte[] logBytes = clientBepInExLog;
                AttachedLogSource source = AttachedLogSource.ClientFresh;

                if (logBytes == null || logBytes.Length == 0)
                {
                    logBytes = ReadBepInExLog();
                    source = AttachedLogSource.ServerFallback;
                }

                // When both the client log and the fallback are empty, no log file and no log
                // field are added.
                if (logBytes != null && logBytes.Length > 0)
                {
                    // The filename prefix and the embed label both come from the same source
                    // value, so they always agree.
                    attachments.Add(new DiscordFileAttachment(
                        $"{LogSourceFilenamePrefix(source)}_log_{safeName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt",
                        logBytes, "text/plain"));
                    embed.AddField(LogSourceFieldLabel(source), "Attached", true);
                }
            }

            // With any attachment the multipart sender is used; otherwise a plain embed is sent.
            // onComplete is passed to the sender on both paths.
            if (attachments.Count > 0)
            {
                DiscordWebhookService.SendEmbedWithFiles(webhookUrl, embed, attachments, GetUsername(), GetAvatarUrl(), onComplete);
            }
            else
            {
                DiscordWebhookService.SendEmbed(webhookUrl, embed, GetUsername(), GetAvatarUrl(), onComplete);
            }

            LogVerbose($"Sent AntiCheatKick webhook: {platformId} � {reason}" + (attachments.Count > 0 ? $" (with {attachments.Count} file attachment(s))" : ""));
        }

        /// <summary>
        /// Builds a human-readable text report comparing a client's mod list against the
        /// server's mod list.  Mods that differ are highlighted so admins can see exactly
        /// what differs.
        /// </summary>
        private static string BuildModListText(
            string playerName,
            string platformId,
            Dictionary<string, string> clientMods,
            Dictionary<string, string> serverMods)
        {
            // Writes a fixed-width text report: header, cross-reference (only when a server list
            // is given), the full client list, then the server list if any.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("==========================================================================");
            sb.AppendLine("  VAngarde Anti-Cheat � Mod Comparison Report");
            sb.AppendLine("==========================================================================");
            sb.AppendLine();
            sb.AppendLine($"Player:      {playerName ?? "Unknown"}");
            sb.AppendLine($"Steam ID:    {platformId  ?? "Unknown"}");
            sb.AppendLine($"Server:      {GetServerName()}");
            sb.AppendLine($"Timestamp:   {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine($"Client Mods: {clientMods.Count}");
            // A null server list is shown as 0 mods.
            sb.AppendLine($"Server Mods: {serverMods?.Count ?? 0}");
            sb.AppendLine();

            // ---- Cross-reference analysis ----
            if (serverMods != null && serverMods.Count > 0)
            {
                // Categorise every mod
                var onlyOnClient = new List<KeyValuePair<string, string>>();   // client-only
                var onlyOnServer = new List<KeyValuePair<string, string>>();   // server-only

                var versionMismatch = new List<(string Guid, string ClientVer, string ServerVer)>();   // same GUID, different version
                var matching = new List<string>();   // identical

                // The GUID union is case-insensitive, so keys that differ only in case count once,
                // and the output is sorted case-insensitively.
                var allGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in clientMods) allGuids.Add(kv.Key);
                foreach (var kv in serverMods) allGuids.Add(kv.Key);

                foreach (var guid in allGuids.OrderBy(g => g, StringComparer.OrdinalIgnoreCase))
                {
                    // Example: client {X:1.0, Y:2.0} against server {X:1.1, Z:3.0} gives X as a
                    // version mismatch, Y as client-only, Z as server-only, and 0 matching.
                    bool inClient = clientMods.TryGetValue(guid, out var cv);
                    bool inServer = serverMods.TryGetValue(guid, out var sv);

                    if (inClient && inServer)
                    {
                        // Versions are compared case-insensitively, so "1.0-Beta" and "1.0-beta"
                        // count as matching.
                        if (!string.Equals(cv, sv, StringComparison.OrdinalIgnoreCase))
                            versionMismatch.Add((guid, cv, sv));
                        else
                            matching.Add(guid);
                    }
                    else if (inClient && !inServer)
                        onlyOnClient.Add(new KeyValuePair<string, string>(guid, cv));
                    else if (!inClient && inServer)
                        onlyOnServer.Add(new KeyValuePair<string, string>(guid, sv));
                }

                // ---- Summary ----
                sb.AppendLine("==========================================================================");
                sb.AppendLine("  MISMATCH ANALYSIS");
                sb.AppendLine("==========================================================================");
                sb.AppendLine();
                sb.AppendLine($"  Matching:           {matching.Count}");
                sb.AppendLine($"  Version Mismatch:   {versionMismatch.Count}");
                sb.AppendLine($"  Client-Only:        {onlyOnClient.Count}  (mods the server does NOT have)");
                sb.AppendLine($"  Server-Only:        {onlyOnServer.Count}  (mods the client is MISSING)");
                sb.AppendLine();

                if (versionMismatch.Count > 0)
                {
                    sb.AppendLine("  ?? VERSION MISMATCHES ??????????????????????????????????????????");
                    // Columns are left-padded to 44 and 16 characters; longer values are not cut,
                    // so they push later columns right.
                    sb.AppendLine($"  {"GUID",-44} {"Client",-16} {"Server",-16}");
                    sb.AppendLine("  " + new string('-', 44) + " " + new string('-', 16) + " " + new string('-', 16));
                    foreach (var (guid, cv, sv) in versionMismatch)
                        sb.AppendLine($"  {guid,-44} {cv,-16} {sv,-16}");
                    sb.AppendLine();
                }

                if (onlyOnClient.Count > 0)
                {
                    sb.AppendLine("  ?? CLIENT-ONLY MODS (not on server) ???????????????????????????");
                    sb.AppendLine($"  {"GUID",-44} {"Version",-16}");
                    sb.AppendLine("  " + new string('-', 44) + " " + new string('-', 16));
                    foreach (var kv in onlyOnClient)
                        sb.AppendLine($"  {kv.Key,-44} {kv.Value,-16}");
                    sb.AppendLine();
                }

                if (onlyOnServer.Count > 0)
                {
                    sb.AppendLine("  ?? SERVER-ONLY MODS (missing from client) ?????????????????????");
                    sb.AppendLine($"  {"GUID",-44} {"Version",-16}");
                    sb.AppendLine("  " + new string('-', 44) + " " + new string('-', 16));
                    foreach (var kv in onlyOnServer)
                        sb.AppendLine($"  {kv.Key,-44} {kv.Value,-16}");
                    sb.AppendLine();
                }

                // The identical-lists line appears only when all three mismatch buckets are empty.
                if (versionMismatch.Count == 0 && onlyOnClient.Count == 0 && onlyOnServer.Count == 0)
                {
                    sb.AppendLine("  No mismatches found � client and server mod lists are identical.");
                    sb.AppendLine();
                }
            }
            else
            {
                // Without a server list, only the client side of the report is written.
                sb.AppendLine("  [Server mod list unavailable � cross-reference skipped]");
                sb.AppendLine();
            }

            // ---- Full client mod list ----
            sb.AppendLine("==========================================================================");
            sb.AppendLine($"  CLIENT MOD LIST ({clientMods.Count} mods)");
            sb.AppendLine("==========================================================================");
            sb.AppendLine($"  {"GUID",-44} {"Version",-16}");
            sb.AppendLine("  " + new string('-', 44) + " " + new string('-', 16));
            // The full client list is sorted case-insensitively by GUID, matching the order of the
            // cross-reference.
            foreach (var kv in clientMods.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"  {kv.Key,-44} {kv.Value,-16}");
            sb.AppendLine();

            // ---- Full server mod list (if available) ----
            if (serverMods != null && serverMods.Count > 0)
            {
                sb.AppendLine("==========================================================================");
                sb.AppendLine($"  SERVER MOD LIST ({serverMods.Count} mods)");
                sb.AppendLine("==========================================================================");
                sb.AppendLine($"  {"GUID",-44} {"Version",-16}");
                sb.AppendLine("  " + new string('-', 44) + " " + new string('-', 16));
                foreach (var kv in serverMods.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"  {kv.Key,-44} {kv.Value,-16}");
                sb.AppendLine();
            }

            sb.AppendLine("==========================================================================");
            sb.AppendLine("  End of Report");
            sb.AppendLine("==========================================================================");
            return sb.ToString();
        }

        /// <summary>
        /// Passes the player id, name, log and mod list into a ClientLogArtifacts for
        /// ReportArtifacts; it does not check IsActive or any Discord flag itself.
        /// </summary>
        [Obsolete("Use ClientLogRelay.ReportArtifacts instead. Registered consumers handle Discord + disk.")]
        public static void OnClientLoginArtifacts(string playerName, string platformId,
        Dictionary<string, string> clientModList, byte[] clientBepInExLog,
        string errorsWarningsText, int errorCount, int warningCount)
        {
            // Forwarder so old callers still attach their logs.
            try
            {
                DordeBex.ClientLogRelay.ClientLogRelay.ReportArtifacts(
                    new DordeBex.ClientLogRelay.ClientLogArtifacts(
                        platformId, playerName, clientBepInExLog, clientModList, null, null));
            }
            catch (Exception ex)
            {
                // Any exception is caught and logged as a warning, so legacy callers never see it.
                UnityEngine.Debug.LogWarning($"[Discord] Legacy OnClientLoginArtifacts forwarder failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the player's latest local BepInEx log to the anti-cheat Discord channel on admin request.
        /// Only builds the embed + attachment so other event notifications are unaffected.
        /// </summary>
        public static void SendClientLogOnRequest(string playerName, string platformId, byte[] logBytes)
        {
            // Only the global active check applies; there is no per-event flag, so any request
            // with a non-empty log is posted.
            if (!IsActive()) return;
            if (logBytes == null || logBytes.Length == 0) return;

            string webhookUrl = DiscordIntegrationConfig.ResolveWebhookUrl(WebhookCategory.AntiCheat);
            // Same character replacement as in the kick post; the order differs, but each
            // replacement is independent, so the result is the same.
            string safeName = (platformId ?? "unknown")
                .Replace(':', '_').Replace('/', '_').Replace('\\', '_');

            var embed = new DiscordEmbed()
                .SetTitle("📄 Client Log — Admin Request")
                .SetColor(DiscordColors.Blue)
                .AddField("Player", playerName ?? "Unknown", true)
                .AddField("Steam ID", platformId ?? "Unknown", true)
                .AddField("Log", "Attached", true)
                .SetFooter($"VAngarde — {GetServerName()}");

            var attachments = new List<DiscordFileAttachment>
            {
                new DiscordFileAttachment(
                    $"client_log_{safeName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt", logBytes, "text/plain")
            };

            // Sent without an onComplete callback, unlike the kick post.
            DiscordWebhookService.SendEmbedWithFiles(webhookUrl, embed, attachments, GetUsername(), GetAvatarUrl());
            LogVerbose($"Sent on-request client log for {platformId} to Discord ({logBytes.Length} bytes)");
        }

        /// <summary>
        /// Reads the server's whole BepInEx log into memory, returning null when it is missing or
        /// empty or the read fails.
        /// </summary>
        private static byte[] ReadBepInExLog()
        {
            try
            {
                // BepInEx log lives at: <BepInExRootPath>/LogOutput.log
                // This is the server's own log.
                string logPath = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");

                // A missing file is reported only under verbose logging and is treated as no log.
                if (!System.IO.File.Exists(logPath))
                {
                    LogVerbose($"BepInEx log not found at: {logPath}");
                    return null;
                }

                // Open with FileShare.ReadWrite so we don't fail when the game holds it open for writing
                using (var fs = new System.IO.FileStream(logPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // The length is taken once at open time, so bytes appended while reading are
                    // not included.
                    long length = fs.Length;
                    if (length <= 0) return null;

                    byte[] buffer = new byte[length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        // Read may return fewer bytes than asked, so the loop keeps reading until
                        // the buffer is full or the stream ends.
                        int n = fs.Read(buffer, offset, buffer.Length - offset);
                        if (n <= 0) break;
                        offset += n;
                    }

                    // If the stream ended early, only the bytes actually read are returned: 1000
                    // expected and 600 read gives a 600-byte array.
                    if (offset < buffer.Length)
                    {
                        // Log was truncated mid-read; copy what we got
                        byte[] trimmed = new byte[offset];
                        Array.Copy(buffer, 0, trimmed, 0, offset);
                        return trimmed;
                    }

                    return buffer;
                }
            }
            catch (Exception ex)
            {
                // Any I/O error becomes a warning and a null result, so the kick post goes out
                // without a log instead of failing.
                Debug.LogWarning($"[Discord] Failed to read BepInEx log: {ex.Message}");
                return null;
            }
        }

        // ---- Logging ----

        private static void LogVerbose(string msg)
        {
            // Routine success messages are logged only when VerboseLogging is on; a missing entry
            // counts as off.
            if (DiscordIntegrationConfig.VerboseLogging?.Value == true)
                Debug.Log($"[Discord] {msg}");
        }

        /// <summary>Which log produced the attachment, so admins know whether they're looking at the live client log or a cached/fallback one.</summary>
        private enum AttachedLogSource
        {
            /// <summary>
            /// ClientFresh is used for a log sent by the client, ServerFallback when the server's
            /// own log is read instead.
            /// </summary>
            ClientFresh,
            ClientCached,
            ServerFallback
        }

        /// <summary>
        /// Wait limit, in seconds, handed to WaitForRolesThen before a chat line containing '@' is
        /// relayed.
        /// </summary>
        private const float MentionResolveWaitTimeoutSeconds = 5f;

        /// <summary>
        /// Public because callers pass it to OnPlayerChat; it selects both the config flag and the
        /// message format.
        /// </summary>
        public enum ChatLineType
        {
            Say,
            Shout,
            Whisper
        }
    }
}
