using System;
using System.IO;
using System.Threading;


namespace YATS
{
	/// <summary>
	/// The goal of YatsTraceSwitchWatcher is to monitor any changes
	/// in the application configuration file. The configuration file
	/// is monitored in a separate thread by the dotnet frame work.
	/// Any change in the configuration file will cause the YatsTraceSwitch
	/// to re-read it. By doing this, the trace-switches can be controlled
	/// run-time.
	/// </summary>
	public class YatsTraceSwitchWatcher
	{
		private static FileSystemWatcher watcher;

		/// <summary>
		/// Closes the watcher.
		/// </summary>
		public static void Close()
		{
			// Does nothing if Initialize failed or Close was called before.
			if(watcher != null)
			{
				watcher.EnableRaisingEvents = false;
				watcher = null;
			}
		}


		/// <summary>
		/// Initializes the switch watcher.
		/// </summary>
		public static void Initialize()
		{
			try
			{
				// Without a config file path no watcher exists and levels never change while the
				// program runs.
				if(ApplicationProperties.LomConfigFile == null || ApplicationProperties.LomConfigFile.Length == 0) 
				{
					throw new ArgumentException("LomConfigFile");
				}
			
				string dir = Path.GetDirectoryName(ApplicationProperties.LomConfigFile);
			
				watcher = new FileSystemWatcher(dir);
				// Only LastWrite changes raise Changed; Created and Deleted are raised regardless.
				watcher.NotifyFilter = NotifyFilters.LastWrite;
				watcher.Filter = "*.config";
				watcher.Changed += new FileSystemEventHandler(watcher_Changed);
				watcher.Deleted += new FileSystemEventHandler(watcher_Changed);
				watcher.Created += new FileSystemEventHandler(watcher_Changed);
				watcher.EnableRaisingEvents = true;

			}
			catch(System.Exception ) {}
		}

		/// <summary>
		/// Re-reads the switch settings when the configuration file has changed.
		/// </summary>
		private static void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			try
			{
				// The watcher sees every *.config in the folder; only the configured file triggers
				// a reread.
				if(string.Compare(ApplicationProperties.LomConfigFile, e.FullPath, true, Thread.CurrentThread.CurrentCulture)==0)
				{
					// The flag must be set first, or UpdateBase skips the reread.
					YatsSwitchManagerBase.ConfigFileChanged = true;
					YatsTraceSwitchManager.Update();
					YatsLog4NetSwitchManager.Update();
				}
			}
			catch(System.Exception ) {}
		}
	}
}
