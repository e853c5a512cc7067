using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;

namespace YATS
{
	/// <summary>
	/// This is the manager of all switches used in YATS.
	/// All class instances of the type YatsTraceSwitch are added to this classes
	/// list of switches as they are created. By calling YatsWatcher, all switches 
	/// update themselfs with new information from this class. The Watcher is only called
	/// when the watched file is changed on the computers harddrive.
	/// </summary>
	public class YatsTraceSwitchManager : YatsSwitchManagerBase
	{
		/// <summary>
		/// The goal of this class is to monitor the trace switches
		/// </summary>
		private static ArrayList AllTraceSwitches = new ArrayList();

		private static bool initialized = false;

		/// <summary>
		/// Makes effort to turn on-off this trace-listener-switch that uses the configuration file 
		/// for storing information, the settings of the other switches besides the trace 
		/// switch. An example of such settings are: the different processes that make 
		/// up a complete functionality. If one switch from such a group of switches are 
		/// turned off, the same switch from the other processes should also be turned off. 
		/// This functionality is taken care of by this trace-listener.
		/// </summary>
		public static void ActivateYatsTraceSwitchManager()
		{
			// Not locked, so two threads can both start an Update.
			if(!yatsTraceSwitchManagerIsActive)
			{
				yatsTraceSwitchManagerIsActive = true;
				Update();
			}
		}

		/// <summary>
		/// Only used in internal YATS
		/// </summary>
		/// <param name="obj">Any object that is configurable</param>
		public static void AddSwitch(IConfigurationUpdate obj)
		{
			// Locked like Update's loop, so a switch created while the watcher refreshes waits.
			lock(AllTraceSwitches)
			{
				AllTraceSwitches.Add( obj );
			}
		}

		/// <summary>
		/// Only used in internal YATS
		/// </summary>
		/// <param name="obj">Any object that is configurable</param>
		public static void RemoveSwitch(IConfigurationUpdate obj)
		{
			lock(AllTraceSwitches)
			{
				AllTraceSwitches.Remove( obj );
			}
		}

		/// <summary>
		/// Wrapper function to read information from the configuration file.
		/// </summary>
		public static void Update()
		{
			if(yatsTraceSwitchManagerIsActive)
			{
				try
				{
					UpdateBase();
					// Set even when UpdateBase read nothing, so switches then use the defaults in
					// GetTraceLevel.
					initialized = true;

					lock(AllTraceSwitches)
					{
						foreach ( IConfigurationUpdate traceSwitch in AllTraceSwitches )
						{
							// All trace switches are refreshed
							traceSwitch.Update();
						}
					}
				}
				catch (System.Exception ) {}
			}
		}


		/// <summary>
		/// This function returns the trace-level from a switch. If the switch does not
		/// exist in the configuration file, the default value is returned instead.
		/// </summary>
		/// <param name="TraceSwitch">The name of the switch.</param>
		/// <returns>The value of the trace, ERROR = 1, INFO = 3, VERBOSE = 4, OFF = 0</returns>
		public static int GetTraceLevel(String TraceSwitch)
		{
			int returnValue = (int)TraceLevel.Verbose;
			// The value is stored upper case by UpdateBase; no entry falls back to
			// _DefaultTraceLevel_ and then to Verbose.
			string val = switchSettings[TraceSwitch];
			if (val == null)
			{
				val = switchSettings["_DefaultTraceLevel_"];
				if (val == null) return returnValue;
			}

			switch(val)
			{
				case "DEBUG":
					returnValue = (int)TraceLevel.Verbose;
					break;
				case "INFO":
					returnValue = (int)TraceLevel.Info;
					break;
				case "ERROR":
					returnValue = (int)TraceLevel.Error;
					break;
				case "OFF":
					returnValue = (int)TraceLevel.Off;
					break;
				default:
					returnValue = (int)TraceLevel.Verbose;
					break;
			}
			return returnValue;
		}

		/// <summary>
		/// Implements C-function: GetPrivateProfileString()
		/// </summary>
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString( string section, string key, string def, StringBuilder retVal, int size, string filePath);

		/// <summary>
		/// True once the switch settings have been read from the configuration file.
		/// </summary>
		public static bool Initialized
		{
			get
			{
				return initialized;
			}
		}

		private static bool yatsTraceSwitchManagerIsActive = false;
	}
}
