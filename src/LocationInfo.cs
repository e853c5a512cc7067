namespace YATS
{
	// Implement a "on demand" LocationInfo generator
	//	
	using System;
	using System.Diagnostics;
	using System.Reflection;
    
	/// <summary>
	/// Finds the first caller frame outside the logging boundary type and outside
	/// System.Diagnostics trace helpers; every field is "?" when none is found.
	/// </summary>
	public class LocationInfo
	{
		private readonly string m_className;
		private readonly string m_fileName;
		private readonly string m_lineNumber;
		private readonly string m_methodName;
		private readonly string m_fullInfo;
		private readonly string m_assembly;

		private const string NA = "?";

		/// <summary>
		/// Passing null skips the stack walk, and all fields stay "?".
		/// </summary>
		public LocationInfo(Type  callerStackBoundaryDeclaringType)
		{
			m_className = NA;
			m_fileName = NA;
			m_lineNumber = NA;
			m_methodName = NA;
			m_fullInfo = NA;
			m_assembly = NA;

			if (callerStackBoundaryDeclaringType != null)
			{
			  try
			  {
        //Get all StackFrames by a StackTrace, the "true" parameter means, that
        //StackTrace should try to find original Files and Linenumbers (debug only)
        StackTrace stackTrace = new StackTrace(true);

        // 1st StackFrame matches the boundary class (YatsLog4NetAppender--)
        // It finds the top entry of the StackFrame i = 0 ..FrameCount
        // The declaring type of the method is interestingat position c!!
        int c;
        // Three passes in order: reach the boundary type, skip past its frames, then skip Trace,
        // Debug, TraceInternal and TraceListener frames; c carries over from one pass to the next.
        for (c = 0; c < stackTrace.FrameCount; c++)
        {
          StackFrame stackFrame = stackTrace.GetFrame(c);
          if (stackFrame != null && stackFrame.GetMethod().DeclaringType == callerStackBoundaryDeclaringType)
          {
            break;
          }
        }
        for (; c < stackTrace.FrameCount; c++)
        {
          // find not YatsLog4NetAppender entries, there are 2 or 3 entries stacked for 1 log call (append method, and so on)
          StackFrame stackFrame = stackTrace.GetFrame(c);
          if (stackFrame != null && stackFrame.GetMethod().DeclaringType != callerStackBoundaryDeclaringType)
          {
            // Service or robot log call found
            break;
          }
        }
        for (; c < stackTrace.FrameCount; c++)
        {
          // remove logging entries, there are 2 or 3 entries stacked for 1 log call (Info, Debug, and so on)
          StackFrame stackFrame = stackTrace.GetFrame(c);
          // A frame with no method or reflected type also ends the search and becomes the caller.
          if (stackFrame != null && 
            (stackFrame.GetMethod() == null ||
            stackFrame.GetMethod().ReflectedType == null ||
            stackFrame.GetMethod().ReflectedType.Name == null ||
            (   stackFrame.GetMethod().ReflectedType.Name != "TraceInternal" &&
                stackFrame.GetMethod().ReflectedType.Name != "Debug" &&
                stackFrame.GetMethod().ReflectedType.Name != "Trace" &&
                stackFrame.GetMethod().ReflectedType.Name != "TraceListener"
            )
            )
            )
          {
            // Service or robot log call found
            break;
          }
        }

        if (c < stackTrace.FrameCount)
				{
          //Try to get a single Frame instantiated before (here ist this the service or robot)
          StackFrame stackFrame = stackTrace.GetFrame(c);

          if (stackFrame != null)
					{
						MethodBase method = stackFrame.GetMethod();

						try
						{
							if (method != null)
							{
                                m_methodName = method.Name;
							  if ( method.DeclaringType != null )
                                    m_className = method.DeclaringType.Name;
							}
						}
						catch (Exception) {}						
						
                        try
                        {
                            if (method != null && method.ReflectedType != null)
                            {
                                // Keeps only the part of the code base URI after the last slash,
                                // i.e. the assembly file name.
                                m_assembly = method.ReflectedType.Assembly.CodeBase.Substring(
                                                method.ReflectedType.Assembly.CodeBase.LastIndexOf("/") + 1);
                            }
                        }
                        catch (Exception) { }						

                        try
                        {
                            string fileName = stackFrame.GetFileName();

                            if (fileName != null)
                            {
                                fileName = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                                // File name without directory plus line, e.g. "Foo.cs:42"; line
                                // numbers come only when debug symbols are present.
                                m_fileName = fileName + ":" + stackFrame.GetFileLineNumber().ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                            }
                        }
                        catch (Exception) { }
						m_fullInfo = " (" + m_assembly + " " + m_className + "." + m_methodName + " " + m_fileName + ")";
					}
				}
			  }
			  catch (Exception)
			  {
			  }
			}
		}

		/// <summary>
		/// This constructor leaves Assembly null.
		/// </summary>
		public LocationInfo(string className, string methodName, string fileName, string lineNumber)
		{
			m_className = className;
			m_fileName = fileName;
			m_lineNumber = lineNumber;
			m_methodName = methodName;
			m_fullInfo = m_className + "." + m_methodName + " " + m_fileName;
		}

		public string ClassName {get{ return m_className;}}
		public string FileName{get {return m_fileName;}}
		public string Assembly{get {return m_assembly;}}
		public string LineNumber{get{ return m_lineNumber;}}
		public string MethodName{get{return m_methodName;}}
		public string ClassAndMethodName{get{ return m_className + "." + m_methodName;}}
		public string FullInfo{get{return m_fullInfo;}}
	}
}
