/*
 * Sends each message to Trace and to the Windows event log under the source name given at
 * construction, at Information, Warning or Error level.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;


namespace Logger
{
	class EventLogLogger: ILogger {
		private string sourceName;
		public EventLogLogger(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void DoLog(string message, EventLogEntryType entryType) {
			Trace.WriteLine(message);
			// A failed event log write is reported only through Trace and never reaches the
			// caller.
			try {
				EventLog.WriteEntry(sourceName, message, entryType);
			} catch (Exception ex)
			{
				Trace.WriteLine(string.Format("Error writing message: {0}", message));
				Trace.WriteLine ("Logger: " + ex.Message);
			}
		}

		public void Log(string message)
		{
			DoLog(message, EventLogEntryType.Information);
		}

		public void Warning(string message)
		{
			DoLog(message, EventLogEntryType.Warning);
		}

		public void Error(string message)
		{
			DoLog(message, EventLogEntryType.Error);
		}
	}
}
