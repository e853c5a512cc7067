using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.Reflection;

namespace YATS
{
	/// <summary>
	/// This is the Trace-listener that uses the configuration file for storing information,
	/// the settings of the other switches besides the trace switch.
	/// An example of such settings are: the different processes that make up a complete functionality.
	/// If one switch from such a group of switches are turned off, the same switch from the other processes
	/// should also be turned off. This functionality is taken care of by this trace-listener.
	/// </summary>
	public class YatsTraceListener : TraceListener
	{
		/// <summary>
		/// Passed to LocationInfo so the frames of this listener are skipped when finding the
		/// caller.
		/// </summary>
		readonly Type ThisDeclaringType = typeof(YatsTraceListener);

		private bool m_ShowDebugLog;

		/// <summary>
		/// Set this in order to show the debug log. Turning this switch on
		/// also turns TurnAllOff off.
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


		/// <summary>
		/// Default constructor
		/// This constructor is called when the application starts without the parameters describing
		/// the buffer size and applicationname etc.
		/// </summary>
		public YatsTraceListener() :
			base()
		{
			Init();
		}


		/// <summary>
		/// Constructor with parameter applicationName. This constructor is called with just the application name.
		/// As this is normally not enough to configure the trace-buffer, the other configurations can
		/// be found in the configuration file.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		public YatsTraceListener(string applicationName) :
			base()
		{
			// Setting ApplicationProperties before Init lets the config file values override these
			// only where the file sets them.
			ApplicationProperties.ApplicationName = applicationName;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName and defaultTraceLevel.
		/// This constructor is called with just the application name and the default trace level.
		/// The other settings can be found in the configuration file.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="defaultTraceLevel">A string with Debug, Info, Error or Off.
		/// This settings overrides the setting for DefaultTraceLevel in the configuration file.</param>
		public YatsTraceListener(string applicationName, string defaultTraceLevel) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.DefaultTraceLevel = defaultTraceLevel;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName and bufferSize.
		/// As above.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="bufferSize">How big buffer to use, in megabyte.</param>
		public YatsTraceListener(string applicationName, int bufferSize) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.BufferSize = bufferSize;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName and supportLegacyComponents.
		/// As above
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="supportLegacyComponents">Should the YatsClient COM support be included?</param>
		public YatsTraceListener(string applicationName, bool supportLegacyComponents) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			YatsNETClientComSupport.SupportsCOM = supportLegacyComponents;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName, bufferSize and supportLegacyComponents.
		/// As above.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="bufferSize">How big buffer to use, in megabyte.</param>
		/// <param name="supportLegacyComponents">Should the YatsClient COM support be included?</param>
		public YatsTraceListener(string applicationName, int bufferSize, bool supportLegacyComponents) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.BufferSize = bufferSize;
			YatsNETClientComSupport.SupportsCOM = supportLegacyComponents;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName, defaultTraceLevel and bufferSize.
		/// As above
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="defaultTraceLevel">A string with Debug, Info, Error or Off.
		/// This settings overrides the setting for DefaultTraceLevel in the configuration file.</param>
		/// <param name="bufferSize">How big buffer to use, in megabyte.</param>
		public YatsTraceListener(string applicationName, string defaultTraceLevel, int bufferSize) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.DefaultTraceLevel = defaultTraceLevel;
			ApplicationProperties.BufferSize = bufferSize;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName, defaultTraceLevel, bufferSize and supportLegacyComponents.
		/// As above.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="defaultTraceLevel">A string with Debug, Info, Error or Off.
		/// This settings overrides the setting for DefaultTraceLevel in the configuration file.</param>
		/// <param name="bufferSize">How big buffer to use, in megabyte.</param>
		/// <param name="supportLegacyComponents">Should the YatsClient COM support be included?</param>
		public YatsTraceListener(string applicationName, string defaultTraceLevel, int bufferSize, bool supportLegacyComponents) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.DefaultTraceLevel = defaultTraceLevel;
			ApplicationProperties.BufferSize = bufferSize;
			YatsNETClientComSupport.SupportsCOM = supportLegacyComponents;
			Init();
		}

