// Stand-in for FiresCore.Logging.LoadSummary (FiresUnifiedCore): per-mod load summaries drawn as
// small boxes (title + lines) into the BepInEx log.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace FiresCore.Logging
{
    public sealed class LoadSummary
    {
        private static readonly Dictionary<string, LoadSummary> s_ByName = new Dictionary<string, LoadSummary>(StringComparer.Ordinal);

        private readonly ManualLogSource _source;

        private LoadSummary(string name)
        {
            Name = name;
            _source = Logger.CreateLogSource(name);
        }

        public string Name { get; }

        /// <summary>The summary of one mod (one per name).</summary>
        public static LoadSummary For(string name)
        {
            name = string.IsNullOrEmpty(name) ? "FiresCore" : name;
            lock (s_ByName)
            {
                if (!s_ByName.TryGetValue(name, out LoadSummary summary))
                {
                    summary = new LoadSummary(name);
                    s_ByName[name] = summary;
                }
                return summary;
            }
        }

        /// <summary>Writes the box, one log line per box line, and returns its lines.</summary>
        public IReadOnlyList<string> EmitMiniBox(string title, string[] lines)
        {
            title = title ?? string.Empty;
            string[] body = lines ?? Array.Empty<string>();
            int width = Math.Max(title.Length + 2, body.Select(l => (l ?? string.Empty).Length).DefaultIfEmpty(0).Max()) + 2;
            var box = new List<string>(body.Length + 3)
            {
                "╭" + new string('─', width) + "╮",
                "│ " + title.PadRight(width - 1) + "│",
                "├" + new string('─', width) + "┤",
            };
            foreach (string line in body)
                box.Add("│ " + (line ?? string.Empty).PadRight(width - 1) + "│");
            box.Add("╰" + new string('─', width) + "╯");
            foreach (string line in box)
                _source.LogInfo(line);
            return box;
        }
    }
}
