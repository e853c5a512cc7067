namespace YATS
{
	using System;
	using System.Diagnostics;
	using log4net;
	using log4net.Config;

	/// <summary>
	/// Plays the host's part: configures log4net and tracing from App.config and sends one
	/// message along each path to the YATS client.
	/// </summary>
	public class Program
	{
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(Program));

		public static void Main()
		{
			XmlConfigurator.Configure();
			YatsTraceSwitch traceSwitch = new YatsTraceSwitch("Example.exe", "The example's own module");

			m_Log.Debug("A debug message");
			m_Log.Info("An info message");
			m_Log.Warn("A warning");
			m_Log.Error("An error");
			m_Log.Fatal("A fatal error");

			RuntimeContext context = new RuntimeContext();
			context.Elements.Add("user", "alice");
			context.Elements.Add("order", 42);
			using (new RuntimeContextScope<RuntimeContext>(context))
			{
				m_Log.Info("A message inside a context");
			}

			Trace.WriteLine("A trace line");
			Trace.WriteLine("A trace line with a category", "Example");
			Console.WriteLine("Switch {0}: {1}", traceSwitch.DisplayName, traceSwitch.Level);
		}
	}
}
