// One test per server-side job, through the plugin as the chainloader loaded it into
// the in-process dedicated server; what reaches the Discord stand-in or the game is asserted.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DordeBex.Discord;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace DordeBex.Tests
{
    public class ServerJobsTests
    {
        private static Game G => Game.Server;

        [Fact]
        public void PluginLoad_WritesEveryAndStripsLegacyKey_RegistersAndSummarises()
        {
            Game g = G;
            // Reads the whole log on each poll for up to 10 s; the summary line is the sign that
            // the plugin has loaded.
            Game.Pump(() => File.ReadAllText(Path.Combine(g.Root, "BepInEx", "LogOutput.log")).Contains("📡 DISCORD LINK"), 10, "the DISCORD LINK summary");

            string cfg = File.ReadAllText(g.ConfigFile);
            // Plain substring checks, so a section header, a key with its default value, or a key
            // followed by any value all count as present.
            foreach (var key in new[] { "[General]", "[Discord.Events]", "[Discord.BotListener]", "[Discord.ClientLogs]", "[Discord.ServerManager]", "[Discord.Appearance]",
                "NotifyPlayerJoin = true", "StatusHeartbeatIntervalMinutes = 15", "LogRequestReactionEmoji = ", "Enabled = true" })
            {
                Assert.Contains(key, cfg);
            }
            // Multiline regex: no line, indented or not, may assign BotToken in the main config.
            Assert.DoesNotMatch(@"(?m)^\s*BotToken\s*=", cfg);
            Assert.Contains(ConfigSync.configSyncs, s => s.Name == DordeBexPlugin.PluginGUID);
            Assert.IsType<DiscordSinkAdapter>(FiresCore.Bridge.DiscordSink.Current);
            Assert.Contains("valheim_server.exe", File.ReadAllText(Path.Combine(Paths.ConfigPath, "DordeBex", "valheim_server_wrapper.bat")));
            string log = File.ReadAllText(Path.Combine(g.Root, "BepInEx", "LogOutput.log"));
            Assert.Contains("bot listener: on", log);
            Assert.Contains("relay initialised", log);
        }

        [Fact]
        public void BotTokenFile_ReadFromGameRoot_TemplateWhenMissing()
        {
            Game g = G;
            string file = Path.Combine(g.Root, "DordeBex_BotToken.cfg");
            string saved = File.ReadAllText(file);
            // A second token file under the BepInEx root; the next assertion shows that the
            // game-root file's token wins when both exist.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "DordeBex_BotToken.cfg"), "BotToken = second-file-token\n");
            try
            {
                // The token is cached, so the cache is dropped before each read that must see
                // changed files.
                Utilities.BotTokenFile.InvalidateCache();
                Assert.Equal(g.Discord.BotToken, Utilities.BotTokenFile.Token);

                File.Delete(file);
                File.Delete(Path.Combine(Paths.BepInExRootPath, "DordeBex_BotToken.cfg"));
                Utilities.BotTokenFile.InvalidateCache();
                // With both files gone the token is empty, and a template holding "BotToken = " is
                // written to the game root.
                Assert.Equal("", Utilities.BotTokenFile.Token);
                Assert.Contains("BotToken = ", File.ReadAllText(file));
            }
            finally
            {
                // Removes the extra file and restores the original, so later tests read the same
                // token.
                File.Delete(Path.Combine(Paths.BepInExRootPath, "DordeBex_BotToken.cfg"));
                File.WriteAllText(file, saved);
                Utilities.BotTokenFile.InvalidateCache();
            }
        }

        [Fact]
        public void ServerStartedAndSaved_Posted_RolesFetched()
        {
            Game g = G;
            g.WaitPost("status", t => t.Contains("🟢 Server Started") && t.Contains("Test Hall"));
            Game.Pump(() => DiscordMentionResolver.HasRoles, 10, "roles fetched");
            // Saving the world is what prompts the "World saved" status post.
            ZNet.instance.Save(false);
            g.WaitPost("status", t => t.Contains("💾 **World saved**"));
        }

        [Fact]
        public void Quit_PostsStopped_EditsStatusOffline_WritesStoppedSentinel()
        {
            Game g = G;
            // A separate root with copies of the config and token file, so a second server process
            // posts to the same Discord channels.
            string root = Game.NewRoot("quitserver");
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.Fire.DordeBex.cfg"), File.ReadAllText(g.ConfigFile));
            File.WriteAllText(Path.Combine(root, "DordeBex_BotToken.cfg"), "BotToken = " + g.Discord.BotToken + "\n");
            using var server = HostProcess.Server(root, "Quit Hall");
            // The Online message is kept so that its id can show that the same message was later
            // edited to Offline.
            JObject online = g.WaitPost("status", t => t.Contains("🟢 Server Online") && t.Contains("Quit Hall"), 15);
            server.Quit();

            g.WaitPost("status", t => t.Contains("🔴 Server Stopped") && t.Contains("Quit Hall"));
            Assert.Contains("🔴 Server Offline", Game.Text(g.Discord.GetMessage("status", (string)online["id"])));
            // The sentinel is read from the second server's root, not the shared one.
            Assert.Contains("\"stopped\"", File.ReadAllText(Path.Combine(root, "BepInEx", "config", "ZenlaTra", "server_heartbeat.json")));
        }

        [Fact]
        public void DiscordMessage_RelayedToGameChat_WithEmojiMediaAndRoleColour()
        {
            Game g = G;
            // The listener's starting point is the channel's newest message. Role colours are not
            // fetched in the first 30 s of the process (DiscordRoleColorResolver's cooldown starts at 0).
            string start = (string)g.Discord.PostAsUser("chat", Game.Id("mossbeard"), "first")["id"];
            // Waits until the listener starts from the "first" message and more than 31 s have
            // passed, so the role colour fetch is allowed.
            Game.Pump(() => Game.Field<string>(typeof(DiscordBotListener), "_lastMessageId") == start && Time.unscaledTime > 31, 40, "the listener's start");
            var attachment = new JArray(new JObject { ["url"] = "https://cdn.discordapp.com/longship.png", ["filename"] = "longship.png" });
            // The final assertion expects this author's post never to reach game chat.
            g.Discord.PostAsUser("chat", "1184000000000000207", "bot line should stay out");
            g.Discord.PostAsUser("chat", Game.Id("fragnar"), "skal :fire:", attachment);

            // On timeout, the extra text shows the chat buffer and the last 30 request lines; the
            // condition also checks that ":fire:" became 🔥.
            Game.Pump(() => Chat.instance.m_chatBuffer.Any(l => l.Contains("skal 🔥")), 10, "the relayed line", () => string.Join("\n", Chat.instance.m_chatBuffer) + "\n" + string.Join("\n", g.Discord.RequestLines().TakeLast(30)));
            string line = Chat.instance.m_chatBuffer.Last(l => l.Contains("skal 🔥"));
            Assert.Contains("[Discord]", line);
            Assert.Contains("Fragnar the Bold", line);
            Assert.Contains("#E74C3C", line, StringComparison.OrdinalIgnoreCase); // Admin, the highest coloured role
            // Either the file name or a loading notice is accepted while the image is still being
            // fetched.
            Assert.Contains(Chat.instance.m_chatBuffer, l => l.Contains("longship.png") || l.Contains("Loading image"));
            Assert.DoesNotContain(Chat.instance.m_chatBuffer, l => l.Contains("bot line should stay out"));
        }

        [Fact]
        public void DiscordEntry_InServerPlayerList()
        {
            _ = G;
            // Refreshes m_players before the check.
            ZNet.instance.UpdatePlayerList();
            Assert.Contains(ZNet.instance.m_players, p => p.m_name == "[Discord]");
        }

        [Fact]
        public void Dawn_PostsNewDay()
        {
            Game g = G;
            EnvMan.instance.SkipToJustBeforeDawn(0.5);
            // The day is taken one second ahead of server time, after the skip towards dawn.
            int day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds() + 1);
            g.WaitPost("status", t => t.Contains("🌅 **New day: " + day + "**"));
        }

        [Fact]
        public void RandomEvent_StartAndEnd_Posted()
        {
            Game g = G;
            // Returns false for an unknown event name, which fails the test here.
            Assert.True(RandEventSystem.instance.SetRandomEventByName("army_theelder", Vector3.zero));
            g.WaitPost("status", t => t.Contains("⚔️ Event Started") && t.Contains("The forest is moving"));
            RandEventSystem.instance.ResetRandomEvent();
            g.WaitPost("status", t => t.Contains("🛑 Event Ended") && t.Contains("The forest rests again"));
        }

        [Fact]
        public void HourlySummary_PostedWhenAnHourPassed_DailyKeepsPlayTime()
        {
            Game g = G;
            // A report is detected by the count growing by one, since earlier reports may already
            // be in the channel.
            int before = g.Posts("status", t => t.Contains("📊 Hourly Server Report")).Count;
            // One player online for 90 minutes across the hourly report.
            var sessions = Game.Field<System.Collections.Generic.Dictionary<string, DateTime>>(typeof(DiscordStatusTracker), "_activeSessions");
            var saved = sessions.ToList();
            sessions.Clear();
            // One session begun 90 minutes ago, so the daily total must read 1h 30m.
            sessions["Steam_probe"] = DateTime.UtcNow.AddMinutes(-90);
            // Zeroed so that the daily total holds only this session's minutes.
            Game.SetField(typeof(DiscordStatusTracker), "_dailyPlayMinutes", 0d);
            try
            {
                // The last report 61 minutes ago means an hour has passed on the next frame.
                Game.SetField(typeof(DiscordStatusTracker), "_lastReportTimeUtc", DateTime.UtcNow.AddMinutes(-61));
                StubRuntime.Frame();
                Game.Pump(() => g.Posts("status", t => t.Contains("📊 Hourly Server Report")).Count == before + 1, 10, "the hourly report");

                // The daily report still counts the time before the hourly reset.
                typeof(DiscordStatusTracker).GetMethod("SendDailySummary", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { DateTime.UtcNow });
                // The 90 minutes still appear after the hourly report, so that report did not drop
                // them from the daily total.
                g.WaitPost("status", t => t.Contains("📅 Daily Server Report") && t.Contains("Total Play Time: 1h 30m"));
            }
            finally
            {
                sessions.Clear();
                // Puts back the sessions that were live before the test.
                foreach (var kv in saved) sessions[kv.Key] = kv.Value;
            }
        }

        [Fact]
        public void StatusHeartbeat_PostsAndCleansOldStatusMessages()
        {
            Game g = G;
            // Backdated 25 h and 20 h; only the one older than 24 h should be removed.
            JObject old = g.Discord.PostAsUser("status", Game.Id("mossbeard"), "yesterday's news", when: DateTime.UtcNow.AddHours(-25));
            JObject recent = g.Discord.PostAsUser("status", Game.Id("mossbeard"), "this morning's news", when: DateTime.UtcNow.AddHours(-20));
            DiscordIntegrationConfig.EnableStatusHeartbeat.Value = true;
            DiscordIntegrationConfig.StatusHeartbeatIntervalMinutes.Value = 1f;
            // A server five hours behind UTC still measures the 24 h in UTC.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
            // Drops the cached local zone so that TimeZoneInfo.Local picks up the new TZ value.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Last heartbeat 2 minutes ago against a 1-minute interval, so one is due at once.
                Game.SetField(typeof(DiscordStatusTracker), "_lastHeartbeatTimeUtc", DateTime.UtcNow.AddMinutes(-2));
                g.WaitPost("status", t => t.Contains("💓 Server Status") && t.Contains("Test Hall"));
                Game.Pump(() => g.Discord.GetMessage("status", (string)old["id"]) == null, 10, "the 25 h old message to be deleted");
                Assert.NotNull(g.Discord.GetMessage("status", (string)recent["id"]));
            }
            finally
            {
                // Restores TZ and the heartbeat settings to their defaults, 15 minutes as the
                // config test expects.
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
                DiscordIntegrationConfig.EnableStatusHeartbeat.Value = false;
                DiscordIntegrationConfig.StatusHeartbeatIntervalMinutes.Value = 15f;
            }
        }

        [Fact]
        public void CrashDetector_BotPostsServerOnline_SentinelRunning()
        {
            Game g = G;
            JObject online = g.WaitPost("status", t => t.Contains("🟢 Server Online") && t.Contains("Test Hall"));
            // The bot's user id as author and no webhook_id show the bot posted this, not a
            // webhook.
            Assert.Equal(g.Discord.BotUserId, (string)online["author"]["id"]);
            Assert.True(string.IsNullOrEmpty((string)online["webhook_id"]));
            Assert.Contains("\"running\"", File.ReadAllText(Path.Combine(Paths.ConfigPath, "ZenlaTra", "server_heartbeat.json")));
            Assert.True(DiscordCrashDetector.HeartbeatArmed);
        }
    }
}
