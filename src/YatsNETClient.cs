using System;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Interop.YatsNETClient;

namespace YATS
{
	/// <summary>
	/// The YatsNETClient holds the COM object that receives the trace output.
	/// </summary>
	public class YatsNETClient
	{
		// Called at instantiation of YATS COM - object.
                static YatsNETClient() 
		{
			// Any failure while creating the COM object or announcing the process is swallowed, so
			// the type still initializes and YatsNETClientObj simply stays null; every caller must
			// check for null.
			try
			{
				// The YatsClient COM class is used only when legacy support is on and the process
				// is 32-bit; a 64-bit process always gets CYatsNETClientObjClass.
				if ((YatsNETClientComSupport.SupportsCOM == true) && (IntPtr.Size != 8))
				{
					m_IYatsNETClientObj = (IYatsNETCallback)(object)new Interop.YatsClient.YatsClientClass();
					
				}
				else
				{
					m_IYatsNETClientObj = new Interop.YatsNETClient.CYatsNETClientObjClass();
				}
				
				if (YatsNETClientObj != null)
				{
					// This runs once per AppDomain, when the type is first touched, so
					// ApplicationProperties must already hold the final name, buffer size and
					// instance count by then.
					m_IYatsNETClientObj.ProcessStarted(ApplicationProperties.ApplicationName, ApplicationProperties.LomConfigFile, 
									   ApplicationProperties.BufferSize, ApplicationProperties.UnicodeBuffer,
                                       ApplicationProperties.MaxNumberOfInstances, ApplicationProperties.ProcessId);
				}
			}
			catch (Exception ) {}
		}

		/// <summary>
		/// Use this function to indicate the the Yats process has stopped. This function releases the COM-object and also sets
		/// the COM-pointer to null.
		/// </summary>
		public static void DisposeYatsNETClient()
		{
			try
			{
				try
				{
					// The lock keeps the release loop and the reset to null together when
					// ProcessExit, DomainUnload and a finalizer all call this.
					Monitor.Enter(yatsNetClientMonitorObject);
					if (m_IYatsNETClientObj != null)
					{
						while (System.Runtime.InteropServices.Marshal.ReleaseComObject(m_IYatsNETClientObj) > 0);
					}
				}
				finally
				{
					// Cleared even if the release loop throws, so a second call does nothing.
					m_IYatsNETClientObj = null;
					Monitor.Exit(yatsNetClientMonitorObject);
				}
			}
			catch (System.Exception ) {}
		}

		/// <summary>
		/// Use this for sending information to the YatsNETClient, do so like this: 
		/// YatsNETClientObj.somefunction(params);
		/// </summary>		
		public static IYatsNETCallback YatsNETClientObj
		{
			get
			{
				// Read without the lock, so a caller can get the object just before it is
				// released; callers wrap their COM calls in try/catch.
				return m_IYatsNETClientObj;
			}
		}

		private static IYatsNETCallback m_IYatsNETClientObj;
		private static object yatsNetClientMonitorObject = new object();
	}
}
