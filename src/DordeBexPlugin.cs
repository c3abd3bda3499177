/*
 * Boots the plugin. Awake sets the logger, builds a ConfigSync requiring peers to run this exact
 * version, binds local and Discord settings, applies Harmony patches, registers the Discord sink
 * and starts the bridge and client log relay, then pre-warms Discord lookups. A coroutine waits
 * for the prefab scene to fill before printing a Discord status box and a compact banner. Most
 * optional steps catch their own exceptions, so a failure there only logs a warning instead of
 * aborting the load.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DordeBex
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.Fire.FiresUnifiedCore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("expand_world_prefabs", BepInDependency.DependencyFlags.SoftDependency)]
    public class DordeBexPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Fire.DordeBex";
        public const string PluginName = "DordeBex";
        public const string PluginVersion = "1.0.6";

        public static readonly Harmony Harmony = new Harmony(PluginGUID);
        public static DordeBexPlugin Instance;

        internal static BepInEx.Logging.ManualLogSource Log;

        public ConfigSync configSync;

        private void Awake()
        {
            Log = Logger;
            // Log is assigned before anything else, so every later step has a logger.
            try { RallaLiaBanner.PrintBig(); }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"[{PluginName}] Big banner failed: {e.Message}");
            }

            Instance = this;

            // Because the minimum required version equals the current one, a peer on any other
            // release fails the version check.
            configSync = new ConfigSync(PluginGUID)
            {
                DisplayName = PluginName,
                CurrentVersion = PluginVersion,
                MinimumRequiredVersion = PluginVersion
            };

            // Settings are bound before BindToSync hands the Discord entries to configSync, and
            // before patches are applied.
            ConfigManager.Instance.Initialize(Config);
            Discord.DiscordIntegrationConfig.Initialize(Config);
            Discord.DiscordIntegrationConfig.BindToSync(configSync);

            // With no argument, PatchAll applies every Harmony-attributed patch class in this
            // assembly.
            Harmony.PatchAll();

            // Register this plugin's Discord integration with the shared
            // FiresCore.Bridge.DiscordSink.
            FiresCore.Bridge.DiscordSink.Register(new Discord.DiscordSinkAdapter());
            // The sink is registered first, so the bridge has a target once it starts.
            Discord.DiscordBridgeProvider.Start();
            ClientLogRelay.ClientLogRelayIntegration.Initialize();

            // Pre-warm the bot identity + role cache. Failures are non-fatal.
            try { Discord.DiscordBotIdentity.ResolveUsername(PluginName); }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"[{PluginName}] BotIdentity pre-warm failed: {e.Message}");
            }
            try { Discord.DiscordMentionResolver.FetchRoles(); }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"[{PluginName}] MentionResolver pre-warm failed: {e.Message}");
            }

            // Unlike the neighbouring steps, this call is not wrapped, so an exception here stops
            // the rest of Awake.
            Utilities.WrapperBatExtractor.ExtractIfMissing();

            try { Utilities.FdiHelpContent.Register(); }
            catch (System.Exception e) { Log.LogWarning($"Help registration failed: {e.Message}"); }

            Log.LogInfo($"v{PluginVersion} loaded.");

            StartCoroutine(EmitCompactBannerWhenZNetReady());
        }

        // Waits until ZNetScene exists and has its prefabs registered, then
        // emits the mini-box and the compact banner.
        private System.Collections.IEnumerator EmitCompactBannerWhenZNetReady()
        {
            // Yields one frame per pass until the scene exists and its prefab list is non-empty.
            while (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0)
            {
                yield return null;
            }
            // One more frame is waited after the prefabs appear, before anything is printed.
            yield return null;

            EmitDiscordLoadSummary();

            try { RallaLiaBanner.Print(); }
            catch (System.Exception e)
            {
                // If the banner throws, a one-line load message with the error is printed instead.
                Logger.LogInfo($"DordeBex v{PluginVersion} loaded. (banner failed: {e.Message})");
            }
        }

        // Bucket: 📡 DISCORD LINK — listener/crash-detector/heartbeat/relay state.
        private static void EmitDiscordLoadSummary()
        {
            try
            {
                // The heartbeat flag is read once. The line then shows the interval with no
                // decimals, so 30.4 prints as "30s", or "off" when the heartbeat is not armed.
                bool heartbeat = Discord.DiscordCrashDetector.HeartbeatArmed;
                FiresCore.Logging.LoadSummary.For(PluginName).EmitMiniBox(
                    "📡 DISCORD LINK",
                    new[]
                    {
                        "bot listener: " + (Discord.DiscordBotListener.Running ? "on" : "off"),
                        "crash detector: " + (Discord.DiscordCrashDetector.CrashNotifierArmed ? "on" : "off"),
                        heartbeat
                            ? $"heartbeat: {Discord.DiscordCrashDetector.IntervalSeconds:0}s"
                            : "heartbeat: off",
                        ClientLogRelay.ClientLogRelayIntegration.RelayActive ? "relay initialised" : "relay: off"
                    });
            }
            catch (System.Exception e) { FiresLogger.LogWarning("discord summary failed: " + e.Message); }
        }

        private void OnDestroy()
        {
            // Clearing the static Instance drops the reference to the destroyed plugin object.
            configSync = null;
            Instance = null;
        }
    }
}
