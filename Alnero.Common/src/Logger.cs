namespace Alnero.Common
{
  /// <summary>
  /// All output goes through the single NLog logger named "ALNERO"; the static constructor writes a
  /// start banner the first time Log is touched.
  /// </summary>
  public class Logger
  {
    static Logger()
    {
      m_logger = NLog.LogManager.GetLogger("ALNERO");
      Log.Trace("============================================");
      Log.Trace("========== Start log of application ========");
      Log.Trace("============================================");
    }

    public static NLog.Logger Log { get { return m_logger; } }
    private static NLog.Logger m_logger;
  }

  public class TimeLogger
  {
    /// <summary>
    /// Logs the text with " ..." now and with " ...OK" when Finish is called; nothing is logged if
    /// Finish is never reached.
    /// </summary>
    public TimeLogger(string logStr)
    {
      m_logStr = logStr;
      Logger.Log.Info(logStr + " ...");
    }

    public void Finish()
    {
      Logger.Log.Info(m_logStr + " ...OK");
    }

    private string m_logStr;
  }
}
