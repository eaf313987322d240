/*
 * Runs the tray notifier: a tray icon and menu, logging to the Windows event log, and a named pipe
 * client to the service. Payloads are decoded by class name. A status replaces the held one, and
 * RefreshStatus redraws the icon, tooltip and menu from it. A Terminate command exits the app. On
 * connecting, the notifier asks for status, and the pass-through item sends commands over the same
 * pipe.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;


using CyriBex;
using IxneFenLib;
using INT127Logs;
using INT127Pipes;




namespace INT127Notifier
{
   internal class NotifierContext : ApplicationContext
   {

      // Icons and mapping

      protected class TrayIconEntry
      {
         public INT127Status.ServiceState state;
         public Icon trayIconLight;
         public Icon trayIconDark;

      }

      /// <summary>
      /// Entries are checked in order and the first whose bits are all set in the status wins.
      /// Errors therefore outrank the warning, and the warning outranks OK.
      /// </summary>
      protected static TrayIconEntry[] iconMap =
      {
            new TrayIconEntry(){ state = INT127Status.ServiceState.NoService, trayIconLight = Properties.Resources.TrayIconError, trayIconDark = Properties.Resources.TrayIconErrorDark},
            new TrayIconEntry(){ state = INT127Status.ServiceState.PrimaryAdapterNotFound, trayIconLight = Properties.Resources.TrayIconError, trayIconDark = Properties.Resources.TrayIconErrorDark},
            new TrayIconEntry(){ state = INT127Status.ServiceState.DockDisconnected, trayIconLight = Properties.Resources.TrayIconWarning, trayIconDark = Properties.Resources.TrayIconWarningDark},
            new TrayIconEntry(){ state = INT127Status.ServiceState.OK, trayIconLight = Properties.Resources.TrayIcon, trayIconDark = Properties.Resources.TrayIconDark}
      };




      private NotifyIcon TrayIcon;

      private ContextMenuStrip TrayIconContextMenu;
      
      private AboutBox aboutBox;




      private enum Justify { center, right, left }





      // Menu items

      private readonly Font defaultFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Regular);








      private  ToolStripMenuItem CloseMenuItem;
      private  ToolStripMenuItem EnablePassThruMenuItem;
      private  ToolStripMenuItem CurrentMacMenuItemLabel;
      private  ToolStripMenuItem CurrentMacMenuItem;
      private  ToolStripMenuItem AboutMenuItem;




      /// <summary>
      /// Starts in the Default state, so the first refresh shows the error icon and disables
      /// pass-through until a real status arrives.
      /// </summary>
      private INT127Status status = new INT127Status();

      /// <summary>
      /// Used as a composite format string with the current MAC as argument 0.
      /// </summary>
      private string notifierIconTextFormat = string.Empty;







      private NamedPipeClient clientPipe;



      // Event Logging

      System.Diagnostics.EventLog INT127NotifierEventLog;

      private NotifierLogger notifierLogger;






      public NotifierContext() : base()
      {

         Application.ApplicationExit += new EventHandler(this.OnApplicationExit);

         // Must run first: it creates the EventLog object configured below and the TrayIcon made
         // visible next.
         InitializeComponent();

         TrayIcon.Visible = true;

         try
         {
            INT127Logs.EventLog.SetupLogs();
            INT127NotifierEventLog.Source = INT127Logs.EventLog.notifierEventSourceName;
            INT127NotifierEventLog.Log = INT127Logs.EventLog.logName;
            notifierLogger = new NotifierLogger(INT127NotifierEventLog);

            Logger.Init(notifierLogger);
            PipesLib.InitLogger(notifierLogger);

         }
         catch (Exception e)
         {
            // A failure here is only logged; the pipe client is still created below.
            Logger.LogError(string.Format("{0}.{1} : Exception={2}\n{3}", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, e.Message, e.StackTrace));
         }




         // Create our pipe client

         clientPipe = new NamedPipeClient(NamedPipes.PipeName);
         clientPipe.PayloadReceived += OnPayloadReceived;
         clientPipe.ConnectionChanged += OnConnectionChanged;
      }






      /// <summary>
      /// Builds the icon and menu, copying each item's size, text and enabled flag from a hidden
      /// AboutBox(false) that acts as a layout template. The tooltip format comes from the same
      /// instance. It ends with RefreshStatus, so the UI matches the default status before any
      /// message arrives.
      /// </summary>
      private void InitializeComponent()
      {
         this.INT127NotifierEventLog = new System.Diagnostics.EventLog();



         this.TrayIcon = new NotifyIcon();
         this.TrayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;


         this.TrayIconContextMenu = new System.Windows.Forms.ContextMenuStrip();
         this.CurrentMacMenuItemLabel = new System.Windows.Forms.ToolStripMenuItem();
         this.CurrentMacMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.EnablePassThruMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.AboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
         this.TrayIconContextMenu.SuspendLayout();


         aboutBox = new AboutBox(false);

         notifierIconTextFormat = aboutBox.NotifierIconText.Text;

         // 
         // contextMenu
         // 
         this.TrayIconContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CurrentMacMenuItemLabel,
            this.CurrentMacMenuItem,
            new ToolStripSeparator(),
            this.EnablePassThruMenuItem,
            new ToolStripSeparator(),
            this.AboutMenuItem});
         this.TrayIconContextMenu.Name = "contextMenu";
         this.TrayIconContextMenu.Size = aboutBox.AboutContextMenu.Size;
         // 
         // currentMacMenuItemLabel
         // 
         this.CurrentMacMenuItemLabel.Name = "currentMacMenuItemLabel";
         this.CurrentMacMenuItemLabel.Size = aboutBox.CurrentMacMenuItemLabel.Size;
         this.CurrentMacMenuItemLabel.Enabled = aboutBox.CurrentMacMenuItemLabel.Enabled;
         this.CurrentMacMenuItemLabel.Text = aboutBox.CurrentMacMenuItemLabel.Text;
         // 
         // currentMacMenuItem
         // 
         this.CurrentMacMenuItem.Name = "currentMacMenuItem";
         this.CurrentMacMenuItem.Size = aboutBox.CurrentMacMenuItem.Size;
         this.CurrentMacMenuItem.Enabled = aboutBox.CurrentMacMenuItem.Enabled;

         // 
         // enablePassThruMenuItem
         // 
         this.EnablePassThruMenuItem.Name = "enablePassThruMenuItem";
         this.EnablePassThruMenuItem.Size = aboutBox.EnablePassThroughToolStripMenuItem.Size;
         this.EnablePassThruMenuItem.Text = aboutBox.EnablePassThroughToolStripMenuItem.Text;
         this.EnablePassThruMenuItem.Click += new EventHandler(this.EnablePassThruMenuItem_Click);

         // 
         // AboutMenuItem
         // 
         this.AboutMenuItem.Name = "AboutMenuItem";
         this.AboutMenuItem.Size = aboutBox.AboutQuavazoDockManagerToolStripMenuItem.Size;
         this.AboutMenuItem.Text = aboutBox.AboutQuavazoDockManagerToolStripMenuItem.Text;
         this.AboutMenuItem.Click += new EventHandler(this.AboutMenuItem_Click);


         this.TrayIconContextMenu.ResumeLayout(false);

         this.TrayIcon.ContextMenuStrip = this.TrayIconContextMenu;

         // Use the current status we might already have to refresh the UI (icon, etc.)
         //
         RefreshStatus();

      }






      /// <summary>
      /// Stops the pipe client, then hides and disposes the icon so it does not linger in the
      /// notification area after exit.
      /// </summary>
      void OnApplicationExit(Object sender, EventArgs e)
      {
         if (clientPipe != null)
         {
            clientPipe.Terminate();
         }
         TrayIcon.Visible = false;
         TrayIcon.Dispose();
      }






      private void EnablePassThruMenuItem_Click(object sender, EventArgs e)
      {
         // Requests the opposite of the check mark: 0 when checked, 1 when not. The check mark is
         // not flipped here; it changes only when a new status arrives and RefreshStatus copies
         // EnablePassThru.
         NamedPipes.SendCommand(this.clientPipe, INT127Command.ServiceCommand.EnablePassThru, EnablePassThruMenuItem.Checked ? 0 : 1 );

         // Force a delay to give adapter a chance to recover
         Thread.Sleep(500);
      }







      private void AboutMenuItem_Click(object sender, EventArgs e)
      {
         AboutBox about = new AboutBox(true);
         about.Show();
      }






      private void CloseMenuItem_Click(object sender, EventArgs e)
      {
         Application.Exit();
      }






      protected void OnPayloadReceived(object sender, EventArgs args)
      {
         PayloadEventArgs eventArgs = (PayloadEventArgs)args;

         string payloadAsJson = string.Empty;

         // The returned name selects a handler by matching nameof the message types, and the JSON
         // body comes back through payloadAsJson.
         string jsonClass = JsonPayload.JsonClassFromPayload(eventArgs.Payload, ref payloadAsJson);

         try
         {

            switch (jsonClass)
            {

               case nameof(INT127Command):
               {
                     INT127Command command = INT127Command.CreateInstance(payloadAsJson);
                     CommandReceived(command);
               }
               break;


               case nameof(INT127Status):
                  {
                     INT127Status status = INT127Status.CreateInstance(payloadAsJson);
                     StatusChanged(status);
                  }
               break;
               default:
                  Logger.LogWarn(string.Format("{0}.{1} : received unexpected payload ({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, jsonClass) );
               break;

            }

         }
         catch (Exception ex)
         {
            // Parsing or handler exceptions end here as an error entry, so a bad payload does not
            // escape this handler.
            Logger.LogError(string.Format("{0}.{1} : exception: {2}\n{3}", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.StackTrace.ToString() ));
         }

      }






      protected void StatusChanged(INT127Status status)
      {
         // Replaces the held status wholesale, with no merging of fields.
         this.status = status;

         RefreshStatus();
      }






      protected void CommandReceived(INT127Command command)
      {
         // Every other command is ignored here.
         if (command.Command == INT127Command.ServiceCommand.Terminate)
         {
            if (clientPipe != null)
            {
               clientPipe.Terminate();
            }
            Application.Exit();
         }
      }






      protected void OnConnectionChanged(object sender, EventArgs e)
      {
         // Asking on connect lets the UI reflect the service without waiting for a pushed status.
         if (((ConnectionEventArgs)e).IsConnected)
         {
            // Send a command to the service requesting status
            //
            NamedPipes.SendCommand(this.clientPipe, INT127Command.ServiceCommand.QueryStatus);
         }
      }





      // Display the current icon to match the state flags in our service status object.
      //
      protected void SelectTrayIcon()
      {

         // Check the currently displayed icon and switch it out if needed
         //
         Icon previousIcon = TrayIcon.Icon;


         // Start off with the error state and then look through our icon map for a match
         //
         Icon selectThisIcon = UseDarkMode() ?
            Properties.Resources.TrayIconErrorDark :
            Properties.Resources.TrayIconError;





         foreach (TrayIconEntry entry in iconMap)
         {
            // This is true when all of the entry's bits are set in the status. For example, State
            // 0x3 skips NoService (0x4) and matches PrimaryAdapterNotFound (0x1), giving the error
            // icon. A state holding none of the mapped bits keeps the error default.
            if (entry.state == (entry.state & status.State))
            {
               selectThisIcon = UseDarkMode() ? entry.trayIconDark : entry.trayIconLight;
               break;
            }
         }






         if (previousIcon != selectThisIcon)
         {
            TrayIcon.Icon = selectThisIcon;
         }
      }








      protected void RefreshStatus()
      {
         // Pass-through can be toggled only when the state is exactly OK.
         EnablePassThruMenuItem.Enabled = (status.State == INT127Status.ServiceState.OK);
         EnablePassThruMenuItem.Checked = status.EnablePassThru;

         SelectTrayIcon();
         UpdateIconText();
      }








      protected void UpdateIconText()
      {
         string IconText = string.Format(notifierIconTextFormat, status.CurrentMac);

         // Cut to at most 63 characters; a 70-character tooltip keeps its first 63.
         TrayIcon.Text = IconText.Substring(0, Math.Min(IconText.Length, 63));
         CurrentMacMenuItem.Text = status.CurrentMac;

      }






      protected static bool UseDarkMode()
      {
         // Queried on every call, so a theme change shows at the next icon selection.
         return Win32.ShouldSystemUseDarkMode();
      }


   }

}
