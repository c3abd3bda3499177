// Stand-in for the Valheim executable (valheim_server / valheim.exe) with the BepInEx chainloader:
// sets the game root, loads FiresCore + DordeBex through the chainloader, creates the game objects,
// runs the frame loop (~30 frames a second on the main thread) and executes typed commands read
// from stdin (on a background thread, queued, run between frames).
//   ValheimHost server --root DIR [--port N] [--name ServerName] [--world WorldName]
//   ValheimHost client --root DIR --name PlayerName --id PlatformId [--port N] [--report-version X]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimHost
{
    public static partial class Program
    {
        private static readonly ConcurrentQueue<string> s_commands = new ConcurrentQueue<string>();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static bool s_server;
        private static bool s_quit;
        private static bool s_inGame;
        private static double s_waitUntil;

        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "server" && args[0] != "client"))
            {
                Console.Error.WriteLine("usage: ValheimHost server --root DIR [--port N] [--name ServerName] [--world World]\n"
                    + "       ValheimHost client --root DIR --name PlayerName --id PlatformId [--port N] [--report-version X]");
                return 2;
            }
            s_server = args[0] == "server";
            var opt = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                opt[args[i].TrimStart('-')] = args[i + 1];
            }
            if (!opt.TryGetValue("root", out string root) || (!s_server && (!opt.ContainsKey("name") || !opt.ContainsKey("id"))))
            {
                Console.Error.WriteLine("missing --root (client: also --name and --id)");
                return 2;
            }
            int port = opt.TryGetValue("port", out string p) ? int.Parse(p) : 2456;

            Paths.SetRoot(root);
            MapWebHosts();
            Application.isBatchMode = s_server;
            if (s_server)
            {
                ZNet.SetServer(true, opt.TryGetValue("name", out string serverName) ? serverName : "Dedicated Server", opt.TryGetValue("world", out string world) ? world : "Dedicated");
                ZNet.m_hostPort = port;
            }
            else
            {
                ZNet.SetServer(false, "", null);
                ZNet.SetServerHost("127.0.0.1", port);
                ZNet.SetLocalUser(opt["name"], opt["id"]);
            }

            Chainloader.Start(typeof(FiresCore.FiresUnifiedCorePlugin).Assembly, typeof(DordeBex.DordeBexPlugin).Assembly);
            if (opt.TryGetValue("report-version", out string version))
            {
                foreach (DordeBex.ConfigSync sync in DordeBex.ConfigSync.configSyncs)
                {
                    sync.CurrentVersion = version;
                }
            }
            CreateGameObjects(s_server);

            var reader = new Thread(ReadStdin) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                s_commands.Enqueue("quit");
            };

            Say((s_server ? "server" : "client") + " ready" + (s_server ? " on port " + ZNet.instance.GetHostPort() : ""));
            while (!s_quit && !StubRuntime.QuitRequested)
            {
                long frameStart = s_clock.ElapsedMilliseconds;
                RunCommands();
                StubRuntime.Frame();
                int sleep = 33 - (int)(s_clock.ElapsedMilliseconds - frameStart);
                if (sleep > 0)
                {
                    Thread.Sleep(sleep);
                }
            }
            Quit();
            return 0;
        }

        // The game's scene: ZNet first (it lives from the main menu on), then the world objects,
        // then the client's HUD with the chat under it (the server gets a chat of its own).
        // Public so the tests build the same scene.
        public static void CreateGameObjects(bool server)
        {
            new GameObject("_ZNet").AddComponent<ZNet>();
            var main = new GameObject("_GameMain");
            ZNetScene scene = main.AddComponent<ZNetScene>();
            foreach (string name in new[] { "Player", "Greydwarf", "Troll", "Skeleton", "Wolf", "Eikthyr" })
            {
                var prefab = new GameObject(name);
                prefab.SetActive(false);
                scene.m_prefabs.Add(prefab);
            }
            main.AddComponent<EnvMan>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<Game>();
            var chat = new GameObject("Chat");
            chat.AddComponent<RectTransform>();
            if (!server)
            {
                var hud = new GameObject("Hud");
                hud.AddComponent<RectTransform>();
                hud.AddComponent<Hud>();
                chat.transform.SetParent(hud.transform, false);
            }
            chat.AddComponent<Chat>();
        }

        private static void ReadStdin()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                s_commands.Enqueue(line);
            }
        }

        private static double Now => s_clock.Elapsed.TotalSeconds;

        private static void RunCommands()
        {
            // A client holds its commands until its player has spawned (connected), or the
            // connection failed, 20 s at most.
            if (!s_server && !s_inGame)
            {
                bool failed = ZNet.m_connectionStatus == ZNet.ConnectionStatus.ErrorConnectFailed
                    || ZNet.m_connectionStatus == ZNet.ConnectionStatus.ErrorDisconnected;
                if (Player.m_localPlayer == null && !failed && Now < 20.0)
                {
                    return;
                }
                s_inGame = true;
                Say(Player.m_localPlayer != null ? "in game as " + Player.m_localPlayer.GetPlayerName() : "not connected (" + ZNet.m_connectionStatus + ")");
            }
            while (!s_quit && Now >= s_waitUntil && s_commands.TryDequeue(out string line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string cmd = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                try
                {
                    Execute(cmd.ToLowerInvariant(), rest);
                }
                catch (Exception ex)
                {
                    Say("command '" + line + "' failed: " + ex);
                }
            }
        }

        private static void Execute(string cmd, string rest)
        {
            switch (cmd)
            {
                case "wait":
                    s_waitUntil = Now + double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                    return;
                case "quit":
                    s_quit = true;
                    return;
            }
            bool known = s_server ? ExecuteServer(cmd, rest) : ExecuteClient(cmd, rest);
            if (!known)
            {
                Say("unknown command '" + cmd + "'");
            }
        }

        // Game.OnApplicationQuit (saves, says goodbye to peers), a short grace of frames so the
        // requests it started can finish, then every object is destroyed.
        private static void Quit()
        {
            Game.instance?.OnApplicationQuit();
            double end = Now + 2.0;
            while (Now < end)
            {
                StubRuntime.Frame();
                Thread.Sleep(33);
            }
            StubRuntime.Reset();
            Say("bye");
        }

        internal static void Say(string text)
        {
            Console.WriteLine("[host] " + text);
        }

        // Also sends the plugin's synchronous WebClient calls for a mapped host to this machine
        // (UNITY_WEB_HOST_MAP = "discord.com=http://127.0.0.1:5005,...").
#pragma warning disable SYSLIB0014
        private static void MapWebHosts()
        {
            foreach (string pair in (Environment.GetEnvironmentVariable("UNITY_WEB_HOST_MAP") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                if (kv.Length == 2)
                {
                    WebRequest.RegisterPrefix("https://" + kv[0].Trim() + "/", new Rewrite { Target = kv[1].Trim().TrimEnd('/') });
                }
            }
        }

        private sealed class Rewrite : IWebRequestCreate
        {
            public string Target;

            public WebRequest Create(Uri uri) => WebRequest.Create(Target + uri.PathAndQuery);
        }
#pragma warning restore SYSLIB0014
    }
}
