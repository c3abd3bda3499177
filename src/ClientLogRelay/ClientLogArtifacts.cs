using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DordeBex.ClientLogRelay
{
    /// <summary>
    /// What a client reported about its game: its BepInEx log, mod list and the log's error and
    /// warning lines.
    /// </summary>
    public class ClientLogArtifacts
    {
        public string PlatformId { get; }
        public string PlayerName { get; }
        public byte[] FullLog { get; }
        /// <summary>GUID → version; never null.</summary>
        public Dictionary<string, string> ModList { get; }
        public IReadOnlyList<string> ErrorLines { get; }
        public IReadOnlyList<string> WarningLines { get; }

        /// <summary>
        /// Null error or warning lists are taken from the log's lines containing "[Error" or
        /// "[Warning".
        /// </summary>
        public ClientLogArtifacts(string platformId, string playerName, byte[] fullLog,
            Dictionary<string, string> modList, IReadOnlyList<string> errorLines, IReadOnlyList<string> warningLines)
        {
            PlatformId = platformId;
            PlayerName = playerName;
            FullLog = fullLog;
            ModList = modList ?? new Dictionary<string, string>();
            ErrorLines = errorLines ?? LinesContaining(fullLog, "[Error");
            WarningLines = warningLines ?? LinesContaining(fullLog, "[Warning");
        }

        /// <summary>The mod list as "GUID=Version" lines, sorted by GUID.</summary>
        public string ModListText()
        {
            return string.Join("\n", ModList
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key + "=" + kv.Value));
        }

        private static List<string> LinesContaining(byte[] log, string marker)
        {
            var lines = new List<string>();
            if (log == null || log.Length == 0) return lines;
            foreach (string line in Encoding.UTF8.GetString(log).Split('\n'))
            {
                if (line.IndexOf(marker, StringComparison.Ordinal) >= 0)
                    lines.Add(line.TrimEnd('\r'));
            }
            return lines;
        }
    }
}
