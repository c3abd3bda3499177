// Stand-in for the player at the keyboard (client commands of the host): chat, the chat input
// box, dying, and looking at the chat, the UI tree, the config and the help pages.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHost
{
    public static partial class Program
    {
        private static bool ExecuteClient(string cmd, string rest)
        {
            switch (cmd)
            {
                case "say":
                    Chat.instance.SendText(Talker.Type.Normal, rest);
                    return true;
                case "shout":
                    Chat.instance.SendText(Talker.Type.Shout, rest);
                    return true;
                case "whisper":
                    Chat.instance.SendText(Talker.Type.Whisper, rest);
                    return true;
                case "type":
                    Chat.instance.m_input.text = rest;
                    return true;
                case "die":
                    Die(Tokens(rest));
                    return true;
                case "chat":
                    Say("chat buffer (" + Chat.instance.m_chatBuffer.Count + " lines):");
                    foreach (string line in Chat.instance.m_chatBuffer)
                    {
                        Console.WriteLine("  " + line);
                    }
                    return true;
                case "ui":
                    Say("ui:");
                    PrintTree(Hud.instance != null ? Hud.instance.transform : Chat.instance.transform, 1);
                    return true;
                case "config":
                    PrintConfig();
                    return true;
                case "help":
                    PrintHelp();
                    return true;
            }
            return false;
        }

        // die <HitType> [attacker] [damage]: the hit kills the local player; Game respawns it.
        private static void Die(string[] a)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say("no local player");
                return;
            }
            var hit = new HitData { m_hitType = a.Length > 0 ? Enum.Parse<HitData.HitType>(a[0], true) : HitData.HitType.Undefined };
            hit.m_damage.m_damage = a.Length > 2 ? float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture) : player.GetHealth();
            if (a.Length > 1 && a[1] != "-")
            {
                var attackerObject = new GameObject(a[1]);
                Character attacker = attackerObject.AddComponent<Character>();
                attacker.m_name = a[1];
                hit.SetAttacker(attacker);
                UnityEngine.Object.Destroy(attackerObject, 30f);
            }
            // The command kills: the player is left with no more health than the hit takes.
            player.m_health = Math.Min(player.GetHealth(), hit.GetTotalDamage());
            player.Damage(hit);
            Say(player.IsDead() ? "died (" + hit.m_hitType + "); respawn in " + Game.m_respawnDelay + " s" : "hit, health " + player.GetHealth());
        }

        private static void PrintTree(Transform t, int depth)
        {
            GameObject go = t.gameObject;
            var line = new System.Text.StringBuilder(new string(' ', depth * 2) + go.name + (go.activeSelf ? "" : " (inactive)") + " [");
            foreach (Component c in go.GetComponents<Component>())
            {
                line.Append(c.GetType().Name).Append(' ');
            }
            line.Length--;
            line.Append(']');
            if (go.GetComponent<Text>() is Text text && text != null)
            {
                line.Append(" text=\"").Append(Shorten(text.text)).Append('"');
            }
            if (go.GetComponent<RawImage>() is RawImage image && image != null)
            {
                line.Append(" texture=").Append(image.texture == null ? "none" : image.texture.width + "x" + image.texture.height);
            }
            if (go.GetComponent<InputField>() is InputField input && input != null)
            {
                line.Append(" input=\"").Append(Shorten(input.text)).Append('"');
            }
            Console.WriteLine(line);
            for (int i = 0; i < t.childCount; i++)
            {
                PrintTree(t.GetChild(i), depth + 1);
            }
        }

        private static string Shorten(string s)
        {
            s = (s ?? "").Replace("\n", "\\n");
            return s.Length > 160 ? s.Substring(0, 160) + "..." : s;
        }

        // Every page in FiresCore's help registry, rendered.
        private static void PrintHelp()
        {
            foreach (FiresCore.Help.HelpPage page in FiresCore.Help.HelpRegistry.Pages)
            {
                Say("help page " + page);
                Console.WriteLine(page.Render());
            }
        }

        // The DordeBex .cfg as on disk, then the live value of every synced entry.
        private static void PrintConfig()
        {
            ConfigFile config = DordeBex.DordeBexPlugin.Instance.Config;
            Say("config file " + config.ConfigFilePath + ":");
            Console.WriteLine(File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "(missing)");
            Say("synced entries (live value | local file value while the server's is held):");
            var entries = (IDictionary)typeof(ConfigFile).GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(config);
            foreach (DictionaryEntry e in entries)
            {
                var entry = (ConfigEntryBase)e.Value;
                DordeBex.OwnConfigEntryBase own = DordeBex.ConfigSync.configData(entry);
                if (own != null)
                {
                    string local = own.LocalBaseValue != null ? " | local " + TomlTypeConverter.ConvertToString(own.LocalBaseValue, entry.SettingType) : "";
                    Console.WriteLine("  [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType) + local);
                }
            }
        }
    }
}
