// Stand-in for FiresCore.Bridge.IDiscordSink (FiresUnifiedCore): what other mods (anti-cheat,
// screenshots, client-log relay) call on the one registered Discord integration.
using System;
using System.Collections.Generic;

namespace FiresCore.Bridge
{
    public interface IDiscordSink
    {
        void OnAntiCheatKick(string playerName, string platformId, string reason, Dictionary<string, string> clientModList, byte[] clientBepInExLog, Action onComplete);

        void OnAntiCheatViolation(string playerName, string platformId, string reason, int violationCount);

        void OnAdminCheatDetected(string playerName, string platformId, string reason, int detectionCount, IReadOnlyList<string> activeAdminCommands);

        void OnAdminCommandSnapshot(string playerName, string platformId, string changedCommand, bool enabled, IReadOnlyList<string> activeAdminCommands);

        void OnServerListChanged(LanriLia.Bridge.DiscordListChangeInfo info, Action onComplete);

        void OnPlayerAchievement(string playerName, string platformId, string achievementName, string achievementDescription, byte[] jpgBytes);

        void OnPlayerSkillLevelUp(string playerName, string platformId, string skillName, int level, byte[] jpgBytes);

        void OnPlayerTriggeredScreenshot(string playerName, string platformId, string reason, byte[] jpgBytes);

        void OnClientLoginArtifacts(string playerName, string platformId, Dictionary<string, string> clientModList, byte[] clientBepInExLog, string errorsWarningsText, int errorCount, int warningCount);

        void SendClientLogOnRequest(string playerName, string platformId, byte[] logBytes);
    }
}
