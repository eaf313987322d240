/*
 * Exercises WMI queries, NicDevice and its Win32_Class base against the device table file that
 * DeviceTableTest copies for each test. The dock adapter has DeviceID 7. It is reached both by
 * that WMI ID and by its device interface path, dockPath. The tests check property reads, disable
 * and enable, unplugging, equality by properties, and device-name parsing.
 */
using System.Linq;
using ACDeviceLib;
using IxneFenLib;
using Xunit;

namespace DockUtilityTest
{
    /// <summary>
    /// ACDeviceLib as the service uses it, on the stand-ins' device table.
    /// </summary>
    public class DeviceLibTest : DeviceTableTest
    {
        /// <summary>
        /// PnpDeviceIdFromName strips the \\?\ prefix and the #{guid} tail from this path and turns
        /// each # into \, which gives the PNPDeviceID used in the filter query below.
        /// </summary>
        const string dockPath = @"\\?\USB#VID_0BDA&PID_8153#000001000000#{cac88484-7515-4c03-82e6-71a87abac361}";

        [Fact]
        public void WmiQueryAnswersWithAndWithoutAFilter()
        {
            Assert.Equal(new[] { "1", "2", "7" }, WMI.Query("Win32_NetworkAdapter").Select(item => (string)item["DeviceID"]));
            Assert.Equal("7", WMI.Query("Win32_NetworkAdapter", @"PNPDeviceID='USB\\VID_0BDA&PID_8153\\000001000000'").Single()["DeviceID"]);
            Assert.Empty(WMI.Query("Win32_NetworkAdapter", "DeviceID='99'"));
            // A filter the query cannot match against a property yields no results rather than an
            // exception.
            Assert.Empty(WMI.Query("Win32_NetworkAdapter", "DeviceID ~ 7"));
            Assert.Single(WMI.QueryScope(@"root\cimv2", "Win32_PnPEntity"));
        }

        [Fact]
        public void Win32ClassReadsSwitchesAndFindsTheParentOfADevice()
        {
            NicDevice dock = NicDevice.FindNic("7");
            Assert.True(dock.Get<bool>("PhysicalAdapter"));
            // A property the object lacks reads as the type's default, here 0.
            Assert.Equal(0, dock.Get<int>("NoSuchProperty"));
            Assert.StartsWith("USB GbE Dock Ethernet Adapter\n", dock.Dump());
            Assert.Contains("\tMACAddress:" + DockMac + "\n", dock.Dump());
            Assert.Equal("Generic USB Hub", dock.GetParent()["Name"]);

            Assert.True(dock.Disable());
            Assert.False(Enabled("7"));
            // After disabling and refreshing, the adapter reports no MAC address; enabling it
            // brings the address back.
            dock.Refresh();
            Assert.Null(dock.Get<string>("MACAddress"));
            Assert.True(dock.Enable());
            Assert.Equal(DockMac, dock.Get<string>("MACAddress"));

            // Once unplugged, the dock still reports its MAC address, but it has no parent. Its
            // interface path also no longer locates a device node, so DevInstFromName returns
            // INVALID_HANDLE_VALUE.
            SetDockPresent(false);
            dock.Refresh();
            Assert.Equal(DockMac, dock.Get<string>("MACAddress"));
            Assert.Null(dock.GetParent());
            Assert.Equal(Win32.INVALID_HANDLE_VALUE, NicDevice.DevInstFromName(dockPath).devnode);
        }

        [Fact]
        public void Win32ClassesAreEqualWhenEveryPropertyIs()
        {
            NicDevice dock = NicDevice.FindNic("7");
            Assert.True(dock.Equals(NicDevice.FindNic("7")));
            Assert.False(dock.Equals(NicDevice.FindNic("1")));
            Assert.False(dock.Equals(new NicDevice(WMI.Query("Win32_PnPEntity").Single())));
            // Disabling changes a property, so the object read earlier no longer equals a fresh
            // query.
            dock.Disable();
            Assert.False(dock.Equals(NicDevice.FindNic("7")));
        }

        [Fact]
        public void DeviceNamesAreReadFromPnpDeviceIdsAndInterfacePaths()
        {
            Assert.True(NicDevice.IsHardwareDeviceName(dockPath));
            Assert.True(NicDevice.IsHardwareDeviceName(@"PCI\VEN_8086&DEV_15D7\3&11583659&0&FE"));
            Assert.False(NicDevice.IsHardwareDeviceName(@"\\?\SWD#MSRRAS#MS_NDISWANIP#{cac88484-7515-4c03-82e6-71a87abac361}"));
            Assert.False(NicDevice.IsHardwareDeviceName(null));
            Assert.False(NicDevice.IsUsbDeviceName(@"PCI\VEN_8086&DEV_15D7\3&11583659&0&FE"));

            // Matching ignores case, so the lowercased interface path still matches the reported
            // PNPDeviceID.
            Assert.True(NicDevice.FindNic("7").MatchesPNPDeviceID(dockPath.ToLower()));
            Assert.True(NicDevice.FindNic("7").MatchesPNPDeviceID(@"USB\VID_0BDA&PID_8153\000001000000"));
            Assert.False(NicDevice.FindNic("1").MatchesPNPDeviceID(dockPath));
        }
    }
}
