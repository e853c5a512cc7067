/*
 * Sends each log4net event to the YATS client as one packed text message, and loads appender
 * settings and the switch file once per process. The static constructor runs under the lock
 * ApplicationProperties uses for its switch-file methods. It reads the root level and the YATS
 * appender element of the application configuration into ApplicationProperties, then settles the
 * switch file and activates the switch manager. Append builds a message from thread, location,
 * level, text and context, and hands it to YatsNETClient.YatsNETClientObj.
 */
namespace YATS 
{
	using System;
	using System.Diagnostics;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Collections;
	using System.Security.Principal;
	using System.Xml;
	using log4net;
	using log4net.Repository;
	using log4net.Repository.Hierarchy;
	using log4net.Appender;
    using log4net.Core;
	using log4net.Config;
    using log4net.Util;
	using log4net.Layout;

	/// <summary>
	///	This module subclasses the basic log4Net AppenderSkeleton class to provide a
	///	customized appender mechanism.
	/// </summary>
	public class YatsLog4NetAppender : AppenderSkeleton 
	{
		static readonly Type ThisDeclaringType = typeof(log4net.Core.LogImpl);

		[DllImport("kernel32.dll")]
		private static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
	
		#region Class Static Constructor
		/// <summary>
		/// Static Constructor
		/// <para>
		/// Reads the default trace level and the appender settings from the
		/// application configuration file and activates the switch manager.
		/// </para>
		/// </summary>
		static YatsLog4NetAppender() 
		{
			lock (ApplicationProperties.LomFileLockObject) 
			{
				// Check the LOM file info
				try
				{	// Read the Default Tracelevel from LOM
					Hierarchy h = (Hierarchy) LogManager.GetRepository();
					// Setting DefaultTraceLevel also rewrites the value in the switch-file
					// template, so a newly created switch file starts at the root logger's
					// configured level, for example INFO.
					ApplicationProperties.DefaultTraceLevel = h.Root.Level.Name.ToUpper();

					// TryToOpenFile waits up to about a minute while another process holds the
					// file; if it stays unreadable, Load below throws and the outer catch skips
					// all appender settings.
					ApplicationProperties.TryToOpenFile(ApplicationProperties.ConfigurationFile);
					XmlDocument xmlDocument= new System.Xml.XmlDocument();
					xmlDocument.Load(ApplicationProperties.ConfigurationFile);

					XmlNodeList logNodeList = xmlDocument.SelectNodes("/configuration/log4net/appender");
					XmlAttributeCollection attributes = null;
					// attributes is left null when no YATS appender is found, and the settings below
					// keep their defaults.
					foreach (XmlNode logNode in logNodeList)
					{
						attributes = logNode.Attributes;
						if(attributes != null)
						{
							XmlNode xmlNode = attributes.GetNamedItem("type");
							if(xmlNode != null)
							{
								// The match is a case-insensitive substring, so a type string with
								// an assembly name or extra options after the class name still
								// matches; the first matching element wins.
								int occurrence = xmlNode.InnerText.ToUpper().IndexOf("YATS.YATSLOG4NETAPPENDER");
								if (occurrence >= 0)
								{
									// Found the desired Yats Client Library type 
									break;
								}
							}
						}
						// Clearing on each miss keeps a non-YATS appender's attributes from being
						// used when the loop ends without a match.
						attributes = null;
					}

					if(attributes != null)
					{
						string strBufferSize = "";
						string strUnicodeBuffer = "";
						string strApplicationName = "";
						int maxInstances = 1;

						try
						{
							XmlNode xmlNode = attributes.GetNamedItem("unicodeBuffer");
							if(xmlNode != null)
							{
								strUnicodeBuffer = xmlNode.InnerText;
							}
						}
						catch(Exception)
						{ 
						}

						try
						{
							XmlNode xmlNode = attributes.GetNamedItem("buffersize");
							if(xmlNode != null)
							{
								strBufferSize = xmlNode.InnerText;
							}
						}
						catch(Exception)
						{ 
						}

            try
            {
              XmlNode xmlNode = attributes.GetNamedItem("applicationName");
              if (xmlNode != null)
              {
                strApplicationName = xmlNode.InnerText;
              }
            }
            catch (Exception)
            {
            }

            try
            {
              XmlNode xmlNode = attributes.GetNamedItem("maxNumberOfInstances");
              if (xmlNode != null)
              {
                maxInstances = Int32.Parse(xmlNode.InnerText);
              }
            }
            catch (Exception)
            {
            }
            // Only values above 1 are applied, so 0, negatives or an unparsable attribute keep the
            // current MaxNumberOfInstances.
            if (maxInstances > 1)
            {
              ApplicationProperties.MaxNumberOfInstances = maxInstances;
            }


						if (strBufferSize.Length > 0) 
						{
							// Read the BufferSize from YATSLOG4NETAPPENDER from log4net.config
							try
							{
								strBufferSize = strBufferSize.ToUpper();
								double newBufferSize;
								// Every branch yields whole megabytes for the BufferSize setter,
								// which multiplies by 1024*1024: "16MB" gives 16, "2048KB" gives
								// 2, and plain bytes "1048576" give 1. IndexOf > 0 needs digits
								// before the unit, so a bare "MB" fails to parse and is ignored.
								if (strBufferSize.IndexOf("MB") > 0)		// Mega Byte
								{
									newBufferSize = Convert.ToDouble(strBufferSize.Substring(0, strBufferSize.IndexOf("MB")));
								}
								else if (strBufferSize.IndexOf("KB") > 0)	// Kilo Byte
								{
									newBufferSize = Convert.ToDouble(strBufferSize.Substring(0, strBufferSize.IndexOf("KB")));
									newBufferSize = newBufferSize / 1024;
								}
								else
								{
									newBufferSize = Convert.ToDouble(strBufferSize);
									newBufferSize = newBufferSize / 1024 / 1024;
								}
								// Convert.ToInt32 rounds halves to even: "1536KB" is 1.5 and
								// becomes 2, while "512KB" is 0.5 and becomes 0, which the setter
								// ignores, keeping the current size.
								ApplicationProperties.BufferSize = Convert.ToInt32(newBufferSize);
							}
							catch(Exception)
							{ 
							}
						}

						if (strUnicodeBuffer.Length > 0) 
						{
							// Read the UnicodeBuffer from YATSLOG4NETAPPENDER from log4net.config
							try
							{
								ApplicationProperties.UnicodeBuffer = Convert.ToInt32(strUnicodeBuffer);
							}
							catch(Exception)
							{ 
							}
						}
						
						if (strApplicationName.Length > 0) 
						{
							ApplicationProperties.ApplicationName = strApplicationName;
						}

						try
						{
							int occurrence = attributes.GetNamedItem("type").InnerText.ToUpper().IndexOf("SUPPORTLEGACYCOMPONENTS=TRUE");
							if (occurrence >= 0)
							{
								YatsNETClientComSupport.SupportsCOM = true;
							}
						}
						catch(Exception)
						{ 
						}
					}
				}
				catch(Exception)
				{
				}

				// Both calls sit outside the try, so they run even when the configuration could
				// not be read; they come after the applicationName setting because CheckLomFile
				// builds the switch-file path from ApplicationName.
				ApplicationProperties.CheckLomFile();
				YatsLog4NetSwitchManager.ActivateSwitchManager();
			}
		}
    
