/*
 * Finds a running process by executable name and writes dump files of it through the dbghelp
 * MiniDumpWriteDump call. A smaller dump with thread data and indirectly referenced memory goes
 * first to a directory picked from the process name; when CreateBigFile is set, a second dump with
 * full memory follows in the temp directory. File names combine process name, file version,
 * machine name and a timestamp, and each outcome is reported through the ILogger.
 */
using Logger;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

public class MiniDumpWriter
{
	/// <summary>
	/// Bit flags passed straight to MiniDumpWriteDump and combined with |, so their values must
	/// match the native ones.
	/// </summary>
	internal enum MINIDUMP_TYPE
	{
		MiniDumpNormal = 0,
		MiniDumpWithDataSegs = 1,
		MiniDumpWithFullMemory = 2,
		MiniDumpWithHandleData = 4,
		MiniDumpFilterMemory = 8,
		MiniDumpScanMemory = 16,
		MiniDumpWithUnloadedModules = 32,
		MiniDumpWithIndirectlyReferencedMemory = 64,
		MiniDumpFilterModulePaths = 128,
		MiniDumpWithProcessThreadData = 256,
		MiniDumpWithPrivateReadWriteMemory = 512,
		MiniDumpWithoutOptionalData = 1024,
		MiniDumpWithFullMemoryInfo = 2048,
		MiniDumpWithThreadInfo = 4096,
		MiniDumpWithCodeSegs = 8192
	}

	string baseJcDirectory =  "G:\\07_R&D\\05_Products\\JobControl\\40_Work\\DumpFiles\\jc\\";
	string baseMmDirectory = "G:\\07_R&D\\05_Products\\JobControl\\40_Work\\DumpFiles\\mm\\";
	string baseStdDirectory = "C:\\";
	
	ILogger logger;
	public MiniDumpWriter(ILogger logger)
	{
		this.logger = logger;
	}
	
	/// <summary>
	/// Points all three per-name directories at one place with a trailing backslash, e.g. "dumps"
	/// becomes "dumps\", since file names are appended directly; full dumps still go to the temp
	/// directory.
	/// </summary>
	internal void SetDirectories(string directory)
	{
		if (!directory.EndsWith("\\"))
			directory += "\\";
			
		baseJcDirectory = directory;
		baseMmDirectory = directory;
		baseStdDirectory = directory;
	}
	
	bool createBigFile;
	
	public bool CreateBigFile
	{
		set { createBigFile = value; }
		get { return createBigFile; }
	}
	
	[DllImport("dbghelp.dll", SetLastError = true)]
	private static extern bool MiniDumpWriteDump(
		IntPtr hProcess,
		Int32 ProcessId,
		IntPtr hFile,
		MiniDumpWriter.MINIDUMP_TYPE DumpType,
		IntPtr ExceptionParam,
		IntPtr UserStreamParam,
		IntPtr CallackParam);
		