		/// <summary>
		/// Constructor with parameters applicationName, defaultTraceLevel, bufferSize, unicodeBuffer and supportLegacyComponents.
		/// As above.
		/// </summary>
		/// <param name="applicationName">A string that describes this application best.</param>
		/// <param name="defaultTraceLevel">A string with Debug, Info, Error or Off.
		/// This settings overrides the setting for DefaultTraceLevel in the configuration file.</param>
		/// <param name="bufferSize">How big buffer to use, in megabyte.</param>
		/// <param name="unicodeBuffer">How the trace-buffer should be saved in the shared memory.
		/// true = Unicode, false = Ansi</param>
		/// <param name="supportLegacyComponents">Should the YatsClient COM support be included?</param>
		public YatsTraceListener(string applicationName, string defaultTraceLevel, int bufferSize, bool unicodeBuffer, bool supportLegacyComponents) :
			base()
		{
			ApplicationProperties.ApplicationName = applicationName;
			ApplicationProperties.DefaultTraceLevel = defaultTraceLevel;
			ApplicationProperties.BufferSize = bufferSize;
			if(unicodeBuffer == true)
				ApplicationProperties.UnicodeBuffer = 1;
			else
				ApplicationProperties.UnicodeBuffer = 0;
			YatsNETClientComSupport.SupportsCOM = supportLegacyComponents;
			Init();
		}

		/// <summary>
		/// The decodtructor, empty at the moment.
		/// </summary>
		~YatsTraceListener()
		{}

		/// <summary>
		/// A fatal error has occured. Just nice to be able to notice this in the trace.
		/// </summary>
		/// <param name="Message">The message.</param>
		public override void Fail( String Message )
		{
			// Checked here and again in Fail(string, string).
			if ( TurnAllOff ) return;

			this.Fail( Message, null );
		}

		/// <summary>
		/// Turn all tracing off
		/// </summary>
		public bool TurnAllOff
		{
			get{return m_TurnAllOff;}
			set{m_TurnAllOff = value;}
		}
		private bool m_TurnAllOff = false;

		/// <summary>
		/// Call this function when ever something interesting happens that should be noted.
		/// </summary>
		/// <param name="Message">The message.</param>
		/// <param name="Category">A category that should be defined in the YatsTraceVariables.</param>
		public override void Write( String Message, String Category )
		{
			StringBuilder sb = new StringBuilder( Category );
			sb.Append( ": " );
			sb.Append( Message );
			DoTheOutput( sb.ToString(), false );
		}

		/// <summary>
		/// Call this function when ever something interesting happens that should be noted.
		/// </summary>
		/// <param name="Message">The message.</param>
		public override void Write( String Message )
		{
			DoTheOutput( Message, false );
		}

		/// <summary>
		/// Use this function to write the type of the object passed.
		/// </summary>
		/// <param name="Obj">Any kind of object</param>
		public override void Write( object Obj )
		{
			// Throws NullReferenceException on a null Obj; only the type name is written, never
			// the value.
			DoTheOutput( Obj.GetType().ToString(), false );
		}

		/// <summary>
		/// Call this function when ever something interesting happens that should be noted.
		/// Same as Write, but after the log output a new row will be used for the next message.
		/// </summary>
		/// <param name="Message">The message.</param>
		/// <param name="Category">A category that should be defined in the YatsTraceVariables.</param>
		public override void WriteLine( String Message, String Category )
		{
			StringBuilder sb = new StringBuilder( Category );
			sb.Append( ": " );
			sb.Append( Message );
			DoTheOutput( sb.ToString(), true );
		}

		/// <summary>
		/// Use this function to write the type of the object passed.
		/// Same as Write, but after the log output a new row will be used for the next message.
		/// </summary>
		/// <param name="Obj">Any kind of object</param>
		public override void WriteLine( object Obj, string Message )
		{
			StringBuilder sb = new StringBuilder( Message );
			sb.Append( ": " );
			sb.Append( Obj.GetType().ToString() );
			DoTheOutput( sb.ToString(), true );
		}

