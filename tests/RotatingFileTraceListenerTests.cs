/*
 * Tests that RotatingFileTraceListener writes files named from a base path plus a sortable
 * timestamp and ".log". They check that it starts a new file when the size or age limit is passed,
 * keeps at most MaxFiles files, and takes its limits from properties or from string Attributes.
 * xUnit creates a new instance for each test, so each test gets its own random temp folder and
 * sees only its own files. Sorting file names by ordinal order puts them in time order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MidaDex.Logging;
using Xunit;

namespace MidaDex.Logging.Tests
{
    public class RotatingFileTraceListenerTests
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        [Fact]
        public void WritesRotatedFiles_KeepingAtMostMaxFiles()
        {
            // Each line plus CRLF is 12 or 13 characters, which is over MaxSize 10, so each line
            // gets its own file. MaxFiles 2 then keeps only the last two.
            var listener = new RotatingFileTraceListener(Path.Combine(_folder, "App"))
            {
                MaxFiles = 2,
                MaxSize = 10
            };

            WriteLines(listener, "first line", "second line", "third line");

            var files = Directory.GetFiles(_folder).OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            Assert.All(
                files,
                f => Assert.Matches(@"^App\.\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d-\d{3}\.log$", Path.GetFileName(f)));
            Assert.Equal("second line\r\n", File.ReadAllText(files[0]));
            Assert.Equal("third line\r\n", File.ReadAllText(files[1]));
        }

        [Fact]
        public void RotationsWithinOneMillisecond_KeepEveryLine()
        {
            var listener = new RotatingFileTraceListener(Path.Combine(_folder, "App"))
            {
                MaxSize = 1
            };
            // With MaxSize 1, every write rotates, and twenty quick writes land within the same
            // millisecond. File names must still be distinct and sort in write order for the
            // concatenation to match.
            var lines = Enumerable.Range(1, 20).Select(i => "line " + i + "\r\n").ToArray();
            foreach (var line in lines)
            {
                listener.Write(line);
            }
            listener.Close();

            Assert.Equal(
                String.Concat(lines),
                String.Concat(Directory.GetFiles(_folder).OrderBy(f => f).Select(File.ReadAllText)));
        }

        [Fact]
        public void ReadsLimitsFromAttributes_AndRotatesOnMaxAge()
        {
            var listener = new RotatingFileTraceListener(Path.Combine(_folder, "App"));
            // Attributes take strings, as App.config would give them, and MaxAge uses TimeSpan
            // text.
            listener.Attributes["MaxFiles"] = "2";
            listener.Attributes["MaxSize"] = "6";
            listener.Attributes["MaxAge"] = "00:00:01";

            WriteLines(listener, "a", "b", "c", null, "d");

            var files = Directory.GetFiles(_folder).OrderBy(f => f).ToArray();
            // "a\r\n" and "b\r\n" fill 6 characters, so "c" starts a new file. The pause of more
            // than one second passes MaxAge, so "d" starts another. MaxFiles 2 then drops the file
            // holding a and b.
            Assert.Equal(
                new[] { "c\r\n", "d\r\n" },
                files.Select(File.ReadAllText));
        }

        // Each line goes through Trace; a null stands for a pause longer than MaxAge.
        static void WriteLines(
            RotatingFileTraceListener listener,
            params string[] lines)
        {
            Trace.Listeners.Add(listener);
            try
            {
                foreach (var line in lines)
                {
                    // 1100 ms is over the one-second MaxAge used in the attributes test.
                    Thread.Sleep(line == null ? 1100 : 20);
                    if (line != null)
                    {
                        Trace.WriteLine(line);
                    }
                }
            }
            finally
            {
                // The listener is removed before Close so later Trace calls never reach a closed
                // listener.
                Trace.Listeners.Remove(listener);
                listener.Close();
            }
        }
    }
}
