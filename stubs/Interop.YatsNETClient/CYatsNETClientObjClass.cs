// Stand-in for the YATS client service: instead of the service's trace buffer, every call is
// written as one line to standard output.
namespace Interop.YatsNETClient
{
	using System;

	/// <summary>
	/// The YATS client object of a 64-bit or non-legacy process.
	/// </summary>
	public class CYatsNETClientObjClass : IYatsNETCallback
	{
		public void ProcessStarted(string applicationName, string lomConfigFile, int bufferSize, int unicodeBuffer, int maxNumberOfInstances, int processId)
		{
			Console.WriteLine("YATS ProcessStarted: application={0} lom={1} bufferSize={2} unicodeBuffer={3} maxNumberOfInstances={4} pid={5}",
				applicationName, lomConfigFile, bufferSize, unicodeBuffer, maxNumberOfInstances, processId);
		}

		/// <summary>
		/// Decodes the packet: its first four characters are the offsets of the assembly, the
		/// file, the method and the message.
		/// </summary>
		public void OutputYatsTrace(string trace, int processId, int threadId)
		{
			int file = trace[1];
			int method = trace[2];
			int message = trace[3];
			Console.WriteLine("YATS Trace: pid={0} thread={1} assembly={2} file={3} method={4} message={5}",
				processId, threadId, trace.Substring(4, file - 4), trace.Substring(file, method - file),
				trace.Substring(method, message - method), trace.Substring(message));
		}

		public void NotifyYATS(string processName, string applicationName, string moduleName)
		{
			Console.WriteLine("YATS Module: process={0} application={1} module={2}", processName, applicationName, moduleName);
		}
	}
}
