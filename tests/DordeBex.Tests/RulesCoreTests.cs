using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using DordeBex.ClientLogRelay.Webhook;
using DordeBex.Discord;
using Xunit;

namespace DordeBex.Tests
{
    [Collection("Rules")] // global state (config, Paths, HostMap, statics): one at a time
    public class RulesCoreTests
    {
        [Fact]
        public void ModListReport_Sections()
        {
            // "1.0.0-BETA" against "1.0.0-beta" counts as matching, so versions compare without
            // regard to case.
            var client = new Dictionary<string, string>
            {
                ["com.same.Mod"] = "1.0.0-BETA", ["com.Bumped"] = "2.0.0", ["com.client.Extra"] = "1.1.0",
            };
            var server = new Dictionary<string, string>
            {
                ["com.same.Mod"] = "1.0.0-beta", ["com.Bumped"] = "2.1.0", ["com.server.Needed"] = "3.0.0",
            };

            string report = ModList(client, server);

            // Each of the four categories holds exactly one mod: same.Mod, Bumped, client.Extra
            // and server.Needed.
            Assert.Matches(@"Matching:\s+1\b", report);
            Assert.Matches(@"Version Mismatch:\s+1\b", report);
            Assert.Matches(@"Client-Only:\s+1\b", report);
            Assert.Matches(@"Server-Only:\s+1\b", report);
            // A mismatch row is indented two spaces and lists the client version, then the server
            // version.
            Assert.Matches(@"(?m)^  com\.Bumped\s+2\.0\.0\s+2\.1\.0\s*$", report);
            Assert.Contains("com.client.Extra", Section(report, "CLIENT-ONLY MODS"));
            Assert.Contains("com.server.Needed", Section(report, "SERVER-ONLY MODS"));
            Assert.DoesNotContain("No mismatches found", report);

            string identical = ModList(new Dictionary<string, string> { ["a"] = "1" }, new Dictionary<string, string> { ["a"] = "1" });
            Assert.Contains("No mismatches found", identical);

            // With no server list, only the client list is printed and no mismatch analysis is
            // done.
            string noServer = ModList(client, null);
            Assert.Contains("[Server mod list unavailable", noServer);
            Assert.DoesNotContain("MISMATCH ANALYSIS", noServer);
            Assert.Contains("CLIENT MOD LIST (3 mods)", noServer);
        }

        [Fact]
        public void ListFields_ChunkedAt1000CharsFiveFieldsThenMore()
        {
            // 300-char items: three fit in 1000 chars (902 with newlines), a fourth does not.
            string Item(int i) => i.ToString("D3") + new string('x', 297);

            // Both a null list and an empty list add no fields.
            Assert.Empty(ListFields(null));
            Assert.Empty(ListFields(new List<string>()));

            // Seven items of 300 characters fit three per field (3×300 + 2 newlines = 902 ≤ 1000),
            // giving fields of 3, 3 and 1.
            var seven = ListFields(Enumerable.Range(0, 7).Select(Item).ToList());
            Assert.Equal(new[] { "H", "H (cont.)", "H (cont.)" }, seven.Select(f => f.Name));
            Assert.Equal(new[] { 3, 3, 1 }, seven.Select(f => f.Value.Split('\n').Length));
            Assert.All(seven, f => Assert.True(f.Value.Length <= 1000));
            Assert.StartsWith("006", seven[2].Value);

            // Twenty items: five fields hold items 0–14, three each, and a sixth field reports the
            // remaining 5 instead of listing them.
            var twenty = ListFields(Enumerable.Range(0, 20).Select(Item).ToList());
            Assert.Equal(6, twenty.Count);
            Assert.Equal("H (cont.)", twenty[5].Name);
            Assert.Equal("*…and 5 more*", twenty[5].Value);
            Assert.EndsWith(Item(14), twenty[4].Value);
        }

        [Theory]
        [InlineData(null, null, "**Ann** has fallen.")]
        [InlineData(HitData.HitType.EnemyHit, "Troll", "**Ann** was slain by **Troll**.")]
        [InlineData(HitData.HitType.EnemyHit, "", "**Ann** was slain.")]
        [InlineData(HitData.HitType.PlayerHit, "Bob", "**Ann** was killed by **Bob** in PvP.")]
        [InlineData(HitData.HitType.PlayerHit, null, "**Ann** was killed in PvP.")]
        [InlineData(HitData.HitType.Turret, null, "**Ann** was shot down by a turret.")]
        [InlineData(HitData.HitType.Fall, "Troll", "**Ann** fell to their death.")]     // attacker ignored
        [InlineData(HitData.HitType.Drowning, null, "**Ann** drowned.")]
        [InlineData(HitData.HitType.Undefined, "Surtling", "**Ann** was slain by **Surtling**.")]
        [InlineData(HitData.HitType.Undefined, null, "**Ann** has fallen.")]
        public void DescribeDeath_ByHitTypeAndAttacker(HitData.HitType? hitType, string attacker, string expected)
        {
            // A null info, which means no recorded cause, falls back to the generic "has fallen"
            // line.
            var info = hitType == null ? null
                : new DeathScreenshots.DeathInfo { HitType = hitType.Value, Attacker = attacker, Damage = 12f };
            Assert.Equal(expected, Rules.Call(typeof(DiscordIntegrationCore), "DescribeDeath", "Ann", info));
        }

