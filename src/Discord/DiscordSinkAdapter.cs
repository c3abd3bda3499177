/*
 * Implements the bridge's Discord sink by forwarding every call, with the same arguments in the
 * same order, to the matching static method of DiscordIntegrationCore and adding no logic of its
 * own.
 */
using System;
using System.Collections.Generic;
using FiresCore.Bridge;

namespace DordeBex.Discord
{
    /// <summary>
    /// The plugin's FiresCore.Bridge.IDiscordSink: other mods' calls go straight to the
    /// same-named DiscordIntegrationCore methods.
    /// </summary>
    public class DiscordSinkAdapter : IDiscordSink
    {
        /// <summary>
        /// onComplete is passed on untouched, so whether and when it runs is decided by
        /// DiscordIntegrationCore; an exception thrown there reaches the calling mod.
        /// </summary>
        public void OnAntiCheatKick(string playerName, string platformId, string reason, Dictionary<string, string> clientModList, byte[] clientBepInExLog, Action onComplete)
            => DiscordIntegrationCore.OnAntiCheatKick(playerName, platformId, reason, clientModList, clientBepInExLog, onComplete);

        public void OnAntiCheatViolation(string playerName, string platformId, string reason, int violationCount)
            => DiscordIntegrationCore.OnAntiCheatViolation(playerName, platformId, reason, violationCount);

        public void OnAdminCheatDetected(string playerName, string platformId, string reason, int detectionCount, IReadOnlyList<string> activeAdminCommands)
            => DiscordIntegrationCore.OnAdminCheatDetected(playerName, platformId, reason, detectionCount, activeAdminCommands);

        public void OnAdminCommandSnapshot(string playerName, string platformId, string changedCommand, bool enabled, IReadOnlyList<string> activeAdminCommands)
            => DiscordIntegrationCore.OnAdminCommandSnapshot(playerName, platformId, changedCommand, enabled, activeAdminCommands);

        /// <summary>
        /// The change info object is handed on as is, without copying or checks.
        /// </summary>
        public void OnServerListChanged(LanriLia.Bridge.DiscordListChangeInfo info, Action onComplete)
            => DiscordIntegrationCore.OnServerListChanged(info, onComplete);

        /// <summary>
        /// The image bytes are forwarded as given, including null or an empty array.
        /// </summary>
        public void OnPlayerAchievement(string playerName, string platformId, string achievementName, string achievementDescription, byte[] jpgBytes)
            => DiscordIntegrationCore.OnPlayerAchievement(playerName, platformId, achievementName, achievementDescription, jpgBytes);

        public void OnPlayerSkillLevelUp(string playerName, string platformId, string skillName, int level, byte[] jpgBytes)
            => DiscordIntegrationCore.OnPlayerSkillLevelUp(playerName, platformId, skillName, level, jpgBytes);

        /// <summary>
        /// Like the other forwards, this returns as soon as the core method returns.
        /// </summary>
        public void OnPlayerTriggeredScreenshot(string playerName, string platformId, string reason, byte[] jpgBytes)
            => DiscordIntegrationCore.OnPlayerTriggeredScreenshot(playerName, platformId, reason, jpgBytes);

        public void OnClientLoginArtifacts(string playerName, string platformId, Dictionary<string, string> clientModList, byte[] clientBepInExLog, string errorsWarningsText, int errorCount, int warningCount)
            => DiscordIntegrationCore.OnClientLoginArtifacts(playerName, platformId, clientModList, clientBepInExLog, errorsWarningsText, errorCount, warningCount);

        /// <summary>
        /// The log bytes go on unchanged.
        /// </summary>
        public void SendClientLogOnRequest(string playerName, string platformId, byte[] logBytes)
            => DiscordIntegrationCore.SendClientLogOnRequest(playerName, platformId, logBytes);
    }
}
