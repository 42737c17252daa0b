/*
 * Defines the policy record, whose settings travel as a Data string, and a repository that reads
 * one policy by ID or all policies of a container. It inserts, updates and deletes policies and
 * exposes a change event through IDBObjectChangedNotfier.
 */
using System;
using System.Collections.Generic;

namespace Alnero.Common
{
  #region DB Records
  public class PolicyRecord
  {
    public Guid ID;
    public Guid ParentID;
    public string Name;
    public string Description;
    public string PluginID;
    public bool IsEnabled;
    public bool IsHardware;
    public bool IsMultiple;
    public bool Override;
    public Guid UpdatesID;
    public Guid DataModificationID;
    public string Data;
    public DateTime UpdateDate;
  }
  #endregion

  public interface IDBPolicyRepository : IDBObjectChangedNotfier
  {
    PolicyRecord GetPolicy(Guid ID);
    IEnumerable<PolicyRecord> GetPolicies(Guid containerID);

    void Insert(PolicyRecord policy);
    void Update(PolicyRecord policy);
    void Delete(PolicyRecord policy);
  }
}
