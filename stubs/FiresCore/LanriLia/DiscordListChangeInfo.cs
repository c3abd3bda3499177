// Stand-in for the anti-cheat mod's LanriLia.Bridge types (DiscordListKind, DiscordListChangeInfo)
// that FiresCore's IDiscordSink.OnServerListChanged carries.
using System;
using System.Collections.Generic;

namespace LanriLia.Bridge
{
    public enum DiscordListKind
    {
        Enforced,
        Whitelist,
        ServerOnly,
        Blacklist,
        AdminOnly
    }

    public class DiscordListChangeInfo
    {
        public DiscordListKind Kind { get; set; }

        public IReadOnlyList<string> Added { get; set; } = Array.Empty<string>();

        public IReadOnlyList<string> Removed { get; set; } = Array.Empty<string>();

        public IReadOnlyList<string> Changed { get; set; } = Array.Empty<string>();

        /// <summary>The list of this kind after the change.</summary>
        public IReadOnlyList<string> Current { get; set; } = Array.Empty<string>();

        /// <summary>What caused the change (command, file reload, ...).</summary>
        public string Trigger { get; set; }

        public int EnforcedCount { get; set; }

        public int WhitelistCount { get; set; }

        public int AdminOnlyCount { get; set; }

        public int ServerOnlyCount { get; set; }

        public int BlacklistCount { get; set; }
    }
}
