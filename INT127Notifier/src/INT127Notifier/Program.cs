/*
 * Entry point: installs a process-wide unhandled-exception logger, then runs the message loop on a
 * NotifierContext. Without a main form, the loop lasts until Application.Exit.
 */
using System;
using System.Windows.Forms;

using IxneFenLib;

namespace INT127Notifier
{
      static class Program
      {
         /// <summary>
         /// The main entry point for the application.
         /// </summary>
         [STAThread]
         static void Main(string[] args)
         {


            // Attached before NotifierContext is built, so exceptions thrown in its constructor
            // also reach this handler.
            AppDomain.CurrentDomain.UnhandledException +=
               new UnhandledExceptionEventHandler(UnhandledExceptionHandler);


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new NotifierContext());
         }




         private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs ea)
         {
            Exception e = (Exception)ea.ExceptionObject;
            Logger.LogError(string.Format("*** Unhandled exception:{0}\n   {1}", e.Message, e.StackTrace.ToString()));
         }

      }


}
