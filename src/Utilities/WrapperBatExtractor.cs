/*
 * Copies a batch-script template embedded in the mod assembly to a DordeBex folder under the
 * BepInEx config path, but only when no file is there yet. The resource is found by matching the
 * end of its name, so any prefix the build adds to the name does not matter. Every failure is
 * caught and logged as a warning, so ExtractIfMissing never throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace DordeBex.Utilities
{
    // ============================================================
    // SERVER-MANAGER BAT EXTRACTOR
    // ============================================================
    // Writes the embedded valheim_server_wrapper.bat template to
    // <BepInEx>/config/DordeBex/valheim_server_wrapper.bat.
    //
    // NEVER overwrites an existing wrapper file, so an operator's edits
    // (SERVER_NAME / SERVER_PORT / SERVER_WORLD / SERVER_PASSWORD /
    // SERVER_PUBLIC) survive mod updates.
    // ============================================================
    internal static class WrapperBatExtractor
    {
        /// <summary>
        /// Matched with a case-insensitive EndsWith. If several resources end this way, the first
        /// name returned wins.
        /// </summary>
        private const string ResourceSuffix = "valheim_server_wrapper.bat";
        private const string TargetDirName = "DordeBex";
        private const string TargetFileName = "valheim_server_wrapper.bat";

        // Writes the embedded .bat on first run. No-op if the target file
        // already exists. Errors are logged, never thrown.
        public static void ExtractIfMissing()
        {
            try
            {
                string targetDir = Path.Combine(Paths.ConfigPath, TargetDirName);
                string targetPath = Path.Combine(targetDir, TargetFileName);

                // Only existence is tested, not content, so any file at this path, even an empty
                // one, stops the copy.
                if (File.Exists(targetPath))
                {
                    // The null-conditional chain falls back to false, so this message is skipped
                    // when ConfigManager has not been created yet.
                    if (ConfigManager.Instance?.configVerboseLogging?.Value ?? false)
                        Debug.Log($"[DordeBex] Wrapper bat already present at {targetPath} — skipping extract.");
                    return;
                }

                // CreateDirectory also creates any missing parent folders on the way to targetDir.
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));

                if (resource == null)
                {
                    Debug.LogWarning($"[DordeBex] Wrapper bat embedded resource not found. Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}");
                    return;
                }

                using (Stream src = assembly.GetManifestResourceStream(resource))
                using (FileStream dst = File.Create(targetPath))
                {
                    if (src == null) { Debug.LogWarning($"[DordeBex] Could not open embedded resource '{resource}' for read."); return; }
                    // Copies the resource bytes unchanged, so the template's encoding and line
                    // endings stay exactly as embedded.
                    src.CopyTo(dst);
                }

                Debug.Log($"[DordeBex] Extracted wrapper bat TEMPLATE → {targetPath}. This is a TEMPLATE — open it in a text editor and fill in SERVER_NAME, SERVER_PORT, SERVER_WORLD, SERVER_PASSWORD (min 5 chars), and SERVER_PUBLIC (1/0) to match your server. Then copy the edited bat to your Valheim dedicated server install root (next to valheim_server.exe) and run it instead of valheim_server.exe directly to get auto-restart + Discord control-panel integration. Subsequent mod updates will NEVER overwrite this file once you've edited it.");
            }
            catch (Exception ex)
            {
                // Logs both the exception type and its message, so I/O, permission and resource
                // errors can be told apart.
                Debug.LogWarning($"[DordeBex] WrapperBatExtractor failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
