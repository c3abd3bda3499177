// Stand-in for the server admin's console and for other mods (server commands of the host):
// save, day, event, players, kick, and calls another mod makes through FiresCore's Discord sink
// and bridge.
//   sink kick <name> <id> <reason> [mods|-] [logfile|-]      mods = "guid=version;guid2=version"
//   sink violation <name> <id> <reason> <count>
//   sink admincheat <name> <id> <reason> <count> [cmd,cmd]
//   sink admincmd <name> <id> <command> <on|off> [cmd,cmd]
//   sink listchanged <Kind> <trigger> [added] [removed] [changed] [current]   lists: a,b or -
//   sink achievement <name> <id> <title> <description> [jpg]
//   sink skill <name> <id> <skill> <level> [jpg]
//   sink shot <name> <id> <reason> [jpg]                    jpg = a file path or "blank"
//   bridge post <channelId> <text> | bridge watch <channelId>
//   artifacts <id> <name> <logfile>
// Arguments with spaces go in double quotes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FiresCore.Bridge;
using LanriLia.Bridge;
using UnityEngine;

namespace ValheimHost
{
    public static partial class Program
    {
        private static bool ExecuteServer(string cmd, string rest)
        {
            switch (cmd)
            {
                case "save":
                    ZNet.instance.Save(false);
                    Say("world saved");
                    return true;
                case "day":
                    EnvMan.instance.SkipToJustBeforeDawn();
                    Say("time set just before dawn of day " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds() + 10));
                    return true;
                case "event":
                    if (rest == "stop")
                    {
                        RandEventSystem.instance.ResetRandomEvent();
                        Say("event stopped");
                    }
                    else if (!RandEventSystem.instance.SetRandomEventByName(rest, Vector3.zero))
                    {
                        Say("no event '" + rest + "' (known: " + string.Join(", ", RandEventSystem.instance.m_events.Select(e => e.m_name)) + ")");
                    }
                    else
                    {
                        Say("event " + rest + " started");
                    }
                    return true;
                case "players":
                    Say("players: " + string.Join(", ", ZNet.instance.m_players.Select(pl => pl.m_name)));
                    return true;
                case "kick":
                    ZNet.instance.Kick(rest);
                    return true;
                case "sink":
                    Sink(Tokens(rest));
                    return true;
                case "bridge":
                    Bridge(rest);
                    return true;
                case "artifacts":
                    Artifacts(Tokens(rest));
                    return true;
            }
            return false;
        }

        private static void Sink(string[] a)
        {
            IDiscordSink sink = DiscordSink.Current;
            if (sink == null)
            {
                Say("no Discord sink registered");
                return;
            }
            string Arg(int i) => i < a.Length && a[i] != "-" ? a[i] : null;
            List<string> List(int i) => Arg(i)?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();
            switch (a[0])
            {
                case "kick":
                    sink.OnAntiCheatKick(a[1], a[2], a[3], Mods(Arg(4)), Arg(5) != null ? File.ReadAllBytes(Arg(5)) : null, () => Say("sink kick complete"));
                    break;
                case "violation":
                    sink.OnAntiCheatViolation(a[1], a[2], a[3], int.Parse(a[4]));
                    break;
                case "admincheat":
                    sink.OnAdminCheatDetected(a[1], a[2], a[3], int.Parse(a[4]), List(5));
                    break;
                case "admincmd":
                    sink.OnAdminCommandSnapshot(a[1], a[2], a[3], a[4] == "on", List(5));
                    break;
                case "listchanged":
                    var info = new DiscordListChangeInfo
                    {
                        Kind = Enum.Parse<DiscordListKind>(a[1], true),
                        Trigger = a[2],
                        Added = List(3),
                        Removed = List(4),
                        Changed = List(5),
                        Current = List(6)
                    };
                    int count = info.Current.Count;
                    switch (info.Kind)
                    {
                        case DiscordListKind.Enforced: info.EnforcedCount = count; break;
                        case DiscordListKind.Whitelist: info.WhitelistCount = count; break;
                        case DiscordListKind.ServerOnly: info.ServerOnlyCount = count; break;
                        case DiscordListKind.Blacklist: info.BlacklistCount = count; break;
                        case DiscordListKind.AdminOnly: info.AdminOnlyCount = count; break;
                    }
                    sink.OnServerListChanged(info, () => Say("sink listchanged complete"));
                    break;
                case "achievement":
                    sink.OnPlayerAchievement(a[1], a[2], a[3], a[4], Jpg(Arg(5)));
                    break;
                case "skill":
                    sink.OnPlayerSkillLevelUp(a[1], a[2], a[3], int.Parse(a[4]), Jpg(Arg(5)));
                    break;
                case "shot":
                    sink.OnPlayerTriggeredScreenshot(a[1], a[2], a[3], Jpg(Arg(4)));
                    break;
                default:
                    Say("unknown sink call '" + a[0] + "'");
                    return;
            }
            Say("sink " + a[0] + " called");
        }

        private static Dictionary<string, string> Mods(string spec)
        {
            var mods = new Dictionary<string, string>();
            foreach (string pair in (spec ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                mods[kv[0]] = kv.Length > 1 ? kv[1] : "";
            }
            return mods;
        }

        private static byte[] Jpg(string arg)
        {
            if (arg == null)
            {
                return null;
            }
            return arg == "blank" ? new Texture2D(320, 180).EncodeToJPG(75) : File.ReadAllBytes(arg);
        }

        // As an anti-cheat mod reports a client's login: the mod list from the log's
        // "Loading [Name Version]" lines, and its error and warning lines.
        private static void Artifacts(string[] a)
        {
            byte[] log = File.ReadAllBytes(a[2]);
            string[] lines = Encoding.UTF8.GetString(log).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var mods = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, @"Loading \[(.+) ([^ \]]+)\]");
                if (m.Success)
                {
                    mods[m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            string[] errors = lines.Where(l => l.StartsWith("[Error")).ToArray();
            string[] warnings = lines.Where(l => l.StartsWith("[Warning")).ToArray();
            string text = string.Join("\n", errors.Concat(warnings));
            DiscordSink.Current?.OnClientLoginArtifacts(a[1], a[0], mods, log, text, errors.Length, warnings.Length);
            Say("artifacts reported for " + a[1] + " (" + mods.Count + " mods, " + errors.Length + " errors, " + warnings.Length + " warnings)");
        }

        // bridge post <channelId> <text> | bridge watch <channelId>: as another mod using the bot.
        private static void Bridge(string rest)
        {
            string[] a = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length >= 3 && a[0] == "post")
            {
                DiscordBridge.Post(a[1], a[2], (ok, detail) => Say("bridge post " + (ok ? "ok, message " : "failed: ") + detail));
            }
            else if (a.Length >= 2 && a[0] == "watch")
            {
                if (!s_bridgeListening)
                {
                    s_bridgeListening = true;
                    DiscordBridge.ChannelMessage += (channel, id, author, fromBot, content) =>
                        Say("bridge message channel=" + channel + " id=" + id + " author=" + author + " bot=" + fromBot + " content=" + content);
                }
                Say(DiscordBridge.StartWatching(a[1]) ? "bridge watching " + a[1] : "bridge not available");
            }
            else
            {
                Say("usage: bridge post <channelId> <text> | bridge watch <channelId>");
            }
        }

        private static bool s_bridgeListening;

        // Splits on spaces; "double quoted" parts stay whole.
        private static string[] Tokens(string s)
        {
            return Regex.Matches(s, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }
    }
}
