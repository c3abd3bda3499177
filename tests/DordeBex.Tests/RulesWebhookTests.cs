/*
 * Checks the webhook service's URL validation, message splitting, allowed-mentions block and 429
 * handling, reaching the private parts through the Rules reflection helpers. The rate-limit test
 * points discord.com at a LoopbackDiscord that answers the first webhook post with 429. It pumps
 * frames until the service's static _rateLimitUntil is set, then sends again and checks that both
 * payloads arrive after that deadline. The field is saved first and restored at the end, so later
 * tests find it as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordeBex.Discord;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace DordeBex.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, never in parallel with each
    /// other.
    /// </summary>
    [Collection("Rules")] // global state (config, Paths, HostMap, statics): one at a time
    public class RulesWebhookTests
    {
        /// <summary>
        /// Only https URLs on discord.com or discordapp.com with an /api/webhooks/ path pass; a
        /// bare host, an empty string and null all fail.
        /// </summary>
        [Theory]
        [InlineData("https://discord.com/api/webhooks/1/abc", true)]
        [InlineData("https://discordapp.com/api/webhooks/1/abc", true)]
        [InlineData("http://discord.com/api/webhooks/1/abc", false)]
        [InlineData("https://discord.com/api/v10/channels/1/messages", false)]
        [InlineData("discord.com/api/webhooks/1/abc", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void WebhookUrl_MustBeHttpsDiscordWebhook(string url, bool valid)
        {
            Assert.Equal(valid, DiscordWebhookService.IsValidWebhookUrl(url));
        }

        // Expected chunks separated by '|'.
        [Theory]
        [InlineData("short", 10, "short")]
        [InlineData("aaaa\nbb cc dddd", 10, "aaaa\n|bb cc dddd")]                // newline preferred over a later space
        [InlineData("aaaa bbbbbbbbb", 10, "aaaa |bbbbbbbbb")]                  // space when the window has no newline
        [InlineData("abcdefghijklmnopqrstuvwxy", 10, "abcdefghij|klmnopqrst|uvwxy")] // hard split
        [InlineData("\nabcdefghijklm", 10, "\nabcdefghi|jklm")]                // newline at the chunk start never gives an empty chunk
        public void SplitMessage_NewlineThenSpaceThenHard_JoinsBack(string content, int max, string expected)
        {
            var chunks = (List<string>)Rules.Call(typeof(DiscordWebhookService), "SplitMessage", content, max);
            // Besides the exact chunks, every chunk must hold 1 to max characters and the chunks
            // must join back to the input. The split character therefore stays at the end of the
            // earlier chunk: "aaaa\nbb cc dddd" with max 10 yields "aaaa\n", then the remaining 10
            // characters.
            Assert.Equal(expected.Split('|'), chunks);
            Assert.All(chunks, c => Assert.InRange(c.Length, 1, max));
            Assert.Equal(content, string.Concat(chunks));
        }

        [Theory]
        [InlineData(null, "{\"parse\":[\"roles\",\"users\"]}")]
        [InlineData("", "{\"parse\":[\"roles\",\"users\"]}")]
        [InlineData("11,22", "{\"roles\":[\"11\",\"22\"],\"parse\":[\"users\"]}")]
        public void AllowedMentions_ForcedRolesElseDefaultParse(string roleIds, string expectedJson)
        {
            // Both null and "" reach the method with no ids, and RemoveEmptyEntries turns "" into
            // an empty array; "11,22" gives two role ids and leaves only users to parse.
            IReadOnlyList<string> ids = roleIds == null ? null : roleIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
            object block = Rules.Call(typeof(DiscordWebhookService), "BuildAllowedMentions", ids);
            // Compared as an exact JSON string, so property names and their order both matter.
            Assert.Equal(expectedJson, JsonConvert.SerializeObject(block));
        }

        // A 429 sets the shared deadline to now + retry_after + 0.5 s (5 s without a usable
        // retry_after); the rate-limited payload goes out again after it, and a send made
        // meanwhile waits for it too.
        [Theory]
        [InlineData("{\"retry_after\": 0.3}", 0.8, false)]
        [InlineData("{\"retry_after\": 0.3}", 0.8, true)]   // multipart, with a file
        [InlineData("{\"message\": \"slow down\"}", 5.0, false)]
        [InlineData("not json", 5.0, false)]
        public void RateLimit_429SetsDeadline_PayloadResent_NextSendWaits(string body429, double expectedWait, bool withFile)
        {
            var svc = typeof(DiscordWebhookService);
            object savedUntil = Rules.Get(svc, "_rateLimitUntil");
            // Only the first webhook post (index 0) gets the 429, so the retry and the second send
            // both succeed.
            using var discord = new LoopbackDiscord { Respond = i => i == 0 ? (429, body429) : (204, "") };
            try
            {
                // Zeroed so that the Pump condition below can only be met by the deadline this 429
                // sets.
                Rules.Set(svc, "_rateLimitUntil", 0f);
                const string url = "https://discord.com/api/webhooks/42/rules-token";
                int done = 0;
                void Send(string title)
                {
                    var embed = new DiscordEmbed().SetTitle(title);
                    if (withFile)
                        DiscordWebhookService.SendEmbedWithFiles(url, embed, new List<DiscordFileAttachment> { new DiscordFileAttachment("a.txt", "x") }, null, null, () => done++);
                    else
                        DiscordWebhookService.SendEmbed(url, embed, null, null, () => done++);
                }

                // The deadline must fall between before and after plus the expected wait; with
                // retry_after 0.3 the wait is 0.8, so it lies in [before + 0.79, after + 0.81].
                float before = Time.unscaledTime;
                Send("first");
                LoopbackDiscord.Pump(() => (float)Rules.Get(svc, "_rateLimitUntil") > 0f);
                float after = Time.unscaledTime;
                float until = (float)Rules.Get(svc, "_rateLimitUntil");
                Assert.InRange(until, before + expectedWait - 0.01, after + expectedWait + 0.01);

                Send("second");
                LoopbackDiscord.Pump(() => done == 2);
                // Three posts: the rate-limited first, its resend and the second.
                Assert.Equal(3, discord.Count);
                var later = discord.Requests.Skip(1).ToList();
                Assert.Single(later, r => r.Body.Contains("first"));
                Assert.Single(later, r => r.Body.Contains("second"));
                // The 0.05 s slack allows for arrival times being read on the listener thread.
                Assert.All(later, r => Assert.True(r.Time >= until - 0.05f, $"post at {r.Time} before deadline {until}"));
            }
            finally
            {
                // Restores the value found at the start, even when an assertion above failed.
                Rules.Set(svc, "_rateLimitUntil", savedUntil);
            }
        }
    }
}
