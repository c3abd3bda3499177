using System.Collections;
using System.Collections.Generic;
using DordeBex.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DordeBex.Discord
{
    /// <summary>
    /// Resolves a Discord user's display color by asking Discord's REST API over HTTPS with the
    /// bot token and the configured guild id: the guild's roles are fetched once, then the
    /// member's role list. All requests are fire-and-cache; nothing here ever blocks on the network.
    /// </summary>
    public static class DiscordRoleColorResolver
    {
        private const string DiscordApiBase = "https://discord.com/api/v10";
        private const int DiscordRestTimeoutSec = 10;
        private const int HttpOk = 200;
        // discord api color is an integer 0x000000 is the no color in hex
        private const int NoColorSentinel = 0;
        // After a failed roles fetch, wait this many seconds before trying again.
        private const float RolesFetchRetryCooldownSec = 30f;
        /// <summary>
        /// Formats the int color as six uppercase hex digits, for example 3447003 becomes
        /// "#3498DB".
        /// </summary>
        private const string ColorHexFormat = "#{0:X6}"; //Uppercase hex

        // roleId → (color, position). Guild role colors rarely change, so we fetch once and keep
        // them until the cache is cleared.
        private struct RoleColor { public int Color; public int Position; }
        /// <summary>
        /// Null until a roles fetch succeeds. It is replaced whole, never edited in place.
        /// </summary>
        private static Dictionary<string, RoleColor> _rolesById;
        private static bool _rolesFetched;
        private static bool _rolesFetchInProgress;
        private static float _rolesFetchLastAttempt;

        private static MonoBehaviour _host;
        
        // user id → display color.
        private static readonly Dictionary<string, string> _userColorHexById = new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>Cached display color for a user id, if known yet. Returns false while the
        /// color hasn't loaded — caller should just not color that line.</summary>
        public static bool TryGetUserColorHex(string userId, out string hex)
        {
            // A cached null value also returns true with hex null, meaning the member was fetched
            // but has no colored role.
            hex = null;
            if (string.IsNullOrEmpty(userId)) return false;
            return _userColorHexById.TryGetValue(userId, out hex);
        }

        /// <summary>
        /// Make sure a single user's display color is in the cache, fetching the guild roles (once)
        /// and then the member over REST if it isn't cached yet.
        /// </summary>
        public static IEnumerator EnsureUserFetched(string userId)
        {
            // Returns at once for an already cached user, including users cached with a null
            // color, so each user id is fetched at most once until ClearCache.
            if (string.IsNullOrEmpty(userId)) yield break;
            if (_userColorHexById.ContainsKey(userId)) yield break;

            yield return EnsureRolesFetched();
            // If roles are not available (in progress, in cooldown, failed or unconfigured), the
            // member is not fetched and nothing is cached, so a later call can try again.
            if (!_rolesFetched || _rolesById == null) yield break;

            string token = BotTokenFile.Token;
            string guild = DiscordIntegrationConfig.DiscordGuildId?.Value;
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(guild)) yield break;

            yield return FetchMember(token, guild, userId);
        }

        /// <summary>Drops all cached colors and drops the roles-fetched guard so the next
        /// <see cref="EnsureUserFetched"/> re-hits the API.</summary>
        public static void ClearCache()
        {
            // Resetting the last attempt time to 0 lets the next fetch skip the cooldown, as long
            // as unscaledTime is already past 30 seconds.
            _rolesById = null;
            _rolesFetched = false;
            _rolesFetchInProgress = false;
            _rolesFetchLastAttempt = 0f;
            _userColorHexById.Clear();
        }

        private static IEnumerator EnsureRolesFetched()
        {
            // Already have them — nothing to do.
            if (_rolesFetched) yield break;

            // A fetch is already running; don't start a second one that would leave two requests
            // both trying to populate _rolesById at once.
            if (_rolesFetchInProgress) yield break;

            // Failed recently — don't hammer the API on every lookup during a sustained outage.
            if (Time.unscaledTime - _rolesFetchLastAttempt < RolesFetchRetryCooldownSec) yield break;

            string token = BotTokenFile.Token;
            string guild = DiscordIntegrationConfig.DiscordGuildId?.Value;

            if (string.IsNullOrEmpty(token)) yield break;

            // Guild-only: without a guild id there is nothing useful to fetch.
            if (string.IsNullOrEmpty(guild)) yield break;

            _rolesFetchInProgress = true;
            // The attempt time is stamped before the request, so the cooldown applies after
            // successes and failures alike. After success, _rolesFetched short-circuits first.
            _rolesFetchLastAttempt = Time.unscaledTime;
            try
            {
                yield return FetchRoles(token, guild);
            }
            finally
            {
                // The finally clears the in-progress flag even if the coroutine is stopped or
                // disposed mid-request, so roles fetching cannot get stuck.
                _rolesFetchInProgress = false;
            }
        }

        private static IEnumerator FetchRoles(string token, string guildId)
        {
            string url = $"{DiscordApiBase}/guilds/{guildId}/roles";
            using var req = UnityEngine.Networking.UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bot {token}");
            req.timeout = DiscordRestTimeoutSec;
            yield return req.SendWebRequest();

            // Any non-200 status, including a timeout that leaves responseCode 0, leaves
            // _rolesFetched false so the cooldown governs the retry.
            if (req.responseCode != HttpOk)
            {
                Debug.LogWarning($"[Discord] RoleColor: roles fetch failed ({req.responseCode}): {(req.downloadHandler?.text ?? req.error)}");
                yield break;
            }

            JArray arr;
            try
            {
                arr = JArray.Parse(req.downloadHandler.text);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Discord] RoleColor: roles parse failed: {e.Message}");
                yield break;
            }

            var byId = new Dictionary<string, RoleColor>(System.StringComparer.Ordinal);
            foreach (var role in arr)
            {
                string id = role.Value<string>("id");
                if (string.IsNullOrEmpty(id)) continue;
                // Duplicate ids keep the last entry. A missing color reads as 0, which is treated
                // as no color.
                byId[id] = new RoleColor
                {
                    Color = role.Value<int?>("color") ?? NoColorSentinel,
                    Position = role.Value<int?>("position") ?? 0
                };
            }
            // Published only after the full parse, so readers never see a partly filled map.
            _rolesById = byId;
            _rolesFetched = true;
        }

        private static IEnumerator FetchMember(string token, string guildId, string userId)
        {
            string url = $"{DiscordApiBase}/guilds/{guildId}/members/{userId}";
            using var req = UnityEngine.Networking.UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bot {token}");
            req.timeout = DiscordRestTimeoutSec;
            yield return req.SendWebRequest();

            if (req.responseCode != HttpOk)
            {
                Debug.LogWarning($"[Discord] RoleColor: member {userId} fetch failed ({req.responseCode}): {(req.downloadHandler?.text ?? req.error)}");
                yield break;
            }

            JObject member;
            try
            {
                member = JObject.Parse(req.downloadHandler.text);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Discord] RoleColor: member parse failed: {e.Message}");
                yield break;
            }

            // ClearCache ran while the request was out: the roles are gone and the answer is stale.
            if (_rolesById == null) yield break;

            var roleIds = member["roles"] as JArray;
            // The color is cached only on a 200 with valid JSON. A failed request leaves the user
            // uncached so a later call retries.
            _userColorHexById[userId] = roleIds == null ? null : ComputeDisplayColorHex(roleIds);
        }

        /// <summary>
        /// Discord renders the color of the highest-positioned *colored* role a member holds (a role
        /// with no color, i.e. color 0, is skipped — that's how "no role color" falls through). Ties
        /// are broken by whichever appears first in the member's own role list.
        /// </summary>
        private static string ComputeDisplayColorHex(JArray memberRoleIds)
        {
            // Starting at -1 means any colored role, even at position 0, wins over no role. The
            // result stays null when no held role is colored.
            int bestPosition = -1;
            int bestColor = NoColorSentinel;

            foreach (var tok in memberRoleIds)
            {
                string id = tok?.ToString();
                if (string.IsNullOrEmpty(id)) continue;
                // Role ids the member holds that are not in the guild map are skipped.
                if (!_rolesById.TryGetValue(id, out var rc)) continue;
                if (rc.Color == NoColorSentinel) continue;
                // Strict greater-than keeps the first role seen among equal positions.
                if (rc.Position > bestPosition)
                {
                    bestPosition = rc.Position;
                    bestColor = rc.Color;
                }
            }

            return bestPosition >= 0 ? string.Format(ColorHexFormat, bestColor) : null;
        }
    }
}
