using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using DordeBex.Utilities;

namespace DordeBex.Discord
{
    public static class DiscordMentionResolver
    {
        private const string DiscordApiBase = "https://discord.com/api/v10";

        // Resolved-role state. Populated by FetchRoles. Scoped per guild.
        private static Dictionary<string, string> _roleMap;
        /// <summary>
        /// Set true only by a successful roles parse and reset by any failed fetch, so HasRoles can
        /// drop back to false mid-session and re-enter the supervisor's short retry loop.
        /// </summary>
        private static bool _rolesFetched;
        /// <summary>
        /// Guards TryFetchOnce against overlapping runs. It is set before the roles request and
        /// cleared at the end of FetchRolesCoroutine, then set again around the member fetch.
        /// </summary>
        private static bool _fetchInProgress;

        // Resolved-user state. Populated after a successful role fetch via the
        // paginated guild members endpoint (GET /guilds/{guildId}/members).
        private static Dictionary<string, string> _userMap;
        /// <summary>
        /// Means "a member fetch finished", not "succeeded": failed pages set it too, so waiters
        /// stop waiting even when users never resolve.
        /// </summary>
        private static bool _membersFetched;

        // position/color pair per role-id, captured during the same fetch so
        // the member fetch can compute each member's role color by finding
        // their highest-position role-with-color. Stored as a full
        // replacement on every refresh — never partially updated.
        private static Dictionary<string, RolePositionColor> _roleColorPosById;

        // Supervisor coroutine state — see SupervisorCoroutine below.
        // One supervisor per host, started lazily on first call.
        private static bool _supervisorStarted;
        private static Coroutine _supervisor;

        /// <summary>
        /// Short cadence used while no roles are cached, both at startup and after a refresh that
        /// leaves the role cache empty.
        /// </summary>
        private const float SupervisorRetrySeconds = 30f;
        private const float SupervisorRefreshSeconds = 60f * 30f; // re-check every 30 min while configured

        // Discord's page size for /guilds/{id}/members is 1000.
        private const int MemberPageSize = 1000;
        // Safety cap: never iterate more than this many pages.
        private const int MemberPageHardCap = 10;
        // Inter-page delay so we stay well under Discord's rate limits.
        private const float MemberPageGapSec = 0.5f;
        // Per-role-name preview cap, so the log doesn't scroll.
        private const int RoleNamePreviewLimit = 8;

        /// <summary>
        /// Whatever MonoBehaviour runs the coroutines. It is reused across calls and can be a
        /// component owned by another host object rather than one created here.
        /// </summary>
        private static MonoBehaviour _host;

        /// <summary>True once <see cref="FetchRoles"/> has populated the
        /// role cache.</summary>
        public static bool HasRoles
        {
            get { return _rolesFetched && _roleMap != null && _roleMap.Count > 0; }
        }

        /// <summary>True once a member fetch has at least *attempted* a fetch.
        /// Stays true even if the fetch itself failed (403 — bot lacks Server
        /// Members privileged intent — or any other non-200). Used by
        /// <see cref="WaitForRolesThen"/> to keep waiting for the member
        /// endpoint after roles have landed.</summary>
        public static bool HasAttemptedMembersFetch
        {
            get { return _membersFetched; }
        }

        /// <summary>True once the guild's members have been fetched and
        /// cached. False if the fetch failed — in that case <c>@user</c>
        /// typed in-game won't resolve to a mention and will be sent as
        /// literal text.</summary>
        public static bool HasUsers
        {
            get { return _membersFetched && _userMap != null && _userMap.Count > 0; }
        }

        /// <summary>
        /// Coroutine-based wait for the role cache (and attempted member fetch)
        /// to be populated, invoking <paramref name="onReady"/> once and only
        /// once — either when both fetches have completed or when
        /// <paramref name="timeoutSeconds"/> elapses.
        /// </summary>
        public static IEnumerator WaitForRolesThen(float timeoutSeconds, Action onReady)
        {
            if (onReady == null)
                yield break;

            // Both conditions must hold, matching the loop below, so a caller that arrives after
            // the roles fetch but before the member fetch still waits for the member attempt.
            if (HasRoles && HasAttemptedMembersFetch)
            {
                onReady();
                yield break;
            }

            // Make sure a fetch is in-flight in case nothing else triggered one.
            FetchRoles();

            // Clamped to at least 0.1s so a zero or negative timeout still yields once before
            // onReady runs. Uses unscaled time so a paused game doesn't stretch the wait.
            float deadline = Time.unscaledTime + Math.Max(0.1f, timeoutSeconds);
            while (Time.unscaledTime < deadline && (!HasRoles || !HasAttemptedMembersFetch))
                yield return new WaitForSecondsRealtime(0.2f);

            // Runs whether the caches filled or the deadline passed, so the callback must cope
            // with empty role and user maps.
            onReady();
        }

