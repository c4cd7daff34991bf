using System;
using System.Diagnostics;

namespace Pilot.Utilities
{
    public class LogUtility
    {
        /// <summary>
        /// Writes an entry to the Windows event log under the given source; type is an EventLogEntryType name
        /// </summary>
        public static void LogEntry(String source, String message, String type)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, (EventLogEntryType)Enum.Parse(typeof(EventLogEntryType), type));
            }
            catch (Exception ex)
            {
                Debug.Print(String.Format("[{0}]LogEntry Error Exception ({1}): {2}", source, ex.Message, message));
            }
        }
    }
}
