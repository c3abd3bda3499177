/*
 * Writes two console banners through FiresCore's Banner.Print, each preceded by a one-line header.
 * PrintBig logs a loading header and then a large block in which every row has a single colour,
 * while Print logs a loaded header and then a compact block whose rows can mix several colours.
 * Print runs only on its first call, but PrintBig prints again every time it is called. Headers go
 * to the plugin's logger when it exists and to Unity's Debug.Log otherwise. Every failure inside
 * either method is caught and logged as a warning, so neither banner can throw into its caller.
 */
using System;
using FiresCore.Logging;
using UnityEngine;

namespace DordeBex;

internal static class RallaLiaBanner
{
    /// <summary>
    /// Process-wide flag for Print; static, so it covers every caller and is never reset here.
    /// </summary>
    private static bool s_compactPrinted;

    /// <summary>
    /// Has no once-only guard, so each call emits the header and the whole big block again.
    /// </summary>
    public static void PrintBig()
    {
        // The try also wraps EmitHeader and the ToSegments conversion, so an exception from any of
        // the three ends up as the warning below.
        try
        {
            EmitHeader("DordeBex Loading...");
            Banner.Print(ToSegments(s_bigLines));
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[DordeBex] Big banner failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Prints the compact banner the first time it is called; later calls return without logging
    /// anything.
    /// </summary>
    public static void Print()
    {
        if (s_compactPrinted) return;
        // The flag is set before the try, so if printing throws, the banner is still treated as
        // shown and later calls do not retry it.
        s_compactPrinted = true;

        // Unlike PrintBig, passes s_compactLines directly because that table is already stored as
        // segment rows.
        try
        {
            EmitHeader("DordeBex Loaded.");
            Banner.Print(s_compactLines);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[DordeBex] Compact banner failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a single header line to whichever logger is available; both banner methods call it
    /// before Banner.Print.
    /// </summary>
    private static void EmitHeader(string text)
    {
        // DordeBexPlugin.Log can be null, for example if a banner is requested before the plugin
        // has assigned its logger, so the header falls back to Unity's log.
        if (DordeBexPlugin.Log != null)
        {
            DordeBexPlugin.Log.LogInfo(text);
            // The return stops the header from also being written through Debug.Log, so it appears
            // only once.
            return;
        }

        // Adds the [DordeBex] prefix by hand, since Debug.Log has no source name of its own,
        // matching the warnings in this class.
        Debug.Log($"[DordeBex] {text}");
    }

    /// <summary>
    /// Turns a table of (text, colour) rows into the jagged segment array that Banner.Print takes,
    /// with exactly one segment per row. For example, [("ab", Blue), ("cd", Cyan)] becomes
    /// [[Segment("ab", Blue)], [Segment("cd", Cyan)]], which is why every big-banner row is a
    /// single colour.
    /// </summary>
    private static Banner.Segment[][] ToSegments((string t, ConsoleColor c)[] lines)
    {
        // The outer array has the same length as the input, so an empty table gives an empty array
        // and the loop never runs.
        var result = new Banner.Segment[lines.Length][];
        for (int i = 0; i < lines.Length; i++)
            result[i] = new Banner.Segment[] { new(lines[i].t, lines[i].c) };
        // Returns a new array on every call, so repeated PrintBig calls never change the shared
        // s_bigLines table.
        return result;
    }

    /// <summary>
    /// Each inner array is one printed row, and its segments are written left to right, each in its
    /// own colour. The Array.Empty entry is a row with no segments, placed between the name row and
    /// the closing text. Static field initializers run before any static method of the class is
    /// used, so declaring this table below the methods is fine.
    /// </summary>
    private static readonly Banner.Segment[][] s_compactLines =
    {
        new Banner.Segment[] { new("         ╭──────────╮", ConsoleColor.Blue) },
        new Banner.Segment[] { new("         │    ", ConsoleColor.Blue), new("_/", ConsoleColor.Cyan), new("    │", ConsoleColor.Blue) },
        new Banner.Segment[] { new("         │   ", ConsoleColor.Blue), new("/_", ConsoleColor.Cyan), new("     │", ConsoleColor.Blue) },
        new Banner.Segment[] { new("         │    ", ConsoleColor.Blue), new("/", ConsoleColor.Cyan), new("     │", ConsoleColor.Blue) },
        new Banner.Segment[] { new("         ╰──╮  ╭────╯", ConsoleColor.Blue) },
        new Banner.Segment[] { new("             ╰╯", ConsoleColor.DarkBlue) },
        new Banner.Segment[] { new("   ╔══════════════════════════╗", ConsoleColor.DarkGray) },
        new Banner.Segment[] { new("   ║   ", ConsoleColor.DarkGray), new("[", ConsoleColor.Gray), new("██████████████████", ConsoleColor.Green), new("]", ConsoleColor.Gray), new("   ║", ConsoleColor.DarkGray) },
        new Banner.Segment[] { new("   ║     ", ConsoleColor.DarkGray), new("📡 RELAY LINKED", ConsoleColor.Cyan), new("      ║", ConsoleColor.DarkGray) },
        new Banner.Segment[] { new("   ╚══════════════════════════╝", ConsoleColor.DarkGray) },
        new Banner.Segment[] { new("    DORDEBEX", ConsoleColor.Cyan) },
        System.Array.Empty<Banner.Segment>(),
        new Banner.Segment[] { new("   DordeBex Loaded", ConsoleColor.Magenta) }
    };

    /// <summary>
    /// Stored as plain (text, colour) tuples rather than segments, so every row has exactly one
    /// colour and must pass through ToSegments before printing. The empty-string entries with Gray
    /// at the start and end frame the block. All the art rows have the same width, so editing one
    /// row without keeping its length can misalign the block.
    /// </summary>
    private static readonly (string t, ConsoleColor c)[] s_bigLines =
    {
        ("", ConsoleColor.Gray),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%@%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%@%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%@%@%%%%%%%%%%%=----::::::::----=%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%@@%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%=--::::::::::::::::::::--=%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%=-::::::::::::::::::::::::::--+%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-::::::::::::::::::::::::::::::::-=%%%%%%%@%%@%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%=-::::::::::::::::::-::::::::::::::::-%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%-:::::::::::::::::::=-:::::::::::::::::-=%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%@%%%%%%%%%%%%%%%%@%%%%-:::::::::::::::::::-%-:::::::::::::::::::=%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::::::::::::-%@:::::::::::::::::::::=%%%%%%%@%%%%%%%@%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::::::::::::-%%=:::::::::::::::::::::-%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%@%%@%%%%%%%%%%%%%%%%+::::::::::::::::::::=%%-::::::::::::::::::::::=%%%%%%%%%%%%%%%%%%%%%%%%%@", ConsoleColor.Blue),
        ("%%%%%%%%%@%%%%%%%%%%%%%%%%-:::::::::::::::::::=%%%-::::::::::::::::::::::-%%%%%%%%%%%%@%%%%@%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%-::::::::::::::::::-%%%%*****-::::::::::::::::::%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%@%%%%%%%%%%::::::::::::::::::-%%%%%%%%%-:::::::::::::::::::*%%%%%%%%%%%%%%%%%%@%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%:::::::::::::::::-@@%%%%%%%-::::::::::::::::::::*%%%%%%%%%%%%%%%%%@%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%@%%%%%@%%%%%%%%-::::::::::::::::::::::#%%-:::::::::::::::::::::%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%@%%%%%%%%%%@-:::::::::::::::::::::-%%-:::::::::::::::::::::-%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%=:::::::::::::::::::::%%-::::::::::::::::::::::-%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::::::::::::=%-::::::::::::::::::::::-%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::::::::::-%-:::::::::::::::::::::::=%%@%%%%%%%%%%%@%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%@%%%%%%%%%%%%%%%%%%%%%%%@%%+-::::::::::::::::=-:::::::::::::::::::::::=%%%%%%%%%%%%@%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%@%%%%%%@%%%%%%@%%%#-::::::::::::::--::::::::::::::::::::::-=%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::::::-::::::::::::::::::::::-%%%%%@%%%%%%%%%@%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%+-::::::::::::::::::::::::::::::::-=%%%@%%%%%%%%%%%%%%%%%%%%%%%%@%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%=-::::::::::::::::::::::::::::-=%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%@%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%=-::::::::::::::::::::::-=%%%%%%%%@%%%%%%%%%%%%%%%%@%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-::::::::::::::::---=%%%@%%%%%%%%%%%%+++#%%%@%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%@%%=::::::::::-=*%%%%%%%%%%%%%%%%%%%%%%%%+=+#%%%%%%@%%%%%%%%%%%%%", ConsoleColor.DarkBlue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-:::::::::=%%%%%%%%%%%%%%%%%%%%%=-=#%%%#%%%%%%%@%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%@%%%%%%%%%%%%%@%%%%%%%@::::::::-%%%%%%%%%%%%%%%%%%%%%%%=--*%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkCyan),
        ("%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-::::::-=%%%%@%%%%%%%%%%%%%-::#%%%*%%%%%@%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Cyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%:::::-=%%%%%%%%%%%%%%%%%%%%:::*%%%%%%%%%%%%%%%%%%%@%%%%@%%%%%%%", ConsoleColor.DarkCyan),
        ("%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%=::::-%%%%%%%%%%@%%%%%%%%%%%%*%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%", ConsoleColor.Cyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%-::-=%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@", ConsoleColor.DarkCyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%=:-=%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Cyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%--%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@", ConsoleColor.DarkCyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%@%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%", ConsoleColor.Cyan),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkCyan),
        ("%%%%%%%%%%%%%%%@@%%%%%%%%%%%%%%%%@%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%@%%", ConsoleColor.Cyan),
        ("%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@@%%%%%%%%%%%@%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%-::::::::-%%-::::%%-:::.:::-%%%-::.:::-%%%@-::.:::-%%-::::::::-%%-::::::::-%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%:.........-%:....%-....:...:%%:...::...:%%:...:....:%-.........-%:.........-%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%:....%:...:%:....%:...:@....%+....--....%+....-:...:%-....#:...:%:...:%....:%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%@%%%%%%%%:....%:...:%:....%-....::-%%%+....--....%-....=:...:%-....:....-%:...:%....:%%%%@%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%:....%:...:%:....%%-:.....:-%+....-%%%%@%-....=:....%-........:%%:...:%....:%%%%@%%%%%%%", ConsoleColor.White),
        ("%@%%%%%%%%%%:....%:...:%:....%----::....-+....--::::%-....=:...:%-....#:...-%:...:%....:%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%:....%:...:%:....%:...:%....-*....--....%=....-:...:%-....#:...:%:...:%....:%@%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%:.........:%:....%-....:....-%:...::...:%%:...:....:%-....#:...:%:.........-%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%-::::::::-@%-::::%%-::...::-%%=:::..::-%%%*-::..::-%%-::::#::::-%-::::::::-%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%@%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%%%%%%%%%@%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%", ConsoleColor.Blue),
        ("%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.White),
        ("%%%%%%%%%%%%%%%%%%@%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%@%%%%%%@%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%@%%%%%%%%%%%%%%%%@%%%%%%%%%@%%%%%%%%%%%%%@%%%%%%%%%%%", ConsoleColor.White),
        ("@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%", ConsoleColor.Blue),
        ("%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkGray),
        ("%%%%%%%%%%%%@%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkGray),
        ("%%%%%%%%%%%@%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkGray),
        ("%%%%@%%%%%%%@%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%@%%%%%@%%%%%%%%%%%%%%%%%%%%%%%%%%", ConsoleColor.DarkGray),
        ("%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%@%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%@%%%%%%%%%%%%", ConsoleColor.DarkGray),
        ("", ConsoleColor.Gray),
    };
}