        /// <summary>
        /// Attempts to resolve every <c>@name</c> in <paramref name="message"/> to
        /// a Discord <c>&lt;@&amp;id&gt;</c> (roles) or <c>&lt;@id&gt;</c> (users)
        /// mention token using the cached role + member maps. Resolution order:
        /// roles first, then users. <c>@everyone</c> / <c>@here</c> are passed
        /// through untouched.
        ///
        /// Triggers a fetch if the cache is empty but doesn't await it, so the
        /// first message after boot may go through unresolved while the fetch
        /// completes in the background. Subsequent messages will resolve.
        /// </summary>
        public static MentionResolutionResult ResolveMentions(string message)
        {
            if (string.IsNullOrEmpty(message))
                return EmptyResult(message);

            // Cheap fast-path: no '@' means nothing to resolve.
            if (message.IndexOf('@') < 0)
                return EmptyResult(message);

            // Starts the supervisor if needed but doesn't wait for it; this message is resolved
            // against whatever the maps hold right now.
            FetchRoles();

            bool haveRoles = _roleMap != null && _roleMap.Count > 0;
            bool haveUsers = _userMap != null && _userMap.Count > 0;
            if (!haveRoles && !haveUsers)
            {
                UnityEngine.Debug.Log("[Discord] @mention detected but both role and user caches are empty " +
                    "(DiscordGuildId / BotToken not configured, the Server Members privileged intent isn't granted, or the initial fetch has not completed yet). " +
                    "Mention will be sent as literal text this round; subsequent messages will resolve once the fetches land.");
                return EmptyResult(message);
            }

            var resolvedRoleIds = new List<string>();
            var resolvedUserIds = new List<string>();
            // Word characters and hyphens only. Dots, spaces and other punctuation end the
            // captured name, so "@Mod.Team" matches only "Mod" and the rest stays as text.
            var replaced = Regex.Replace(message, @"@([\w-]+)", match =>
            {
                string typedName = match.Groups[1].Value;
                // @everyone and @here are reserved Discord tokens — never resolve to a specific role/user.
                if (string.Equals(typedName, "everyone", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typedName, "here", StringComparison.OrdinalIgnoreCase))
                    return match.Value;

                // Roles are tried before users, so a name that matches both a role and a member
                // (even only by prefix) becomes a role ping.
                if (haveRoles)
                {
                    string roleId = ResolveRoleIdForTypedName(typedName);
                    if (!string.IsNullOrEmpty(roleId))
                    {
                        // Each id is listed once even when the same name, or two names that
                        // resolve to it, appear several times in the message.
                        if (!resolvedRoleIds.Contains(roleId))
                            resolvedRoleIds.Add(roleId);
                        return $"<@&{roleId}>";
                    }
                }

                if (haveUsers)
                {
                    string userId = ResolveUserIdForTypedName(typedName);
                    if (!string.IsNullOrEmpty(userId))
                    {
                        if (!resolvedUserIds.Contains(userId))
                            resolvedUserIds.Add(userId);
                        return $"<@{userId}>";
                    }
                }

                int roleCount = _roleMap?.Count ?? 0;
                int userCount = _userMap?.Count ?? 0;
                UnityEngine.Debug.Log("[Discord] @"
                    + typedName + " did not match any role or user "
                    + $"({roleCount} role(s), {userCount} user(s) in cache). "
                    + "Type a prefix/substring of an "
                    + "existing role or user display name, or check the bot has the Server Members privileged intent for user resolution to work.");
                // An unmatched name is returned unchanged, so the message still reads as plain
                // text with the '@'.
                return match.Value;
            });

            return new MentionResolutionResult
            {
                Message = replaced,
                ResolvedRoleIds = resolvedRoleIds,
                ResolvedUserIds = resolvedUserIds
            };
        }

