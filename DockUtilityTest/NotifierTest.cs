/*
 * Drives the tray notifier against a NamedPipeServer on the service's pipe name, which records
 * every command the notifier sends, in arrival order. Two tests create the notifier's context
 * in-process by reflection and read its private menu items, tray icon and icon map. The third test
 * starts the notifier executable under mono and ends it with a Terminate command. The status and
 * terminate tests first wait for the QueryStatus command, which shows the notifier has connected,
 * before they send anything to it.
 */
extern alias Notifier;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyriBex;
using INT127Pipes;
using Xunit;

namespace DockUtilityTest
{
    /// <summary>
    /// The tray notifier against a pipe server that plays the service.
    /// </summary>
    public class NotifierTest : DeviceTableTest
    {
        readonly NamedPipeServer service = new NamedPipeServer(NamedPipes.PipeName);
        readonly List<INT127Command> commands = new List<INT127Command>();

        public NotifierTest()
        {
            // The notifier needs a display, so the DISPLAY value that the base constructor cleared
            // is put back.
            UseSession();
            service.PayloadReceived += (sender, e) =>
            {
                string json = string.Empty;
                // Every payload must name INT127Command, and its JSON part is parsed and appended.
                // The lock is there because Received reads the same list from the test thread.
                Assert.Equal("INT127Command", JsonPayload.JsonClassFromPayload(((PayloadEventArgs)e).Payload, ref json));
                lock (commands) commands.Add(INT127Command.CreateInstance(json));
            };
        }

        public override void Dispose()
        {
            // The server is stopped before the base class restores the environment and deletes the
            // table.
            service.Stop();
            base.Dispose();
        }

        INT127Command.ServiceCommand[] Received()
        {
            lock (commands) return commands.Select(c => c.Command).ToArray();
        }

        static object NewNotifierContext()
        {
            // NotifierContext is not public, so it is looked up in the notifier's assembly through
            // a type reached by the Notifier alias, and then created through its non-public
            // constructor.
            Type context = typeof(Notifier::INT127Pipes.INT127Status).Assembly.GetType("INT127Notifier.NotifierContext");
            return Activator.CreateInstance(context, true);
        }

        static ToolStripMenuItem MenuItem(object notifier, string name)
        {
            return (ToolStripMenuItem)Member(notifier, name);
        }

        [Fact]
        public void TrayShowsTheReportedStatusAndTheMenuSendsTheToggle()
        {
            object notifier = NewNotifierContext();
            try
            {
                WaitFor(() => Received().Contains(INT127Command.ServiceCommand.QueryStatus), "the status query");
                var status = new INT127Status { CurrentMac = PrimaryMac, EnablePassThru = true };
                // Clears the two bits that would mark the service or the primary adapter as
                // missing, and keeps whatever else the default state holds.
                status.State = status.State & ~(INT127Status.ServiceState.PrimaryAdapterNotFound | INT127Status.ServiceState.NoService);
                Assert.True(service.SendMessage(status.ToJson()));

                WaitFor(() => PrimaryMac == MenuItem(notifier, "CurrentMacMenuItem").Text, "the MAC line");
                NotifyIcon tray = (NotifyIcon)Member(notifier, "TrayIcon");
                Assert.Equal("Quavazo Dock Utility\nPass-Through MAC: " + PrimaryMac, tray.Text);
                Array iconMap = (Array)Member(notifier.GetType(), "iconMap");
                // For this status the tray must show the light icon of entry 3 in the icon map,
                // compared by reference.
                Assert.Same(Member(iconMap.GetValue(3), "trayIconLight"), tray.Icon);
                ToolStripMenuItem toggle = MenuItem(notifier, "EnablePassThruMenuItem");
                Assert.True(toggle.Enabled);
                Assert.True(toggle.Checked);
                Assert.Equal("Current MAC Address:", MenuItem(notifier, "CurrentMacMenuItemLabel").Text);

                // Clicking a checked toggle asks to turn pass-through off, so the last command
                // must carry Setting 0.
                toggle.PerformClick();
                WaitFor(() => Received().Contains(INT127Command.ServiceCommand.EnablePassThru), "the toggle");
                lock (commands) Assert.Equal(0, commands.Last().Setting);

                // A status without CurrentMac shows the placeholder address, disables the toggle
                // and switches the tray to entry 0's icon.
                Assert.True(service.SendMessage(new INT127Status { EnablePassThru = true }.ToJson()));
                WaitFor(() => "XX:XX:XX:XX:XX:XX" == MenuItem(notifier, "CurrentMacMenuItem").Text, "no MAC line");
                Assert.False(toggle.Enabled);
                Assert.Same(Member(iconMap.GetValue(0), "trayIconLight"), tray.Icon);
            }
            finally
            {
                // The shutdown handler is invoked by reflection in finally, so the tray is torn
                // down even when an assertion fails.
                Call(notifier, "OnApplicationExit", null, EventArgs.Empty);
            }
        }

        [Fact]
        public void AboutItemOpensTheAboutBoxAndOkClosesIt()
        {
            object notifier = NewNotifierContext();
            try
            {
                MenuItem(notifier, "AboutMenuItem").PerformClick();

                Form about = Application.OpenForms.Cast<Form>().Single(f => f.Name == "AboutBox");
                // The about box must contain a control reading DockUtility; clicking its only
                // button must close and dispose it.
                Assert.Contains(about.Controls.Cast<Control>(), c => c.Text == "DockUtility");
                about.Controls.OfType<Button>().Single().PerformClick();
                Assert.True(about.IsDisposed);
            }
            finally
            {
                Call(notifier, "OnApplicationExit", null, EventArgs.Empty);
            }
        }

        [Fact]
        public void TerminateCommandEndsTheNotifier()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "INT127Notifier.exe");
            // The notifier runs as a separate process under mono, so Terminate has a real process
            // to end.
            using (Process notifier = Process.Start("mono", "\"" + exe + "\""))
            {
                WaitFor(() => Received().Contains(INT127Command.ServiceCommand.QueryStatus), "the status query");

                Assert.True(NamedPipes.SendCommand(service, INT127Command.ServiceCommand.Terminate));

                // The test fails if the process has not exited within 10 seconds.
                Assert.True(notifier.WaitForExit(10000));
            }
        }
    }
}
