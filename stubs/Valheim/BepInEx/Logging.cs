// Stand-in for BepInEx 5's BepInEx.Logging (LogLevel, ILogSource, ManualLogSource, Logger): lines
// "[Level  :Source] message" go to the console and are appended to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ILogSource Source { get; }

        public override string ToString()
        {
            return string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Each message is written out at once through Logger.Write; in BepInEx a ManualLogSource
        /// instead raises its LogEvent, and the registered log listeners decide where and whether
        /// it is written.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            Logger.Write(args);
        }

        public void LogFatal(object data)
        {
            Log(LogLevel.Fatal, data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogMessage(object data)
        {
            Log(LogLevel.Message, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogDebug(object data)
        {
            Log(LogLevel.Debug, data);
        }

        public void Dispose()
        {
        }
    }

    public static class Logger
    {
        private static readonly object s_WriteLock = new object();

        /// <summary>
        /// BepInEx also adds the new source to Logger.Sources; this stub only constructs it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        // One line per message on the console (coloured by level) and in LogOutput.log.
        internal static void Write(LogEventArgs args)
        {
            string line = args.ToString();
            lock (s_WriteLock)
            {
                ConsoleColor old = Console.ForegroundColor;
                ConsoleColor color = ColorFor(args.Level);
                bool recolor = color != old;
                if (recolor)
                {
                    Console.ForegroundColor = color;
                }
                Console.WriteLine(line);
                if (recolor)
                {
                    Console.ForegroundColor = old;
                }
                string root = Paths.BepInExRootPath;
                if (!string.IsNullOrEmpty(root))
                {
                    try
                    {
                        Directory.CreateDirectory(root);
                        File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // The console line is still written; a locked log file must not break the caller.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static ConsoleColor ColorFor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:
                case LogLevel.Error:
                    return ConsoleColor.Red;
                case LogLevel.Warning:
                    return ConsoleColor.Yellow;
                case LogLevel.Debug:
                    return ConsoleColor.DarkGray;
                default:
                    return ConsoleColor.Gray;
            }
        }
    }
}
