/*
 * Runs WMI queries of the form select * from a class, with an optional WHERE clause, and returns
 * the matched objects as a list. Query uses the default scope and QueryScope an explicit one. Both
 * catch every exception, so a failure gives an empty or partial list.
 */
using System.Collections.Generic;
using System.Management;


namespace ACDeviceLib
{


  public class WMI
  {
    public static List<ManagementObject> Query(string wmiClass, string queryFilter="")
    {
      List<ManagementObject> moList = new List<ManagementObject>();

      string sQuery = string.Format("select * from {0}", wmiClass);
      // The filter is added as is after WHERE, so class Win32_PnPEntity with filter Name='X'
      // becomes select * from Win32_PnPEntity WHERE Name='X'.
      if (string.Empty != queryFilter)
      {
        sQuery += string.Format(" WHERE {0}", queryFilter);

      }

      try 
      {
        using (ManagementObjectSearcher mos = new ManagementObjectSearcher(sQuery))
        using (ManagementObjectCollection results = mos.Get())
        foreach (ManagementObject mo in results)
        {
          moList.Add(mo);
        }
      }
      catch { }
      return moList;
    }

    public static List<ManagementObject> QueryScope(string wmiScope, string wmiClass, string queryFilter=null)
    {
      List<ManagementObject> moList = new List<ManagementObject>();

      string sQuery = string.Format("select * from {0}", wmiClass);
      // Null and empty filters both leave the query unfiltered.
      if (string.Empty != queryFilter && queryFilter !=null)
      {
        sQuery += string.Format(" WHERE {0}", queryFilter);

      }

      try
      {
        using (ManagementObjectSearcher mos = new ManagementObjectSearcher(wmiScope, sQuery))
        using (ManagementObjectCollection results = mos.Get())
        foreach (ManagementObject mo in results)
        {
          moList.Add(mo);
        }
      }
      catch { }
      // Objects collected before an exception are still returned.
      return moList;
    }
  }
}
