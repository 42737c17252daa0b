/*
 * Defines the host record with its status, and a repository that finds a host by ID, MAC address
 * or name. It inserts, updates and deletes hosts and exposes a change event through
 * IDBObjectChangedNotfier.
 */
using System;

namespace Alnero.Common
{
  #region DB Records
  /// <summary>
  /// notdefined is the zero value, so a newly created HostRecord starts with that status.
  /// </summary>
  public enum DBHostStatus { notdefined = 0, Online = 1, Offline = 2 }

  public class HostRecord
  {
    public Guid ID;
    public Guid ParentID;
    public string Name;
    public string NewName;
    public string Description;
    public string MACAddress;
    public string IPAddress;
    public string AdaptersInfo;
    public string OS;
    public string Model;
    public string Version;
    public DBHostStatus Status;
    public Guid ModificationID;
    public DateTime UpdateDate;
    public DateTime LastConnectionDate;
  }
  #endregion

  public interface IDBHostRepository : IDBObjectChangedNotfier
  {
    HostRecord GetHost(Guid ID);
    HostRecord GetHost(string MACAddress);
    HostRecord GetHostByName(string hostName);

    void Insert(HostRecord host);
    void Update(HostRecord host);
    void Delete(HostRecord host);

  }
}
