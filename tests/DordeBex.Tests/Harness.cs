// Test harness: one in-process dedicated server (FiresCore + DordeBex loaded by the stand-in
// chainloader, game objects as stubs/ValheimHost creates them in server mode) talking to the
// Discord stand-in on a free loopback port; clients are real ValheimHost processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DiscordServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordeBex.Tests
{
    /// <summary>The process-wide game: <c>Game.Server</c> starts it on first use.</summary>
    public sealed class Game
    {
        /// <summary>
        /// Lazy's default mode runs the constructor once; if it throws, the exception is cached and
        /// every later test that reads Server gets the same failure.
        /// </summary>
        private static readonly Lazy<Game> s_server = new Lazy<Game>(() => new Game());

        public static Game Server => s_server.Value;

        public DiscordStandIn Discord { get; }
        public string Root { get; }
        /// <summary>
        /// Read live from ZNet each time, so clients are given whatever port the server is
        /// listening on, not the 0 set before startup.
        /// </summary>
        public int Port => ZNet.instance.GetHostPort();
        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "com.Fire.DordeBex.cfg");
        /// <summary>
        /// Pairs of host=BaseUrl joined by commas; HostProcess passes this to each client as
        /// UNITY_WEB_HOST_MAP so its web calls reach Discord too.
        /// </summary>
        public string HostMapEnv { get; }

        private Game()
        {
            // seed.json is used from beside the test binaries if present; otherwise the loop
            // climbs to the folder holding DordeBex.sln and takes it from stubs/DiscordServer.
            string dir = AppContext.BaseDirectory;
            if (!File.Exists(Path.Combine(dir, "seed.json")))
            {
                string up = dir;
                while (!File.Exists(Path.Combine(up, "DordeBex.sln")))
                {
                    up = Path.GetDirectoryName(up);
                }
                dir = Path.Combine(up, "stubs", "DiscordServer");
            }
            // With CdnBaseUrl on the CDN host, file URLs that Discord hands out resolve back to it
            // through the host mappings below.
            Discord = new DiscordStandIn(Path.Combine(dir, "seed.json"), Path.Combine(dir, "files")) { CdnBaseUrl = "https://cdn.discordapp.com" };
            Discord.Start();

            var hosts = new[] { "discord.com", "cdn.discordapp.com", "tenor.com", "media.tenor.com" };
            HostMapEnv = string.Join(",", hosts.Select(h => h + "=" + Discord.BaseUrl));
            // Both web stacks are redirected for each host: UnityWebRequest through HostMap, and
            // WebRequest/WebClient through a prefix that rewrites the URL.
            foreach (string h in hosts)
            {
                UnityWebRequest.HostMap[h] = Discord.BaseUrl;
#pragma warning disable SYSLIB0014 // the plugin's shutdown edit uses WebClient, as the host maps it
                WebRequest.RegisterPrefix("https://" + h + "/", new Rewrite { Target = Discord.BaseUrl });
#pragma warning restore SYSLIB0014
            }

            try
            {
                // DirectoryNotFoundException derives from IOException, so a first run with no
                // folder is ignored just like files still held open.
                Directory.Delete(Path.Combine(Path.GetTempPath(), "dordebex-tests"), true); // roots of earlier runs
            }
            catch (IOException)
            {
            }
            Root = NewRoot("server");
            // One webhook per channel lets tests read each kind of post from its own channel; the
            // bot admin list holds only fragnar, which the login-log reaction test relies on.
            File.WriteAllText(ConfigFile, Config(
                "[Discord]", "Enabled = true", "VerboseLogging = true", "BotToken = x",
                "[Discord.Webhooks]",
                "GeneralWebhookUrl = " + Discord.WebhookUrl("status"),
                "AntiCheatWebhookUrl = " + Discord.WebhookUrl("anticheat"),
                "ChatWebhookUrl = " + Discord.WebhookUrl("chat"),
                "ClientLogWebhookUrl = " + Discord.WebhookUrl("clientlog"),
                "ScreenshotsWebhookUrl = " + Discord.WebhookUrl("screenshots"),
                "[Discord.Events]", "NotifyServerSave = true", "NotifyNewDay = true",
                "[Discord.ClientLogs]", "NotifyClientLoginArtifacts = true", "AttachFullClientLogOnLogin = true",
                "BotAdminDiscordIds = " + Id("fragnar"),
                "[Discord.BotListener]", "EnableBotListener = true",
                "ChatChannelId = " + Discord.ChannelId("chat"),
                "StatusChannelId = " + Discord.ChannelId("status"),
                "BotPollIntervalSeconds = 1",
                "DiscordGuildId = " + Discord.GuildId));
            // The bot token is also written to its own file in the root, with the value Discord
            // expects.
            File.WriteAllText(Path.Combine(Root, "DordeBex_BotToken.cfg"), "# test\nBotToken = " + Discord.BotToken + "\n");

            // The root is set before the plugins load, so they read the config file written above
            // from Root.
            Paths.SetRoot(Root);
            Application.isBatchMode = true;
            ZNet.SetServer(true, "Test Hall", "TestWorld");
            // Port 0 here; the actual port is read back through Port.
            ZNet.m_hostPort = 0;
            Chainloader.Start(typeof(FiresCore.FiresUnifiedCorePlugin).Assembly, typeof(DordeBexPlugin).Assembly);

            // The scene as stubs/ValheimHost creates it in server mode.
            ValheimHost.Program.CreateGameObjects(true);
        }

        /// <summary>A user id of the seed by username.</summary>
        public static string Id(string username) => username switch
        {
            "fragnar" => "1184000000000000201",
            "mossbeard" => "1184000000000000202",
            "modestmo" => "1184000000000000205",
            _ => throw new ArgumentException(username)
        };

        /// <summary>
        /// Lines are joined with newlines plus a trailing one: Config("[A]", "B = 1") gives "[A]\nB
        /// = 1\n".
        /// </summary>
        public static string Config(params string[] lines) => string.Join("\n", lines) + "\n";

        /// <summary>A fresh game root with BepInEx/config.</summary>
        public static string NewRoot(string name)
        {
            // Eight hex characters of a fresh GUID keep roots with the same name apart, such as
            // Astrid-3f2a9c1d, and everything under dordebex-tests is deleted at the next start.
            string root = Path.Combine(Path.GetTempPath(), "dordebex-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            return root;
        }

        /// <summary>Runs server frames until the condition holds; fails after the timeout.</summary>
        public static void Pump(Func<bool> until, double seconds = 10, string what = "condition", Func<string> detail = null)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so one already true returns without
            // running a frame.
            while (!until())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    // detail is evaluated only here, on failure, to add the last output to the
                    // message.
                    Assert.Fail("timed out after " + seconds + " s waiting for " + what + (detail == null ? "" : "\n" + detail()));
                }
                // One server frame, then a 5 ms sleep that leaves time to the Discord listener and
                // the client processes.
                StubRuntime.Frame();
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs server frames for a while.</summary>
        public static void Run(double seconds)
        {
            var clock = Stopwatch.StartNew();
            // The timeout is seconds + 5, so this Pump ends on the elapsed time and never fails.
            Pump(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 5);
        }

        /// <summary>Everything a person reads in a message: content, embed title, description, fields, footer, image.</summary>
        public static string Text(JObject m)
        {
            // The content may be null; nulls and empties are dropped at the end, so a message with
            // only an embed titled "X" and a field a=b gives "X\na: b".
            var parts = new List<string> { (string)m["content"] };
            foreach (JToken e in m["embeds"] ?? new JArray())
            {
                parts.Add((string)e["title"]);
                parts.Add((string)e["description"]);
                foreach (JToken f in e["fields"] ?? new JArray())
                {
                    parts.Add(f["name"] + ": " + f["value"]);
                }
                // The null-conditional operator skips a missing footer or image without throwing.
                parts.Add((string)e["footer"]?["text"]);
                parts.Add((string)e["image"]?["url"]);
            }
            return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Messages are re-read from Discord on each call, so a Pump sees new posts as they arrive.
        /// </summary>
        public List<JObject> Posts(string channel, Func<string, bool> match) =>
            Discord.GetMessages(channel).Where(m => match(Text(m))).ToList();

        /// <summary>Pumps until a message of the channel matches, then returns it.</summary>
        public JObject WaitPost(string channel, Func<string, bool> match, double seconds = 10)
        {
            JObject found = null;
            // found is set inside the condition, so the first matching post is returned once it
            // appears; on timeout the failure names the channel with "#".
            Pump(() => (found = Posts(channel, match).FirstOrDefault()) != null, seconds, "a matching post in #" + channel);
            return found;
        }

        /// <summary>
        /// Static fields, public or not, are read by reflection; a name that is not found makes
        /// GetField return null and this line throw.
        /// </summary>
        public static T Field<T>(Type type, string name) =>
            (T)type.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(null);

        public static void SetField(Type type, string name, object value) =>
            type.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).SetValue(null, value);

#pragma warning disable SYSLIB0014
        private sealed class Rewrite : IWebRequestCreate
        {
            public string Target;

            public WebRequest Create(Uri uri) => WebRequest.Create(Target + uri.PathAndQuery);
        }
#pragma warning restore SYSLIB0014
    }

    /// <summary>A ValheimHost process (client or a second server) whose stdout the test reads
    /// while the in-process server keeps running frames.</summary>
    public sealed class HostProcess : IDisposable
    {
        /// <summary>
        /// Handlers run on other threads, so _lines is always accessed under its own lock.
        /// </summary>
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line not yet examined by WaitForLine; lines before it are consumed
        /// and no later wait will match them.
        /// </summary>
        private int _next;
        /// <summary>
        /// Counter that makes each barrier command in Run unique.
        /// </summary>
        private int _barrier;

        public string Root { get; }

        private HostProcess(string root, string args)
        {
            Root = root;
            // ValheimHost.dll is run with dotnet from the test output folder; input and both
            // output streams are redirected.
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "ValheimHost.dll") + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // Reading Game.Server here starts the in-process server and its Discord listener
            // before any host process.
            psi.Environment["UNITY_WEB_HOST_MAP"] = Game.Server.HostMapEnv;
            _process = Process.Start(psi);
            // A null Data marks the end of the stream and is skipped; stderr lines are kept in the
            // same list with a prefix.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>A client joining the in-process server; cfg = its own .cfg text (null: none).</summary>
        public static HostProcess Client(string name, string id, string cfg = null, string extraArgs = "")
        {
            string root = Game.NewRoot(name);
            if (cfg != null)
            {
                // The cfg is placed where the client's plugin reads it, before the process starts.
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.Fire.DordeBex.cfg"), cfg);
            }
            var client = new HostProcess(root, $"client --root \"{root}\" --port {Game.Server.Port} --name {name} --id {id} {extraArgs}");
            // Either line ends the wait, so a refused client returns too and its refusal can be
            // read from Output.
            client.WaitForLine(l => l.Contains("[host] in game as") || l.Contains("not connected"), 30);
            return client;
        }

        /// <summary>A second dedicated server with its own root (for what ends a server).</summary>
        public static HostProcess Server(string root, string name)
        {
            // Port 0 and a root of its own keep the second server apart from the in-process one.
            var server = new HostProcess(root, $"server --root \"{root}\" --port 0 --name \"{name}\"");
            server.WaitForLine(l => l.Contains("[host] server ready"), 30);
            return server;
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            // Flush so the command reaches the process now instead of staying buffered.
            _process.StandardInput.Flush();
        }

        /// <summary>Pumps the server's frames until a new stdout line matches.</summary>
        public string WaitForLine(Func<string, bool> match, double seconds = 15)
        {
            string found = null;
            Game.Pump(() =>
            {
                lock (_lines)
                {
                    // _next advances over lines that do not match, so each line is tested once; on
                    // a match it moves past that line too.
                    for (; _next < _lines.Count; _next++)
                    {
                        if (match(_lines[_next]))
                        {
                            found = _lines[_next++];
                            return true;
                        }
                    }
                }
                return false;
            }, seconds, "a matching line from the host process; its output:", () => Output);
            return found;
        }

        /// <summary>Runs a command and returns what it printed (up to a barrier command).</summary>
        public string Run(string command, double seconds = 15)
        {
            // start is the line count before the command, so lines that arrived earlier are left
            // out of the result.
            int start;
            lock (_lines) start = _lines.Count;
            // The host does not know this word, so its "unknown command" reply marks the end of
            // the command's output.
            string barrier = "barrier" + (++_barrier);
            Send(command);
            Send(barrier);
            WaitForLine(l => l.Contains("unknown command '" + barrier + "'"), seconds);
            lock (_lines) return string.Join("\n", _lines.Skip(start).Take(_next - start));
        }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public bool HasExited => _process.HasExited;

        /// <summary>Sends quit and waits for the process to end (pumping the server meanwhile).</summary>
        public void Quit(double seconds = 15)
        {
            if (!_process.HasExited)
            {
                Send("quit");
                // The server keeps running frames while waiting, so it handles the disconnect and
                // the process can exit.
                Game.Pump(() => _process.HasExited, seconds, "the host process to quit");
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    // Kill(true) ends the whole process tree; the InvalidOperationException caught
                    // below is thrown when no process is associated any more.
                    _process.Kill(true);
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            // A short run of frames lets the server handle the disconnect before the next test.
            Game.Run(0.3);
            _process.Dispose();
        }
    }
}
