// Stand-in for FiresUnifiedCore's log-file writer: appends plain lines (no console copy) to
// BepInEx/LogOutput.log, for output that went to the console in colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;

namespace FiresCore.Logging
{
    internal static class LogFile
    {
        private static readonly object s_Lock = new object();

        public static void AppendLines(IEnumerable<string> lines)
        {
            string root = Paths.BepInExRootPath;
            if (string.IsNullOrEmpty(root)) return;
            string text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
            lock (s_Lock)
            {
                // The BepInEx logger may hold the file for a moment from another thread.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(root);
                        File.AppendAllText(Path.Combine(root, "LogOutput.log"), text);
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(5);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return;
                    }
                }
            }
        }
    }
}
