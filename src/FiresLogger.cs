/*
 * Static wrappers forward info, verbose, warning and error messages to one shared FiresLog tagged
 * "DordeBex".
 */
using FiresCore.Logging;

namespace DordeBex;

public static class FiresLogger
{
    public static bool VerboseEnabled => Log.VerboseEnabled;

    /// <summary>
    /// Verbose logging counts as off while ConfigManager.Instance or its verbose setting is null.
    /// </summary>
    private static readonly FiresLog Log = new FiresLog("DordeBex", () => ConfigManager.Instance?.configVerboseLogging?.Value ?? false);

    public static void LogInfo(string message)
    {
        Log.Info(message);
    }

    public static void LogVerbose(string message)
    {
        Log.Verbose(message);
    }

    public static void LogWarning(string message)
    {
        Log.Warning(message);
    }

    public static void LogError(string message)
    {
        Log.Error(message);
    }
}
