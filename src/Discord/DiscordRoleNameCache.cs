using System.Collections.Generic;

namespace DordeBex.Discord
{
    /// <summary>
    /// Entry pairing a Discord server-side role name with its display colour,
    /// for use in the client-side <c>@</c>-autocomplete dropdown. Colour is
    /// stored as a hex string (e.g. <c>"#A8D0FF"</c>); <c>null</c> means the
    /// role has no colour set.
    /// </summary>
    public readonly struct DiscordRoleSummary
    {
        public string Name { get; }
        public string ColorHex { get; }

        public DiscordRoleSummary(string name, string colorHex)
        {
            // Null names become an empty string, so the sort code can read Name.Length without a
            // null check.
            Name = name ?? string.Empty;
            // Empty hex becomes null, so consumers have one "no colour" value to test.
            ColorHex = string.IsNullOrEmpty(colorHex) ? null : colorHex;
        }
    }

    /// <summary>
    /// Display entry for a single Discord guild member, used by the
    /// <c>@</c>-autocomplete dropdown. <see cref="Name"/> is the resolved
    /// display-name string (nickname → global_name → username priority,
    /// matching the resolver). <see cref="ColorHex"/> is the member's
    /// highest-positioned role hex colour, or <c>null</c> when the member
    /// has no coloured role.
    /// </summary>
    public readonly struct DiscordUserSummary
    {
        public string Name { get; }
        public string ColorHex { get; }

        public DiscordUserSummary(string name, string colorHex)
        {
            Name = name ?? string.Empty;
            ColorHex = string.IsNullOrEmpty(colorHex) ? null : colorHex;
        }
    }

    /// <summary>
    /// Client-side display cache for Discord guild roles + users, each
    /// role/user carrying its server-side colour as a hex string so the
    /// mentions dropdown can tint each row.
    ///
    /// The <see cref="DiscordMentionResolver"/> maintains the authoritative
    /// name→id maps via REST calls and publishes its summaries here after
    /// each fetch.
    /// </summary>
    public static class DiscordRoleNameCache
    {
        /// <summary>
        /// Shared empty sentinels, so Roles and Users never return null.
        /// </summary>
        private static readonly IReadOnlyList<DiscordRoleSummary> EmptyRoles
            = new List<DiscordRoleSummary>(0);
        private static readonly IReadOnlyList<DiscordUserSummary> EmptyUsers
            = new List<DiscordUserSummary>(0);

        private static IReadOnlyList<DiscordRoleSummary> _roles = EmptyRoles;
        private static IReadOnlyList<DiscordUserSummary> _users = EmptyUsers;

        // Read handles for the current role/user sets.
        public static IReadOnlyList<DiscordRoleSummary> Roles => _roles;
        public static IReadOnlyList<DiscordUserSummary> Users => _users;

        /// <summary>
        /// Replace the cached display-name set with the given roles. Called by
        /// the mention resolver after a successful role fetch. Idempotent;
        /// passing a null list is treated as "clear".
        /// </summary>
        public static void Set(IReadOnlyList<DiscordRoleSummary> roles)
        {
            // Stores the caller's list by reference without copying, so the caller must not change
            // it afterwards.
            _roles = roles ?? EmptyRoles;
        }

        /// <summary>
        /// Replace the cached display-name set with the given user
        /// summaries. Called by the mention resolver after its members
        /// fetch completes. Independent of the role cache — caller
        /// passes the full summary list each time, with the colour
        /// already resolved against the current role set.
        /// </summary>
        public static void SetUsers(IReadOnlyList<DiscordUserSummary> users)
        {
            _users = users ?? EmptyUsers;
        }

        /// <summary>Clear both caches.</summary>
        public static void Clear()
        {
            _roles = EmptyRoles;
            _users = EmptyUsers;
        }

