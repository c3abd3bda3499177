// One test per job another mod drives: calls through FiresCore's Discord sink
// and bridge as the chainloader left them registered, asserted on the Discord stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using FiresCore.Bridge;
using LanriLia.Bridge;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace DordeBex.Tests
{
    /// <summary>
    /// The calls go straight to DiscordSink.Current and DiscordBridge as the plugins loaded by Game
    /// registered them, and every result is read back from Discord's channels.
    /// </summary>
    public class ModBridgeJobsTests
    {
        private static Game G => Game.Server;

        private static byte[] Jpg() => new Texture2D(64, 36).EncodeToJPG(75);

        [Fact]
        public void AntiCheatKickWithReports_AndServerListChangeGetsPuzzleReaction()
        {
            Game g = G;
            bool done = false;
            var mods = new Dictionary<string, string> { ["com.cheat.speedhack"] = "6.6.6" };
            // The last argument is the completion callback; done is set when the sink has finished
            // the kick report.
            DiscordSink.Current.OnAntiCheatKick("Loki", "Steam_76561198000000171", "speed hack", mods, Encoding.UTF8.GetBytes("[Info] client log\n"), () => done = true);
            JObject kick = g.WaitPost("anticheat", t => t.Contains("🚫 Player Kicked") && t.Contains("Loki"));
            Game.Pump(() => done, 10, "the kick's completion callback");
            // The kick post must carry a mod list file and a client log file, named by those
            // prefixes.
            string[] files = kick["attachments"].Select(a => (string)a["filename"]).ToArray();
            Assert.Contains(files, f => f.StartsWith("modlist_"));
            Assert.Contains(files, f => f.StartsWith("client_log_"));
            // The mod list file is fetched by its URL, and it must name the reported mod.
            Assert.Contains("com.cheat.speedhack", Encoding.UTF8.GetString(g.Discord.GetFileBytes((string)kick["attachments"].First(a => ((string)a["filename"]).StartsWith("modlist_"))["url"])));

            var info = new DiscordListChangeInfo { Kind = DiscordListKind.Blacklist, Trigger = "admin", Added = new List<string> { "com.cheat.speedhack" }, Removed = new List<string>(), Changed = new List<string>(), Current = new List<string> { "com.cheat.speedhack" }, BlacklistCount = 1 };
            // A null completion callback is passed here, so the post itself is the only thing
            // waited for.
            DiscordSink.Current.OnServerListChanged(info, null);
            JObject list = g.WaitPost("anticheat", t => t.Contains("updated") && t.Contains("🧩 Full list"));
            // The bot adds its 🧩 reaction after posting, so this waits until the bot user is among
            // the reactors.
            Game.Pump(() => g.Discord.GetReactors("anticheat", (string)list["id"], "🧩").Contains(g.Discord.BotUserId), 10, "the bot's 🧩 reaction");
        }

        [Fact]
        public void ScreenshotsFromOtherMods_PostedWithTheirImage()
        {
            Game g = G;
            DiscordSink.Current.OnPlayerAchievement("Sif", "Steam_76561198000000181", "Dragon Slayer", "Killed Moder", Jpg());
            DiscordSink.Current.OnPlayerSkillLevelUp("Sif", "Steam_76561198000000181", "Swords", 20, Jpg());
            DiscordSink.Current.OnPlayerTriggeredScreenshot("Sif", "Steam_76561198000000181", "found a rare chest", Jpg());
            // The three posts may arrive in any order, so each is waited for by its title and
            // checked for a single attachment that the embed image also refers to.
            foreach (var (title, file) in new[] { ("🏆 Achievement Unlocked", "achievement.jpg"), ("📈 Skill Level Up", "levelup.jpg"), ("📸 Screenshot", "snapshot.jpg") })
            {
                JObject post = g.WaitPost("screenshots", t => t.Contains(title) && t.Contains("Sif"));
                Assert.Equal(file, (string)Assert.Single(post["attachments"])["filename"]);
                Assert.EndsWith(file, (string)post["embeds"][0]["image"]["url"]);
            }
        }

        [Fact]
        public void LoginArtifacts_PostedAndStored_AllowListedReactionPostsFullLogOnce()
        {
            Game g = G;
            string id = "Steam_76561198000000191";
            // One Loading line, one error and one warning, matching the mod list, the text and the
            // counts of 1 and 1 passed below.
            byte[] log = Encoding.UTF8.GetBytes("[Info   : BepInEx] Loading [Valheim Plus 1.0]\n[Error  : Mod] boom\n[Warning: Mod] careful\n");
            DiscordSink.Current.OnClientLoginArtifacts("Ragna", id, new Dictionary<string, string> { ["Valheim Plus"] = "1.0" }, log, "[Error  : Mod] boom\n[Warning: Mod] careful", 1, 1);
            JObject login = g.WaitPost("clientlog", t => t.Contains("🔌 Client Login") && t.Contains("Ragna"));
            Assert.Contains("React with 📥", Game.Text(login));
            string[] files = login["attachments"].Select(a => (string)a["filename"]).ToArray();
            Assert.Contains(files, f => f.StartsWith("modlist_"));
            Assert.Contains(files, f => f.StartsWith("client_log_"));
            // The sink is expected to store the full log under the config path, in a folder named
            // by the player id.
            string stored = Path.Combine(Paths.ConfigPath, "DordeBex", "ClientLogs", id, "LogOutput.log");
            Game.Pump(() => File.Exists(stored), 10, "the log on disk");

            string msg = (string)login["id"];
            // The bot's own 📥 reaction comes first; only then do the users react.
            Game.Pump(() => g.Discord.GetReactors("clientlog", msg, "📥").Contains(g.Discord.BotUserId), 10, "the bot's 📥 seed");
            // mossbeard is not in BotAdminDiscordIds and fragnar is, so only fragnar's reaction
            // should bring the full log.
            g.Discord.React("clientlog", msg, "📥", Game.Id("mossbeard"));
            g.Discord.React("clientlog", msg, "📥", Game.Id("fragnar"));
            g.WaitPost("anticheat", t => t.Contains("📄 Client Log — Admin Request") && t.Contains("Ragna"));
            // With the bot polling every second, 2.5 s would show a second admin request if the
            // same reaction were handled twice.
            Game.Run(2.5);
            Assert.Single(g.Posts("anticheat", t => t.Contains("📄 Client Log — Admin Request") && t.Contains("Ragna")));
        }

        [Fact]
        public void BridgeProvider_PostsAsBot_AndRaisesWatchedChannelMessagesOnce()
        {
            Game g = G;
            string channel = g.Discord.ChannelId("servermanager");
            string posted = null;
            // Post returns true once the request is taken; the callback then gives the message
            // detail or a failure, and posted stays null until it runs.
            Assert.True(DiscordBridge.Post(channel, "maintenance at noon", (ok, detail) => posted = ok ? detail : "failed: " + detail));
            Game.Pump(() => posted != null, 10, "the bridge post");
            JObject bot = g.Discord.GetMessages("servermanager").Single(m => (string)m["content"] == "maintenance at noon");
            // The message must come from the bot user, not from a webhook.
            Assert.Equal(g.Discord.BotUserId, (string)bot["author"]["id"]);

            var seen = new List<string>();
            // Only messages of this channel are recorded, so traffic on other watched channels
            // does not count.
            ChannelMessageHandler handler = (ch, id, author, fromBot, content) => { if (ch == channel) seen.Add(content); };
            DiscordBridge.ChannelMessage += handler;
            try
            {
                Assert.True(DiscordBridge.StartWatching(channel));
                // Clearing after 2.5 s drops anything raised while the watch started, such as the
                // post made above.
                Game.Run(2.5);
                seen.Clear();
                g.Discord.PostAsUser("servermanager", Game.Id("fragnar"), "!restart");
                Game.Pump(() => seen.Contains("!restart"), 10, "the watched message");
                Game.Run(2.5);
                // Assert.Single with a value checks that "!restart" was raised exactly once in the
                // 2.5 s after it was first seen.
                Assert.Single(seen, "!restart");
            }
            finally
            {
                // The handler is removed and the channel unwatched even on failure, so later tests
                // don't receive this channel's messages.
                DiscordBridge.ChannelMessage -= handler;
                DiscordBridge.StopWatching(channel);
            }
        }
    }
}
