/*
 * Matches the command line against the find, terminals and install shapes and runs the matching
 * Finder call, printing results to standard output. An unlisted argument shape, or an
 * ArgumentException or InvalidOperationException from a command, ends with a message on standard
 * error and exit code 1; other exceptions are not caught.
 */
using System;
using System.IO;

static class Program
{
    const string Usage =
        "Usage:\n" +
        "  Journal find <mt4|mt5|ctrader> [<account> <server> <currency>]\n" +
        "  Journal terminals <mt4|mt5>\n" +
        "  Journal install <mt4|mt5> <indicators folder>";

    static int Main(string[] args)
    {
        try
        {
            // Only the platform alone or the platform plus account, server and currency is
            // accepted; find mt5 1 Demo has four arguments and falls through to the usage text.
            if (args.Length >= 2 && args[0] == "find" && (args.Length == 2 || args.Length == 5))
            {
                var files = args.Length == 5
                    ? Finder.Windows().Find(args[1], args[2], args[3], args[4])
                    : Finder.Windows().Find(args[1]);

                foreach (var file in files)
                {
                    // One tab-separated line per export; the "u" format prints UTC in a sortable
                    // form ending in Z.
                    Console.WriteLine(string.Join(
                        "\t",
                        file.Platform,
                        file.Account,
                        file.Broker,
                        file.Currency,
                        file.Updated.ToString("u"),
                        file.PathName));
                }

                return 0;
            }

            if (args.Length == 2 && args[0] == "terminals")
            {
                foreach (var folder in Finder.Windows().IndicatorFolders(args[1]))
                {
                    Console.WriteLine(Finder.TerminalLabel(folder) + "\t" + folder);
                }

                return 0;
            }

            if (args.Length == 3 && args[0] == "install")
            {
                // Assets come from the assets folder beside the running executable, not from the
                // current directory.
                Finder.Windows().Install(
                    args[1],
                    args[2],
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"));
                Console.WriteLine("Installed the indicator in " + args[2]);
                return 0;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
        {
            // These user errors print only their message, without the usage text.
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        Console.Error.WriteLine(Usage);
        return 1;
    }
}
