/*
 * Drives Program.Main and EventLogLogger against Mono's file-backed event log and checks the
 * entries they write. Each test first calls NewLogFolder, so it reads only its own entries.
 * Entries then reads the whole Application log, and AwaitEntry polls it until the listener thread
 * catches up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Logger;
using Xunit;

// MONO_EVENTLOG_TYPE is process-wide, so every test that writes or reads the log stays in this
// class, whose tests xunit runs one after another.
public class EventLogJobTests
{
    /// <summary>
    /// Points the log at a new, empty temp folder and returns that folder, so earlier tests'
    /// entries are not seen.
    /// </summary>
    static string NewLogFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        return folder;
    }

    /// <summary>
    /// Returns every entry in log order, or an empty array when reading throws
    /// InvalidOperationException.
    /// </summary>
    static EventLogEntry[] Entries()
    {
        try
        {
            return new EventLog("Application", ".").Entries.Cast<EventLogEntry>().ToArray();
        }
        catch (InvalidOperationException)
        {
            return new EventLogEntry[0];
        }
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, before failing with the message it
    /// waited for.
    /// </summary>
    static EventLogEntry AwaitEntry(string message)
    {
        for (int i = 0; i < 100; i++)
        {
            EventLogEntry entry = Entries().FirstOrDefault(e => e.Message == message);
            if (entry != null)
                return entry;
            Thread.Sleep(50);
        }
        throw new Exception("No entry: " + message);
    }

    [Fact]
    public void DumpFailuresAreLoggedAndWriteNothing()
    {
        string output = Path.Combine(NewLogFolder(), "dumps");
        Directory.CreateDirectory(output);

        // A process that is not running must give exactly one error entry and leave the output
        // folder empty, even with -createbigfile.
        Program.Main(new string[] { "-dump=NoSuchApp.exe", "-output=" + output, "-createbigfile" });

        EventLogEntry entry = Entries().Single();
        Assert.Equal("Process with name NoSuchApp.exe not found", entry.Message);
        Assert.Equal("MiniDumpWriter", entry.Source);
        Assert.Equal(EventLogEntryType.Error, entry.EntryType);
        Assert.Empty(Directory.GetFileSystemEntries(output));

        // bash runs .ci/run, and Mono reports no file version for any process, so naming its dump fails.
        string running = "bash.exe";
        Program.Main(new string[] { "-dump=" + running, "-output=" + output });

        entry = Entries().Last();
        Assert.StartsWith("Error creating dumpfile name for " + running, entry.Message);
        Assert.Equal(EventLogEntryType.Error, entry.EntryType);
        Assert.Empty(Directory.GetFileSystemEntries(output));
    }

    [Fact]
    public void ListenerDumpsCandidatesNamedInNewEntries()
    {
        NewLogFolder();
        // With -run, Main keeps listening, so it runs on a background thread that does not keep
        // the test process alive.
        Thread listener = new Thread(() => Program.Main(new string[] { "-run", "-add1=Other.exe" }));
        listener.IsBackground = true;
        listener.Start();
        Assert.Equal(EventLogEntryType.Information, AwaitEntry("Service started").EntryType);

        // Only OTHER.exe matches the added Other.exe, since names are compared without case but
        // must match whole. spoolsv.exe was never added with -add1, yet a dump of it is still
        // expected.
        foreach (string name in new string[] { "xOther.exe", "OTHER.exe", "spoolsv.exe" })
            EventLog.WriteEvent("Application Error", new EventInstance(1000, 0, EventLogEntryType.Error), "Faulting", name, "1.0");

        AwaitEntry("Process with name spoolsv.exe not found");
        AwaitEntry("Process with name Other.exe not found");
        // Exactly one entry for Other.exe shows that xOther.exe started no dump. That entry uses
        // the added name, not the OTHER.exe casing from the event.
        Assert.Single(Entries(), e => e.Message.StartsWith("Process with name Other.exe"));
    }

    [Fact]
    public void LoggerWritesEachSeverityAndSwallowsWriteFailures()
    {
        string folder = NewLogFolder();
        EventLogLogger logger = new EventLogLogger("MiniDumpWriter");
        logger.Log("info");
        logger.Warning("warning");
        logger.Error("error");

        // Each call must write one entry from this source, with the matching severity and in call
        // order.
        Assert.Equal(new EventLogEntryType[] { EventLogEntryType.Information, EventLogEntryType.Warning, EventLogEntryType.Error },
            Entries().Where(e => e.Source == "MiniDumpWriter").Select(e => e.EntryType).ToArray());

        // Putting the log folder under a plain file makes the next write fail, so the logger's
        // failure path runs.
        string plainFile = Path.Combine(folder, "file");
        File.WriteAllText(plainFile, "");
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(plainFile, "log"));
        StringWriter trace = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        try
        {
            logger.Log("lost");
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
        // Flush so the trace text is complete before it is split into lines.
        listener.Flush();
        string[] lines = trace.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("Error writing message: lost", lines);
        // Besides the lost message, the logger also writes a line starting with "Logger: ".
        Assert.Contains(lines, l => l.StartsWith("Logger: "));
    }
}
