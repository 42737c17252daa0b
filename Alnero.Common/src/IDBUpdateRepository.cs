/*
 * Defines the update record and a repository that reads one update or all of them. It inserts,
 * updates and deletes updates and exposes a change event.
 */
using System;
using System.Collections.Generic;
using Alnero.Common;

namespace Alnero.Common
{
  #region DB Records
  public class UpdateRecord
  {
    public Guid ID;
    public string Name;
    public string Description;
    public string OS;
    public string Model;
    public string Version;
    public string UpdateFileName;
    /// <summary>
    /// Formatters that honour NonSerialized leave the file body out, so it comes back null after
    /// such a round trip.
    /// </summary>
    [NonSerialized]
    public byte[] UpdateFileBody;
  }
  #endregion

  public interface IDBUpdateRepository : IDBObjectChangedNotfier
  {
    UpdateRecord GetUpdate(Guid ID);
    IEnumerable<UpdateRecord> GetUpdates();

    void Insert(UpdateRecord update);
    void Update(UpdateRecord update);
    void Delete(UpdateRecord update);
  }
}
