/*
 * Pushes the shared switch settings into log4net logger levels. ActivateSwitchManager turns the
 * manager on once and applies the settings at once; later Update calls reload them through
 * YatsSwitchManagerBase.UpdateBase and reapply them, and Update does nothing until activation.
 */
namespace YATS
{
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.Threading;
	using log4net;
	using log4net.Repository;
	using log4net.Repository.Hierarchy;
  using log4net.Core;
	
	public class YatsLog4NetSwitchManager : YatsSwitchManagerBase 
	{
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, 
			int size, string filePath);

    private static bool log4NetSwitchManagerIsActive = false;
    private static object log4NetSwitchManagerIsActiveObject = new object();

		/// <summary>
		/// Applies the switch settings to the log4net loggers
		/// </summary>		
		public static void Update() 
		{
      if (log4NetSwitchManagerIsActive)
      {
        // Any failure, including one from UpdateBase, ends the pass silently and keeps the levels
        // already set during it.
        try
        {
          YatsSwitchManagerBase.UpdateBase();

          Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

          foreach (string switchKey in YatsSwitchManagerBase.switchSettings.AllKeys)
          {
            // The reserved key _DefaultTraceLevel_, in any letter case, sets the root logger level
            // instead of a logger of that name.
            if (switchKey.ToUpper() == "_DEFAULTTRACELEVEL_")
            {
              hierarchy.Root.Level = YatsSwitchManagerBase.ConvertTraceLevel(YatsSwitchManagerBase.switchSettings[switchKey]);
            }
            else
            {
              Logger logger = hierarchy.GetLogger(switchKey) as Logger;
              lock (logger)
              {
                logger.Level = YatsSwitchManagerBase.ConvertTraceLevel(YatsSwitchManagerBase.switchSettings[switchKey]);
              }

              // process also <EXECUTABLE_NAME>.exe and <EXECUTABLE_NAME>.dll entries in LOM
              int occurrence = switchKey.LastIndexOf(".");
              // A key ending in .exe or .dll, in any case, also sets the logger named without the
              // extension: "Robot.exe" sets both "Robot.exe" and "Robot", while a bare ".dll" key
              // sets only its own logger.
              if (occurrence >= 0)
              {
                // determine file type
                string extension = switchKey.Substring(occurrence);
                string extensionUpper = extension.ToUpper();
                if (extensionUpper == ".EXE" || extensionUpper == ".DLL")
                {
                  // remove file extension for Yats-compatible behaviour
                  string switchKeyWithoutExtension = switchKey.Substring(0, occurrence);
                  if (switchKeyWithoutExtension != "")
                  {
                    logger = hierarchy.GetLogger(switchKeyWithoutExtension) as Logger;
                    lock (logger)
                    {
                      logger.Level = YatsSwitchManagerBase.ConvertTraceLevel(YatsSwitchManagerBase.switchSettings[switchKey]);
                    }
                  }
                }
              }
            }
          }
        }
        catch (Exception)
        { // Window service is shutting down - ignore exception 
        }
      }
		}

    public static void ActivateSwitchManager()
    {
      try
      {
        Monitor.Enter(log4NetSwitchManagerIsActiveObject);
        try
        {
          if (!log4NetSwitchManagerIsActive)
          {
            // The flag is set before the first Update so that Update's guard lets this pass run;
            // later activations find it set and skip.
            log4NetSwitchManagerIsActive = true;
            YatsLog4NetSwitchManager.Update();
          }
        }
        finally
        {
          Monitor.Exit(log4NetSwitchManagerIsActiveObject);
        }
      }
      catch (Exception)
      {
      }
    }
	}
}
