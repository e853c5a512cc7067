// Stand-in for the YATS client service: the legacy 32-bit client object, which receives the same
// calls as the current one.
namespace Interop.YatsClient
{
	/// <summary>
	/// The legacy YATS client object.
	/// </summary>
	public class YatsClientClass : Interop.YatsNETClient.CYatsNETClientObjClass
	{
	}
}
