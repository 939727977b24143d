/*
 * Tests that Logger.Log writes a timestamped line, naming the calling method and source file, to
 * every Trace listener. They also check that it writes an event log entry only when both an entry
 * type and Logger.EventLogSource are given. Event log entries go to files in a fresh temp folder
 * through MONO_EVENTLOG_TYPE, so the tests read files instead of a system log. Parallel runs are
 * turned off because the tests share the static Trace.Listeners and Logger.EventLogSource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MidaDex.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaDex.Logging.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Log_WritesStampedLineToTraceListeners()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                Logger.Log("hello");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The expected line has a timestamp to the millisecond, then the calling method, then
            // the file name and a line number after '#', then the message.
            Assert.Matches(
                @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3} Log_WritesStampedLineToTraceListeners\(LoggerTests\.cs#\d+\): hello\r?\n$",
                writer.ToString());
        }

        [Fact]
        public void Log_WithEntryTypeAndSource_WritesEventLogEntry()
        {
            var entries = UseLocalEventLog();
            Logger.EventLogSource = "MidaDex.Tests";
            try
            {
                Logger.Log("disk full", EventLogEntryType.Warning);
            }
            finally
            {
                // Resetting the static source keeps it from leaking into the next test.
                Logger.EventLogSource = null;
            }

            var entry = File.ReadAllText(Directory.GetFiles(entries).Single());
            Assert.Contains("disk full", entry);
            Assert.Contains("Method: Log_WithEntryTypeAndSource_WritesEventLogEntry", entry);
            Assert.Matches(@"File: LoggerTests\.cs#\d+", entry);
        }

        [Fact]
        public void Log_WithoutEntryTypeOrSource_WritesNoEventLogEntry()
        {
            var entries = UseLocalEventLog();
            // No source is set here, because each test resets it to null, so an entry type alone
            // must write nothing.
            Logger.Log("no source", EventLogEntryType.Error);
            Logger.EventLogSource = "MidaDex.Tests";
            try
            {
                Logger.Log("no entry type");
            }
            finally
            {
                Logger.EventLogSource = null;
            }

            // The folder may never be created when nothing is written, so check that it exists
            // before listing it.
            Assert.False(Directory.Exists(entries) && Directory.GetFiles(entries).Any());
        }

        static string UseLocalEventLog()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The "local:" prefix makes the event log store entries as files under this folder,
            // with the Application log in its own subfolder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            return Path.Combine(folder, "Application");
        }
    }
}
