/*
 * Exercises Finder against a throwaway folder tree under the system temp path: a docs folder, a
 * terminals folder of per-terminal data folders, and a list of portable terminal folders that
 * tests fill in before calling Finder. Helpers write CSV exports in Header's column order, and
 * each test asserts which files Find returns, how IndicatorFolders labels terminals, and when
 * Install copies or refuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public sealed class FinderTests : IDisposable
{
    internal const string Header =
        "platform,server,account,currency,kind,id,closed_at,symbol,side,net,balance,equity,position_id,volume";
    /// <summary>
    /// Data folder name of the one installed terminal that most tests write into.
    /// </summary>
    const string Installed = "0123456789ABCDEF0123456789ABCDEF";

    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<string> portable = new List<string>();
    readonly Finder finder;

    public FinderTests()
    {
        // The delegate returns the same list on every call, so portable folders added after
        // construction are seen by later Find calls.
        finder = new Finder(Path.Combine(root, "docs"), Path.Combine(root, "terminals"), () => portable);
    }

    public void Dispose()
    {
        // Recursive delete removes everything a test created under the temporary root.
        Directory.Delete(root, true);
    }

    internal static string Row(string platform, string account, string server = "Demo", string currency = "USD")
    {
        // Fields follow Header's fourteen columns in order, so server comes before account in the
        // row although the parameters list account first.
        return platform + "," + server + "," + account + "," + currency + ",deal,1,2026-01-02,EURUSD,buy,1,100,100,1,0.1";
    }

    string Write(string text, params string[] path)
    {
        var file = Path.Combine(new[] { root }.Concat(path).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        return file;
    }

    string Mt5Export(string name, string row, string header = Header)
    {
        // Writes into the installed terminal's MQL5/Files folder, with a newline after the row.
        return Write(header + "\n" + row + "\n", "terminals", Installed, "MQL5", "Files", name);
    }

    [Fact]
    public void FindScansInstalledPortableAndCTraderFolders()
    {
        var installed = Mt5Export("ElvoVel-MT5-1-0123abcd.csv", Row("MT5", "1"));
        // The export under the Common folder is written but left out of the expected list.
        Write(Header + "\n" + Row("MT5", "3"), "terminals", "Common", "MQL5", "Files", "ElvoVel-MT5-3-0123abcd.csv");
        portable.Add(Path.Combine(root, "portable"));
        var running = Write(Header + "\n" + Row("MT5", "2"), "portable", "MQL5", "Files", "ElvoVel-MT5-2-0123abcd.csv");
        var ctrader = Write(
            Header + "\n" + Row("cTrader", "4", "Live", "EUR"),
            "docs", "cAlgo", "Data", "Indicators", "ElvoVelJournal", "ElvoVel-cTrader-4-0123456789.csv");

        // Sorting by path makes the check independent of the order Find returns files in.
        Assert.Equal(new[] { running, installed }, finder.Find("mt5").Select(f => f.PathName).OrderBy(p => p));
        Assert.Equal(ctrader, Assert.Single(finder.Find("ctrader")).PathName);
    }

    [Fact]
    public void FindMatchesAccountServerAndCurrencyAndKeepsTheNewest()
    {
        // The older export is in the installed terminal, which is scanned before the portable one.
        var older = Mt5Export("ElvoVel-MT5-1-0000000a.csv", Row("MT5", "1"));
        portable.Add(Path.Combine(root, "portable"));
        var newer = Write(Header + "\n" + Row("MT5", "1"), "portable", "MQL5", "Files", "ElvoVel-MT5-1-0000000b.csv");
        var euro = Mt5Export("ElvoVel-MT5-1-0000000c.csv", Row("MT5", "1", "Demo", "EUR"));
        var live = Mt5Export("ElvoVel-MT5-1-0000000d.csv", Row("MT5", "1", "Live"));
        var other = Mt5Export("ElvoVel-MT5-2-0000000e.csv", Row("MT5", "2"));
        // Only the two USD Demo exports of account 1 differ by time, older at 09:00 and newer at
        // 11:00, so the newer one wins.
        File.SetLastWriteTimeUtc(older, new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(newer, new DateTime(2026, 1, 1, 11, 0, 0, DateTimeKind.Utc));

        // The euro, live and other exports each differ from the filter in currency, server or
        // account, so exactly one export matches.
        Assert.Equal(newer, Assert.Single(finder.Find("mt5", "1", "Demo", "USD")).PathName);
        // Without filters the older duplicate still drops out, while each export with a distinct
        // account, server and currency stays.
        Assert.Equal(
            new[] { newer, euro, live, other },
            finder.Find("mt5").Select(f => f.PathName).OrderBy(p => p));
    }

    [Fact]
    public void FindSkipsFilesThatBreakItsRules()
    {
        var valid = Mt5Export("ElvoVel-MT5-1-00000001.csv", Row("MT5", "1"));
        // An old timestamp shows the valid file is returned even though every broken file beside
        // it is newer.
        File.SetLastWriteTimeUtc(valid, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // Each following file breaks one rule: a seven-character suffix, a missing volume column,
        // a repeated net column, an MT4 row in an MT5 file, an account differing from the name,
        // and a symlink to a file outside the folder.
        Mt5Export("ElvoVel-MT5-1-0000002.csv", Row("MT5", "1"));
        Mt5Export("ElvoVel-MT5-1-00000003.csv", "MT5,Demo,1,USD,deal,1,2026-01-02,EURUSD,buy,1,100,100,1", Header.Replace(",volume", ""));
        Mt5Export("ElvoVel-MT5-1-00000004.csv", Row("MT5", "1") + ",2", Header + ",net");
        Mt5Export("ElvoVel-MT5-1-00000005.csv", Row("MT4", "1"));
        Mt5Export("ElvoVel-MT5-1-00000006.csv", Row("MT5", "9"));
        var outside = Write(Header + "\n" + Row("MT5", "1"), "outside.csv");
        // The link is made with the ln command, so this test needs ln on the PATH.
        Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(Path.GetDirectoryName(valid), "ElvoVel-MT5-1-00000007.csv") + "\"").WaitForExit();

        Assert.Equal(valid, Assert.Single(finder.Find("mt5")).PathName);
        Assert.Equal("Choose a supported platform.", Assert.Throws<ArgumentException>(() => finder.Find("mt6")).Message);
    }

    [Fact]
    public void IndicatorFoldersListTerminalsWithTheirLabels()
    {
        // With origin.txt present, the expected label joins the last folder name from its path
        // with the first eight characters of the data folder name.
        Write("/opt/MetaTrader 4/\n", "terminals", Installed, "origin.txt");
        Directory.CreateDirectory(Path.Combine(root, "terminals", Installed, "MQL4", "Indicators"));
        // Without origin.txt this terminal is labelled by its folder name alone.
        Directory.CreateDirectory(Path.Combine(root, "terminals", "FEDCBA9876543210", "MQL4", "Indicators"));
        // A terminal with no MQL4/Indicators folder is not listed.
        Directory.CreateDirectory(Path.Combine(root, "terminals", "00000000000000000000000000000000", "MQL4", "Files"));

        Assert.Equal(
            new[] { "FEDCBA9876543210", "MetaTrader 4 · 01234567" },
            finder.IndicatorFolders("mt4").Select(Finder.TerminalLabel).OrderBy(l => l));
        Assert.Equal("Choose MT4 or MT5.", Assert.Throws<ArgumentException>(() => finder.IndicatorFolders("ctrader")).Message);
    }

    [Fact]
    public void InstallCopiesTheFilesAndLeavesAnIdenticalCopy()
    {
        var assets = Path.Combine(root, "assets");
        Write("common", "assets", "MT4", "JournalCommon.mqh");
        Write("indicator", "assets", "MT4", "ElvoVelJournal.mq4");
        var folder = Path.Combine(root, "terminals", Installed, "MQL4", "Indicators");
        Directory.CreateDirectory(folder);

        finder.Install("mt4", folder, assets);
        // The second call meets copies identical to the assets and completes without throwing.
        finder.Install("mt4", folder, assets);

        // Ordered by path, the .mq4 file comes before JournalCommon.mqh, so the contents read
        // indicator then common.
        Assert.Equal(new[] { "indicator", "common" }, Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText));
    }

    [Fact]
    public void InstallRefusesADifferentCopyOrAnUnlistedFolder()
    {
        var assets = Path.Combine(root, "assets");
        Write("common", "assets", "MT4", "JournalCommon.mqh");
        Write("indicator", "assets", "MT4", "ElvoVelJournal.mq4");
        var changed = Write("changed", "terminals", Installed, "MQL4", "Indicators", "ElvoVelJournal.mq4");
        var folder = Path.GetDirectoryName(changed);
        var unlisted = Path.Combine(root, "other", "MQL4", "Indicators");
        Directory.CreateDirectory(unlisted);

        // A differing file already in place makes Install throw before anything is written, not
        // even the common header.
        Assert.Throws<InvalidOperationException>(() => finder.Install("mt4", folder, assets));
        Assert.Equal(new[] { changed }, Directory.GetFiles(folder));
        Assert.Equal("changed", File.ReadAllText(changed));
        // A folder outside the list IndicatorFolders returns is refused with this message.
        Assert.Equal(
            "Reopen your terminal and select it again.",
            Assert.Throws<InvalidOperationException>(() => finder.Install("mt4", unlisted, assets)).Message);
        Assert.Empty(Directory.GetFiles(unlisted));
    }
}
