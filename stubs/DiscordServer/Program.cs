// Stand-in for Discord's REST API (stubs/DiscordServer): console start.
// Usage: DiscordServer [--port 5005] [--seed seed.json] [--files files] [--cdn https://cdn.discordapp.com]
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscordServer
{
    /// <summary>
    /// Reads paired --port, --seed, --files and --cdn options, exiting with 2 on an unknown one. It
    /// then runs a DiscordStandIn until Ctrl+C or SIGTERM, first printing its token, ids and each
    /// channel's webhook URL.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5005;
            string seed = "seed.json";
            string files = "files";
            string cdn = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--seed": seed = args[i + 1]; break;
                    case "--files": files = args[i + 1]; break;
                    case "--cdn": cdn = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            seed = Locate(seed);
            files = Locate(files);

            using var standIn = new DiscordStandIn(seed, files, port) { CdnBaseUrl = cdn };
            standIn.RequestLogged += line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
            standIn.Start();
            Console.WriteLine("Discord stand-in on " + standIn.BaseUrl + " (seed " + seed + ", files " + files + ")");
            Console.WriteLine("bot token: " + standIn.BotToken + "  bot user: " + standIn.BotUserId + "  guild: " + standIn.GuildId);
            foreach (string name in standIn.ChannelNames())
                Console.WriteLine("  #" + name.PadRight(14) + " " + standIn.ChannelId(name) + "  " + standIn.WebhookUrl(name));

            var done = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
            standIn.Stop();
            return 0;
        }

        /// <summary>A relative path is taken from the working folder, else from the program's folder.</summary>
        static string Locate(string path)
        {
            if (Path.IsPathRooted(path) || File.Exists(path) || Directory.Exists(path)) return Path.GetFullPath(path);
            return Path.Combine(AppContext.BaseDirectory, path);
        }
    }
}
