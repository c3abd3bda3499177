// Stand-in for BepInEx 5's BepInEx.Paths; SetRoot is a stand-in helper the host calls once.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        public static string ExecutablePath { get; private set; }

        static Paths()
        {
            Assign(Directory.GetCurrentDirectory());
        }

        // GameRootPath = gameRoot, BepInEx/, BepInEx/config, BepInEx/plugins (created).
        public static void SetRoot(string gameRoot)
        {
            Assign(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            // ExecutablePath is fixed to valheim_server.exe in the game root; BepInEx takes the
            // path of the running executable.
            ExecutablePath = Path.Combine(GameRootPath, "valheim_server.exe");
        }
    }
}
