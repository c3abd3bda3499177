// One test per job with a client half: real ValheimHost client processes join the
// in-process server; what reaches Discord, the server or the client's chat / UI / config is asserted.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeBex.Tests
{
    /// <summary>
    /// Every test reuses the one in-process server through G, so posts from earlier tests stay in
    /// the channels and each assertion filters by a player name unique to its test. Each client is
    /// a separate ValheimHost process, and its Dispose kills the process and runs server frames so
    /// the server sees the leave before the next test starts.
    /// </summary>
    public class ClientJobsTests
    {
        /// <summary>
        /// Reading G goes through the Lazy in Game, so whichever test runs first builds the server
        /// and Discord listener, and later tests share that state.
        /// </summary>
        private static Game G => Game.Server;

        [Fact]
        public void SyncedSetting_ServerValueLive_FileKeepsLocal_RestoredOnLeave_OldVersionRefused()
        {
            Game g = G;
            // The client's own cfg sets NotifyNewDay = false, while the server's config written in
            // Game sets it to true, so the two sources can be told apart.
            using var client = HostProcess.Client("Astrid", "Steam_76561198000000031", Game.Config("[Discord.Events]", "NotifyNewDay = false"));
            string config = client.Run("config");
            // The config dump shows the value in force, which is the server's true, next to the
            // local file value of false.
            Assert.Contains("[Discord.Events] NotifyNewDay = true | local false", config);
            // The file on disk still holds false, so the synced value is held only in memory and
            // is never written to the client's cfg.
            Assert.Contains("NotifyNewDay = false", File.ReadAllText(Path.Combine(client.Root, "BepInEx", "config", "com.Fire.DordeBex.cfg")));

            // Kicking ends the session from the server side, which is what makes the client log
            // the restore line waited for next.
            ZNet.instance.Kick("Astrid");
            client.WaitForLine(l => l.Contains("local config values restored"));
            Assert.Contains("[Discord.Events] NotifyNewDay = false", client.Run("config"));

            // The extra argument makes the client claim version 0.0.1; Client also returns on "not
            // connected", so old.Output already holds the refusal when the next assert runs.
            using var old = HostProcess.Client("Oldwin", "Steam_76561198000000032", null, "--report-version 0.0.1");
            Assert.Contains("not connected (ErrorDisconnected)", old.Output);
            // The server writes its BepInEx log under g.Root, and that line may lag the refusal,
            // so the file is polled while frames run.
            Game.Pump(() => File.ReadAllText(Path.Combine(g.Root, "BepInEx", "LogOutput.log")).Contains("[DordeBex] Disconnecting"), 5, "the server's version log line");
        }

        [Fact]
        public void JoinAndLeave_PostedOncePerJoin_QuitAndKick()
        {
            Game g = G;
            // Client returns only after "in game as", so both players have joined before the first
            // WaitPost.
            using (var quitter = HostProcess.Client("Bodil", "Steam_76561198000000051"))
            using (var kicked = HostProcess.Client("Jora", "Steam_76561198000000052"))
            {
                g.WaitPost("status", t => t.Contains("👋 Player Joined") && t.Contains("Jora") && t.Contains("Steam_76561198000000052"));
                // One player leaves by quitting its process and the other by a server kick, so
                // both leave paths must produce a Left post.
                quitter.Quit();
                ZNet.instance.Kick("Jora");
                g.WaitPost("status", t => t.Contains("👋 Player Left") && t.Contains("Jora"));
                g.WaitPost("status", t => t.Contains("👋 Player Left") && t.Contains("Bodil"));
                // This extra second gives any duplicate Joined or Left post time to arrive before
                // the counts below.
                Game.Run(1);
            }
            foreach (string name in new[] { "Bodil", "Jora" })
            {
                // Assert.Single fails on zero or on two posts, so this checks exactly one Joined
                // and one Left per player.
                Assert.Single(g.Posts("status", t => t.Contains("👋 Player Joined") && t.Contains(name)));
                Assert.Single(g.Posts("status", t => t.Contains("👋 Player Left") && t.Contains(name)));
            }
        }

        [Fact]
        public void Death_ClientReportsCauseAndScreenshot_ServerPostsOnce()
        {
            Game g = G;
            using var client = HostProcess.Client("Dagny", "Steam_76561198000000061");
            // The client command reports a death by EnemyHit from a Troll for 42.5 damage; the
            // server is expected to post it to #screenshots.
            client.Send("die EnemyHit Troll 42.5");
            JObject post = g.WaitPost("screenshots", t => t.Contains("💀 Player Died") && t.Contains("Dagny"));
            string text = Game.Text(post);
            Assert.Contains("**Dagny** was slain by **Troll**", text);
            Assert.Contains("42.5 damage", text);
            // The post must carry exactly one attachment, named death.jpg, and the embed image URL
            // must point at that same file.
            Assert.Equal("death.jpg", (string)Assert.Single(post["attachments"])["filename"]);
            Assert.EndsWith("death.jpg", (string)post["embeds"][0]["image"]["url"]);

            // After the respawn, 1.5 more seconds of frames would show a second death post if the
            // respawn or a repeated report produced one.
            client.WaitForLine(l => l.Contains("Game: spawned player Dagny"), 10);
            Game.Run(1.5);
            Assert.Single(g.Posts("screenshots", t => t.Contains("💀 Player Died") && t.Contains("Dagny")));
        }

        [Fact]
        public void ClientChat_ShoutAndForwardedSay_ReachChatWebhook_MentionLimited()
        {
            Game g = G;
            using var client = HostProcess.Client("Eirik", "Steam_76561198000000071");
            client.Send("shout raiders at the gate");
            client.Send("say @Moderators need help");
            g.WaitPost("chat", t => t.Contains("Eirik") && t.Contains("raiders at the gate", StringComparison.OrdinalIgnoreCase));
            JObject say = g.WaitPost("chat", t => t.Contains("Eirik") && t.Contains("need help"));
            // The role mention survives in the content, and the payload's allowed_mentions must
            // list only that role id, so the message pings just that role.
            Assert.Contains("<@&1184000000000000302>", (string)say["content"]);
            JObject payload = g.Discord.GetRequestPayload("chat", (string)say["id"]);
            Assert.Equal(new[] { "1184000000000000302" }, payload["allowed_mentions"]["roles"].Select(r => (string)r).ToArray());
        }

        [Fact]
        public void DiscordGif_RecolouredStrippedCaptioned_ShownInOverlay()
        {
            Game g = G;
            using var client = HostProcess.Client("Frida", "Steam_76561198000000091");
            // This gives the bot listener (polling every second per the server config) time to
            // start before the user posts.
            Game.Run(1.5);
            g.Discord.PostAsUser("chat", Game.Id("mossbeard"), "dance https://cdn.discordapp.com/dancing-viking.gif");
            string chat = "";
            // The last chat dump is kept in chat so a timeout message shows what the client
            // actually had.
            Game.Pump(() => (chat = client.Run("chat")).Contains("Loading GIF"), 15, "the relayed line", () => chat);
            // The last line containing "dance" is the relayed message; it must be coloured, must
            // not contain the GIF URL and must come with a loading placeholder.
            string line = chat.Split('\n').Last(l => l.Contains("dance"));
            Assert.StartsWith("<color=#7289DA>", line.Trim());
            Assert.DoesNotContain("dancing-viking.gif", line);
            Assert.Contains("Loading GIF…", chat);

            string ui = "";
            // The GIF counts as shown only once some RawImage line in the UI dump has a texture
            // other than none, that is after it has loaded.
            Game.Pump(() => (ui = client.Run("ui")).Contains("ChatMediaEmbed") && ui.Split('\n').Any(l => l.Contains("RawImage") && l.Contains("texture=") && !l.Contains("texture=none")), 15, "the GIF in the overlay", () => ui);
        }

        [Fact]
        public void MentionHint_ShowsMatchingNamesWhileTypingAt()
        {
            Game g = G;
            using var client = HostProcess.Client("Gudrun", "Steam_76561198000000101");
            // Typing "@mo" should open a hint listing roles and members whose names match.
            client.Send("type hello @mo");
            string ui = "";
            Game.Pump(() => Shown(ui = client.Run("ui")).Contains("@Mossbeard"), 15, "hint rows with roles and members", () => ui);
            Assert.Equal(new[] { "@Modders", "@morgwen" }, Shown(ui).Split('\n').Take(2)); // prefix tier, shorter first

            client.Send("type hello");
            // With the "@" gone the hint must hide, which Shown reports as an empty string.
            Game.Pump(() => Shown(ui = client.Run("ui")) == "", 10, "the hint to hide", () => ui);
        }

        // The texts of the hint rows a player sees (none while the hint or its panel is hidden).
        private static string Shown(string ui)
        {
            // The dump must contain VA_ChatMentionHint; everything from that name on is split into
            // lines, the first being the hint object and the second its panel.
            string[] lines = ui.Substring(ui.IndexOf("VA_ChatMentionHint")).Split('\n');
            // If either the hint or its panel is inactive, nothing is visible, even if rows below
            // still hold texts.
            if (lines[0].Contains("(inactive)") || lines[1].Contains("(inactive)"))
            {
                return "";
            }
            // Each active row with a text starting "@" keeps only what follows text=" (six
            // characters), minus the closing quote: a row ending text="@Modders" gives @Modders.
            return string.Join("\n", lines.Where(l => l.Contains(" text=\"@") && !l.Contains("(inactive)")).Select(l => l.Substring(l.IndexOf("text=\"") + 6).TrimEnd('"')));
        }

        [Fact]
        public void HelpPages_OnePlayerAndThreeAdminPagesOnClients_NoneOnServer()
        {
            // Reading G starts the server, so its plugins are loaded before the registry is
            // checked.
            _ = G;
            // The server process itself must register no DordeBex help pages.
            Assert.DoesNotContain(FiresCore.Help.HelpRegistry.Pages, p => p.PluginId == "DordeBex");
            using var client = HostProcess.Client("Hilde", "Steam_76561198000000111");
            string help = client.Run("help");
            foreach (string title in new[] { "Discord Integration", "Server Setup", "Events & Screenshots", "Bot, Panel & Client Logs" })
            {
                // Each of the four titles must appear on a line the client prints as a help page.
                Assert.Contains(help.Split('\n'), l => l.Contains("[host] help page") && l.Contains(title));
            }
        }
    }
}
