// Stand-in for FiresCore.Logging.Banner (FiresUnifiedCore): prints banner lines to the console
// with one colour per segment, and the same lines as plain text to the BepInEx log file.
using System;
using System.Collections.Generic;
using System.Text;

namespace FiresCore.Logging
{
    public static class Banner
    {
        private static readonly object s_ConsoleLock = new object();

        public readonly struct Segment
        {
            public Segment(string text, ConsoleColor color)
            {
                Text = text ?? string.Empty;
                Color = color;
            }

            public string Text { get; }

            public ConsoleColor Color { get; }
        }

        /// <summary>One console line per row (an empty row is a blank line).</summary>
        public static void Print(Segment[][] lines)
        {
            if (lines == null) return;
            var plain = new List<string>(lines.Length);
            lock (s_ConsoleLock)
            {
                ConsoleColor old = Console.ForegroundColor;
                try
                {
                    foreach (Segment[] row in lines)
                    {
                        var text = new StringBuilder();
                        foreach (Segment segment in row ?? Array.Empty<Segment>())
                        {
                            Console.ForegroundColor = segment.Color;
                            Console.Write(segment.Text);
                            text.Append(segment.Text);
                        }
                        Console.ForegroundColor = old;
                        Console.WriteLine();
                        plain.Add(text.ToString());
                    }
                }
                finally
                {
                    Console.ForegroundColor = old;
                }
            }
            LogFile.AppendLines(plain);
        }
    }
}