		/// <summary>
		/// Call this function when ever something interesting happens that should be noted.
		/// </summary>
		/// <param name="Message">The message.</param>
		public override void WriteLine( String Message )
		{
			DoTheOutput( Message, true );
		}

		/// <summary>
		/// Use this function to write the type of the object passed.
		/// Same as Write, but after the log output a new row will be used for the next message.
		/// </summary>
		/// <param name="Obj">Any kind of object</param>
		public override void WriteLine( object Obj )
		{
			DoTheOutput( Obj.GetType().ToString(), true );
		}

		/// <summary>
		/// Writes the message, the detail message and the stack trace.
		/// </summary>
		/// <param name="Message">The message.</param>
		/// <param name="DetailMessage">The detail the message.</param>
		public override void Fail(string Message, string DetailMessage)
		{
			if (TurnAllOff) return;

			StringBuilder sb = new StringBuilder();
			sb.Append(Message);
			sb.Append("\r\n");
			if (DetailMessage != null)
			{
				sb.Append(DetailMessage);
				sb.Append("\r\n");
			}
			StackTrace st = new StackTrace( true );
			// Starts at 1 to skip this method's own frame.
			for ( int i = 1 ; i < st.FrameCount ; i++)
			{
				StackFrame sf = st.GetFrame( i );
				String strFrm = FrameToString( sf );
				if ( strFrm != null )
				{
					sb.Append( strFrm );
					sb.Append( "\r\n" );
				}
			}
			DoTheOutput( sb.ToString(), true );
		}

