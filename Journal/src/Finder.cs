/*
 * Finds CSV journal exports written by trading terminals and installs indicator files into
 * terminal data folders. A Finder holds a documents folder, a root of per-terminal data folders
 * and a callback that lists the folders of running terminals, and ExportFolders combines these
 * into candidate Files folders for each platform. Find scans those folders for files whose name
 * and first data row agree, then keeps the newest file per platform, account, server and currency.
 * IndicatorFolders turns the same folders into sibling Indicators folders, and Install copies
 * assets only into one of those folders, going through temporary files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

sealed class Finder
{
    readonly string documents;
    readonly string terminals;
    /// <summary>
    /// Invoked on every ExportFolders call, so terminals started after construction are found on
    /// the next search.
    /// </summary>
    readonly Func<IEnumerable<string>> portableFolders;

    public Finder(
        string documents,
        string terminals,
        Func<IEnumerable<string>> portableFolders)
    {
        this.documents = documents;
        this.terminals = terminals;
        this.portableFolders = portableFolders;
    }

    public static Finder Windows()
    {
        return new Finder(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MetaQuotes",
                "Terminal"),
            RunningTerminals);
    }

    /// <summary>
    /// Collects the executable directory of each running terminal or terminal64 process. A process
    /// whose main module can't be read, because access is denied or it has exited, is skipped
    /// without failing the search, and each Process is disposed after use.
    /// </summary>
    static IEnumerable<string> RunningTerminals()
    {
        var folders = new List<string>();

        foreach (var name in new[] { "terminal", "terminal64" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        folders.Add(Path.GetDirectoryName(process.MainModule.FileName));
                    }
                    catch (Win32Exception)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        return folders;
    }

    /// <summary>
    /// cTrader has one fixed folder under documents. For mt4 and mt5 the result is the Files folder
    /// under MQL4 or MQL5 of every data folder, and any other value throws.
    /// </summary>
    IEnumerable<string> ExportFolders(string platform)
    {
        if (platform == "ctrader")
        {
            return new[]
            {
                Path.Combine(documents, "cAlgo", "Data", "Indicators", "ElvoVelJournal"),
            };
        }

        if (platform != "mt4" && platform != "mt5")
        {
            throw new ArgumentException("Choose a supported platform.");
        }

        // Only subfolders named with exactly 16 or 32 hex digits count as data folders. A missing
        // root contributes no folders.
        var installed = Directory.Exists(terminals)
            ? Directory.GetDirectories(terminals).Where(
                d => Regex.IsMatch(Path.GetFileName(d), "^(?:[a-fA-F0-9]{16}|[a-fA-F0-9]{32})$"))
            : Enumerable.Empty<string>();

        // Distinct ignores case, so a folder reported twice, for example by both a 32-bit and a
        // 64-bit process, is searched once. Folder D with mt5 becomes D\MQL5\Files.
        return installed
            .Concat(portableFolders())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(d => Path.Combine(d, platform == "mt4" ? "MQL4" : "MQL5", "Files"));
    }

    /// <summary>
    /// Returns at most one entry per platform, account, server and currency. When account is given,
    /// a file is kept only if its row's server and currency also equal broker and currency exactly.
    /// </summary>
    public List<ExportFile> Find(
        string platform,
        string account = null,
        string broker = null,
        string currency = null)
    {
        var files = new List<ExportFile>();
        // The tag appears both in the file name and in the platform column; for example, mt5 gives
        // "MT5".
        var tag = platform == "ctrader" ? "cTrader" : platform.ToUpperInvariant();

        foreach (var folder in ExportFolders(platform))
        {
            if (!Directory.Exists(folder)) continue;
            string[] paths;

            try
            {
                // The pattern only narrows by prefix; with account 123 it is
                // ElvoVel-MT5-123-*.csv. A folder that can't be listed is skipped.
                paths = Directory.GetFiles(
                    folder,
                    "ElvoVel-" + tag + "-" + (account == null ? "" : account + "-") + "*.csv");
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var path in paths)
            {
                // The strict pattern requires a numeric account followed by 8 hex digits, or 10
                // for cTrader. ElvoVel-MT4-5501-1a2b3c4d.csv matches and yields account 5501.
                var named = Regex.Match(
                    Path.GetFileName(path),
                    "^ElvoVel-" + tag + "-([0-9]+)-[0-9a-fA-F]{" + (platform == "ctrader" ? "10" : "8") + "}[.]csv$");
                if (!named.Success) continue;

                // An I/O error, an access error or a CSV parse error skips only this file.
                try
                {
                    // Files that are reparse points are skipped before they are opened.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    using (var stream = Open(path))
                    using (var parser = new TextFieldParser(stream, System.Text.Encoding.UTF8, true))
                    {
                        parser.SetDelimiters(",");
                        var header = parser.ReadFields();
                        if (header == null) continue;
                        // Trimming and lower-casing lets header spacing and case vary.
                        header = header.Select(h => h.Trim().ToLowerInvariant()).ToArray();

                        var required =
                            ("platform,server,account,currency,kind,id,closed_at," +
                             "symbol,side,net,balance,equity,position_id,volume")
                                .Split(',');
                        // Rejecting duplicate or missing columns guarantees that each IndexOf
                        // below finds exactly one position.
                        if (header.Distinct().Count() != header.Length
                            || required.Except(header).Any())
                        {
                            continue;
                        }

                        // Only the first data row is checked. It must have as many fields as the
                        // header, and its platform column must equal tag case-sensitively.
                        var fields = parser.ReadFields();
                        if (fields == null || fields.Length != header.Length) continue;
                        if (fields[Array.IndexOf(header, "platform")] != tag) continue;

                        var rowAccount = fields[Array.IndexOf(header, "account")];
                        var rowBroker = fields[Array.IndexOf(header, "server")];
                        var rowCurrency = fields[Array.IndexOf(header, "currency")];
                        // The row's account must match the number taken from the file name.
                        if (rowAccount != named.Groups[1].Value) continue;
                        if (account != null && (rowAccount != account
                            || broker != rowBroker
                            || currency != rowCurrency))
                        {
                            continue;
                        }

                        files.Add(new ExportFile
                        {
                            PathName = path,
                            Platform = tag,
                            Account = rowAccount,
                            Broker = rowBroker,
                            Currency = rowCurrency,
                            Updated = File.GetLastWriteTimeUtc(path),
                        });
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (MalformedLineException)
                {
                }
            }
        }

        // Sorting newest first makes First pick the most recently written file in each group,
        // because GroupBy keeps source order within a group.
        return files
            .OrderByDescending(f => f.Updated)
            .GroupBy(f => new { f.Platform, f.Account, f.Broker, f.Currency })
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Read-only open that still lets other processes read, write or delete the file, so a terminal
    /// writing it isn't blocked.
    /// </summary>
    public static FileStream Open(string path)
    {
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// <summary>
    /// Maps each Files folder to its sibling Indicators folder, for example ...\MQL5\Files to
    /// ...\MQL5\Indicators. Only existing folders with no reparse point anywhere on their path are
    /// kept.
    /// </summary>
    public IEnumerable<string> IndicatorFolders(string platform)
    {
        if (platform != "mt4" && platform != "mt5")
        {
            throw new ArgumentException("Choose MT4 or MT5.");
        }

        return ExportFolders(platform)
            .Select(f => Path.Combine(Path.GetDirectoryName(f), "Indicators"))
            .Where(Directory.Exists)
            .Where(RegularFolder);
    }

    /// <summary>
    /// Walks from the folder itself up to the root and returns false as soon as any level is a
    /// reparse point.
    /// </summary>
    static bool RegularFolder(string path)
    {
        for (var current = new DirectoryInfo(path);
            current != null;
            current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }

        return true;
    }

    public static string TerminalLabel(string indicators)
    {
        // The data folder lies two levels above Indicators, with the MQL4 or MQL5 folder between
        // them.
        var terminal = Directory.GetParent(indicators).Parent;
        var origin = Path.Combine(terminal.FullName, "origin.txt");

        if (File.Exists(origin))
        {
            try
            {
                // Trimming a trailing separator keeps GetFileName from returning empty. Text
                // C:\Trading\Demo\ gives Demo, and the label becomes Demo · followed by the first
                // eight characters of the data folder name.
                var name = Path.GetFileName(
                    File.ReadAllText(origin).Trim().TrimEnd(Path.DirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name + " · " + terminal.Name.Substring(0, Math.Min(8, terminal.Name.Length));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Also used when origin.txt is missing, unreadable or yields a blank name.
        return terminal.Name;
    }

    public void Install(string platform, string folder, string assets)
    {
        // The folder must be one that IndicatorFolders returns right now, compared without case,
        // so any other path is refused.
        if (!IndicatorFolders(platform).Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Reopen your terminal and select it again.");
        }

        // mt5 receives a compiled file, mt4 source files; sources are read from assets\MT4 or
        // assets\MT5.
        var names = platform == "mt5"
            ? new[] { "ElvoVelJournal.ex5" }
            : new[] { "JournalCommon.mqh", "ElvoVelJournal.mq4" };
        var copies = new List<string>();

        // This first pass checks every target before anything is copied. Identical existing files
        // are left alone, while a reparse point or differing content aborts the install with no
        // files written.
        foreach (var name in names)
        {
            var target = Path.Combine(folder, name);
            var source = Path.Combine(assets, platform.ToUpperInvariant(), name);

            if (!File.Exists(target))
            {
                copies.Add(name);
            }
            else if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0
                || !File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(source)))
            {
                throw new InvalidOperationException(
                    "This terminal has a different copy of " + name +
                    ". Review it in MetaEditor before replacing it.");
            }
        }

        foreach (var name in copies)
        {
            // Copying to a random name in the same folder and then moving it means the final name
            // never holds a partial copy. The finally block removes the temporary file whenever
            // copy or move fails.
            var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                File.Copy(
                    Path.Combine(assets, platform.ToUpperInvariant(), name),
                    temporary,
                    false);
                File.Move(temporary, Path.Combine(folder, name));
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
