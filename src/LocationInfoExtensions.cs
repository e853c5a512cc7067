namespace YATS
{
	using System;
	using System.Reflection;

	/// <summary>
	/// Adds to log4net's LocationInfo the assembly file name that YATS.LocationInfo gives as Assembly.
	/// </summary>
	public static class LocationInfoExtensions
	{
		extension(log4net.Core.LocationInfo location)
		{
			/// <summary>
			/// The file name of the assembly that declares the location's class, taken from its
			/// code base after the last slash; "?" when no loaded assembly declares it.
			/// </summary>
			public string AssemblyName
			{
				get
				{
					foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
					{
						try
						{
							if (location.ClassName != null && assembly.GetType(location.ClassName) != null)
							{
								return assembly.CodeBase.Substring(assembly.CodeBase.LastIndexOf("/") + 1);
							}
						}
						catch (Exception) {}
					}
					return "?";
				}
			}
		}
	}
}