		/// <summary>
		/// All listener instances share this static setup; the manager is activated only once.
		/// </summary>
		private static void Init()
		{
			lock(ApplicationProperties.LomFileLockObject)
			{
				try
				{
					ApplicationProperties.TryToOpenFile(ApplicationProperties.ConfigurationFile);
					XmlDocument xd = new XmlDocument();
					xd.Load(ApplicationProperties.ConfigurationFile);
					XmlNodeList nodes = xd.SelectNodes("/configuration/system.diagnostics/trace/listeners/add");
					XmlAttributeCollection coll = null;
					// After the loop coll is the YATS listener's attributes, or, if none matched,
					// those of the last listener in the list.
					foreach(XmlNode node in nodes)
					{
						coll = node.Attributes;
						XmlNode attribute = coll.GetNamedItem("type");
						if(attribute != null)
						{
							string name = attribute.InnerText;
							if(name != null)
							{
								int occurrence = name.ToUpper().IndexOf("YATS.YATSTRACELISTENER");
								if(occurrence >= 0)
								{
									break;
								}
							}
						}
					}

					if(coll != null)
					{
						string applicationName = "";
						string bufferSize = "";
						string unicodeBuffer = "";
						int index;
						// Keys are found in the upper-case text, but application name and instance
						// count are cut from the original text so they keep their case; the same
						// index works because ToUpper keeps the length.
						string type = coll.GetNamedItem("type").InnerText.ToUpper();
						try
						{
							index = type.IndexOf("APPLICATIONNAME=");
							if(index >= 0)
							{
								string name = coll.GetNamedItem("type").InnerText.Substring(index);
								// 16 is the length of "APPLICATIONNAME=", so the value starts
								// right after the key; the same holds for 21, 11 and 18 below.
								name = name.Substring(16);
								if(name.IndexOf(",") != -1)
								{
									applicationName = name.Substring(0, name.IndexOf(","));
								}
								else
								{
									applicationName = name;
								}
							}
						}
						catch(System.Exception){}
						try
						{
							index = type.IndexOf("UNICODEBUFFER=1");
							if(index >= 0)
							{
								unicodeBuffer = "1";
							}
						}
						catch(System.Exception){}
						int maxNumberOfInstances=1;
						try
						{
							index = type.IndexOf("MAXNUMBEROFINSTANCES=");
							if(index >= 0)
							{
								string instances = coll.GetNamedItem("type").InnerText.Substring(index);
								instances = instances.Substring(21);
								if(instances.IndexOf(",") != -1)
								{
									maxNumberOfInstances = System.Int32.Parse(instances.Substring(0, instances.IndexOf(",")));
								}
								else
								{
									maxNumberOfInstances = System.Int32.Parse(instances);
								}
							}
						}
						catch(System.Exception){}
						// A value of 1 or less, or one that fails to parse, leaves the existing
						// MaxNumberOfInstances.
						if(maxNumberOfInstances>1)
						{
							ApplicationProperties.MaxNumberOfInstances = maxNumberOfInstances;
						}
						try
						{
							index = type.IndexOf("BUFFERSIZE=");
							if(index >= 0)
							{
								string buffer = type.Substring(index);
								buffer = buffer.Substring(11);
								if(buffer.IndexOf(",") != -1)
								{
									bufferSize = buffer.Substring(0, buffer.IndexOf(","));
								}
								else
								{
									bufferSize = buffer;
								}
							}
						}
						catch(System.Exception){}
						try
						{
							index = type.IndexOf("DEFAULTTRACELEVEL=");
							if(index >= 0)
							{
								string defaultTraceLevel = type.Substring(index);
								defaultTraceLevel = defaultTraceLevel.Substring(18);
								if(defaultTraceLevel.IndexOf(",") != -1)
								{
									defaultTraceLevel = defaultTraceLevel.Substring(0, defaultTraceLevel.IndexOf(","));
								}
								defaultTraceLevel = defaultTraceLevel.ToUpper();
								if(defaultTraceLevel!=string.Empty)
								{
									// Any value merely containing a level name is accepted, e.g.
									// "XDEBUGX"; the stored string is upper case.
									if((defaultTraceLevel.IndexOf("DEBUG")>=0)||
										(defaultTraceLevel.IndexOf("INFO")>=0)||
										(defaultTraceLevel.IndexOf("ERROR")>=0)||
										(defaultTraceLevel.IndexOf("OFF")>=0))
									{
										ApplicationProperties.DefaultTraceLevel = defaultTraceLevel;
									}
								}
							}
						}
						catch(System.Exception){}
						if(bufferSize.Length>0)
						{
							try
							{
								//bufferSize could be followed by "MB" or "KB"
								bufferSize = bufferSize.ToUpper();
								double doubleValue;
								if(bufferSize.IndexOf("MB") > 0)
								{
									// Sizes end up in megabytes: "2MB" gives 2, "512KB" gives 0.5
									// which rounds to 0, and "3145728" bytes gives 3.
									doubleValue = System.Convert.ToDouble(bufferSize.Substring(0,bufferSize.IndexOf("MB")));
								}
								else if(bufferSize.IndexOf("KB") > 0)
								{
									doubleValue = System.Convert.ToDouble(bufferSize.Substring(0,bufferSize.IndexOf("KB")));
									doubleValue = doubleValue/1024;
								}
								else
								{
									doubleValue = System.Convert.ToDouble(bufferSize);
									doubleValue = doubleValue/(1048576);
								}
								// Convert.ToInt32 rounds to nearest even, so 2.5 MB becomes 2.
								ApplicationProperties.BufferSize = System.Convert.ToInt32(doubleValue);
							}
							catch(System.Exception){}
						}
						if(unicodeBuffer.Length>0)
						{
							ApplicationProperties.UnicodeBuffer = System.Convert.ToInt32(unicodeBuffer);
						}
						if(applicationName.Length>0)
						{
							ApplicationProperties.ApplicationName = applicationName;
						}
						index = coll.GetNamedItem("type").InnerText.ToUpper().IndexOf("SUPPORTLEGACYCOMPONENTS=TRUE");
						if(index >= 0)
						{
							YatsNETClientComSupport.SupportsCOM = true;
						}
					}
				}
				catch (System.Exception) {}

				// Runs even if reading the config failed, so the switch manager always starts.
				ApplicationProperties.CheckLomFile();

				YatsTraceSwitchManager.ActivateYatsTraceSwitchManager();
			}
		}

