/*
 * Defines the change notification shared by the repositories, and the data layer that connects to
 * the database and hands out the container, host, policy and update repositories. Each event
 * carries the changed object and whether it was inserted, updated or deleted.
 */
using System;

namespace Alnero.Common
{
  public enum DBEventType { ObjectInserted, ObjectUpdated, ObjectDeleted }
  public class DBObjectChangedEventArgs : EventArgs
  {
    private object obj;
    private DBEventType type;

    public DBObjectChangedEventArgs(object _obj, DBEventType _type)
    {
      obj = _obj;
      type = _type;
    }

    public object Object
    {
      get { return this.obj; }
    }

    public DBEventType EventType
    {
      get { return this.type; }
    }
  }

  public interface IDBObjectChangedNotfier
  {
    event EventHandler<DBObjectChangedEventArgs> OnObjectChanged;
  }

  public interface IDBLayer
  {
    void Connect();
    void ConnectToHostDB();
    void Disconnect();

    IDBContainerRepository DBContainerRepository { get; }
    IDBHostRepository DBHostRepository { get; }
    IDBPolicyRepository DBPolicyRepository { get; }
    IDBUpdateRepository DBUpdateRepository { get; }
  }
}
