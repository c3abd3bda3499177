using System;
using System.Collections.Generic;
using System.Linq;
using DordeBex.Discord;
using Xunit;

namespace DordeBex.Tests
{
    [Collection("Rules")] // global state (config, Paths, HostMap, statics): one at a time
    public class RulesMentionTests
    {
        [Theory]
        [InlineData("hi @mods", "hi <@&r1>", "r1", "")]                       // exact, case-insensitive
        [InlineData("@mod", "<@&r1>", "r1", "")]                              // prefix: shortest of Mods / Moderators
        [InlineData("@ship", "<@&r5>", "r5", "")]                             // prefix beats a shorter substring (XShip)
        [InlineData("@crew", "<@&r4>", "r4", "")]                             // substring: shortest of Viking Crew / Old Crew Ship
        [InlineData("@ann", "<@&r6>", "r6", "")]                              // roles before users, even vs an exact user
        [InlineData("@bob and @Bob", "<@u3> and <@u3>", "", "u3")]            // user prefix tier; id listed once
        [InlineData("@everyone @here @zzz", "@everyone @here @zzz", "", "")]  // reserved and unknown stay text
        public void ResolveMentions_TiersShortestRolesFirst(string message, string expected, string roles, string users)
        {
            var resolver = typeof(DiscordMentionResolver);
            object savedRoles = Rules.Get(resolver, "_roleMap"), savedUsers = Rules.Get(resolver, "_userMap");
            object savedStarted = Rules.Get(resolver, "_supervisorStarted");
            try
            {
                // Marks the fetch supervisor as running so resolving doesn't start a Discord fetch.
                Rules.Set(resolver, "_supervisorStarted", true);
                Rules.Set(resolver, "_roleMap", Map(("Mods", "r1"), ("Moderators", "r2"), ("XShip", "r3"),
                    ("Viking Crew", "r4"), ("Shipwrights", "r5"), ("Annals", "r6"), ("Old Crew Ship", "r7")));
                Rules.Set(resolver, "_userMap", Map(("Ann", "u1"), ("Modsy", "u2"), ("Bob The Builder", "u3")));

                var result = DiscordMentionResolver.ResolveMentions(message);

                Assert.Equal(expected, result.Message);
                Assert.Equal(roles, string.Join(",", result.ResolvedRoleIds));
                Assert.Equal(users, string.Join(",", result.ResolvedUserIds));
            }
            finally
            {
                Rules.Set(resolver, "_roleMap", savedRoles);
                Rules.Set(resolver, "_userMap", savedUsers);
                Rules.Set(resolver, "_supervisorStarted", savedStarted);
            }
        }

        [Theory]
        [InlineData("mod", 10, "mod,Modi,Mods,Moderator,Admin Mod")]   // exact, prefix by length then name, substring
        [InlineData("MOD", 2, "mod,Modi")]                            // case-insensitive, limit
        [InlineData("", 10, "Admin Mod,mod,Moderator,Mods,Zeta,Ann,Bob,Modi")] // roles A-Z then users A-Z
        [InlineData(null, 6, "Admin Mod,mod,Moderator,Mods,Zeta,Ann")]
        [InlineData("xyz", 10, "")]
        [InlineData("mod", 0, "")]
        public void FilterForHint_TierOrderAndLimit(string typed, int limit, string expected)
        {
            var savedRoles = DiscordRoleNameCache.Roles;
            var savedUsers = DiscordRoleNameCache.Users;
            try
            {
                DiscordRoleNameCache.Set(new[] { "Moderator", "Mods", "mod", "Admin Mod", "Zeta" }
                    .Select(n => new DiscordRoleSummary(n, n == "Mods" ? "#00FF00" : null)).ToList());
                DiscordRoleNameCache.SetUsers(new[] { "Modi", "Bob", "Ann" }
                    .Select(n => new DiscordUserSummary(n, n == "Modi" ? "#FF0000" : null)).ToList());

                var hits = DiscordRoleNameCache.FilterForHint(typed, limit);

                Assert.Equal(expected, string.Join(",", hits.Select(h => h.Name)));
                // Each row keeps its own colour, users included.
                foreach (var h in hits)
                    Assert.Equal(h.Name == "Mods" ? "#00FF00" : h.Name == "Modi" ? "#FF0000" : null, h.ColorHex);
            }
            finally
            {
                DiscordRoleNameCache.Set(savedRoles);
                DiscordRoleNameCache.SetUsers(savedUsers);
            }
        }

        private static Dictionary<string, string> Map(params (string Name, string Id)[] entries)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, id) in entries) map[name] = id;
            return map;
        }
    }
}