        /// <summary>
        /// Returns the shared EmptyIds instance for both lists, so callers must not cast and mutate
        /// them.
        /// </summary>
        private static MentionResolutionResult EmptyResult(string message)
        {
            return new MentionResolutionResult
            {
                Message = message,
                ResolvedRoleIds = EmptyIds,
                ResolvedUserIds = EmptyIds
            };
        }

        // Joined role-name summary for the log line. First N names raw, then
        // an explicit "... (M more)" tail.
        private static string SummariseRoleNames(IEnumerable<string> roleNames)
        {
            var first = new List<string>(RoleNamePreviewLimit);
            int total = 0;
            foreach (var name in roleNames)
            {
                total++;
                if (first.Count < RoleNamePreviewLimit)
                    first.Add(name);
            }
            string joinedFirst = string.Join(", ", first);
            // Example: 11 names with limit 8 gives the first 8 joined by commas, then ", ... (3
            // more)".
            if (total > first.Count)
                return $"{joinedFirst}, ... ({total - first.Count} more)";
            return joinedFirst;
        }

        // Matching priority: exact → left-anchored prefix → substring. Within
        // each tier we prefer the shortest role name, so the result doesn't
        // depend on dictionary iteration order. Substring is a last resort for
        // names that only hit somewhere in a long role name.
        private static string ResolveRoleIdForTypedName(string typedName)
        {
            // The map uses an OrdinalIgnoreCase comparer, so "mods" hits a role named "Mods" in
            // this exact tier.
            if (_roleMap.TryGetValue(typedName, out var exactId))
                return exactId;

            var prefixId = FindShortestMatching(_roleMap, typedName, MatchKind.Prefix);
            if (prefixId != null)
                return prefixId;

            return FindShortestMatching(_roleMap, typedName, MatchKind.Substring);
        }

        // Same exact → prefix → substring tier shape as the role resolver,
        // but against the user map. Display names may contain characters the
        // mention regex doesn't capture, so a typed handle can still match a
        // longer display name via the prefix or substring tier.
        private static string ResolveUserIdForTypedName(string typedName)
        {
            if (_userMap.TryGetValue(typedName, out var exactId))
                return exactId;

            var prefixId = FindShortestMatching(_userMap, typedName, MatchKind.Prefix);
            if (prefixId != null)
                return prefixId;

            return FindShortestMatching(_userMap, typedName, MatchKind.Substring);
        }

        /// <summary>
        /// Linear scan over the whole map on every call. Only a strictly shorter name replaces the
        /// current best, so among names of equal length the first one met in dictionary order wins.
        /// </summary>
        private static string FindShortestMatching(
            Dictionary<string, string> map, string typedName, MatchKind kind)
        {
            string bestId = null;
            string bestName = null;
            foreach (var kvp in map)
            {
                bool matches = kind == MatchKind.Prefix
                    ? kvp.Key.StartsWith(typedName, StringComparison.OrdinalIgnoreCase)
                    : kvp.Key.IndexOf(typedName, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matches)
                    continue;

                if (bestName == null || kvp.Key.Length < bestName.Length)
                {
                    bestName = kvp.Key;
                    bestId = kvp.Value;
                }
            }
            return bestId;
        }

        /// <summary>
        /// Triggers the long-running supervisor coroutine the first time it's
        /// called. The supervisor keeps trying until the initial fetch lands,
        /// then re-fetches periodically so role/user changes flow into the
        /// cache without requiring a mod reload. Idempotent — repeated calls
        /// hit the supervisor's "already started" short-circuit.
        /// </summary>
        public static void FetchRoles()
        {
            // One-shot latch: once set, later calls return at once until ClearCache resets it. If
            // no host can be obtained the latch stays unset and the next call tries again.
            if (_supervisorStarted)
                return;

            EnsureHost();
            if (_host == null)
                return;

            _supervisorStarted = true;
            _supervisor = _host.StartCoroutine(SupervisorCoroutine());
        }

