/*
 * Contract for objects that apply a configuration change through one parameterless Update call.
 */
namespace YATS
{
	public interface IConfigurationUpdate
	{
		void Update();
	}
}
