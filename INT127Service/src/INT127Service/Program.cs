/*
 * Runs INT127Service as a Windows service through ServiceBase.Run. Before that, it hooks AppDomain
 * unhandled exceptions so that each is logged with its stack trace.
 */
using System;
using System.ServiceProcess;
using IxneFenLib;

namespace INT127Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new INT127Service() };
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Only logs the message and stack trace; the runtime still ends the process after an
        /// unhandled exception.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs ea)
        {
            Exception e = (Exception)ea.ExceptionObject;

            Logger.LogError("*** Unhandled exception:" + e.Message + "\n"
                + "   " + e.StackTrace);
        }
    }
}
