/*
 * Wraps a WMI object as a ManagementObject bound to the same path and reloads it on construction.
 * It adds typed property reads, a text dump, equality by property, parent lookup through SetupApi
 * device nodes, and calls to the Enable and Disable methods. Reads convert with Convert.ChangeType
 * and fall back to the default value. Refresh tolerates NotFound, so a device that has been
 * removed does not throw.
 */
using System;
using System.Management;
using System.Threading;
using IxneFenLib;

namespace ACDeviceLib
{
  public class Win32_Class : ManagementObject
  {

    public Win32_Class(ManagementObject item) : base(item.Path)
    {
      this.Refresh();
    }

    /// <summary>
    /// Compare two Win32_Class Objects for equality.
    /// </summary>
    /// <param name="other">The other object.</param>
    /// <returns></returns>
    /// <remarks>
    /// Equality is true iff each item of the two object's properties are equaling in value.
    /// </remarks>
    public virtual bool Equals(Win32_Class other)
    {
      bool result = false;
      // Different property counts mean unequal. Otherwise each property is compared as its string
      // form, and values that fail conversion both read as null and so match.
      if (other.Properties.Count == this.Properties.Count)
      {
        result = true;
        foreach (PropertyData p in this.Properties)
        {
          result = result & (other.Get<string>(p.Name) == this.Get<string>(p.Name));
          if (!result) break;
        }
      }
      return result;
    }

    #region public methods
    public T Get<T>(string name)
    {T result = default(T);
      // The indexer is tried first; if it gives null, the properties are scanned by name. Any
      // exception leaves default(T), for example null for string or 0 for int.
      try { if (this[name] != null) { result = (T)Convert.ChangeType(this[name], typeof(T)); }
        else
        {
          foreach(var property in this.Properties)
          {
            if (property.Name == name)
            {
              result = (T)Convert.ChangeType(property.Value, typeof(T));
              break;
            }
          }
        }
      } catch { }
      return result;
    }
    public string Dump(string indent=null)
    {
      // Writes the Name value, then one tab-indented Name:Value line per property; null values
      // print as empty.
      string result = indent + (string)this["Name"] + "\n";
      foreach(var prop in this.Properties)
      {
        result += indent + "\t" + prop.Name + ":" + prop.Value?.ToString() + "\n";
      }
      return result;
    }
    public ManagementObject GetParent()
    {
      ManagementObject result = null;
      IxneFenLib.SetupApi.DEVINST devInst;
      // Finds the device node from PNPDeviceID, reads its parent's device ID, finds that node and
      // builds a ManagementObject for it. Returns null if either lookup fails.
      SetupApi.CR_RESULT cmResult = SetupApi.CM_Locate_DevNodeA(out devInst, this.Get<string>("PNPDeviceID"), 0);
      if (cmResult == SetupApi.CR_RESULT.CR_SUCCESS)
      {
        // get the parent deviceid
        cmResult = SetupApi.CM_Locate_DevNodeA(out devInst, SetupApi.GetProperty(devInst, SetupApi.DEVPKEY_Device_Parent), 0);
        if (cmResult == SetupApi.CR_RESULT.CR_SUCCESS)
        {
          result = SetupApi.MakeManagementObject(devInst);
        }
      }
      return result;
    }

    public virtual void Refresh()
    {
      try { this.Get(); }
      catch (ManagementException me)
      {
        // NotFound leaves the object as it was; other management errors propagate.
        if (me.ErrorCode != ManagementStatus.NotFound)
          throw me;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    public virtual bool Enable()
    {
      bool result = false;
      try {
        // A ManagementException leaves false; on success the object is reloaded to show its new
        // state.
        this.InvokeMethod("Enable", null, null);
        this.Refresh();
        result = true;
      }
      catch (ManagementException) { }
      return result;
    }

    public virtual bool Disable()
    {
      bool result = false;
      try
      {
        this.InvokeMethod("Disable", null, null);
        // Waits 500 ms after the call and, unlike Enable, does not reload.
        System.Threading.Thread.Sleep(500);
        result = true;
      }
      catch (ManagementException) { }
      return result;
    }
    #endregion
  }
}
