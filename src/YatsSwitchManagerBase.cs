using System;
using System.Diagnostics;
using System.Xml;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Specialized;
using System.Collections;
using log4net.Core;

namespace YATS
{
	/// <summary>
	/// The base class for the TraceSwitchManager and Log4NetSwitchManager.
	/// Handles the config file. Turns on-off the tracing because of the switch settings in the configuration file.
	/// </summary>
	public class YatsSwitchManagerBase
	{
		/// <summary>
		/// Domain events are registered first so that assemblies loaded while the existing ones are
		/// enumerated are still reported.
		/// </summary>
		static YatsSwitchManagerBase()
		{
			try
			{
				RegisterAppDomainEvents();
			}
			catch(System.Security.SecurityException) {
				// Only the event registration is lost here; the watcher and the assembly scan
				// below still run.
				Debugger.Log(0, "",
					"LoggerMAnager: " +
					"Security Exception " +
					"(ControlAppDomain LinkDemand) " +
					"while trying to register Shutdown " +
					"handler with the AppDomain. " +
					"LoggerManager.Shutdown() will not " +
					"be called automatically when the " +
					"AppDomain exits. It must be called " +
					"programmatically.");
			}
			try
			{
				// The watcher must be running before the first read so later edits to the config
				// file are not missed.
				YatsTraceSwitchWatcher.Initialize();
				GetLoadedAssemblies(AppDomain.CurrentDomain);
			}
			catch(System.Exception ) {}
		}
		
		/// <summary>
		/// This function sets the default trace level to Debug, Info, Error or Off.
		/// </summary>
		public static Level DefaultTraceLevel
		{
			get{return defaultTraceLevel;}
			set{
				defaultTraceLevel = value;
			}
		}

		
		/// <summary>
		/// We start with ConfigFileChanged = true, which means that we always will check the config file at startup.
		/// We also try to avoid re-reading the config file. This saves some CPU when we are called from the LogWrapper.
		/// </summary>
		public static bool ConfigFileChanged
		{
			get{return configFileChanged;}
			set{configFileChanged = value;}
		}


		/// <summary>
		/// Conversion function from string to Level, 
		/// log4net uses Level to set the loggin level.
		/// </summary>
		/// <param name="traceLevel">A string, should be: "DEBUG", "INFO", "ERROR" or "OFF".</param>
		/// <returns>A Level type.</returns>
		public static Level ConvertTraceLevel(string traceLevel)
		{
			switch(traceLevel)
			{
				case "DEBUG":
					return Level.Debug;
				case "INFO":
					return Level.Info;
				case "ERROR":
					return Level.Error;
				case "OFF":
					return Level.Off;
				default:
					return Level.Debug;
			}
		}


		/// <summary>
		/// Rereads the config only when ConfigFileChanged is set; the flag is cleared before
		/// loading, so a load that fails is not retried until the watcher sets it again.
		/// </summary>
		public static void UpdateBase()
		{
			lock(ApplicationProperties.LomFileLockObject)
			{
				try
				{
					if(configFileChanged)
					{
						ApplicationProperties.TryToOpenFile(ApplicationProperties.ConfigurationFile);
						configFileChanged = false;
						//load xml file
						XmlDocument xd = new XmlDocument();
						xd.Load(ApplicationProperties.LomConfigFile);

						// find default trace level
						XmlNode defaultLevelNode;
						defaultLevelNode = xd.SelectSingleNode("/configuration/system.diagnostics/switches/add[@name='_DefaultTraceLevel_']");
						// Without a _DefaultTraceLevel_ node the default level stays and the switches
						// below are still read.
						XmlAttributeCollection coll = defaultLevelNode != null ? defaultLevelNode.Attributes : null;
						XmlNode value = coll != null ? coll.GetNamedItem("value") : null;
						if(value!=null)
						{
							// An unknown value counts as DEBUG.
							switch(value.InnerText.ToUpper())
							{
								case "DEBUG":
									DefaultTraceLevel = Level.Debug;
									ApplicationProperties.DefaultTraceLevel = "DEBUG";
									break;
								case "INFO":
									DefaultTraceLevel = Level.Info;
									ApplicationProperties.DefaultTraceLevel = "INFO";
									break;
								case "ERROR":
									DefaultTraceLevel = Level.Error;
									ApplicationProperties.DefaultTraceLevel = "ERROR";
									break;
								case "OFF":
									ApplicationProperties.DefaultTraceLevel = "OFF";
									DefaultTraceLevel = Level.Off;
									break;
								default:
									DefaultTraceLevel = Level.Debug;
									ApplicationProperties.DefaultTraceLevel = "DEBUG";
									break;
							}
						}

						//array with add nodes for all switches
						XmlNodeList switchNodes;
						switchNodes = xd.SelectNodes("/configuration/system.diagnostics/switches/add");

						//read all switch settings and add them to the Hashtable switchSettings
						foreach(XmlNode switchNode in switchNodes)
						{
							XmlAttributeCollection innerColl = switchNode.Attributes;
							//use the xml file settings only if the settings are turned on
							if(innerColl.GetNamedItem("on").InnerText.ToUpper() == "TRUE")
							{
								// Entries are overwritten, never removed, so a switch deleted from
								// the file keeps its last value.
								switchSettings[innerColl.GetNamedItem("name").InnerText] = innerColl.GetNamedItem("value").InnerText.ToUpper();
							}
							else
							{
								switchSettings[innerColl.GetNamedItem("name").InnerText] = "OFF";
							}
						}
					}
				}
				catch (System.Exception) {}
			}
		}

