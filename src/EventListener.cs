/*
 * Watches the local Application event log and, whenever a new entry names one of the candidate
 * executables among its replacement strings, asks the MiniDumpWriter to dump that process. Run
 * subscribes and then blocks, while entry callbacks arrive on another thread and release its wait
 * through the shared AutoResetEvent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using Logger;



class EventListener
{
    /// <summary>
    /// Set by each entry callback so Run's loop makes one more pass.
    /// </summary>
    AutoResetEvent signal;

    MiniDumpWriter miniDumpWriter;
    ILogger logger;
    public List<String> Candidates { private set; get; }

    bool m_bTipAction = true;
    /// <summary>
    /// Alternates shrinking and growing both working-set limits by one, so after two successful
    /// calls they are back at their start values; any exception is ignored.
    /// </summary>
    public void RefreshMemoryFootprint()
    {
		try
		{
			Process process = Process.GetCurrentProcess();
			if (m_bTipAction)
			{
	            process.MaxWorkingSet = (IntPtr)((int)process.MaxWorkingSet - 1);
	            process.MinWorkingSet = (IntPtr)((int)process.MinWorkingSet - 1);
			}
			else
			{
				process.MaxWorkingSet = (IntPtr)((int)process.MaxWorkingSet + 1);
	            process.MinWorkingSet = (IntPtr)((int)process.MinWorkingSet + 1);
			}
			m_bTipAction = !m_bTipAction;
		}
		catch(Exception)
		{
		}
    }

    public EventListener(MiniDumpWriter miniDumpWriter, ILogger logger, List<string> Candidates)
    {
        this.miniDumpWriter = miniDumpWriter;
        this.logger = logger;
        this.Candidates = Candidates;

        signal = new AutoResetEvent(false);
    }

    public void Run()
    {
        EventLog eventLog = new EventLog("Application", ".");

        eventLog.EntryWritten += new EntryWrittenEventHandler(OnEntryWritten);
        eventLog.EnableRaisingEvents = true;

        logger.Log("Service started");

        // Nothing clears this flag, so Run blocks for the life of the process.
        bool run = true;
        while (run)
        {
            RefreshMemoryFootprint();
            signal.WaitOne();
        }
    }

    private void OnEntryWritten(object source, EntryWrittenEventArgs e)
    {
        signal.Set();

        foreach (string candidate in Candidates)
        {
            HandleApp(candidate, e);
        }
    }

    private void HandleApp(string appName, EntryWrittenEventArgs e)
    {
        bool contained = false;
        foreach (string replacementString in e.Entry.ReplacementStrings)
        {
            // Case-insensitive exact match, so "SPOOLSV.EXE" matches candidate "spoolsv.exe";
            // several matches in one entry still give one dump.
            if (replacementString.ToLower().Equals(appName.ToLower()))
                contained = true;
        }

        if (contained)
        {
            miniDumpWriter.WriteMiniDumpForApp(appName);
        }
    }
}
