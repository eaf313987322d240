using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using IxneFenLib;
using IxneFenLib.SetupApi;

namespace ACDeviceLib
{
    /// <summary>
    /// A network adapter: the WMI Win32_NetworkAdapter object of a device.
    /// </summary>
    public class NicDevice : Win32_Class
    {
        /// <summary>
        /// WMI AdapterTypeId values.
        /// </summary>
        public enum AdapterTypeIds
        {
            Ethernet802_3 = 0,
            TokenRing802_5 = 1,
            FDDI = 2,
            WAN = 3,
            LocalTalk = 4,
            EthernetDIX = 5,
            ARCNET = 6,
            ARCNET878_2 = 7,
            ATM = 8,
            Wireless = 9,
            InfraredWireless = 10,
            Bpc = 11,
            CoWan = 12,
            IEEE1394 = 13
        }

        const int netConnectionStatusConnected = 2;
        const string driverKeyFormat = @"SYSTEM\CurrentControlSet\Control\Class\{{4d36e972-e325-11ce-bfc1-08002be10318}}\{0:D4}";
        const string networkAddressValue = "NetworkAddress";
        static readonly string[] wiFiNameParts = { "Wireless", "Wi-Fi", "WLAN", "802.11" };

        private string macAddress = null;

        public NicDevice(ManagementObject item) : base(item) { }
        public NicDevice(DEVINST devInst) : base(SetupApi.MakeManagementObject(devInst)) { }

        public string DeviceID { get { return Get<string>("DeviceID"); } }
        public string PNPDeviceID { get { return Get<string>("PNPDeviceID"); } }
        public string Name { get { return Get<string>("Name"); } }
        public bool IsConnected { get { return netConnectionStatusConnected == Get<int>("NetConnectionStatus"); } }

        /// <summary>
        /// The address WMI reports, or the one given back here while WMI reports none.
        /// </summary>
        public string MACAddress
        {
            get
            {
                string reported = Get<string>("MACAddress");
                return string.IsNullOrEmpty(reported) ? macAddress : reported;
            }
            set { macAddress = value; }
        }

        public static NicDevice FindNic(string deviceID)
        {
            ManagementObject found = WMI.Query("Win32_NetworkAdapter", $"DeviceID='{deviceID}'").FirstOrDefault();
            return (null == found) ? null : new NicDevice(found);
        }

        public static NicDevice FindNic(DEVINST devInst)
        {
            ManagementObject found = SetupApi.MakeManagementObject(devInst);
            return (null == found) ? null : new NicDevice(found);
        }

        /// <summary>
        /// The device node of a device interface path or PNP device ID; its devnode is
        /// INVALID_HANDLE_VALUE when the device is not present.
        /// </summary>
        public static DEVINST DevInstFromName(string deviceName)
        {
            DEVINST devInst;
            if (SetupApi.CR_RESULT.CR_SUCCESS != SetupApi.CM_Locate_DevNodeA(out devInst, PnpDeviceIdFromName(deviceName), 0))
            {
                devInst.devnode = Win32.INVALID_HANDLE_VALUE;
            }
            return devInst;
        }

        /// <summary>
        /// The device name of a DBT_DEVTYP_DEVICEINTERFACE device event; null for other events.
        /// </summary>
        public static string GetDeviceNameFromDeviceEvent(IntPtr eventData)
        {
            string deviceName = null;
            Win32.DEV_BROADCAST_HDR hdr = (Win32.DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(Win32.DEV_BROADCAST_HDR));
            if (Win32.DBT_DEVTYP_DEVICEINTERFACE == hdr.dbch_devicetype)
            {
                IntPtr namePtr = IntPtr.Add(eventData, (int)Marshal.OffsetOf(typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name"));
                deviceName = Marshal.PtrToStringUni(namePtr);
            }
            return deviceName;
        }

        /// <summary>
        /// A device on the PCI or USB bus, not a software or virtual one.
        /// </summary>
        public static bool IsHardwareDeviceName(string deviceName)
        {
            return IsUsbDeviceName(deviceName) || HasBus(deviceName, @"PCI\");
        }

        public static bool IsUsbDeviceName(string deviceName)
        {
            return HasBus(deviceName, @"USB\");
        }

        public static bool WlanRegisterNotification(Win32.WLAN_NOTIFICATION_CALLBACK callback, IntPtr context)
        {
            return Wlan.RegisterNotification(callback, context);
        }

        public bool IsWiFiNic()
        {
            string name = Name ?? string.Empty;
            return wiFiNameParts.Any(part => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Turns the adapter's radio on.
        /// </summary>
        public bool EnableWiFi()
        {
            Guid interfaceGuid;
            return Guid.TryParse(Get<string>("GUID"), out interfaceGuid) && Wlan.SetRadioOn(interfaceGuid);
        }

        public bool MatchesPNPDeviceID(string deviceName)
        {
            return string.Equals(PnpDeviceIdFromName(deviceName), PNPDeviceID, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the address the adapter takes when it is next enabled (its NetworkAddress under its
        /// driver key); null deletes it, so the adapter takes its burnt-in address again. With
        /// restart the adapter is disabled and enabled here.
        /// </summary>
        public bool SwapMac(string mac, bool restart)
        {
            bool result = false;
            try
            {
                using (RegistryKey driverKey = Registry.LocalMachine.CreateSubKey(string.Format(driverKeyFormat, Convert.ToInt32(DeviceID))))
                {
                    if (null == mac)
                    {
                        driverKey.DeleteValue(networkAddressValue, false);
                    }
                    else
                    {
                        driverKey.SetValue(networkAddressValue, mac.Replace(":", "").Replace("-", ""));
                    }
                }
                result = !restart || (Disable() && Enable());
            }
            catch (Exception e)
            {
                Logger.LogError($"{typeof(NicDevice)}.{MethodBase.GetCurrentMethod().Name} : {Name} Exception={e.Message}");
            }
            return result;
        }

        /// <summary>
        /// Takes the other adapter's address; null restores the burnt-in address.
        /// </summary>
        public bool SwapMac(NicDevice nic, bool restart)
        {
            return SwapMac(nic?.MACAddress, restart);
        }

        /// <summary>
        /// The PNP device ID (USB\VID_0BDA&amp;PID_8153\serial) that a device interface path
        /// (\\?\USB#VID_0BDA&amp;PID_8153#serial#{guid}) names; any other name is returned as it is.
        /// </summary>
        static string PnpDeviceIdFromName(string deviceName)
        {
            string result = deviceName;
            if ((null != deviceName) && deviceName.StartsWith(@"\\?\"))
            {
                result = deviceName.Substring(4);
                int classGuid = result.LastIndexOf("#{");
                result = ((0 <= classGuid) ? result.Substring(0, classGuid) : result).Replace('#', '\\');
            }
            return result;
        }

        static bool HasBus(string deviceName, string bus)
        {
            string pnpDeviceId = PnpDeviceIdFromName(deviceName);
            return (null != pnpDeviceId) && pnpDeviceId.StartsWith(bus, StringComparison.OrdinalIgnoreCase);
        }
    }
}
