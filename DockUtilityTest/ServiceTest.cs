using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using CyriBex;
using INT127Pipes;
using INT127Service;
using Microsoft.Win32;
using Xunit;

namespace DockUtilityTest
{
    /// <summary>
    /// The service's jobs, run as mono-service runs it: OnStart, the stand-ins' device events and
    /// pipe, OnStop.
    /// </summary>
    public class ServiceTest : DeviceTableTest
    {
        /// <summary>
        /// xUnit builds a new test object per test, so each test gets a fresh service.
        /// </summary>
        INT127Service.INT127Service service = new INT127Service.INT127Service();
        bool stopped = false;

        public override void Dispose()
        {
            try
            {
                // Tests that call Stop themselves set stopped, so OnStop never runs twice.
                if (!stopped)
                {
                    Stop();
                }
            }
            finally
            {
                base.Dispose();
            }
        }

        void Start(bool passThrough)
        {
            if (passThrough)
            {
                // The stored setting that OnStart applies; it must be written before the start.
                Registry.SetValue(ProductKey, "Enabled", 1);
            }
            // Passes the empty argument list that the service control manager gives. The Join
            // makes sure initialization has finished before any assertion.
            Call(service, "OnStart", new object[] { new string[0] });
            ((Thread)Member(service, "initializeThread")).Join();
        }

        /// <summary>
        /// Returns once the restore, on its own thread, is done: that thread then waits on
        /// startedEvent (set here) and ends, letting go of the control lock.
        /// </summary>
        void Stop()
        {
            // OnStop starts the restore on its own thread. Setting startedEvent lets that thread
            // end, and the poll waits until SwapMACActive is true and the lock is free.
            Call(service, "OnStop");
            stopped = true;
            ((EventWaitHandle)Member(service, "startedEvent")).Set();
            Mutex controlLock = (Mutex)Member(service, "controlLock");
            WaitFor(() =>
            {
                // Both a successful WaitOne(0) and an AbandonedMutexException leave this thread
                // owning the mutex. The release below is needed in either case.
                try { return State.SwapMACActive && controlLock.WaitOne(0); }
                catch (AbandonedMutexException) { return true; }
            }, "the adapters restored");
            controlLock.ReleaseMutex();
        }

        INT127State State { get { return (INT127State)Member(service, "state"); } }

        INT127Status Status { get { return (INT127Status)Member(service, "status"); } }

        /// <summary>
        /// The dock reports the address, and the service has seen it back after the dock's reset.
        /// </summary>
        void WaitForDockAddress(string mac)
        {
            // The dock must report the address in WMI and in the status, with SwapMACActive false
            // again. Only then is the state expected to be OK.
            WaitFor(() => mac == ReportedMac("7") && mac == Status.CurrentMac && !State.SwapMACActive, "the dock's address " + mac);
            Assert.Equal(INT127Status.ServiceState.OK, Status.State);
        }

        void WaitForPassThrough()
        {
            WaitForDockAddress(PrimaryMac);
            // Pass-through means both primary adapters, 1 and 2, are disabled.
            Assert.False(Enabled("1") || Enabled("2"));
        }

        [Fact]
        public void StartFindsTheAdaptersRemembersThemAndAppliesTheStoredPassThrough()
        {
            Start(passThrough: true);

            Assert.Equal("1", Registry.GetValue(ProductKey, @"Primary NIC\DeviceID", null));
            Assert.Equal(PrimaryMac, Registry.GetValue(ProductKey, @"Primary NIC\MAC", null));
            Assert.Equal("7", Registry.GetValue(ProductKey, @"Dock NIC\DeviceID", null));
            Assert.True(Status.EnablePassThru);
            WaitForPassThrough();
        }