	public void WriteMiniDumpForApp(string processExeName)
	{
		// Drops everything from the first dot on, so "spoolsv.exe" becomes "spoolsv", the form
		// ProcessName reports; if several processes match, the last one enumerated is dumped.
		string nameWithoutExt = processExeName.Split('.')[0];
		Process[] processes = Process.GetProcesses();
			
		Process processToDump = null;
		foreach (Process process in processes)
		{
			if (process.ProcessName.ToLower().Equals(nameWithoutExt.ToLower()))
				processToDump = process;
		}

		if (processToDump == null)
		{
			logger.Error(string.Format("Process with name {0} not found", processExeName));
		}
		else
		{
			// Both names are built before any dump. A failure here, such as an unset %tmp%, is
			// logged and skips both dumps even when no full dump is wanted.
			string dumpFileName;
			string dumpBigFileName;
			try
			{
				dumpFileName = GetDumpFileName(processToDump, false);
				dumpBigFileName = GetDumpFileName(processToDump, true);
			}
			catch (Exception ex)
			{
				logger.Error(string.Format("Error creating dumpfile name for {1}:\n{0}", ex.Message, processExeName));
				return;
			}

			// Names are unique only to the second, so a repeat trigger within the same second is
			// refused here; only the small dump's name is checked.
			if (File.Exists(dumpFileName))
			{
				logger.Error(string.Format("Dump {0} already exists", dumpFileName));
				return;
			}

			try
			{
				using (FileStream fs = File.Create(dumpFileName))
				{
					if (!MiniDumpWriteDump(processToDump.Handle, processToDump.Id, fs.SafeFileHandle.DangerousGetHandle(), MINIDUMP_TYPE.MiniDumpWithProcessThreadData | MINIDUMP_TYPE.MiniDumpWithIndirectlyReferencedMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
						throw new Win32Exception(Marshal.GetLastWin32Error());
					logger.Warning(string.Format("Dumpfile written to {0}", dumpFileName));
				}
			}
			catch (Exception ex)
			{
				// A partial file is deleted on failure, and the full dump is still attempted
				// afterwards.
				logger.Error(string.Format("Error creating dumpfile {1}:\n{0}", ex.Message, dumpFileName));
				if (File.Exists(dumpFileName))
					File.Delete(dumpFileName);
			}

			if (!this.CreateBigFile)
				return;

			try
			{
				using (FileStream fs = File.Create(dumpBigFileName))
				{
					if (!MiniDumpWriteDump(processToDump.Handle, processToDump.Id, fs.SafeFileHandle.DangerousGetHandle(), MINIDUMP_TYPE.MiniDumpWithFullMemory | MINIDUMP_TYPE.MiniDumpWithProcessThreadData | MINIDUMP_TYPE.MiniDumpWithIndirectlyReferencedMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
						throw new Win32Exception(Marshal.GetLastWin32Error());
					logger.Warning(string.Format("Extended Dumpfile written to {0}", dumpBigFileName));
				}
			}
			catch (Exception ex)
			{
				logger.Error(string.Format("Error creating dumpfile {1}:\n{0}", ex.Message, dumpBigFileName));
				if (File.Exists(dumpBigFileName))
					File.Delete(dumpBigFileName);
			}
		}
	}
	
	private string GetDumpFileName(Process DumpProcess, bool useTempDir)
	{
		DateTime datetime = DateTime.Now;
		
		string directory;
		// Full dumps go to the temp directory; small ones go to the directory of the first name
		// check that succeeds, else the standard one.
		if (useTempDir)
			directory = GetTempDir();
		else 
		{
			if (DumpProcess.ProcessName.ToLower().Contains("jobcontrol"))
				directory = baseJcDirectory;
			else
				if (DumpProcess.ProcessName.ToLower().Contains("minimanager"))
					directory = baseMmDirectory;
				else 
					directory = baseStdDirectory;
		}
		
		string timestamp = datetime.ToString("yyyy.MM.dd-HH.mm.ss", DateTimeFormatInfo.InvariantInfo);
		
		string machinename = System.Environment.MachineName;
		// Removes spaces and commas, e.g. version "1, 2, 3, 4" becomes "1234"; any exception here
		// is caught and logged by WriteMiniDumpForApp.
		string productversion = DumpProcess.MainModule.FileVersionInfo.FileVersion.Replace(" ", "").Replace(",", "");
		
		string dumpFile = directory + DumpProcess.ProcessName + "." + productversion + "." + machinename + "." + timestamp + ".dmp";
		
		return dumpFile;
	}
	
	
	public static string GetTempDir()
	{
		string queryKey = "%tmp%";
		
		string specialFolder = System.Environment.ExpandEnvironmentVariables(queryKey);
		
		// ExpandEnvironmentVariables leaves an unknown variable unchanged, so getting the query
		// text back means %tmp% is not set.
		if (specialFolder == queryKey)
			throw new FileNotFoundException("Path of " + queryKey + " not found!");
		else
			return specialFolder + @"\";
	}
}
