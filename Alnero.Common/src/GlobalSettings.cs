/*
 * Holds process-wide settings: the data folder, the desktop and startup folders, and the shared
 * licence object. DataPath defaults to a "Data" folder beside the executing assembly until it is
 * set. InitLicenceFile loads the licence from that folder, so DataPath has to be set before that
 * call for a custom folder to be used.
 */
using System;
using System.Reflection;
using System.IO;

namespace Alnero.Common
{
  public class GlobalSettings
  {
    public const int c_DefaultPingTimeout = 300; // ms

    private const string DataSubFolderName = "Data";

    public static string AgentDBFileName = @"./Agent.sdf";

    public static string LicenceFileName = @"macs.dat";
    
    /// <summary>
    /// The getter fills in the default only while the stored path is empty, so setting null or ""
    /// brings the default back on the next read.
    /// </summary>
    public static string DataPath
    {
      get
      {
        FillDefaultDataPath();
        return m_dataPath;
      }
      set
      {
        SetDataPath(value);
      }
    }
    
    public static string DesktopPath
    {
      get {
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      }
    }

    public static string StartupPath
    {
      get
      {
        return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
      }
    }

    /// <summary>
    /// Until InitLicenceFile runs, this is an empty LicenceFile: its strings are null and Model is
    /// L66, the enum's zero value.
    /// </summary>
    public static LicenceFile Licence { get { return m_licenceFile; } }

    /// <summary>
    /// Replaces the licence object, then reads the file, creating it with test values when it is
    /// missing.
    /// </summary>
    public static void InitLicenceFile()
    {
      m_licenceFile = new LicenceFile();
      m_licenceFile.Init(Path.Combine(DataPath, LicenceFileName));
    }

    private static string m_dataPath = "";
    /// <summary>
    /// Guards m_dataPath so the empty check and default fill cannot interleave with a concurrent
    /// set.
    /// </summary>
    private static readonly object m_dataPathLock = new object();

    private static void FillDefaultDataPath()
    {
      lock (m_dataPathLock)
      {
        if (string.IsNullOrEmpty(m_dataPath))
        {
          string executable = Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName;
          string executableFolder = Path.GetDirectoryName(executable);

          m_dataPath = Path.Combine(executableFolder, DataSubFolderName);
        }
      }
    }

    private static void SetDataPath(string dataPath)
    {
      lock (m_dataPathLock)
      {
        m_dataPath = dataPath;
      }
    }

    private static LicenceFile m_licenceFile = new LicenceFile();
  }
}
