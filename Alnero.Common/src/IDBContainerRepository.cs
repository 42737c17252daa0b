/*
 * Defines the container record and a repository interface. The repository reads a container, its
 * child containers, hosts and policies by container ID, and inserts, updates and deletes
 * containers. Through IDBObjectChangedNotfier it also exposes a change event.
 */
using System;
using System.Collections.Generic;

namespace Alnero.Common
{
  #region DB Records
  public class ContainerRecord
  {
    public Guid ID;
    public Guid ParentID;
    public string Name;
    public int Type;
    public bool IsSystem;
    public bool IsVisible;
    public Guid EffectivePolicyID;
    public DateTime UpdateDate;
  }
  #endregion

  public interface IDBContainerRepository : IDBObjectChangedNotfier
  {
    ContainerRecord GetContainer(Guid ID);
    IEnumerable<ContainerRecord> GetChildsContainer(Guid containerID);
    IEnumerable<HostRecord> GetHosts(Guid containerID);
    IEnumerable<PolicyRecord> GetPolicies(Guid containerID);

    void Insert(ContainerRecord container);
    void Update(ContainerRecord container);
    void Delete(ContainerRecord container);
  }
}
