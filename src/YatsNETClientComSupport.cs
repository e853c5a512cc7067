/*
 * Holds one process-wide flag, which the appender's static constructor may set true.
 */
namespace YATS
{	
  public class YatsNETClientComSupport
  {
    static bool supportsCOM = false;

    public static bool SupportsCOM { get { return supportsCOM; } set { supportsCOM = value; } }
  }
}
