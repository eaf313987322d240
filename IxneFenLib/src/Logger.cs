using System.Diagnostics;

namespace IxneFenLib
{
    /// <summary>
    /// One logger for every part: the program sets it with Init, and each part logs through the
    /// static methods, which reach DoLogEvent with the matching entry type. Nothing is logged
    /// before Init.
    /// </summary>
    public abstract class Logger
    {
        private static Logger logger;

        public static void Init(Logger newLogger)
        {
            logger = newLogger;
        }

        protected abstract void DoLogEvent(string text, EventLogEntryType type);

        public static void LogError(string text)
        {
            logger?.DoLogEvent(text, EventLogEntryType.Error);
        }

        public static void LogWarn(string text)
        {
            logger?.DoLogEvent(text, EventLogEntryType.Warning);
        }

        public static void LogInfo(string text)
        {
            logger?.DoLogEvent(text, EventLogEntryType.Information);
        }
    }
}
