/*
 * Registers the service and notifier event sources under one shared Windows event log, creating
 * each only when it does not yet exist, so calling SetupLogs again changes nothing.
 */
using System.Diagnostics;

namespace INT127Logs
{
    class EventLog
    {
        public const string logName = @"Quavazo Dock Utility";
        public const string serviceEventSourceName = @"Dock Utility";
        public const string notifierEventSourceName = @"Notifier";

        public static void SetupLogs()
        {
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
