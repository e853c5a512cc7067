namespace YATS
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.IO;
	using System.Security.Principal;
	using System.Runtime.InteropServices;
	using log4net;
	using log4net.Appender;
	using log4net.Core;
	using log4net.Util;
	using System.Xml;
  /// <summary>
  /// Static settings shared by the appender and the switch manager; the static constructor fills
  /// them from the AppDomain and YATS.INI before first use.
  /// </summary>
  public class ApplicationProperties
  {
    /// <summary>
    /// Serialises every read and rewrite of the switch file across the appender, the switch manager
    /// and this class.
    /// </summary>
    public static object LomFileLockObject = new Object();
    private static string defaultTraceLevel = "DEBUG";

    private static string defaultBufferSize = "8MB";
    private static readonly int MEGA_BYTE = 1024 * 1024;
    private static readonly int KILO_BYTE = 1024;
    /// <summary>
    /// Holds bytes, while the BufferSize setter takes megabytes: 8 here matches setting BufferSize
    /// to 8.
    /// </summary>
    private static int bufferSize = 8 * MEGA_BYTE;

    private static int unicodeBuffer = 1;

    private static string appLomConfigFile = "";
    private static string appProcessName = "";
    private static string applicationName = "";
    private static int appProcessId = Process.GetCurrentProcess().Id;
    private static int maxNumberOfInstances = 1;
    // start configfile content
    private static string appConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
    private static SecurityContext securityContext;

    /// <summary>
    /// Template for a new switch file with a single default switch; the DefaultTraceLevel setter
    /// puts its level in the switch's value.
    /// </summary>
    private static StringBuilder configFileSkeleton =
      new StringBuilder(
        "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n" +
          "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t<configuration>\r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t<system.diagnostics>\r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t<switches>\r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t<add name=\"_DefaultTraceLevel_\" value=\"DEBUG\" on=\"true\"/>\r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t</switches>\r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t</system.diagnostics>  \r\n" +
        "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t</configuration>");
    // end configfile content

    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
    [DllImport("kernel32.dll")]
    private static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

    static ApplicationProperties()
    {
        string Application = "";

          if (AppDomain.CurrentDomain.SetupInformation.ApplicationName != null)
          {
            Application = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
          }
          else
          {
            // With no application name, the friendly name plus the domain id is trimmed below to
            // the part after the last slash and before the first minus.
            Application = AppDomain.CurrentDomain.FriendlyName + AppDomain.CurrentDomain.Id;
            // remove server
            int slashInd = Application.LastIndexOf("/");
            if (slashInd != -1) Application = Application.Substring(slashInd + 1);
            // remove dynamic Id
            int minusInd = Application.IndexOf("-");
            if (minusInd != -1) Application = Application.Substring(0, minusInd);
          }

          // Falls back to the untrimmed friendly name when trimming left nothing.
          if (Application == "")
          {
            ApplicationName = AppDomain.CurrentDomain.FriendlyName;
            ProcessName = AppDomain.CurrentDomain.FriendlyName;
          }
          else
          {
            ApplicationName = Application;
            ProcessName = Application;
          }	

        // initialize the security context
        securityContext = SecurityContextProvider.DefaultProvider.CreateSecurityContext(null);

        // read YATSLOG4NETAPPENDER from YATS.INI
        UnicodeBuffer = (int)GetPrivateProfileInt("YATS", "UnicodeBuffer", 1, "YATS.INI");
        // INI values 0, 1 and 2 map to ERROR, INFO and DEBUG; anything else gives INFO, and a
        // missing key gives DEBUG.
        switch ((int)GetPrivateProfileInt("YATS", "DefaultTraceLevel", 2, "YATS.INI"))
        {
          case 0:
            DefaultTraceLevel = "ERROR";
            break;
          case 1:
            DefaultTraceLevel = "INFO";
            break;
          case 2:
            DefaultTraceLevel = "DEBUG";
            break;
          default:
            DefaultTraceLevel = "INFO";
            break;
        }
        try
        {
          StringBuilder result = new StringBuilder();
          GetPrivateProfileString("YATS", "BufferSize", defaultBufferSize, result, 100, "YATS.INI");
          string strResult = result.ToString();
          // A value equal to the default "8MB" is skipped because bufferSize already holds 8 MB.
          if (strResult.Length > 0 && strResult != defaultBufferSize)
          {
            strResult = strResult.ToUpper();
            double newBufferSize;
            if (strResult.IndexOf("MB") > 0)		// Mega Byte
            {
              newBufferSize = Convert.ToDouble(strResult.Substring(0, strResult.IndexOf("MB")));
            }
            else if (strResult.IndexOf("KB") > 0)	// Kilo Byte
            {
              newBufferSize = Convert.ToDouble(strResult.Substring(0, strResult.IndexOf("KB")));
              // The setter expects megabytes, so "512KB" becomes 0.5 and rounds to 0, which the
              // setter ignores; a plain number is taken as megabytes here.
              newBufferSize = newBufferSize / KILO_BYTE;
            }
            else
            {
              newBufferSize = Convert.ToDouble(strResult);
            }
            // Parse errors fall into the empty catch and leave the buffer size unchanged.
            BufferSize = Convert.ToInt32(newBufferSize);
          }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Settles the switch file path, LOMDirectory plus ApplicationName plus ".config", and makes
    /// sure the file exists; if that directory denies access or does not exist, it falls back to a
    /// "log" folder under the application base.
    /// </summary>
    public static void CheckLomFile()
    {
      lock(LomFileLockObject) 
      {
        try
        {
          try
          {
            StringBuilder result = new StringBuilder(2048);
            GetPrivateProfileString("YATS", "LOMDirectory", @"C:\Programme\Yats\LomFiles\", result, 2048, "YATS.INI");
            result.Append(ApplicationName);
            result.Append(".config");
            appLomConfigFile = result.ToString();
            appLomConfigFile = log4net.Util.SystemInfo.ConvertToFullPath(appLomConfigFile.Trim());
            // Loading here creates or repairs the file as a side effect; the document itself is
            // not kept.
            GetXmlDocument();
          }
          catch (Exception)
          {
            try
            {
              appLomConfigFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase +
                @"/log/" + ApplicationName + ".config";

              appLomConfigFile = log4net.Util.SystemInfo.ConvertToFullPath(appLomConfigFile.Trim());
              // Creates or repairs the file there as above, keeping a switch file that is already there.
              GetXmlDocument();
            }
            catch (Exception)
            {
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    private static void WriteXmlFile(byte[] configFileSkeletonBytes)
    {
      // Create truncates any existing file; WriteThrough pushes the bytes to disk before the call
      // returns.
      using (FileStream lomFileStream = new FileStream(appLomConfigFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough))
      {
        lomFileStream.Write(configFileSkeletonBytes, 0, configFileSkeletonBytes.Length);
      }
    }

    public static string DefaultTraceLevel
    {
      get { return defaultTraceLevel; }
      set
      {
        // The template's value always holds the current level, so every change reaches it.
        configFileSkeleton.Replace("value=\"" + defaultTraceLevel + "\"", "value=\"" + value + "\"");
        defaultTraceLevel = value;
      }
    }

    public static string LomConfigFile
    {
      get { return appLomConfigFile; }
    }

    public static int BufferSize
    {
      get { return bufferSize; }
      set
      {
        // Takes megabytes and stores bytes, so 4 gives 4194304; zero and negative values are
        // ignored.
        if (value > 0) bufferSize = value * MEGA_BYTE;
      }
    }

    public static int UnicodeBuffer
    {
      get { return unicodeBuffer; }
      set { unicodeBuffer = value; }
    }

    public static SecurityContext SecurityContext
    {
      get { return securityContext; }
      set { securityContext = value; }
    }

    //Application name use "-" instead of '\', '/', ':', '*', '?', '"', '<', '>', '|'
    public static string ApplicationName
    {
      get { return applicationName; }
      set
      {
        // Null or empty input leaves the previous name unchanged.
        if (value != null && value.Length > 0)
        {
          applicationName = Regex.Replace(value, @"[\\\/:\*\?""<>|]", "-");
          //Yats Client services has a size limitation for applications and processes
          if (applicationName.Length > 50)
          {
            // Keeps the last 49 characters behind a leading underscore, so a 60 character name
            // gives "_" plus characters 11 to 59, 50 in all.
            int startPoint = applicationName.Length - (50 - 1);
            applicationName = "_" + applicationName.Substring(startPoint);
          }
        }
      }
    }

    public static int MaxNumberOfInstances
    {
      get { return maxNumberOfInstances; }
      set { maxNumberOfInstances = value; }
    }

    //Application name use "-" instead of '\', '/', ':', '*', '?', '"', '<', '>', '|'
    public static string ProcessName
    {
      get { return appProcessName; }
      set
      {
        if (value != null && value.Length > 0)
        {
          appProcessName = Regex.Replace(value, @"[\\\/:\*\?""<>|]", "-");
          //Yats Client services has a size limitation for applications and processes
          if (appProcessName.Length > 50)
          {
            int startPoint = appProcessName.Length - (50-1);
            appProcessName = "_" + appProcessName.Substring(startPoint);
          }
        }
      }
    }

    public static string ConfigurationFile
    {
      get { return appConfigurationFile; }
    }

    public static int ProcessId
    {
      get { return appProcessId; }
    }

    /// <summary>
    /// Waits until the file can be opened for reading, retrying once a second for about 61 seconds,
    /// then gives up silently; a missing file also returns silently because the rethrow is caught
    /// by the outer handler.
    /// </summary>
    public static void TryToOpenFile(string fileName)
    {
      // The file can currently be used by another thread or process.  Wait for a limited time period.
      bool fileOpened = false;
      int counter;

      try
      {
        counter = 0;
        while (!fileOpened)
        {
          try
          {
            StreamReader fileStream = new StreamReader(fileName);
            fileStream.Close();
            fileOpened = true;
          }
          catch (FileNotFoundException)
          {
            throw;
          }
          catch (Exception)
          {
            Thread.Sleep(1000);
            counter++;
            if (counter > 60)
            {
              return;
            }
          }
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Adds a switch for the module at the default trace level unless a switch with that name
    /// already exists, compared without regard to case.
    /// </summary>
    public static void PutModuleToLom(string moduleName)
    {			
      lock (LomFileLockObject) 
      {
        try
        {
          // Write the tracelevel on default tracelevel to Lomfile
          XmlDocument xmlDocument = GetXmlDocument();

          // Get all yats module nodes
          XmlNodeList lomNodeList = xmlDocument.SelectNodes("/configuration/system.diagnostics/switches/add");

          // a green light for an not existing module
          if (lomNodeList != null && lomNodeList.Count > 0) foreach (XmlNode lomNode in lomNodeList)
            {
              // For each yats module - check if the one that should put should already exists
              XmlAttributeCollection lomAttributes = lomNode.Attributes;
              // An add element without a name attribute throws here, and the empty catch below
              // then skips the whole insertion.
              if (lomAttributes != null && 
                          String.Equals(lomAttributes.GetNamedItem("name").InnerText, moduleName, StringComparison.CurrentCultureIgnoreCase))
                {
                  return;
                }
            }
          XmlNode lomNodeParent = xmlDocument.SelectSingleNode("/configuration/system.diagnostics/switches");	
          if (lomNodeParent != null)
          {
            // If the yats module not existing insert a new entry for this and use the default tracelevel
            XmlElement lomNode = xmlDocument.CreateElement("add");
            XmlAttribute lomAttribute = xmlDocument.CreateAttribute("name");
            lomAttribute.Value = moduleName;
            lomNode.Attributes.Append(lomAttribute);

            lomAttribute = xmlDocument.CreateAttribute("value");
            lomAttribute.Value = DefaultTraceLevel;
            lomNode.Attributes.Append(lomAttribute);

            lomAttribute = xmlDocument.CreateAttribute("on");
            lomAttribute.Value = "true";
            lomNode.Attributes.Append(lomAttribute);

            lomNodeParent.AppendChild(lomNode);

            // Rewrites the whole file from the in-memory document, so other changes made to the
            // file since it was loaded are lost.
            using (FileStream fileStream = new FileStream(appLomConfigFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough))
            {
              XmlWriterSettings xmlSettings = new XmlWriterSettings();
              xmlSettings.Indent = true;
              xmlSettings.OmitXmlDeclaration = false;
              using (XmlWriter writer = XmlWriter.Create(fileStream, xmlSettings))
              {
                xmlDocument.Save(writer);
              }
            }
          }	
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Returns the switch document, first creating the file from the template if it is missing and
    /// recreating it if it has no switches or fails to load; if even that fails, an empty document
    /// is returned. A missing file that cannot be created throws.
    /// </summary>
    private static XmlDocument GetXmlDocument()
    {
      XmlDocument xmlDocument = new XmlDocument();
      // A file that cannot be created throws to the caller, so CheckLomFile can fall back to the
      // log folder.
      if (!File.Exists(appLomConfigFile))
      {
        byte[] configFileSkeletonBytes = new UTF8Encoding(true).GetBytes(configFileSkeleton.ToString());
        WriteXmlFile(configFileSkeletonBytes);
      }
      try
      {
        try
        {
          TryToOpenFile(appLomConfigFile);
          xmlDocument.Load(appLomConfigFile);

          // rewrite the configuration file if it holds no switches
          XmlNodeList lomNodeList = xmlDocument.SelectNodes("/configuration/system.diagnostics/switches/add");
          if (lomNodeList == null || lomNodeList.Count == 0)
          {
            byte[] configFileSkeletonBytes = new UTF8Encoding(true).GetBytes(configFileSkeleton.ToString());
            WriteXmlFile(configFileSkeletonBytes);
            xmlDocument.Load(appLomConfigFile);
          }
        }
        catch (Exception)
        {
          try
          {
            byte[] configFileSkeletonBytes = new UTF8Encoding(true).GetBytes(configFileSkeleton.ToString());
            WriteXmlFile(configFileSkeletonBytes);
            xmlDocument.Load(appLomConfigFile);
          }
          catch (Exception)
          {
          }
        }
      }
      catch (Exception)
      {
      }
      return xmlDocument;
    }
  }
}