        /// <summary>
        /// Return up to <paramref name="maxResults"/> role summaries that match
        /// the portion the player has typed after the @, in matching order:
        ///   1. Exact match (case-insensitive)
        ///   2. Left-anchored prefix match
        ///   3. Substring match
        ///
        /// When the typed-fragment is empty, roles in alphabetical order and
        /// then users in alphabetical order are returned, capped at the limit.
        /// Roles and users are merged into one stream because the
        /// <c>@</c>-autocomplete dropdown is a single UI surface.
        /// Within the prefix and substring tiers, shorter names sort before
        /// longer ones, since typing more is a refine action.
        /// </summary>
        public static List<DiscordRoleSummary> FilterForHint(string typedAfterAt, int maxResults)
        {
            // Snapshot the cache references so a concurrent Set doesn't change
            // the lists we're scanning mid-pass.
            var roles = _roles;
            // Both references are read once up front so the whole pass works on the same pair of
            // lists.
            var users = _users;
            // A non-positive limit returns an empty list rather than throwing on the capacity
            // below.
            if (maxResults <= 0 || (roles.Count == 0 && users.Count == 0))
                return new List<DiscordRoleSummary>(0);

            // Null and empty input both list everything. Roles fill the limit first, so users show
            // only when fewer roles than maxResults exist.
            if (string.IsNullOrEmpty(typedAfterAt))
                return TakeAlphabeticalCombined(roles, users, maxResults);

            var exactMatches = new List<DiscordRoleSummary>();
            var prefixMatches = new List<DiscordRoleSummary>();
            var substringMatches = new List<DiscordRoleSummary>();

            CollectMatches(roles, typedAfterAt, exactMatches, prefixMatches, substringMatches);
            // Users go into the same tier lists after roles, so an exact user match still ranks
            // above any role prefix match.
            CollectUserMatches(users, typedAfterAt, exactMatches, prefixMatches, substringMatches);

            SortByLengthThenName(prefixMatches);
            SortByLengthThenName(substringMatches);
            // Within exactMatches: stable order from the merged source list
            // is fine — roles preserve registration order, then users.

            var result = new List<DiscordRoleSummary>(maxResults);
            // Tiers are appended whole in order until the limit, so lower tiers appear only if
            // higher ones leave room.
            AppendUpTo(result, exactMatches, maxResults);
            AppendUpTo(result, prefixMatches, maxResults);
            AppendUpTo(result, substringMatches, maxResults);
            return result;
        }

        // Three-tier collector for role-derived summaries.
        private static void CollectMatches(
            IReadOnlyList<DiscordRoleSummary> source,
            string typed,
            List<DiscordRoleSummary> exact,
            List<DiscordRoleSummary> prefix,
            List<DiscordRoleSummary> substring)
        {
            foreach (var summary in source)
            {
                // Empty names are skipped here; an empty typed string would otherwise prefix-match
                // everything.
                if (string.IsNullOrEmpty(summary.Name)) continue;
                if (string.Equals(summary.Name, typed, System.StringComparison.OrdinalIgnoreCase))
                    exact.Add(summary);
                else if (summary.Name.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
                    prefix.Add(summary);
                else if (summary.Name.IndexOf(typed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    substring.Add(summary);
            }
        }

        // Same shape, but reads a user summary's name + colour and tags them
        // as DiscordRoleSummary copies so the rest of the pipeline (sorters,
        // dropdown rendering) can treat both kinds the same way.
        private static void CollectUserMatches(
            IReadOnlyList<DiscordUserSummary> source,
            string typed,
            List<DiscordRoleSummary> exact,
            List<DiscordRoleSummary> prefix,
            List<DiscordRoleSummary> substring)
        {
            foreach (var user in source)
            {
                if (string.IsNullOrEmpty(user.Name)) continue;
                // Converted to a role summary so the result is one list; it no longer shows
                // whether an entry is a role or a user.
                var asSummary = new DiscordRoleSummary(user.Name, user.ColorHex);
                if (string.Equals(user.Name, typed, System.StringComparison.OrdinalIgnoreCase))
                    exact.Add(asSummary);
                else if (user.Name.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
                    prefix.Add(asSummary);
                else if (user.Name.IndexOf(typed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    substring.Add(asSummary);
            }
        }

        private static List<DiscordRoleSummary> TakeAlphabeticalCombined(
            IReadOnlyList<DiscordRoleSummary> roles,
            IReadOnlyList<DiscordUserSummary> users,
            int max)
        {
            // Empty-fragment path: roles sorted alphabetically first, then
            // users sorted alphabetically, until the limit is reached.
            var result = new List<DiscordRoleSummary>(max);
            // Copies before sorting so the shared cached list stays in its original order.
            var merged = new List<DiscordRoleSummary>(roles);
            merged.Sort((a, b) =>
                string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            foreach (var r in merged)
            {
                if (result.Count >= max) return result;
                result.Add(r);
            }
            var mergedUsers = new List<DiscordUserSummary>(users);
            mergedUsers.Sort((a, b) =>
                string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            foreach (var u in mergedUsers)
            {
                if (result.Count >= max) return result;
                result.Add(new DiscordRoleSummary(u.Name, u.ColorHex));
            }
            return result;
        }

        private static void SortByLengthThenName(List<DiscordRoleSummary> roles)
        {
            roles.Sort((a, b) =>
            {
                // Shorter first, then case-insensitive name. Example: typing "mo" lists "Mod"
                // before "Mods" before "Moderator".
                int lengthCmp = a.Name.Length.CompareTo(b.Name.Length);
                if (lengthCmp != 0) return lengthCmp;
                return string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
            });
        }

        private static void AppendUpTo(List<DiscordRoleSummary> dest, List<DiscordRoleSummary> src, int totalLimit)
        {
            foreach (var r in src)
            {
                if (dest.Count >= totalLimit) return;
                dest.Add(r);
            }
        }
    }
}
