using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace DordeBex.ClientLogRelay
{
    // Keeps the latest log and mod list of each client under
    // BepInEx/config/DordeBex/ClientLogs/<id>/, written on the relay worker thread.
    internal class DiskLogConsumer : IClientLogConsumer
    {
        private const string LogFileName = "LogOutput.log";
        private const string ModListFileName = "modlist.txt";

        public string ConsumerId => "disk";

        public void OnClientArtifacts(ClientLogArtifacts artifacts)
        {
            string dir = ClientDir(artifacts.PlatformId);
            byte[] log = artifacts.FullLog;
            string modList = artifacts.ModListText();

            ClientLogRelayWorker.Enqueue(delegate
            {
                Directory.CreateDirectory(dir);
                // An empty report keeps the earlier copy, so a later request still finds a log.
                if (log != null && log.Length > 0)
                    File.WriteAllBytes(Path.Combine(dir, LogFileName), log);
                if (modList.Length > 0)
                    File.WriteAllText(Path.Combine(dir, ModListFileName), modList, Encoding.UTF8);
                FiresLogger.LogVerbose("[ClientLogRelay] cached artifacts of " + artifacts.PlayerName + " in " + dir);
            });
        }

        internal static string LogPath(string platformId)
        {
            return Path.Combine(ClientDir(platformId), LogFileName);
        }

        private static string ClientDir(string platformId)
        {
            // Path and drive separators (and anything else a file name can't hold) become '_'.
            var safe = new StringBuilder(string.IsNullOrEmpty(platformId) ? "unknown" : platformId);
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < safe.Length; i++)
            {
                if (safe[i] == ':' || safe[i] == '\\' || safe[i] == '/' || invalid.Contains(safe[i]))
                    safe[i] = '_';
            }
            return Path.Combine(Paths.ConfigPath, "DordeBex", "ClientLogs", safe.ToString());
        }
    }
}