        /// <summary>
        /// Long-running coroutine that handles role and member fetching for the
        /// process lifetime.
        ///
        /// Phase 1 (startup): if roles aren't populated yet, attempt to
        /// fetch roles + (on success) members every <see cref="SupervisorRetrySeconds"/>
        /// seconds until one attempt populates the cache. A successful fetch
        /// transitions into phase 2.
        ///
        /// Phase 2 (steady-state): once roles are cached, re-fetches both
        /// roles and members every <see cref="SupervisorRefreshSeconds"/> seconds
        /// so renames and new joins eventually flow in. If a refresh leaves
        /// no roles, the supervisor falls back to the short retry cadence so
        /// the next attempt isn't a full 30 minutes away.
        /// </summary>
        private static IEnumerator SupervisorCoroutine()
        {
            // Phase 1: keep retrying until roles populate.
            while (!HasRoles)
            {
                // Yielding a nested IEnumerator makes Unity run it to completion before this
                // coroutine continues.
                yield return TryFetchOnce();
                if (HasRoles)
                    break;
                yield return new WaitForSecondsRealtime(SupervisorRetrySeconds);
            }

            // Phase 2: periodic refresh.
            while (true)
            {
                yield return new WaitForSecondsRealtime(SupervisorRefreshSeconds);
                // A refresh that fails without changing role state (missing token or guild id, or
                // a fetch already in flight) keeps the old caches and waits another full refresh
                // period.
                yield return TryFetchOnce();
                // If the refresh failed, don't sleep the full 30 minutes —
                // drop back to the short retry loop.
                while (!HasRoles)
                {
                    yield return new WaitForSecondsRealtime(SupervisorRetrySeconds);
                    yield return TryFetchOnce();
                }
            }
        }

        /// <summary>
        /// Run one role + member fetch and degrade silently on any failure
        /// (missing token, network error, Discord-side 403, JSON parse fail).
        /// Skips if another fetch is already in flight.
        /// </summary>
        private static IEnumerator TryFetchOnce()
        {
            // A skipped run returns at once, and the supervisor then counts it as an attempt.
            if (_fetchInProgress)
                yield break;

            string botToken = BotTokenFile.Token;
            string guildId = DiscordIntegrationConfig.DiscordGuildId?.Value;
            // Stops before touching any state when either value is missing, so a setup that is
            // never configured just loops every 30 seconds.
            if (string.IsNullOrEmpty(botToken) || string.IsNullOrEmpty(guildId))
                yield break;

            _fetchInProgress = true;
            yield return FetchRolesCoroutine(botToken, guildId);

            // Chain the member fetch only when the roles fetch produced
            // something, so member colours can be matched against roles.
            if (HasRoles)
            {
                // Set again because FetchRolesCoroutine cleared it on exit; without this a second
                // caller could start an overlapping member fetch.
                _fetchInProgress = true;
                yield return FetchMembersCoroutine(botToken, guildId);
                _fetchInProgress = false;
            }
        }

