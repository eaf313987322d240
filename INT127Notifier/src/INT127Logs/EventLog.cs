/*
 * Registers the service and notifier event sources under one shared log name, creating each source
 * only when it is not yet registered.
 */
namespace INT127Logs
{

   internal class EventLog
   {

      public const string logName = @"Quavazo Dock Utility";

      public const string serviceEventSourceName = @"Dock Utility";

      public const string notifierEventSourceName = @"Notifier";





      public static void SetupLogs()
      {
         // If registration throws, the exception reaches the caller; NotifierContext catches and
         // logs it, then carries on.
         if (!System.Diagnostics.EventLog.SourceExists(serviceEventSourceName))
         {
            System.Diagnostics.EventLog.CreateEventSource(serviceEventSourceName, logName);
         }
         if (!System.Diagnostics.EventLog.SourceExists(notifierEventSourceName))
         {
            System.Diagnostics.EventLog.CreateEventSource(notifierEventSourceName, logName);
         }
      }


   }

}
