using System.Drawing;



namespace INT127Notifier.Properties
{
   /// <summary>
   /// The tray icons, embedded with the program from the Resources folder.
   /// </summary>
   internal class Resources
   {
      internal static Icon TrayIcon { get { return GetIcon("TrayIcon"); } }

      internal static Icon TrayIconDark { get { return GetIcon("TrayIconDark"); } }

      internal static Icon TrayIconError { get { return GetIcon("TrayIconError"); } }

      internal static Icon TrayIconErrorDark { get { return GetIcon("TrayIconErrorDark"); } }

      internal static Icon TrayIconWarning { get { return GetIcon("TrayIconWarning"); } }

      internal static Icon TrayIconWarningDark { get { return GetIcon("TrayIconWarningDark"); } }




      private static Icon GetIcon(string name)
      {
         return new Icon(typeof(Resources).Assembly.GetManifestResourceStream(name));
      }
   }
}