        private static IEnumerator FetchRolesCoroutine(string token, string guildId)
        {
            string url = $"{DiscordApiBase}/guilds/{guildId}/roles";
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("Authorization", $"Bot {token}");
                // Request timeout in seconds; the members pages use 15.
                request.timeout = 10;
                yield return request.SendWebRequest();

                if (request.responseCode == 200)
                {
                    try
                    {
                        var roles = JArray.Parse(request.downloadHandler.text);
                        // Case-insensitive keys, so two roles whose names differ only by case
                        // collide and the first one in the response keeps the name.
                        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Second, richer pass while we already have the role
                        // list: build a DiscordRoleSummary list (name +
                        // optional hex colour) for the in-game dropdown, and
                        // remember every role's (colour, position) pair so
                        // the members fetch can colour-match each member's
                        // highest-positioned role-with-a-colour.
                        var summaryList = new List<DiscordRoleSummary>(roles.Count);
                        var colorByIdMap = new Dictionary<string, RolePositionColor>(StringComparer.Ordinal);
                        foreach (var role in roles)
                        {
                            string name = role.Value<string>("name");
                            string id = role.Value<string>("id");
                            // Missing or null colour and position both fall back to 0, and colour
                            // 0 is treated as "no colour" further down.
                            int color = role.Value<int?>("color") ?? 0;
                            int position = role.Value<int?>("position") ?? 0;
                            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(id)) continue;
                            if (!map.ContainsKey(name))
                                map[name] = id;

                            // X6 pads to six hex digits, e.g. 255 becomes "#0000FF".
                            string hex = color == 0 ? null : $"#{color:X6}";
                            summaryList.Add(new DiscordRoleSummary(name: name, colorHex: hex));
                            // Role id is a globally unique snowflake, so
                            // id alone is a stable key.
                            colorByIdMap[id] = new RolePositionColor { Color = color, Position = position };
                        }
                        // Each map is replaced whole rather than edited, so readers holding the
                        // old reference never see a half-built map.
                        _roleMap = map;
                        _roleColorPosById = colorByIdMap;
                        _rolesFetched = true;

                        // Publish the role names to the local cache the
                        // dropdown autocomplete reads.
                        DiscordRoleNameCache.Set(summaryList);

                        // Broadcast the freshly-fetched role snapshot to every
                        // connected peer.
                        DiscordRoleNameSync.BroadcastToAllPeers(summaryList);

                        if (_roleMap.Count > 0)
                        {
                            UnityEngine.Debug.Log($"[Discord] Fetched {_roleMap.Count} role(s) for "
                                + $"@mention resolution: {SummariseRoleNames(_roleMap.Keys)}");
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("[Discord] Role fetch succeeded but guild has no roles. @mentions will not resolve to pings.");
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning("[Discord] Failed to parse roles: " + ex.Message);
                        // Clearing the flag makes HasRoles false while the old map stays in
                        // memory. ResolveMentions checks the maps directly, so it keeps resolving
                        // from stale entries.
                        _rolesFetched = false;
                    }
                }
                else
                {
                    // 401 / 403 usually mean the bot lacks guild access.
                    UnityEngine.Debug.LogWarning($"[Discord] Failed to fetch roles ({request.responseCode}): " +
                        (request.downloadHandler?.text ?? request.error));
                    _rolesFetched = false;
                }

                _fetchInProgress = false;
            }
        }

        // Paginated over Discord's guild members endpoint, 1 000 per page,
        // with an inter-page delay. Stops at MemberPageHardCap pages.
        //
        //   A 403 response here means the bot doesn't have the privileged
        // Server Members intent enabled. Log + bail without populating the
        // user map; @role resolution stays unaffected because it used the
        // unprivileged guilds/{id}/roles endpoint.
        private static IEnumerator FetchMembersCoroutine(string token, string guildId)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Parallel summary list collected alongside `map`. Each entry
            // carries the member's resolved colour (highest-position coloured
            // role) so the autocomplete dropdown can highlight members too.
            // Published to DiscordRoleNameCache.SetUsers at the end of the fetch.
            var summaryList = new List<DiscordUserSummary>();
            // Discord pages members by user id with after=. "0" starts before every snowflake.
            string cursor = "0";
            int pages = 0;

