/*
 * Runs the built Journal and Launcher executables as child processes with a temporary home folder
 * and checks their combined output and exit codes. The Journal test plants an export under .config
 * in that home; the Launcher test checks that repeated starts leave one unpacked version folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public sealed class ProgramTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Directory.Delete(home, true);
    }

    // Runs a built program under Mono as a user would, with HOME at a temporary folder.
    string Run(string program, string arguments, int exitCode = 0)
    {
        var start = new ProcessStartInfo(
            "mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Removing the XDG variables makes folders derived from them fall back to paths under this
        // HOME.
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");

        using (var process = Process.Start(start))
        {
            // Standard output is read in full before standard error, so all output text precedes
            // all error text in the result.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(exitCode, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void JournalFindPrintsTheExportsOfAnInstalledTerminal()
    {
        var files = Path.Combine(home, ".config", "MetaQuotes", "Terminal", "0123456789ABCDEF", "MQL5", "Files");
        var export = Path.Combine(files, "ElvoVel-MT5-123-0123abcd.csv");
        Directory.CreateDirectory(files);
        File.WriteAllText(
            export,
            FinderTests.Header + "\n" + FinderTests.Row("MT5", "123") + "\n");

        Assert.Equal(
            "MT5\t123\tDemo\tUSD\t" + File.GetLastWriteTimeUtc(export).ToString("u") + "\t" + export + Environment.NewLine,
            Run("Journal.exe", "find mt5"));
        // An unknown platform ends with the error message alone and exit code 1.
        Assert.Equal("Choose a supported platform." + Environment.NewLine, Run("Journal.exe", "find mt6", 1));
    }

    [Fact]
    public void LauncherUnpacksTheJournalOnceAndStartsIt()
    {
        var versions = Path.Combine(home, ".local", "share", "ElvoVel", "Free Journal", "versions");

        // The second run must reuse the first run's folder, so the single-folder check fails if a
        // run unpacks again.
        for (var run = 0; run < 2; run++)
        {
            // The launcher's output must contain the Journal usage line, showing the Journal was
            // started without arguments.
            Assert.Contains("Journal find <mt4|mt5|ctrader>", Run("Launcher.exe", ""));
            var folder = Assert.Single(Directory.GetDirectories(versions));
            // The version folder name must be exactly 24 uppercase hexadecimal characters.
            Assert.Matches("^[0-9A-F]{24}$", Path.GetFileName(folder));
            Assert.True(File.Exists(Path.Combine(folder, "Journal.exe")));
        }
    }
}
