using HarmonyLib;
using Splatform;
using UnityEngine;

namespace DordeBex.Discord
{
    /// <summary>
    /// Adds a synthetic "[Discord]" entry to ZNet.m_players on the server after
    /// every ZNet.UpdatePlayerList pass. The add is skipped when the entry is
    /// already present.
    /// </summary>
    [HarmonyPatch]
    public static class DiscordFakePlayerInjector
    {
        // Name of the synthetic player entry.
        public const string FakeDisplayName = "[Discord]";

        // Platform and identifier of the synthetic user ID.
        private const string FakePlatform   = "Discord";
        /// <summary>
        /// Together with the platform this forms the ID the duplicate check compares against.
        /// </summary>
        private const string FakeIdentifier = "BelriNex";

        // Cached to avoid reconstructing on every tick.
        private static PlatformUserID? _cachedFakeUserId;

        public static PlatformUserID FakeUserId
        {
            get
            {
                // PlatformUserID is a value type, so a nullable field stands in for "not built
                // yet".
                if (!_cachedFakeUserId.HasValue)
                    _cachedFakeUserId = new PlatformUserID(new Platform(FakePlatform), FakeIdentifier);
                return _cachedFakeUserId.Value;
            }
        }

        /// <summary>
        /// Runs last so the entry is added after every other postfix has changed the list.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ZNet_UpdatePlayerList_Postfix(ZNet __instance)
        {
            try
            {
                // Only the server's list is changed, so clients never add the entry themselves.
                if (__instance == null || !__instance.IsServer())
                    return;

                var players = __instance.m_players;
                if (players == null)
                    return;

                // Idempotent: skip if the fake entry is already present.
                for (int i = 0; i < players.Count; i++)
                {
                    // Match by user ID, not name, so a real player called "[Discord]" does not
                    // stop the add.
                    if (players[i].m_userInfo.m_id == FakeUserId)
                        return;
                }

                var fakeInfo = new ZNet.PlayerInfo
                {
                    m_name = FakeDisplayName,
                    m_characterID = ZDOID.None,
                    m_publicPosition = false,
                    m_position = Vector3.zero,
                    m_serverAssignedDisplayName = FakeDisplayName,
                    m_userInfo = new ZNet.CrossNetworkUserInfo
                    {
                        m_id          = FakeUserId,
                        m_displayName = FakeDisplayName
                    }
                };

                players.Add(fakeInfo);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[DordeBex] DiscordFakePlayerInjector postfix failed: {ex.Message}");
            }
        }
    }
}
