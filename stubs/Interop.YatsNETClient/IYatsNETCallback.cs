// Stand-in for the YATS client service: the interface of its COM object, with the members the
// YATS trace library calls.
namespace Interop.YatsNETClient
{
	/// <summary>
	/// The calls that the YATS client service receives from a traced process.
	/// </summary>
	public interface IYatsNETCallback
	{
		void ProcessStarted(string applicationName, string lomConfigFile, int bufferSize, int unicodeBuffer, int maxNumberOfInstances, int processId);

		void OutputYatsTrace(string trace, int processId, int threadId);

		void NotifyYATS(string processName, string applicationName, string moduleName);
	}
}