		private static void RegisterAppDomainEvents()
		{
			// First, register an assembly load notification once all the already loaded
			// assemblies are enumerated.
			AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(MyAssemblyLoadEventHandler);
			// Next, register for Process Exit, so we can cleanup.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
			// Register for Domain Unlod, so we can cleanup.
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
			
		}

		/// <summary>
		/// Static state means this only runs if an instance was ever created and collected.
		/// </summary>
		~YatsSwitchManagerBase()
		{
			YatsNETClient.DisposeYatsNETClient();
		}

		private static void GetLoadedAssemblies(AppDomain domain) 
		{
			Assembly[] assemblies = domain.GetAssemblies();
			foreach(Assembly assembly in assemblies) 
			{
				HandleLoadedAssembly(assembly);
			}
		}

		public static void MyAssemblyLoadEventHandler(object sender, AssemblyLoadEventArgs args) 
		{
			// Handled on the thread pool, so reports of modules loaded later can arrive out of
			// order.
			ThreadPool.QueueUserWorkItem(new WaitCallback(HandleLoadedAssembly), args.LoadedAssembly);
		}

		private static void HandleLoadedAssembly(object state) 
		{
			// Serializes reports from the startup scan and the thread pool.
			lock(_synchObject)
			{
				Assembly assembly = (Assembly) state;
				try
				{
					if (!IgnoreAssembly(assembly)) 
					{
						string name;
						try
						{
							name = assembly.ManifestModule.Name;
						}
						catch(Exception )
						{
							name = assembly.GetName().Name;
							// A host with no entry assembly gives every module ".dll".
							Assembly entryAssembly = Assembly.GetEntryAssembly();
							if(entryAssembly != null && name.Equals(entryAssembly.GetName().Name))
							{
								name = name + ".exe";
							}
							else
							{
								name = name + ".dll";
							}
						}
						// Only these exact spellings of the extension are lowercased; "a.dLL"
						// passes unchanged.
						StringBuilder sb = new StringBuilder(name);
						sb.Replace(".DLL", ".dll");
						sb.Replace(".Dll", ".dll");
						sb.Replace(".EXE", ".exe");
						sb.Replace(".Exe", ".exe");
                        Debugger.Log(0,null,"ASSEMBLY LOADED: " + sb + Environment.NewLine);
                        YATS.ApplicationProperties.PutModuleToLom(sb.ToString());
                        // Notify the COM object that a new module has been loaded
						if(YatsNETClient.YatsNETClientObj != null)
						{
							YatsNETClient.YatsNETClientObj.NotifyYATS(ApplicationProperties.ProcessName, ApplicationProperties.ApplicationName, sb.ToString());
						}
					}
				}catch(Exception ) {}
			}
		}

		private static bool IgnoreAssembly(Assembly assembly) 
		{
			try
			{
				try
				{
					// Dynamic and reflection-only assemblies have no file to report.
					if (assembly.ReflectionOnly || assembly.ManifestModule.Name.Equals("<In Memory Module>") ||
						assembly.ManifestModule.Name.Equals("<Unknown>") ||
						"System.Reflection.Emit.InternalAssemblyBuilder".Equals(assembly.GetType().FullName)) 
					{
						return true;
					}
					// IndexOf > 0 ignores a match at position 0, which a CodeBase that starts with
					// a URI scheme never has.
					if(assembly.CodeBase.IndexOf("microsoft.net/framework", StringComparison.InvariantCultureIgnoreCase)>0 ||
						assembly.CodeBase.IndexOf("log4net.dll", StringComparison.InvariantCultureIgnoreCase)>0||
						assembly.CodeBase.IndexOf("interop.", StringComparison.InvariantCultureIgnoreCase)>0||
						assembly.CodeBase.IndexOf("yatstracelistener.dll", StringComparison.InvariantCultureIgnoreCase)>0)
							{return true;}
				}
				catch(Exception ) {}

				// A module name is matched from its first character on, so "log4net.dll" itself is
				// ignored.
				if(assembly.ManifestModule.Name.IndexOf("log4net.dll", StringComparison.InvariantCultureIgnoreCase)>=0 ||
					assembly.ManifestModule.Name.IndexOf("interop.", StringComparison.InvariantCultureIgnoreCase)>=0||
					assembly.ManifestModule.Name.IndexOf("yatstracelistener.dll", StringComparison.InvariantCultureIgnoreCase)>=0)
				{return true;}

				// Only the first company attribute is checked.
				foreach (Attribute attr in Attribute.GetCustomAttributes(assembly)) 
				{
					if (attr.GetType() == typeof(AssemblyCompanyAttribute)) 
					{
						if(((AssemblyCompanyAttribute) attr).Company.IndexOf("Microsoft", StringComparison.InvariantCultureIgnoreCase)>=0)
						{
							return true;
						}
						break;
					}
				}
			}
			catch(Exception ) {}
			return false;
		}

		private static void OnDomainUnload(object sender, EventArgs e)
		{
			YatsNETClient.DisposeYatsNETClient();
		}

		private static void OnProcessExit(object sender, EventArgs e)
		{
			YatsNETClient.DisposeYatsNETClient();
		}

		protected static bool yatsSwitchManagerIsActive;
		protected static NameValueCollection switchSettings = new NameValueCollection();
		private static Level defaultTraceLevel;
		private static bool configFileChanged = true;
		private static object _synchObject = new object();
	}
}
