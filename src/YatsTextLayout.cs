using System;
using System.IO;
using log4net;
using log4net.Core;

namespace YATS
{
	/// <summary>
	/// Creating this layout also starts the log4net switch manager.
	/// </summary>
	public class YatsTextLayout : log4net.Layout.PatternLayout
	{
		public YatsTextLayout()
		{
			// Yatslog4netSwitchmanager handles the config file
			YatsLog4NetSwitchManager.ActivateSwitchManager();
		}

		/// <summary>
		/// This function writes the output to the trace file.
		/// It gets the line number and the file, the name of the method and the class.
		/// The Thread id and the computer name is also written to the trace file.
		/// </summary>
		/// <param name="writer">A writer object, this is where the text output is written to.</param>
		/// <param name="loggingEvent">An object with different data members that contains information
		/// about which file the trace was made in, line number, time, date etc.
		/// </param>
		public override void Format(TextWriter writer, LoggingEvent loggingEvent)
		{
			if (loggingEvent == null)
			{
				throw new ArgumentNullException("loggingEvent");
			}
			ulong eventNumber;
			DateTime dateTime;
			long timestamp;
			long performanceCounter;
			// The counter and timestamp are taken together so event numbers rise with time; the lock
			// is static like m_Counter, so all text layouts share it.
			lock(m_CounterLock)
			{
				eventNumber = m_Counter++;
				timestamp = YatsFileTimer.GetTime(out performanceCounter);
				dateTime = System.DateTime.FromFileTime(timestamp);
			}

			int threadNumber = System.Threading.Thread.CurrentThread.ManagedThreadId;

			string assemblyName = "?";
			string fileName = "?";
			string functionName = "?";
			try{assemblyName = loggingEvent.LocationInformation.AssemblyName;}
			catch(System.Exception){}
			int index;
			try
			{
				if (loggingEvent.LocationInformation.FileName != null)
				{
					index = loggingEvent.LocationInformation.FileName.LastIndexOf("\\");
					if(index >= 0)
					{
						// Only the file's name and line number are kept, e.g. "C:\src\A.cs" at
						// line 12 becomes "A.cs:12".
						fileName = loggingEvent.LocationInformation.FileName.Substring(index + 1) + ":" + loggingEvent.LocationInformation.LineNumber;
					}
					else
					{
						fileName = loggingEvent.LocationInformation.FileName + ":" + loggingEvent.LocationInformation.LineNumber;
					}
				}
			}
			catch(System.Exception){}
			try
			{
				if (loggingEvent.LocationInformation.ClassName != null)
				{
					index = loggingEvent.LocationInformation.ClassName.LastIndexOf(".");
					if(index >= 0)
					{
						// Namespace is dropped: "YATS.Foo" with method Bar becomes "Foo.Bar".
						functionName = loggingEvent.LocationInformation.ClassName.Substring(index + 1) + "." + loggingEvent.LocationInformation.MethodName;
					}
					else
					{
						functionName =loggingEvent.LocationInformation.ClassName + "." + loggingEvent.LocationInformation.MethodName;
					}
				}
			}
			catch(System.Exception){}

			string traceLevel;

			// Call our own function to display only DGB:, ERR: or INF:
			if(loggingEvent.Level.Equals(Level.Debug))
			{
				traceLevel = "DBG: ";
			}
			else if(loggingEvent.Level.Equals(Level.Info))
			{
				traceLevel = "INF: ";
			}
			else if(loggingEvent.Level.Equals(Level.Error))
			{
				traceLevel = "ERR: ";
			}
			else if(loggingEvent.Level.Equals(Level.Warn))
			{
				traceLevel = "WRN: ";
			}
			else if(loggingEvent.Level.Equals(Level.Fatal))
			{
				traceLevel = "FTL: ";
			}
			else
			{
				traceLevel = loggingEvent.Level.DisplayName + ": ";
			}

			// we do not cover reference to objects as we are not using it.
			writer.Write(eventNumber.ToString());
			writer.Write("\t" );
			writer.Write(ApplicationProperties.ProcessId.ToString());
			writer.Write("\t" );
			writer.Write(threadNumber.ToString());
			writer.Write("\t" );
			writer.Write(ApplicationProperties.ApplicationName);
			writer.Write("\t" );
			writer.Write(assemblyName);
			writer.Write("\t" );
			writer.Write(fileName);
			writer.Write("\t" );
			writer.Write(functionName);
			writer.Write("\t" );
			writer.Write("{0}.{1}.{2}", dateTime.Year.ToString("0000"), dateTime.Month.ToString("00"), dateTime.Day.ToString("00"));
			writer.Write("\t" );
            // timestamp is a FILETIME in 100 ns ticks, so the last 7 digits are the fraction of a
            // second, e.g. 134...1234567 prints as ".1234567".
            writer.Write("{0}:{1}:{2}.{3:0000000}", dateTime.Hour.ToString("00"), dateTime.Minute.ToString("00"), dateTime.Second.ToString("00"), timestamp % 10000000);
			writer.Write("\t" );
			writer.Write(performanceCounter.ToString());
			writer.Write("\t" );
			writer.Write(traceLevel);

			// just call base for normal format
			base.Format(writer, loggingEvent);

			// finish with a new line (this is written to the buffer)
			writer.WriteLine();
		}
		static private ulong m_Counter = 1;
		static private object m_CounterLock = new object();

	}
}
