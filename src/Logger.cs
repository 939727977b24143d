/*
 * Writes one timestamped diagnostic line to the Trace listeners, tagged with the caller's method,
 * file name and line. When an entry type is given and EventLogSource is set, it also writes the
 * message to the Windows event log. Every step swallows its own exceptions, so a logging failure
 * never reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace MidaDex.Logging
{
    public static class Logger
    {
        public static string EventLogSource
        {
            get;
            set;
        }

        /// <summary>
        /// The three trailing parameters are filled in at the call site by the caller-info
        /// attributes; passing entryType is what sends a message to the event log as well.
        /// </summary>
        public static void Log(
            object message,
            EventLogEntryType? entryType = null,
            [CallerMemberName]
            string methodName = null,
            [CallerFilePath]
            string filePath = null,
            [CallerLineNumber]
            int lineNumber = 0)
        {
            try
            {
                // Only the file name is kept, so a full source path such as a build directory is
                // cut down to e.g. "Program.cs".
                if (!String.IsNullOrEmpty(filePath))
                {
                    filePath = Path.GetFileName(filePath);
                }
            }
            catch
            { }

            try
            {
                // Produces a line such as "<time> Main(Program.cs#12): hello", with the time in
                // invariant culture to the millisecond.
                Trace.WriteLine(
                    String.Format(
                        culture,
                        "{0} {1}({2}#{3}): {4}",
                        DateTime.Now.ToString(_DateFormat),
                        methodName,
                        filePath,
                        lineNumber,
                        message));
            }
            catch
            { }

            if (entryType != null &&
                !String.IsNullOrEmpty(EventLogSource))
            {
                try
                {
                    EventLog.WriteEntry(
                        EventLogSource,
                        String.Format(
                            culture,
                            "{0}\r\n\r\nMethod: {1}\r\nFile: {2}#{3}",
                            message,
                            methodName,
                            filePath,
                            lineNumber),
                        entryType.Value);
                }
                catch
                { }
            }
        }

        static CultureInfo culture = CultureInfo.InvariantCulture;
        const string _DateFormat = "yyyy-MM-ddTHH:mm:ss.fff";
    }
}
