/*
 * Keeps one lazily created shared instance that stores the BepInEx config file and binds the
 * verbose-logging switch to it. Initialize must run before configVerboseLogging is read, or the
 * field stays null.
 */
using BepInEx.Configuration;

namespace DordeBex
{
    public sealed class ConfigManager
    {
        private static ConfigManager _instance;
        public static ConfigManager Instance => _instance ?? (_instance = new ConfigManager());

        public ConfigFile Config { get; private set; }

        public ConfigEntry<bool> configVerboseLogging;

        public void Initialize(ConfigFile config)
        {
            Config = config;

            const string general = "General";

            // Bind returns the stored value when the key already exists in the file; otherwise it
            // writes false.
            configVerboseLogging = config.Bind(
                general,
                "VerboseLogging",
                false,
                "Emit additional debug logs for the Discord/log-relay subsystems. Off by default — most operators only want this on for troubleshooting.");
        }
    }
}
