/*
 * Routes the shared Logger's entries to a Windows EventLog through DoLogEvent, keeping each
 * entry's type.
 */
using System;
using System.Diagnostics;

using IxneFenLib;



namespace INT127Notifier
{

   internal class NotifierLogger : Logger
   {

      private EventLog eventLog;





      public NotifierLogger(EventLog eventLogObj)
      {
         eventLog = eventLogObj;
      }






      protected override void DoLogEvent(string text, EventLogEntryType type)
      {
         try
         {
            // A null log or a failed write drops the entry silently.
            eventLog?.WriteEntry(text, type);
         }
         catch (Exception)
         {
            // No file logging--No fallback
         }
      }






   }
}
