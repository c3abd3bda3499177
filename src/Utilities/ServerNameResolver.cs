using System;

namespace DordeBex.Utilities
{
    /// <summary>
    /// Resolves the display name of the currently-running Valheim
    /// server. Tried in order:
    ///   1. <c>ZNet.m_ServerName</c>.
    ///   2. The value following the <c>-name</c> command-line arg, read from
    ///      <c>Environment.GetCommandLineArgs()</c>.
    ///   3. <c>ZNet.instance.GetWorldName()</c>.
    ///   4. "Unknown" — last-resort fallback (not cached).
    /// The first non-empty result is cached for the rest of the process.
    /// </summary>
    public static class ServerNameResolver
    {
        private const string UnknownNameFallback = "Unknown";
        private const string NameLaunchArg = "-name";

        private static string _cachedServerName;

        public static string GetOperatorServerName()
        {
            // Only non-empty results are cached, so "Unknown" is retried on every later call.
            if (!string.IsNullOrEmpty(_cachedServerName))
                return _cachedServerName;

            // 1. Canonical in-process server name.
            string fromZNet = TryReadZNetServerName();
            if (!string.IsNullOrEmpty(fromZNet))
                return _cachedServerName = fromZNet;

            // 2. Command-line "-name <value>".
            string fromArg = TryReadNameLaunchArg();
            if (!string.IsNullOrEmpty(fromArg))
                return _cachedServerName = fromArg;

            // 3. World name — surfaces something rather than "Unknown" on
            //    servers that don't pass -name at all.
            string fromWorld = TryReadWorldName();
            if (!string.IsNullOrEmpty(fromWorld))
                return _cachedServerName = fromWorld;

            return UnknownNameFallback;
        }

        private static string TryReadZNetServerName()
        {
            try { return ZNet.m_ServerName; }
            catch { return null; }
        }

        private static string TryReadNameLaunchArg()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Stops one short of the end, so a trailing "-name" with no value is ignored.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i].Equals(NameLaunchArg, StringComparison.OrdinalIgnoreCase))
                        return args[i + 1];
                }
            }
            catch { /* never crash the boot — fall through */ }
            return null;
        }

        private static string TryReadWorldName()
        {
            try { return ZNet.instance?.GetWorldName(); }
            catch { return null; }
        }
    }
}