        // Only a tick from inside (0.20, 0.25) to inside (0.25, 0.30) on a server posts the new
        // day. Stand-in ZNet/EnvMan instances (no server running) carry the time; case i is day 100+i.
        [Fact]
        public void DawnWindow_OnlyInsideToInsideCrossingPosts()
        {
            // Only cases 0 and 1 go from strictly inside (0.20, 0.25) to strictly inside (0.25,
            // 0.30) on a server; the others fail on a bound, a start outside the window, a jump
            // past it, or a client flag.
            var cases = new (float Old, float New, bool Server)[]
            {
                (0.24f, 0.26f, true), (0.21f, 0.29f, true),                       // post
                (0.26f, 0.27f, true), (0.19f, 0.26f, true), (0.20f, 0.26f, true), // later tick, jump past, bound
                (0.24f, 0.30f, true), (0.24f, 0.25f, true), (0.24f, 0.26f, false), // bounds, client
            };
            Rules.EnsureDiscordConfig();
            var (enabled, notify, url) = (DiscordIntegrationConfig.Enabled, DiscordIntegrationConfig.NotifyNewDay, DiscordIntegrationConfig.GeneralWebhookUrl);
            var saved = (enabled.Value, notify.Value, url.Value);
            object savedZNet = Rules.Get(typeof(ZNet), "m_instance"), savedEnv = Rules.Get(typeof(EnvMan), "s_instance");
            bool savedIsServer = ZNet.m_isServer;
            // Created without running constructors, so no game initialisation happens; only the
            // fields the patch reads are set.
            var znet = (ZNet)RuntimeHelpers.GetUninitializedObject(typeof(ZNet));
            var env = (EnvMan)RuntimeHelpers.GetUninitializedObject(typeof(EnvMan));
            // With 100-second days, a net time of (100+i)*100+1 is one second into day 100+i, so
            // each case carries its own day number.
            env.m_dayLengthSec = 100;
            using var discord = new LoopbackDiscord();
            try
            {
                (enabled.Value, notify.Value, url.Value) = (true, true, "https://discord.com/api/webhooks/7/dawn");
                Rules.Set(typeof(ZNet), "m_instance", znet);
                Rules.Set(typeof(EnvMan), "s_instance", env);
                for (int i = 0; i < cases.Length; i++)
                {
                    znet.SetNetTime((100 + i) * 100 + 1);
                    ZNet.m_isServer = cases[i].Server;
                    DiscordIntegrationPatches.EnvMan_UpdateTriggers_Postfix(cases[i].Old, cases[i].New);
                }
                ZNet.m_isServer = true;
                // The sentinel is sent after all cases, and waiting for three requests (two day
                // posts plus the sentinel) gives the posts queued before it time to arrive.
                DiscordWebhookService.SendMessage(url.Value, "sentinel");
                LoopbackDiscord.Pump(() => discord.Count >= 3);
                var grace = System.Diagnostics.Stopwatch.StartNew();
                // The extra 300 ms lets any wrongly queued post arrive, so the exact match below
                // would catch it.
                LoopbackDiscord.Pump(() => grace.ElapsedMilliseconds > 300); // room for a stray post
                lock (discord.Requests)
                {
                    // Days are sorted before comparing, so the order in which posts arrive does
                    // not matter.
                    var days = discord.Requests.Select(r => Regex.Match(r.Body, @"New day: (\d+)"))
                        .Where(m => m.Success).Select(m => m.Groups[1].Value).OrderBy(d => d);
                    Assert.Equal(new[] { "100", "101" }, days);
                }
            }
            finally
            {
                Rules.Set(typeof(ZNet), "m_instance", savedZNet);
                Rules.Set(typeof(EnvMan), "s_instance", savedEnv);
                ZNet.m_isServer = savedIsServer;
                (enabled.Value, notify.Value, url.Value) = saved;
            }
        }

        /// <summary>
        /// "Ann" and "76561" are fixed arguments passed through to BuildModListText along with the
        /// two version maps.
        /// </summary>
        private static string ModList(Dictionary<string, string> client, Dictionary<string, string> server) =>
            (string)Rules.Call(typeof(DiscordIntegrationCore), "BuildModListText", "Ann", "76561", client, server);

        private static string Section(string report, string title)
        {
            int start = report.IndexOf(title, StringComparison.Ordinal);
            Assert.True(start >= 0, title + " section missing");
            // A section runs from its title to the next blank line, or to the end of the report if
            // there is none.
            int end = report.IndexOf("\n\n", start, StringComparison.Ordinal);
            return end < 0 ? report.Substring(start) : report.Substring(start, end - start);
        }

        private static List<(string Name, string Value)> ListFields(List<string> items)
        {
            var embed = new MinimalWebhookPoster.Embed();
            // Header "H", at most 1000 characters per field and at most 5 fields; the fields are
            // then read back from the embed's private _fields list.
            Rules.Call(typeof(DiscordIntegrationCore), "AddListFields", embed, "H", items, 1000, 5);
            var fields = (List<Dictionary<string, object>>)Rules.GetInstance(embed, "_fields");
            return fields.Select(f => ((string)f["name"], (string)f["value"])).ToList();
        }
    }
}
