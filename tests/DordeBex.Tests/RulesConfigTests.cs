/*
 * Tests three pieces of plugin config handling: which bot-token file supplies the token and when a
 * template is written, how server-synced entries override local values without being saved and are
 * then restored, and how the reaction allowlist parses admin ids and warns about an empty list.
 * Each test saves the global state it touches (game root, batch-mode flag, ZNet instance, config
 * values, private statics), changes it, and restores it in a finally block. That shared state is
 * why the class runs in the "Rules" collection, one test at a time.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DordeBex.Discord;
using DordeBex.Utilities;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DordeBex.Tests
{
    [Collection("Rules")] // global state (config, Paths, HostMap, statics): one at a time
    public class RulesConfigTests
    {
        /// <summary>
        /// The first line of the generated template, used to tell a written template apart from a
        /// user's own file.
        /// </summary>
        private const string TemplateHead = "# DordeBex bot token";

        /// <summary>
        /// Arguments are: game-root file content, BepInEx-root file content (null means no file),
        /// whether this is a server, the expected token, and whether the game-root file should end
        /// up holding the template.
        /// </summary>
        [Theory]
        [InlineData(null, null, true, "", true)]                                             // nothing → template at the game root
        [InlineData("# BotToken = commented\n\n  bottoken =  abc  \nBotToken = later", null, true, "abc", false)] // comments skipped, key any case, first line wins
        [InlineData("Other = x\nBotToken =\n", "BotToken = second", true, "second", false)] // an empty key gives way to the next file
        [InlineData("BotTokn = abc", null, true, "", false)]                                 // a file without the key is kept, not replaced by the template
        [InlineData(null, "BOTTOKEN=xyz", true, "xyz", false)]                               // BepInEx root when the game root has none
        [InlineData("BotToken = abc", null, false, "", false)]                               // clients never read it
        public void BotTokenFile_FirstFilledCandidateWinsElseTemplate(string gameRoot, string bepinexRoot, bool server, string expected, bool template)
        {
            string savedRoot = Paths.GameRootPath;
            bool savedBatch = Application.isBatchMode;
            string dir = Rules.TempDir();
            try
            {
                Paths.SetRoot(dir);
                // The server case is modelled by batch mode; with it false, the token is never
                // read and no template is written.
                Application.isBatchMode = server;
                string primary = Path.Combine(dir, "DordeBex_BotToken.cfg");
                if (gameRoot != null) File.WriteAllText(primary, gameRoot);
                // BepInExRootPath follows the root set above, so the second candidate file also
                // lands in the temporary directory.
                if (bepinexRoot != null) File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "DordeBex_BotToken.cfg"), bepinexRoot);
                // The token is cached, so the cache must be cleared after the files are written;
                // otherwise the value from an earlier case would come back.
                BotTokenFile.InvalidateCache();

                Assert.Equal(expected, BotTokenFile.Token);
                bool written = File.Exists(primary) && File.ReadAllText(primary).StartsWith(TemplateHead);
                Assert.Equal(template, written);
                // An existing game-root file is never rewritten, even when it lacks the key, as in
                // the "BotTokn" case.
                if (gameRoot != null) Assert.Equal(gameRoot, File.ReadAllText(primary));
                // The template carries an empty BotToken line for the user to fill in.
                if (template) Assert.Contains("\nBotToken = \n", File.ReadAllText(primary));
            }
            finally
            {
                Paths.SetRoot(savedRoot);
                Application.isBatchMode = savedBatch;
                // Clearing the cache again keeps a token from the temporary files from leaking
                // into later tests.
                BotTokenFile.InvalidateCache();
            }
        }

        [Fact]
        public void ConfigSync_TypeMismatchSkipped_ServerValueNotSaved_LocalRestored()
        {
            var savedZNet = Rules.Get(typeof(ZNet), "m_instance");
            string dir = Rules.TempDir();
            // A ConfigFile bound to its own temporary path, so Save below writes nowhere shared.
            var file = new ConfigFile(Path.Combine(dir, "sync.cfg"), true);
            var count = file.Bind("Rules", "Count", 5, "int");
            var label = file.Bind("Rules", "Label", "local", "string");
            var sync = new ConfigSync("DordeBex.RulesSync");
            Harmony harmony = null;
            try
            {
                Rules.Set(typeof(ZNet), "m_instance", null); // a client outside any server
                sync.AddConfigEntry(count);
                sync.AddConfigEntry(label);
                harmony = PatchSavingIfNeeded();

                using (var log = new LogCapture())
                {
                    // Both entries arrive typed as string, so Count, which is bound as an int,
                    // hits the type-mismatch path and is skipped, while Label is applied.
                    sync.RPC_FromServerConfigSync(null, Package(
                        ("Rules", "Count", typeof(string), "7"),
                        ("Rules", "Label", typeof(string), "server")));
                    Assert.Contains("Got unexpected type for config entry Rules.Count", log.Text);
                }
                Assert.Equal(5, count.Value);
                Assert.Equal("server", label.Value);
                // While it holds a server value, the entry is reported as not writable.
                Assert.False(ConfigSync.isWritableConfig(ConfigSync.configData(label)));

                // A second package replaces the live value only; the file keeps the local one.
                sync.RPC_FromServerConfigSync(null, Package(("Rules", "Label", typeof(string), "server2")));
                // Saving goes through GetSerializedValue, which the save guard patches, so the
                // file must keep the local value rather than either server value.
                file.Save();
                string text = File.ReadAllText(file.ConfigFilePath);
                Assert.Contains("Label = local", text);
                Assert.DoesNotContain("= server", text);

                Rules.Call(typeof(ConfigSync), "ResetConfigsFromServer");
                Assert.Equal("local", label.Value);
                Assert.True(ConfigSync.isWritableConfig(ConfigSync.configData(label)));
            }
            finally
            {
                // Repeated here so a failed assertion above cannot leave server values applied for
                // later tests.
                Rules.Call(typeof(ConfigSync), "ResetConfigsFromServer");
                // configSyncs is a static registry; removing this instance keeps later syncs from
                // reaching it.
                ConfigSync.configSyncs.Remove(sync);
                // harmony is null when the plugin had already applied the guard, and that patch is
                // left in place.
                harmony?.UnpatchAll(harmony.Id);
                Rules.Set(typeof(ZNet), "m_instance", savedZNet);
            }
        }

        [Fact]
        public void ReactionAllowlist_ExactIdsBlankDropped_EmptyListWarnsOnce()
        {
            Rules.EnsureDiscordConfig();
            Type allow = Rules.PluginType("DordeBex.Discord.DiscordReactionAllowlist");
            var ids = DiscordIntegrationConfig.BotAdminDiscordIds;
            string savedIds = ids.Value;
            object savedWarned = Rules.Get(allow, "_emptyListWarningLogged");
            bool Allows(string id) => (bool)Rules.Call(allow, "Allows", id);
            try
            {
                // Entries are trimmed and blank ones dropped, giving the set {"111", "222"}; a
                // lookup must match an id exactly.
                ids.Value = " 111 , ,222,";
                Assert.True(Allows("111"));
                Assert.True(Allows("222"));
                Assert.False(Allows("11"));
                // The id being checked is not trimmed, so a leading space fails the match.
                Assert.False(Allows(" 111"));
                Assert.False(Allows(""));
                Assert.False(Allows(null));

                // The warning flag is static, so it is reset to make sure the once-only warning
                // can fire in this test.
                Rules.Set(allow, "_emptyListWarningLogged", false);
                using var log = new LogCapture();
                Rules.Call(allow, "LogIgnoredReaction", "📥 by 999");
                // A non-empty allowlist never logs the empty-list warning.
                Assert.Equal(0, log.Count("BotAdminDiscordIds is empty"));

                // Only blanks remain, so the list is empty: the first ignored reaction warns and
                // the second stays silent.
                ids.Value = " , ";
                Assert.False(Allows(""));
                Rules.Call(allow, "LogIgnoredReaction", "📥 by 999");
                Rules.Call(allow, "LogIgnoredReaction", "📥 by 998");
                Assert.Equal(1, log.Count("BotAdminDiscordIds is empty"));
            }
            finally
            {
                ids.Value = savedIds;
                Rules.Set(allow, "_emptyListWarningLogged", savedWarned);
            }
        }

        /// <summary>
        /// Writes the entry count, then section, key, assembly-qualified type name and serialized
        /// value for each entry.
        /// </summary>
        private static ZPackage Package(params (string Section, string Key, Type Type, string Value)[] entries)
        {
            var package = new ZPackage();
            package.Write(entries.Length);
            foreach (var e in entries)
            {
                package.Write(e.Section);
                package.Write(e.Key);
                package.Write(e.Type.AssemblyQualifiedName);
                package.Write(e.Value);
            }
            // Rebuilding from the raw bytes gives a package whose read position is at the start,
            // as a received one would be.
            return new ZPackage(package.GetArray()); // as it arrives from the wire
        }

        // The plugin's save guard, unless the plugin's own Harmony.PatchAll already applied it.
        private static Harmony PatchSavingIfNeeded()
        {
            var original = AccessTools.Method(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue));
            var info = Harmony.GetPatchInfo(original);
            // Patching a second time would stack two prefixes on the same method.
            if (info != null && info.Prefixes.Any(p => p.PatchMethod.DeclaringType == typeof(PreventSavingServerInfo)))
                return null;
            var harmony = new Harmony("DordeBex.Tests.Rules");
            harmony.CreateClassProcessor(typeof(PreventSavingServerInfo)).Patch();
            return harmony;
        }
    }
}