            while (pages < MemberPageHardCap)
            {
                pages++;
                string url = $"{DiscordApiBase}/guilds/{guildId}/members?limit={MemberPageSize}&after={cursor}";
                int pageCount = 0;
                bool failed = false;
                // Starts at the cursor so a page with no usable ids leaves it unchanged, which the
                // no-advance check below then catches.
                string pageHighestId = cursor;

                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    request.SetRequestHeader("Authorization", $"Bot {token}");
                    request.timeout = 15;
                    yield return request.SendWebRequest();

                    if (request.responseCode == 403)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[Discord] Member fetch returned 403 — the bot is missing the " +
                            "Server Members privileged intent. Enable it under your bot's " +
                            "application page in the Discord developer portal (Bot → " +
                            "Privileged Gateway Intents → SERVER MEMBERS INTENT). " +
                            "@user resolution will stay disabled until then; @role still works.");
                        failed = true;
                    }
                    else if (request.responseCode != 200)
                    {
                        UnityEngine.Debug.LogWarning(
                            $"[Discord] Failed to fetch members page {pages} " +
                            $"({request.responseCode}): " +
                            (request.downloadHandler?.text ?? request.error));
                        failed = true;
                    }
                    else
                    {
                        JArray arr = null;
                        try
                        {
                            arr = JArray.Parse(request.downloadHandler.text);
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogWarning(
                                $"[Discord] Failed to parse members page {pages}: {ex.Message}");
                            failed = true;
                        }

                        if (arr != null)
                        {
                            pageCount = arr.Count;
                            foreach (var member in arr)
                            {
                                var memberObj = member as JObject;
                                if (memberObj == null)
                                    continue;
                                var user = memberObj["user"] as JObject;
                                if (user == null)
                                    continue;

                                string userId = user.Value<string>("id");
                                if (string.IsNullOrEmpty(userId))
                                    continue;

                                // Track the highest id we've seen this page so
                                // the next page uses the right cursor even if
                                // some entries were skipped as bots.
                                if (string.Compare(userId, pageHighestId, StringComparison.Ordinal) > 0)
                                    pageHighestId = userId;

                                // Skip bots.
                                bool isBot = user.Value<bool?>("bot") ?? false;
                                if (isBot)
                                    continue;

                                // Best display name: nickname first, then
                                // global_name, then username.
                                string displayName = BestDisplayName(memberObj, user);
                                if (string.IsNullOrEmpty(displayName))
                                    continue;

                                // Display names are keyed case-insensitively, so the first member
                                // seen keeps a shared nickname. The summary list still gets both
                                // entries.
                                if (!map.ContainsKey(displayName))
                                    map[displayName] = userId;

                                // Resolve the member's highest-positioned
                                // coloured-role hex in the same pass. Null if
                                // they hold no coloured roles or their roles
                                // aren't in our role cache.
                                string colorHex = ComputeMemberColorHex(memberObj["roles"] as JArray);
                                summaryList.Add(new DiscordUserSummary(name: displayName, colorHex: colorHex));
                            }
                        }
                    }
                }

                if (failed)
                {
                    // A failed page is a hard stop. Only publish what we have
                    // if there's no earlier cache to keep.
                    if (_userMap == null)
                    {
                        _userMap = map;
                        DiscordRoleNameCache.SetUsers(summaryList);
                        DiscordRoleNameSync.BroadcastUsersToAllPeers(summaryList);
                    }
                    // Marked as attempted even on failure so WaitForRolesThen doesn't wait until
                    // its timeout.
                    _membersFetched = true;
                    yield break;
                }

                // A short page (fewer than MemberPageSize) means we've reached
                // the end of the guild.
                if (pageCount < MemberPageSize)
                    break;

                // Guard against a cursor that doesn't advance. Advance the
                // cursor and pause before the next call.
                if (pageHighestId == cursor)
                    break;
                cursor = pageHighestId;
                yield return new WaitForSecondsRealtime(MemberPageGapSec);
            }

            _userMap = map;
            _membersFetched = true;
            DiscordRoleNameCache.SetUsers(summaryList);
            DiscordRoleNameSync.BroadcastUsersToAllPeers(summaryList);
            // Counts only non-bot members with names, so a guild capped by many bots can still log
            // the normal message.
            if (pages >= MemberPageHardCap && summaryList.Count >= MemberPageSize * MemberPageHardCap)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Discord] Member fetch stopped at the {MemberPageHardCap}-page hard cap " +
                    $"({MemberPageSize * MemberPageHardCap} members). Larger guilds will need " +
                    "this cap raised.");
            }
            else
            {
                UnityEngine.Debug.Log($"[Discord] Fetched {summaryList.Count} user(s) across {pages} page(s) for @user resolution.");
            }
        }

        // Best display-name preference for the @-mention resolver: server
        // nickname first (what other server members see), then global_name
        // (the user's cross-guild display name), then username. The mention
        // itself is always built by ID, never by re-quoting the display string.
        private static string BestDisplayName(JObject member, JObject user)
        {
            string nick = member.Value<string>("nick");
            if (!string.IsNullOrEmpty(nick))
                return nick;

            string globalName = user.Value<string>("global_name");
            if (!string.IsNullOrEmpty(globalName))
                return globalName;

            // Can return null; the caller skips members with no usable name.
            return user.Value<string>("username");
        }

        // Given a member's raw role-id array (JArray of snowflake strings)
        // from Discord's member JSON, return the hex colour of the
        // highest-positioned role with a non-default colour, or null when:
        //   - the JArray is null / empty
        //   - the member holds no colour-set roles, or
        //   - _roleColorPosById hasn't been populated yet.
        //
        // Discord's own name colouring follows the coloured role with the
        // highest position, so the dropdown row matches what Discord shows.
        private static string ComputeMemberColorHex(JArray memberRoleIds)
        {
            if (memberRoleIds == null || _roleColorPosById == null)
                return null;

            // -1 lets a coloured role at position 0 still win.
            int bestPos = -1;
            int bestColor = 0;
            foreach (var tok in memberRoleIds)
            {
                string rid = tok?.ToString();
                if (string.IsNullOrEmpty(rid))
                    continue;
                if (!_roleColorPosById.TryGetValue(rid, out var roleColor))
                    continue;
                // Roles with colour 0 are skipped even when they sit higher in the hierarchy, so a
                // lower coloured role decides the member's colour.
                if (roleColor.Color == 0)
                    continue; // no visible colour
                if (roleColor.Position > bestPos)
                {
                    bestPos = roleColor.Position;
                    bestColor = roleColor.Color;
                }
            }
            if (bestPos < 0)
                return null;
            return $"#{bestColor:X6}";
        }

        // Clear both caches. Roles and users are scoped per guild, so
        // switching guilds mid-session needs a full reset.
        public static void ClearCache()
        {
            _roleMap = null;
            _roleColorPosById = null;
            _rolesFetched = false;
            _userMap = null;
            _membersFetched = false;
            _fetchInProgress = false;
            // The running supervisor, with any fetch inside it, stops here, so the next FetchRoles
            // starts the only one and no fetch in flight refills the cleared caches.
            if (_supervisor != null && _host != null) _host.StopCoroutine(_supervisor);
            _supervisor = null;
            _supervisorStarted = false; // guild id likely changed → let next fetch restart the supervisor
        }

        // Expose the resolver's lazily-provisioned host MonoBehaviour so callers
        // can schedule their own coroutines without standing up a parallel host.
        internal static MonoBehaviour CoroutineHostInstance()
        {
            EnsureHost();
            return _host;
        }

        // Host lookup order: the bot listener's host, then the webhook host,
        // and as a last resort a host object created on the fly.
        private static void EnsureHost()
        {
            if (_host != null)
                return;

            var listenerHostObj = GameObject.Find("DiscordBotListenerHost");
            if (listenerHostObj != null)
            {
                // Takes the first MonoBehaviour on that object, whatever its type. Its coroutines
                // live and die with that object.
                _host = listenerHostObj.GetComponent<MonoBehaviour>();
                if (_host != null)
                    return;
            }

            var webhookHostObj = GameObject.Find("DiscordWebhookHost");
            if (webhookHostObj != null)
            {
                _host = webhookHostObj.GetComponent<MonoBehaviour>();
                if (_host != null)
                    return;
            }

            // The fallback host lives across scene loads and is hidden from the hierarchy, so it
            // lasts as long as the process.
            var hostObj = new GameObject("DiscordMentionResolverHost");
            UnityEngine.Object.DontDestroyOnLoad(hostObj);
            hostObj.hideFlags = HideFlags.HideAndDontSave;
            _host = hostObj.AddComponent<CoroutineHost>();
        }

        // Logs only when verbose logging is enabled; config nullability is
        // guarded so a pre-binding log line doesn't crash.
        private static void LogVerbose(string msg)
        {
            if (DiscordIntegrationConfig.VerboseLogging != null && DiscordIntegrationConfig.VerboseLogging.Value)
                UnityEngine.Debug.Log($"[Discord] {msg}");
        }

        private class CoroutineHost : MonoBehaviour
        {
        }

        // ---------------------------------------------------------------------
        // Nested types
        // ---------------------------------------------------------------------

        private enum MatchKind { Prefix, Substring }

        /// <summary>
        /// A single shared empty list handed to every empty result.
        /// </summary>
        private static readonly IReadOnlyList<string> EmptyIds = new List<string>(0);

        public struct MentionResolutionResult
        {
            public string Message;
            public IReadOnlyList<string> ResolvedRoleIds;
            public IReadOnlyList<string> ResolvedUserIds;
        }

        // Internal-only: colour + position per role id, cross-referenced against the
        // member-roles arrays in the members fetch to find the
        // highest-positioned coloured role per member. Higher position =
        // higher in the role hierarchy.
        private struct RolePositionColor
        {
            /// <summary>
            /// 24-bit RGB, which is why the X6 format covers every value.
            /// </summary>
            public int Color;      // 0x000000 .. 0xFFFFFF; 0 = default (no colour)
            public int Position;   // Discord role hierarchy position
        }
    }
}
