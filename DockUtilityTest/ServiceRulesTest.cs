/*
 * Tests the service-side rules: how INT127Status combines its state bits with its MAC address,
 * which PNP device IDs count as dock adapters, the delivery order and shutdown of
 * DeviceEventsList, and how INT127Registry reads fall back to defaults. It derives from
 * DeviceTableTest, so the registry keys written here are removed before and after each test.
 */
using System.Collections.Generic;
using System.Linq;
using ACDeviceLib;
using CyriBex;
using INT127Pipes;
using INT127Service;
using Microsoft.Win32;
using Xunit;
using State = INT127Pipes.INT127Status.ServiceState;

namespace DockUtilityTest
{
    /// <summary>
    /// The rules that the service's jobs rest on.
    /// </summary>
    public class ServiceRulesTest : DeviceTableTest
    {
        [Fact]
        public void StatusIsOkOnlyWithoutAnotherBitAndTheAddressSetsTheDockBit()
        {
            var status = new INT127Status();
            Assert.Equal(State.Default, status.State);
            // OK does not combine with another bit: setting both keeps only the other bit.
            status.State = State.DockDisconnected | State.OK;
            Assert.Equal(State.DockDisconnected, status.State);
            status.State = (State)0x10000;
            Assert.Equal(State.OK, status.State);

            // An empty address sets DockDisconnected and reads back as the placeholder; setting a
            // real address clears the bit again.
            status.CurrentMac = string.Empty;
            Assert.Equal(State.DockDisconnected, status.State);
            Assert.Equal("XX:XX:XX:XX:XX:XX", status.CurrentMac);
            status.CurrentMac = DockMac;
            Assert.Equal(State.OK, status.State);

            // Both the state and the address survive a round trip through ToJson,
            // JsonClassFromPayload and CreateInstance.
            status.State = State.NoService;
            string json = string.Empty;
            JsonPayload.JsonClassFromPayload(status.ToJson(), ref json);
            INT127Status received = INT127Status.CreateInstance(json);
            Assert.Equal(State.NoService, received.State);
            Assert.Equal(DockMac, received.CurrentMac);
        }

        [Fact]
        public void DockAdaptersAreKnownByTheirVidPidPrefix()
        {
            // Matching is by prefix and ignores case. A changed ID, an ID cut short before the
            // prefix ends, or null does not match.
            Assert.True(QuavazoNic.IsQuavazoNic(@"USB\VID_0BDA&PID_8153\000001000000"));
            Assert.True(QuavazoNic.IsQuavazoNic(@"usb\vid_17e9&pid_6000\1"));
            Assert.False(QuavazoNic.IsQuavazoNic(@"USB\VID_0BDA&PID_8152\000001000000"));
            Assert.False(QuavazoNic.IsQuavazoNic(@"USB\VID_0BDA"));
            Assert.False(QuavazoNic.IsQuavazoNic(null));

            Assert.True(new QuavazoNic(NicDevice.FindNic("7")).IsQuavazoNic());
            // A WMI PnP entity wrapped as a dock adapter is checked by its own ID and fails.
            Assert.False(new QuavazoNic(WMI.Query("Win32_PnPEntity").Single()).IsQuavazoNic());
        }

        [Fact]
        public void DeviceEventsArriveInOrderUntilTheListIsTerminated()
        {
            var events = new DeviceEventsList();
            var seen = new List<string>();
            events.DeviceEvent += (sender, e) => { lock (seen) seen.Add(((DeviceEventArgs)e).deviceEvent.Device); };

            foreach (string device in new[] { "a", "b", "c" })
            {
                events.PushEvent(new DeviceEvent(DeviceEvent.DeviceEventType.arrival, device));
            }
            // A null event pushed after the real ones must not reach the handlers, so exactly
            // three events are seen.
            events.PushEvent(null);
            WaitFor(() => seen.Count == 3, "the events");
            events.Terminate();
            // An event pushed after Terminate is not delivered, so seen still holds only a, b and
            // c.
            events.PushEvent(new DeviceEvent(DeviceEvent.DeviceEventType.removal, "d"));

            Assert.Equal(new[] { "a", "b", "c" }, seen);
        }

        [Fact]
        public void RegistryReadsFallBackToTheirDefaults()
        {
            var registry = new INT127Registry(RegistryHive.LocalMachine);
            // The MAC is written as a string, so the integer read of the same value further down
            // takes its mismatch path.
            registry.WriteSubkey(@"Primary NIC\MAC", PrimaryMac);
            int number;
            string text;
            // A value that does not exist still reads as true and hands back the caller's default.
            Assert.True(registry.ReadSubkey("Enabled", out number, 5));
            Assert.Equal(5, number);
            Assert.True(registry.ReadSubkey(@"Dock NIC\DeviceID", out text, "<Unknown>"));
            Assert.Equal("<Unknown>", text);

            registry.WriteSubkey("Enabled", 1);
            Assert.True(registry.ReadSubkey("Enabled", out number, 0));
            Assert.Equal(1, number);
            // Reading a string value as an int returns false and hands back the default.
            Assert.False(registry.ReadSubkey(@"Primary NIC\MAC", out number, 7));
            Assert.Equal(7, number);
        }
    }
}
