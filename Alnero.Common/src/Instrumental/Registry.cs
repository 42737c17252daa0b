/*
 * Opens a key under HKEY_LOCAL_MACHINE for writing and creates the whole path level by level when
 * the key is missing. Values are then rewritten only when they differ from what is stored.
 * IsModified reports whether any write happened. When the key can be neither opened nor created,
 * errors are logged and CheckAndRewrite does nothing.
 */
using System;
using Microsoft.Win32;

namespace Alnero.Common.Instrumental
{
  public class Registry
  {
    /// <summary>
    /// Opens the key with write access because CheckAndRewrite sets values through this same key.
    /// </summary>
    public Registry(string subKeyName)
    {
      RegistryKey localMachineKey = Microsoft.Win32.Registry.LocalMachine;
      m_registryKey = localMachineKey.OpenSubKey(subKeyName, true);

      if (m_registryKey == null)
      {
        Logger.Log.Warn("Registry: key is missing - '{0}'.", subKeyName);

        CreateKeyTree(subKeyName, localMachineKey);

        if (m_registryKey == null)
        {
          Logger.Log.Error("Registry: error in creation key - '{0}'.", subKeyName);
        }
      }
    }

    /// <summary>
    /// Splits the path at backslashes, so "Software\A\B" creates or opens Software, then A under
    /// it, then B, and m_registryKey ends on the last level. An exception from CreateSubKey leaves
    /// m_registryKey null; it is logged here and again by the constructor.
    /// </summary>
    private void CreateKeyTree(string subKeyName, RegistryKey localMachineKey)
    {
      try
      {
        var subKeys = subKeyName.Split('\\');

        foreach (string subKey in subKeys)
        {
          // On the first pass the root is the parent; on later passes the key from the previous
          // level is.
          if (m_registryKey == null)
          {
            m_registryKey = localMachineKey;
          }

          // The level above is closed once the next one is open, and a level that cannot be created
          // leaves no key at all rather than the one above it.
          RegistryKey parentKey = m_registryKey;
          m_registryKey = null;
          try
          {
            m_registryKey = parentKey.CreateSubKey(subKey);
          }
          finally
          {
            // The LocalMachine root is not one this loop opened, so it is left open.
            if (parentKey != localMachineKey)
            {
              parentKey.Close();
            }
          }

          if (m_registryKey == null)
          {
            break;
          }
        }
      }
      catch(Exception exp)
      {
        Logger.Log.Error("Registry.CreateKeyTree: error in creation key - '{0}' error - '{1}'.", subKeyName, exp.ToString());
      }
    }

    /// <summary>
    /// Non-string values are written as DWord, so they have to be convertible to a 32-bit integer.
    /// For example, CheckAndRewrite&lt;object&gt;("X", 5) against a stored DWord 5 reads back a
    /// boxed 5, finds it equal and writes nothing.
    /// </summary>
    public void CheckAndRewrite<T>(string valueName, T value) where T : class
    {
      if (m_registryKey == null)
      {
        return;
      }
      
      if (value == null)
      {
        return;
      }

      var result = m_registryKey.GetValue(valueName);
      // A stored value of another type becomes null here, so it counts as different and is
      // overwritten.
      T currentValue = result as T;

      Logger.Log.Trace("Registry: CheckAndRewrite name - '{0}' currentValue - '{1}' value - '{2}'.", 
        valueName, currentValue, value);

      // object.Equals compares strings and boxed numbers by value, so an unchanged value causes no
      // write and leaves IsModified as it was.
      if (object.Equals(currentValue, value))
      {
        return;
      }

      if (value is string)
      {
        m_registryKey.SetValue(valueName, value, RegistryValueKind.String);
      }
      else
      {
        m_registryKey.SetValue(valueName, value, RegistryValueKind.DWord);
      }

      m_bModified = true;
    }

    public bool IsModified { get { return m_bModified; } }

    private RegistryKey m_registryKey;

    private bool m_bModified = false;

  }
}