		/// <summary>
		/// This function writes the actual output to the buffer.
		/// </summary>
		/// <param name="Message">The literal message.</param>
		/// <param name="DoCRLF">Use crlf at the end?</param>
		private void DoTheOutput( String Message, bool DoCRLF )
		{
			if ( TurnAllOff ) return;
			LocationInfo callerInfo = new LocationInfo( ThisDeclaringType );
			string assemblyName = callerInfo.Assembly;
			// The caller's assembly name is used as the switch name, so each assembly can be
			// turned off on its own.
			if (YatsTraceSwitchManager.GetTraceLevel(assemblyName) == (int)System.Diagnostics.TraceLevel.Off)
			{
				return;
			}
            int threadNumber = Thread.CurrentThread.ManagedThreadId;
            // The four header chars are offsets for the receiver: with assembly "A.dll" (5) and
            // file "x.cs" (4), they are 4, 9, 13, then 13 plus the method name length.
            StringBuilder sb = new StringBuilder( 2248 );
			//Protocol to YatsVCClient: This is the first position in the buffer which will be the trace text
			char filePosition = '\u0004';
			//Protocol to YatsVCClient: The first position in the buffer which will be the assembly name text
			sb.Append(filePosition);
			//Protocol to YatsVCClient
			filePosition = Convert.ToChar( filePosition + Convert.ToUInt16( callerInfo.Assembly.Length ));
			sb.Append( filePosition );
			//Protocol to YatsVCClient
			filePosition = Convert.ToChar( filePosition + Convert.ToUInt16( callerInfo.FileName.Length ));
			sb.Append( filePosition );
			//Protocol to YatsVCClient
			filePosition = Convert.ToChar( filePosition + Convert.ToUInt16( callerInfo.ClassAndMethodName.Length ));
			sb.Append( filePosition );
			
			sb.Append( callerInfo.Assembly );
			sb.Append( callerInfo.FileName );
			sb.Append( callerInfo.ClassAndMethodName );

			sb.Append( Message );
			if (YatsNETClient.YatsNETClientObj != null)
			{
				try
				{
                    // A failure in the COM call is dropped so tracing never breaks the caller.
                    YatsNETClient.YatsNETClientObj.OutputYatsTrace(sb.ToString(), ApplicationProperties.ProcessId, threadNumber);
				}
				catch (System.Exception ) {}
			}
			
			// Debugger output also needs ShowDebugLog.
			if ( (TurnAllOff == false)
				&& ShowDebugLog && Debugger.IsLogging() )
			{
                Debugger.Log(0, null, Message);
                Debugger.Log(0, null, callerInfo.FullInfo);
				if ( DoCRLF )
				{
                    Debugger.Log(0, null, "\r\n");
				}
			}
		}

		private String FrameToString( StackFrame StkFrm )
		{
			StringBuilder sb = new StringBuilder();

			MethodBase CallerMethod;
			CallerMethod = StkFrm.GetMethod();
			if ( null == CallerMethod )
			{
				return null;
			}
			// ReflectedType is null for global methods, which throws here.
			String ClassName = CallerMethod.ReflectedType.Name;
			// Frames from the trace plumbing are left out of the stack text.
			if ( "YatsTraceListener" == ClassName
				|| "TraceInternal" == ClassName
				|| "Debug" == ClassName
				|| "Trace" == ClassName
				)
			{
				return null;
			}
			sb.Append( "Assembly = " );
			sb.Append( CallerMethod.ReflectedType.Assembly );
			sb.Append( "\r\n\t " );
			sb.Append( "Class = " );
			sb.Append( ClassName );
			sb.Append( "\r\n\t " );
			sb.Append( "Method= " );
			sb.Append( CallerMethod.Name );
			sb.Append( "(" );

			ParameterInfo[] Parameters = CallerMethod.GetParameters();
			if ( 0 != Parameters.Length )
			{
				sb.Append( "...)" );
			}
			else
			{
				sb.Append( ")" );
			}
			sb.Append( "\r\n\t " );
			sb.Append( StkFrm.GetFileName() );
			sb.Append( "(" );
			sb.Append( StkFrm.GetFileLineNumber().ToString() );
			sb.Append( ")" );

			return sb.ToString();
		}
		private String GetAssemblyName()
		{
			Assembly thisCall;
			thisCall = Assembly.GetExecutingAssembly();
			return thisCall.GetName().Name;
		}

		private String GetModuleName( StackFrame StkFrm )
		{
			return "";
		}
	}
}
