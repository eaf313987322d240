/*
 * Writes Logger output to the event log passed in at construction; if that event log is null,
 * entries are dropped.
 */
using System.Diagnostics;
using IxneFenLib;

namespace INT127Service
{
    class ServiceLogger : Logger
    {
        private EventLog eventLog;
        public ServiceLogger(EventLog eventLogObj)
        {
            this.eventLog = eventLogObj;
        }

        protected override void DoLogEvent(string text, EventLogEntryType type)
        {
            if (eventLog != null)
            {
                eventLog.WriteEntry(text, type);
            }
        }
    }
}
