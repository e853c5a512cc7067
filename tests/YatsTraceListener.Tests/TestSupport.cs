namespace YATS
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using log4net.Config;

	/// <summary>
	/// Joins the library as the test project's App.config configures it, and reads what the client
	/// stand-in prints.
	/// </summary>
	public static class TestSupport
	{
		private static bool m_Configured;

		/// <summary>
		/// Configures log4net and the trace listeners from App.config, once.
		/// </summary>
		public static void Configure()
		{
			if (!m_Configured)
			{
				m_Configured = true;
				XmlConfigurator.Configure();
				TraceListenerCollection listeners = Trace.Listeners;
			}
		}

		/// <summary>
		/// Waits up to ten seconds for the condition, such as the watcher's reaction to a change.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
			return condition();
		}

		/// <summary>
		/// Rewrites the switch file with the text that edit makes of it and returns the old text.
		/// </summary>
		public static string EditSwitchFile(Func<string, string> edit)
		{
			lock (ApplicationProperties.LomFileLockObject)
			{
				string text = File.ReadAllText(ApplicationProperties.LomConfigFile);
				File.WriteAllText(ApplicationProperties.LomConfigFile, edit(text));
				return text;
			}
		}

		/// <summary>
		/// Runs the action in an AppDomain of its own, with a folder of its own as current directory
		/// holding the given YATS.INI and configuration file; returns what the action stored as
		/// "result" with AppDomain.SetData.
		/// </summary>
		public static string RunInDomain(string ini, string configuration, CrossAppDomainDelegate action)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "YATS.INI"), ini.Replace("{folder}", folder));
			File.WriteAllText(Path.Combine(folder, "App.config"), configuration);
			string current = Environment.CurrentDirectory;
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = Path.Combine(folder, "App.config");
			AppDomain domain = AppDomain.CreateDomain("Domain" + Guid.NewGuid().ToString("N"), null, setup);
			try
			{
				Environment.CurrentDirectory = folder;
				domain.SetData("folder", folder);
				domain.DoCallBack(action);
				return (string)domain.GetData("result");
			}
			finally
			{
				Environment.CurrentDirectory = current;
				AppDomain.Unload(domain);
				Directory.Delete(folder, true);
			}
		}
	}

	/// <summary>
	/// Collects what is written to standard output, where the client stand-in prints, until it
	/// is disposed.
	/// </summary>
	public class ConsoleCapture : IDisposable
	{
		private TextWriter m_Original = Console.Out;
		private StringWriter m_Writer = new StringWriter();

		public ConsoleCapture()
		{
			Console.SetOut(m_Writer);
		}

		public override string ToString()
		{
			return m_Writer.ToString();
		}

		public void Dispose()
		{
			Console.SetOut(m_Original);
		}
	}
}
