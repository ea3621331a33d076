/*
 * Parses the command line, configures the MiniDumpWriter, optionally writes one dump straight
 * away, and then, with -run or no arguments at all, listens for event log entries naming the
 * candidate executables.
 */
using System.Collections.Generic;
using Logger;
using CommandLine.Utility;

public class Program
{
    static MiniDumpWriter miniDumpWriter;

    public static void Main(string[] Args)
    {
        CommandLine.Utility.Arguments arguments = new CommandLine.Utility.Arguments(Args);

        EventLogLogger logger = new EventLogLogger("MiniDumpWriter");
        miniDumpWriter = new MiniDumpWriter(logger);

        List<string> candidates = new List<string>();

        candidates.Add("Jobcontrol.exe");
        candidates.Add("MiniManager.exe");
        candidates.Add("spoolsv.exe");


        if (arguments["output"] != null)
        {
            miniDumpWriter.SetDirectories(arguments["output"]);
        }

        // Any value turns full dumps on, since a bare flag is stored as "true".
        if (arguments["createbigfile"] != null)
        {
            miniDumpWriter.CreateBigFile = true;
        }

        if (arguments["dump"] != null)
        {
            miniDumpWriter.WriteMiniDumpForApp(arguments["dump"]);
        }

        // Up to ten extra names come from add1 through add10, e.g. /add1:app.exe; they only affect
        // the listener, not the -dump above.
        for (int c = 1; c <= 10; c++)
        {
            string key = "add" + c.ToString();

            if (arguments[key] != null)
            {
                candidates.Add(arguments[key]);
            }
        }


        if (arguments["run"] != null || Args.Length == 0)
        {
            EventListener el = new EventListener(miniDumpWriter, logger, candidates);
            el.Run();
        }
    }
}
