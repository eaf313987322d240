/*
 * Base class for tests that touch devices. The constructor copies the device table file to a temp
 * path, points DOCK_DEVICE_TABLE at that copy, clears DISPLAY and removes the registry keys the
 * code writes. Dispose restores DISPLAY, clears the registry again and deletes the copy. Helpers
 * read and edit the table by WMI DeviceID, read driver-key addresses, poll for conditions and
 * reach non-public members by reflection. Parallel test runs are switched off for the assembly,
 * since the tests share process-wide environment variables and registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DockUtilityTest
{
    /// <summary>
    /// Gives each test its own copy of the stand-ins' device table and no user session, and
    /// removes the registry keys that the code writes.
    /// </summary>
    public abstract class DeviceTableTest : IDisposable
    {
        protected const string PrimaryMac = "8C:16:45:11:22:33";
        protected const string DockMac = "00:E0:4C:68:01:02";
        protected const string ProductKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Quavazo International, Inc.\DockUtility";
        const string driverKeys = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\";
        /// <summary>
        /// DISPLAY is captured before the constructor clears it, so Dispose and UseSession can put
        /// the original value back.
        /// </summary>
        readonly string display = Environment.GetEnvironmentVariable("DISPLAY");
        readonly string table = Path.GetTempFileName();

        protected DeviceTableTest()
        {
            // The source file sits two directories above the test binaries. Overwrite is true
            // because GetTempFileName has already created an empty file at the target path.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "devices.txt"), table, true);
            Environment.SetEnvironmentVariable("DOCK_DEVICE_TABLE", table);
            Environment.SetEnvironmentVariable("DISPLAY", null);
            // Clearing at the start means a test never sees keys left behind by an earlier run
            // that failed.
            ClearRegistry();
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("DISPLAY", display);
            ClearRegistry();
            File.Delete(table);
        }

        protected void UseSession()
        {
            // Restores the captured DISPLAY for the rest of the test, for tests that need a user
            // session.
            Environment.SetEnvironmentVariable("DISPLAY", display);
        }

        static void ClearRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Quavazo International, Inc.", false);
            // These four-digit names match the driver keys that NicDevice.SwapMac writes through
            // its {0:D4} format for DeviceIDs 1, 2 and 7.
            foreach (string deviceId in new[] { "0001", "0002", "0007" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(driverKeys + deviceId, false);
            }
        }

        protected static string NetworkAddress(string deviceId)
        {
            // Returns null when either the key or the value is absent.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + driverKeys + deviceId, "NetworkAddress", null) as string;
        }

        /// <summary>
        /// The device's field in the table, by WMI DeviceID (8 present, 9 enabled).
        /// </summary>
        protected string TableField(string deviceId, int field)
        {
            // Each line is split on '|', and field 3 holds the DeviceID. The first line that is
            // long enough and matches is used; First throws when no line does.
            return File.ReadAllLines(table).Select(l => l.Split('|')).First(d => d.Length > field && d[3] == deviceId)[field];
        }

        protected bool Enabled(string deviceId)
        {
            return TableField(deviceId, 9) == "1";
        }

        /// <summary>
        /// Plugs or unplugs the dock, as README says: its present field.
        /// </summary>
        protected void SetDockPresent(bool present)
        {
            string[] lines = File.ReadAllLines(table);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] d = lines[i].Split('|');
                // Only the dock's line, DeviceID 7, is changed; every other line is written back
                // as it was.
                if (d.Length > 8 && d[3] == "7")
                {
                    d[8] = present ? "1" : "0";
                    lines[i] = string.Join("|", d);
                }
            }
            // The complete new contents go to a side file, which File.Replace then swaps in, so
            // the table is not rewritten in place.
            File.WriteAllLines(table + ".new", lines);
            File.Replace(table + ".new", table, null);
        }

        /// <summary>
        /// The address that WMI reports for the adapter.
        /// </summary>
        protected static string ReportedMac(string deviceId)
        {
            // Single throws unless exactly one adapter has this ID.
            return (string)ACDeviceLib.WMI.Query("Win32_NetworkAdapter", $"DeviceID='{deviceId}'").Single()["MACAddress"];
        }

        protected static Process[] Notifiers()
        {
            return Process.GetProcessesByName("INT127Notifier");
        }

        /// <summary>
        /// Polls every 100 ms. The assertion fails the test once the limit passes, which defaults
        /// to 20 seconds.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, string what, int milliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A Type argument reads a static member and any other object reads an instance member. A
        /// field is tried before a property; an unknown name makes GetProperty return null, so the
        /// call then throws.
        /// </summary>
        protected static object Member(object target, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, all);
            return (null != field) ? field.GetValue(instance) : type.GetProperty(name, all).GetValue(instance);
        }

        protected static object Call(object target, string name, params object[] args)
        {
            // Without the Static flag, only instance methods are found.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return target.GetType().GetMethod(name, all).Invoke(target, args);
        }
    }
}
