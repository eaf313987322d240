/*
 * Reads device node properties through cfgmgr32 and turns a node into its WMI object. GetProperty
 * fills a fixed buffer through CM_Get_DevNode_PropertyW and decodes it as UTF-16.
 * MakeManagementObject uses GetProperty to read the instance ID, escapes it for WQL, and asks WMI
 * first for a network adapter and then for any PnP entity with that ID. NicDevice's DEVINST
 * constructor and FindNic both build their objects this way.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using IxneFenLib.SetupApi;

namespace ACDeviceLib
{
    /// <summary>
    /// The configuration manager's device tree (cfgmgr32) and the WMI object of a device node.
    /// </summary>
    public class SetupApi
    {
        public enum CR_RESULT : int
        {
            CR_SUCCESS = 0x00
        }

        /// <summary>
        /// Sequential layout matches the native DEVPROPKEY, which is a format GUID followed by a
        /// property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVPROPKEY
        {
            public Guid fmtid;
            public int pid;

            /// <summary>
            /// The GUID string must parse, or the Guid constructor throws while the static keys are
            /// built.
            /// </summary>
            public DEVPROPKEY(string fmtid, int pid)
            {
                this.fmtid = new Guid(fmtid);
                this.pid = pid;
            }
        }

        public static readonly DEVPROPKEY DEVPKEY_Device_Parent = new DEVPROPKEY("4340a6c5-93fa-4706-972c-7b648008a5a7", 8);
        static readonly DEVPROPKEY DEVPKEY_Device_InstanceId = new DEVPROPKEY("78c34fc8-104a-4aca-9ea4-524d52996e57", 256);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Ansi)]
        public static extern CR_RESULT CM_Locate_DevNodeA(out DEVINST devInst, string deviceID, int flags);

        [DllImport("cfgmgr32.dll")]
        static extern CR_RESULT CM_Get_DevNode_PropertyW(int devInst, ref DEVPROPKEY propertyKey, out int propertyType, byte[] buffer, ref int bufferSize, int flags);

        /// <summary>
        /// A string property of the device node; null when it has none.
        /// </summary>
        public static string GetProperty(DEVINST devInst, DEVPROPKEY propertyKey)
        {
            byte[] buffer = new byte[1024];
            // bufferSize goes in as the buffer's capacity and comes back as the count of bytes
            // written, so only those bytes are decoded before the trailing NUL characters are
            // trimmed.
            int bufferSize = buffer.Length;
            int propertyType;
            string result = null;
            if (CR_RESULT.CR_SUCCESS == CM_Get_DevNode_PropertyW(devInst.devnode, ref propertyKey, out propertyType, buffer, ref bufferSize, 0))
            {
                result = Encoding.Unicode.GetString(buffer, 0, bufferSize).TrimEnd('\0');
            }
            return result;
        }

        /// <summary>
        /// The device node's Win32_NetworkAdapter, else its Win32_PnPEntity; null when WMI has
        /// neither.
        /// </summary>
        public static ManagementObject MakeManagementObject(DEVINST devInst)
        {
            ManagementObject result = null;
            string instanceId = GetProperty(devInst, DEVPKEY_Device_InstanceId);
            if (null != instanceId)
            {
                // WQL string literals treat backslash as an escape, so every backslash is doubled:
                // USB\A\B becomes USB\\A\\B.
                string wqlId = instanceId.Replace(@"\", @"\\");
                // The ?? falls back to Win32_PnPEntity only when no adapter has this PNPDeviceID,
                // so a device that is not a network adapter still yields an object.
                result = WMI.Query("Win32_NetworkAdapter", $"PNPDeviceID='{wqlId}'").FirstOrDefault()
                    ?? WMI.Query("Win32_PnPEntity", $"DeviceID='{wqlId}'").FirstOrDefault();
            }
            return result;
        }
    }
}
