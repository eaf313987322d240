/*
 * Wraps NicDevice to tell apart USB network adapters whose PnP device ID starts with a VID/PID in
 * the table below from the machine's other adapters. FindTargetNic returns the first listed
 * adapter that is connected or reports media disconnected; FindPrimaryNic picks a connected
 * physical unlisted adapter, preferring wired 802.3 Ethernet and falling back to Wi-Fi. Each
 * lookup returns null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;

using ACDeviceLib;
using IxneFenLib.SetupApi;

namespace INT127Service
{
    class QuavazoNic : NicDevice
    {
        /// <summary>
        /// Matching compares only the first ccVidPid characters, taken from the first entry, so
        /// every entry must have that same length of 21 characters; a repeated entry is harmless
        /// because matching stops at the first hit.
        /// </summary>
        static readonly String[] quavazoNicVidPids =
        {
            @"USB\VID_0BDA&PID_8153".ToUpper(),
            @"USB\VID_17E9&PID_6000".ToUpper(),
            @"USB\VID_0B95&PID_1790".ToUpper(),
            @"USB\VID_0BDA&PID_8156".ToUpper(),
            @"USB\VID_0BDA&PID_8153".ToUpper()
        };

        static readonly int ccVidPid = quavazoNicVidPids[0].Length;
        static readonly String networkDeviceClass = @"Win32_NetworkAdapter";

        protected QuavazoNic() : base(null){ }

        public QuavazoNic(ManagementObject item) : base(item) { }
        public QuavazoNic(DEVINST devinst) : base(devinst) { }

        /// <summary>
        /// Checks adapters in enumeration order and stops at the first that is a hardware device, a
        /// physical adapter and a listed VID/PID, and is either connected or has
        /// NetConnectionStatus equal to INT127Service.networkConnectionStatusMediaDisconnected; a
        /// listed adapter in any other status is skipped.
        /// </summary>
        public static QuavazoNic FindTargetNic()
        {
            QuavazoNic target = null;

            NicDeviceList nics = new NicDeviceList();

            if (nics.Children.Count > 0)
            {
                foreach (NicDevice nicDevice in nics.Children)
                {
                    QuavazoNic nic = new QuavazoNic(nicDevice);

                    bool physicalAdapter = nic.Get<bool>(@"PhysicalAdapter");
                    bool hardwareDevice = NicDevice.IsHardwareDeviceName(nic.PNPDeviceID);
                    // All three properties are read for every enumerated adapter, before the
                    // filter is applied.
                    int networkConnectionStatus = nic.Get<int>(@"NetConnectionStatus");

                    if (hardwareDevice && physicalAdapter && nic.IsQuavazoNic())
                    {
                        if (nic.IsConnected || INT127Service.networkConnectionStatusMediaDisconnected == networkConnectionStatus)
                        { 
                            target = nic;
                            break;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Null or too-short IDs give false. Example: usb\vid_0bda&amp;pid_8153\123 is cut to its
        /// first 21 characters and upper-cased to USB\VID_0BDA&amp;PID_8153, which matches; both
        /// sides are upper-cased, so case never matters.
        /// </summary>
        public static bool IsQuavazoNic(String PnpDeviceId)
        {
            bool isQuavazo = false;

            if (!String.IsNullOrEmpty(PnpDeviceId) && ccVidPid <= PnpDeviceId.Length)
            {
                String vidPid = PnpDeviceId.Substring(0, ccVidPid).ToUpper();

                foreach (String knownVidPid in quavazoNicVidPids)
                {
                    if (knownVidPid.ToUpper().Equals(vidPid))
                    {
                        isQuavazo = true;
                        break;
                    }
                }
            }

            return isQuavazo;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the WMI class name with Win32_NetworkAdapter; a null
        /// device gives false.
        /// </summary>
        static bool IsNetworkDevice(NicDevice device)
        {
            bool isNetwork = false;
            if (null != device)
            {
                String className = GetClassName(device);
                isNetwork = (className == networkDeviceClass);
            }
            return isNetwork;
        }

        protected static String GetClassName(NicDevice nicDevice)
        {
            String className = String.Empty;

            if (null != nicDevice && null != nicDevice.ClassPath && null != nicDevice.ClassPath.ClassName)
            {
                className = nicDevice.ClassPath.ClassName;
            }

            return className;
        }

        /// <summary>
        /// The PnP ID is read only after the class check, so non-network devices are never matched
        /// against the table.
        /// </summary>
        public bool IsQuavazoNic()
        {
            bool isQuavazo = false;

            if (IsNetworkDevice(this))
            {
                String PnpDeviceId = Get<String>(@"PNPDeviceID");

                isQuavazo = IsQuavazoNic(PnpDeviceId);
            }
            return isQuavazo;
        }

        /// <summary>
        /// Hides the base lookup and returns null unless the found device's class is
        /// Win32_NetworkAdapter, which covers the case where nothing is found.
        /// </summary>
        public static new QuavazoNic FindNic(String DeviceID)
        {
            NicDevice nic = NicDevice.FindNic(DeviceID);

            QuavazoNic quavazoNic = null;

            if (IsNetworkDevice(nic))
            {
                quavazoNic = new QuavazoNic(nic);
            }
            return quavazoNic;
        }

        public static new QuavazoNic FindNic(DEVINST devInst)
        {
            NicDevice nic = NicDevice.FindNic(devInst);

            QuavazoNic quavazoNic = null;

            if (IsNetworkDevice(nic))
            {
                quavazoNic = new QuavazoNic(nic);
            }
            return quavazoNic;
        }

        /// <summary>
        /// First collects connected, physical, unlisted network adapters, splitting them by
        /// IsWiFiNic. A wired adapter is chosen only if its AdapterTypeId parses to Ethernet802_3,
        /// and Convert.ToInt64 throws FormatException for a non-numeric string. Wired adapters of
        /// other types are not reconsidered, so without an 802.3 match the result is the first
        /// Wi-Fi adapter with a non-null AdapterTypeId, or null.
        /// </summary>
        public static QuavazoNic FindPrimaryNic()
        {
            QuavazoNic primary = null;
            NicDeviceList pciAdapters = new NicDeviceList();

            List<NicDevice> connectedEthernetDevices = new List<NicDevice>();
            List<NicDevice> connectedWiFiDevices = new List<NicDevice>();

            foreach (NicDevice device in pciAdapters.Children)
            {
                if (IsNetworkDevice(device))
                {
                    QuavazoNic nic = new QuavazoNic(device);

                    bool isPhysical = nic.Get<bool>(@"PhysicalAdapter");

                    if (nic.IsConnected && isPhysical && !nic.IsQuavazoNic())
                    {
                        if (!device.IsWiFiNic())
                        {
                            connectedEthernetDevices.Add(nic);
                        }
                        else
                        {
                            connectedWiFiDevices.Add(nic);
                        }
                    }
                }
            }

            if (connectedEthernetDevices.Any())
            {
                foreach (NicDevice device in connectedEthernetDevices)
                {
                    QuavazoNic nic = new QuavazoNic(device);
                    String adapterTypeIdString = nic.Get<String>(@"AdapterTypeId");
                    if (null != adapterTypeIdString)
                    {
                        NicDevice.AdapterTypeIds? typeId = (NicDevice.AdapterTypeIds)Convert.ToInt64(adapterTypeIdString);

                        if (typeId != null)
                        {
                            if (NicDevice.AdapterTypeIds.Ethernet802_3 == typeId)
                            {
                                primary = nic;
                                break;
                            }
                        }
                    }
                }
            }

            if (null == primary)
            {
                if (connectedWiFiDevices.Any())
                {
                    foreach (NicDevice device in connectedWiFiDevices)
                    {
                        if (IsNetworkDevice(device))
                        {
                            QuavazoNic nic = new QuavazoNic(device);
                            String adapterTypeIdString = nic.Get<String>(@"AdapterTypeId");

                            NicDevice.AdapterTypeIds? typeId =
                                null != adapterTypeIdString ? (NicDevice.AdapterTypeIds)Convert.ToInt64(adapterTypeIdString) : (NicDevice.AdapterTypeIds?)null;

                            if (typeId != null && device.IsWiFiNic())
                            {
                                primary = nic;
                                break;
                            }
                        }
                    }
                }
            }
            return primary;
        }
    }
}