        [Fact]
        public void PassThroughCommandsFromThePipeSwapAndRestoreTheDockAddress()
        {
            Start(passThrough: false);
            WaitForDockAddress(DockMac);
            var client = new NamedPipeClient(NamedPipes.PipeName);
            bool connected = false;
            client.ConnectionChanged += (sender, e) => connected |= ((ConnectionEventArgs)e).IsConnected;
            try
            {
                WaitFor(() => connected, "the pipe");
                Assert.True(NamedPipes.SendCommand(client, INT127Command.ServiceCommand.EnablePassThru, 1));
                WaitForPassThrough();
                Assert.Equal(1, Registry.GetValue(ProductKey, "Enabled", null));

                Assert.True(NamedPipes.SendCommand(client, INT127Command.ServiceCommand.EnablePassThru, 0));
                WaitForDockAddress(DockMac);
                Assert.True(Enabled("1") && Enabled("2"));
                Assert.Equal(0, Registry.GetValue(ProductKey, "Enabled", null));
                // Turning pass-through off removes the dock's NetworkAddress override.
                Assert.Null(NetworkAddress("0007"));
            }
            finally
            {
                client.Terminate();
            }
        }

        [Fact]
        public void DockRemovalEnablesThePrimariesAndReportsTheDockDisconnected()
        {
            Start(passThrough: true);
            WaitForPassThrough();

            // Unplugs the dock only in the table; the service has to notice the change through its
            // device events.
            SetDockPresent(false);

            WaitFor(() => Enabled("1") && Enabled("2") && Status.State == INT127Status.ServiceState.DockDisconnected, "the dock's removal");
            Assert.Equal("XX:XX:XX:XX:XX:XX", Status.CurrentMac);
        }

        [Fact]
        public void DockArrivalIsTrackedAndTakesThePrimaryAddress()
        {
            // Unplugged before the start, so OnStart finds no dock.
            SetDockPresent(false);
            Start(passThrough: true);
            Assert.Equal(INT127Status.ServiceState.DockDisconnected, Status.State);
            Assert.True(Enabled("1"));

            SetDockPresent(true);

            WaitForPassThrough();
        }

        [Fact]
        public void StopRestoresTheAdaptersAndKeepsTheSetting()
        {
            Start(passThrough: true);
            WaitForPassThrough();

            Stop();

            Assert.True(Enabled("1") && Enabled("2"));
            Assert.Null(NetworkAddress("0007"));
            // After Stop the dock reports its own address again, while the stored setting stays at
            // 1.
            Assert.Equal(DockMac, ReportedMac("7"));
            Assert.True(Status.State.HasFlag(INT127Status.ServiceState.NoService));
            Assert.Equal(1, Registry.GetValue(ProductKey, "Enabled", null));
            // The notifier's static instance is cleared.
            Assert.Null(Member(typeof(NotifierApp), "instance"));
        }

        void SessionChange(SessionChangeReason reason)
        {
            // SessionChangeDescription has no public constructor, so it is built by reflection,
            // here with session id 1.
            Call(service, "OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { reason, 1 }, null));
        }

        [Fact]
        public void NotifierIsKeptRunningInTheUserSession()
        {
            UseSession();
            // In a user session, unlock launches one notifier and lock ends it.
            SessionChange(SessionChangeReason.SessionUnlock);
            Assert.Single(Notifiers());
            SessionChange(SessionChangeReason.SessionLock);
            Assert.Empty(Notifiers());

            Start(passThrough: false);
            // pipeStream may still be null. The kill waits until the notifier is connected, so the
            // relaunch is what gets observed.
            WaitFor(() => ((PipeStream)Member(Member(service, "serverPipe"), "pipeStream"))?.IsConnected == true, "the notifier's pipe");
            Process notifier = Notifiers().Single();
            notifier.Kill();
            // A different process id shows a new notifier rather than the killed one lingering.
            WaitFor(() => Notifiers().Any(p => p.Id != notifier.Id), "the notifier relaunched");

            Stop();
            Assert.Empty(Notifiers());
        }

        [Fact]
        public void NotifierNeedsAUserSession()
        {
            // Without DISPLAY, Start refuses, and Terminate after a refused start must not throw.
            Assert.Equal(NotifierApp.StartResult.noUserSession, NotifierApp.Start());
            NotifierApp.Terminate();
        }
    }
}