		~YatsLog4NetAppender() {}

		#endregion

		#region Protected Methods
		/// <summary>
		/// Implement the Append() virutal method to write the log entry
		/// </summary>
		/// <param name="loggingEvent"></param>
		protected override void Append(LoggingEvent loggingEvent) 
		{
			int thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
			
			// check if a tool has stored the predefined threadname
			int threadFromToolVersion;
			if(loggingEvent != null && loggingEvent.ThreadName != null && 
				Int32.TryParse(loggingEvent.ThreadName, out threadFromToolVersion) )
			{
				// yes it is a tool version
				thread = threadFromToolVersion;
			}
			
			string sFile = "?";
			string sMethod = "?";
			string sAssembly = "?";
			if(loggingEvent != null && loggingEvent.LocationInformation != null && 
				loggingEvent.LocationInformation.AssemblyName != null)
			{
				sAssembly = loggingEvent.LocationInformation.AssemblyName;
			}
			if(loggingEvent != null && loggingEvent.LocationInformation != null && 
				loggingEvent.LocationInformation.FileName != null)
			{
				int occurrence = loggingEvent.LocationInformation.FileName.LastIndexOf("\\");
				if (occurrence >= 0)
				{
					sFile = loggingEvent.LocationInformation.FileName.Substring(occurrence+1) 
						+ ":" + loggingEvent.LocationInformation.LineNumber;
				}
				else
				{
					sFile = loggingEvent.LocationInformation.FileName 
						+ ":" + loggingEvent.LocationInformation.LineNumber;
				}
			}

			try
			{
				if(loggingEvent != null && loggingEvent.LocationInformation != null && 
					loggingEvent.LocationInformation.ClassName != null)
				{
					// sMethod becomes the short class name after the last dot, and the method name
					// is appended below: class "YATS.Robot" with method "Run" gives "Robot.Run";
					// with no class the method name stands alone.
					int occurrence = loggingEvent.LocationInformation.ClassName.LastIndexOf(".");
					if (occurrence >= 0)
					{
						sMethod = loggingEvent.LocationInformation.ClassName.Substring(occurrence+1);
					}
					else
					{
						sMethod = loggingEvent.LocationInformation.ClassName;
					}
				}

				if(loggingEvent != null && loggingEvent.LocationInformation != null && 
					loggingEvent.LocationInformation.MethodName != null)
				{
					if(String.IsNullOrEmpty(sMethod) || sMethod.Equals("?"))
					{
						sMethod = loggingEvent.LocationInformation.MethodName;
					}
					else
					{
						sMethod = sMethod + "." + loggingEvent.LocationInformation.MethodName;
					}
				}
			}
			catch(Exception)
			{ 
			}
				
			StringBuilder LogMessage = new StringBuilder(2048);
			// The header is four chars: the constant 4, then the start offset of each next field,
			// counted from the first header char. For assembly "A.dll" (5), file "R.cs:42" (7) and
			// method "R.Run" (5) the markers are 4, 9, 16, 21, so the level prefix starts at 21.
			char marker = (char)4;  // PacketFormat
			LogMessage.Append(marker);
			marker += (char)sAssembly.Length;
			LogMessage.Append(marker);
			marker += (char)sFile.Length;
			LogMessage.Append(marker);
			marker += (char)sMethod.Length;
			LogMessage.Append(marker);
			LogMessage.Append(sAssembly);
			LogMessage.Append(sFile);
			LogMessage.Append(sMethod);

			if(loggingEvent.Level.Equals(Level.Debug)) LogMessage.Append("DBG: ");
			else if(loggingEvent.Level.Equals(Level.Info)) LogMessage.Append("INF: ");
			else if(loggingEvent.Level.Equals(Level.Error)) LogMessage.Append("ERR: ");
			else if(loggingEvent.Level.Equals(Level.Warn)) LogMessage.Append("WRN: ");
			else if(loggingEvent.Level.Equals(Level.Fatal)) LogMessage.Append("FTL: ");
			else 
			{
				LogMessage.Append(loggingEvent.Level.DisplayName);
				LogMessage.Append(": ");
			}

			string trace = RenderLoggingEvent(loggingEvent);

			LogMessage.Append(trace);
      // Context values, when present, follow the text as " (v1, v2) "; only values are written,
      // not keys, and an empty or missing context adds nothing.
      if (RuntimeContextScope<RuntimeContext>.Current != null && RuntimeContextScope<RuntimeContext>.Current.Elements != null && RuntimeContextScope<RuntimeContext>.Current.Elements.Count > 0 )
			{
				LogMessage.Append(" (");

        bool first = true;
        foreach (DictionaryEntry entry in RuntimeContextScope<RuntimeContext>.Current.Elements)
				{
					if (first == false)
					{
						LogMessage.Append(", ");
					}
					LogMessage.Append(entry.Value);
					first = false;
				}
      
				LogMessage.Append(") ");
			}


			// Without a client object the message is dropped; a failed send is swallowed so it
			// does not throw back into the caller.
			if (YatsNETClient.YatsNETClientObj != null)
			{	// "Send 1 Message Packet"
				try
				{
					YatsNETClient.YatsNETClientObj.OutputYatsTrace(LogMessage.ToString(), ApplicationProperties.ProcessId, thread);
				}
				catch(Exception)
				{ 
				}
			}

			// Debugger output uses the plain rendered text and location, not the packet; with the
			// defaults, TurnAllOff true and ShowDebugLog false, nothing is written.
			if (!TurnAllOff && ShowDebugLog && Debugger.IsLogging())
			{
				Debugger.Log(0, null, trace);
				Debugger.Log(0, null, " " + sMethod + " (" + sFile + " )");
				Debugger.Log(0, null, "\r\n");
			}
		}
		#endregion

		#region Property Set/Get
		/// <summary>
		/// Both flags are static while their properties are instance members, so a value set
		/// through any appender instance applies to every instance in the process.
		/// </summary>
		private static bool m_ShowDebugLog = false;
		private static bool m_TurnAllOff = true;

		/// <summary>
		///		TurnAllOff (bool, Read/Write) -- Indicates whether the output
		///		to an attached debugger is suppressed.  DEFAULT is true.
		/// </summary>
		public bool TurnAllOff
		{
			get 
			{
				return m_TurnAllOff;
			}
			set 
			{
				m_TurnAllOff = value;
			}
		}

		/// <summary>
		///		ShowDebugLog (bool, Read/Write) -- Indicates whether the log
		///		appender should show/not show messages in an attached debugger.  DEFAULT is false.
		///		Setting this to true also sets TurnAllOff to false.
		/// </summary>
		public bool ShowDebugLog
		{
			get 
			{
				return m_ShowDebugLog;
			}
			set 
			{
				m_ShowDebugLog = value;
				if (ShowDebugLog)
				{
					TurnAllOff = false;
				}
			}
		}
		#endregion
	}
}
