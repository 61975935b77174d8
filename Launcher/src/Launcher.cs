/*
 * Unpacks a zip embedded as the "payload" resource into a folder under local application data,
 * keeps Start Menu and desktop shortcuts pointing at its Journal.exe, and starts that program. The
 * folder is named from the payload's SHA-256 hash, so an unchanged payload reuses an earlier
 * extraction. Any failure in Main ends in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Launcher
{
    /// <summary>
    /// Saves the shortcut only when it is missing or its target or icon differs, so repeat launches
    /// leave it untouched.
    /// </summary>
    public static void CreateShortcut(string programs, string target)
    {
        Directory.CreateDirectory(programs);
        // Passing true makes GetTypeFromProgID throw if the ProgID is not registered.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        string shortcutPath = Path.Combine(programs, "ElvoVel Journal.lnk");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        string iconLocation = target + ",0";

        if (File.Exists(shortcutPath) && string.Equals((string)shortcut.TargetPath, target, StringComparison.OrdinalIgnoreCase) && string.Equals((string)shortcut.IconLocation, iconLocation, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        shortcut.TargetPath = target;
        shortcut.IconLocation = iconLocation;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.Description = "Open your ElvoVel trading journal";
        shortcut.Save();
    }

    [STAThread]
    private static void Main()
    {
        try
        {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"))
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte hash gives 64 hex characters once dashes are removed; only the first
                // 24 name the folder.
                string appVersion = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").Substring(0, 24);
                string versions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvoVel", "Free Journal", "versions");
                string versionDir = Path.Combine(versions, appVersion);

                if (!Directory.Exists(versionDir))
                {
                    Directory.CreateDirectory(versions);
                    // Extracting into a unique sibling and then moving it means versionDir only
                    // ever appears complete.
                    string tempDir = Path.Combine(versions, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);
                    try
                    {
                        // Hashing read the stream to its end, so it must be rewound before the
                        // archive reads it.
                        payload.Position = 0;
                        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
                        {
                            archive.ExtractToDirectory(tempDir);
                        }
                        try
                        {
                            Directory.Move(tempDir, versionDir);
                        }
                        catch (IOException)
                        {
                            // A concurrent launcher may have moved its copy in first, which counts
                            // as success.
                            if (!Directory.Exists(versionDir)) throw;
                        }
                    }
                    finally
                    {
                        // Removes a partial extraction, or the leftover copy when another launcher
                        // won the move.
                        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                    }
                }

                string exePath = Path.Combine(versionDir, "Journal.exe");
                // Shortcut failures are ignored so the program still starts.
                try { CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exePath); } catch (Exception) { }
                try { CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exePath); } catch (Exception) { }

                ProcessStartInfo psi = new ProcessStartInfo(exePath);
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ElvoVel Journal");
        }
    }
}
