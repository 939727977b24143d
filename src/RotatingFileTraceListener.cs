/*
 * Trace listener that appends UTF-8 text to log files whose names carry a timestamp. It starts a
 * new file when the current one reaches MaxSize bytes or is older than MaxAge, and deletes the
 * oldest matching files so that about MaxFiles remain. Settings start from the constructor
 * defaults and are overridden once from config attributes on the first write. All writes go
 * through WriteToFile, which opens files lazily, and Close or Dispose releases the current stream
 * so the next write opens a fresh file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace MidaDex.Logging
{
    public sealed class RotatingFileTraceListener : TraceListener
    {
        public override void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Clears the field before disposing, so a repeated call or a later write sees no open
        /// stream rather than a disposed one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_currentFile != null)
            {
                var f = _currentFile;
                _currentFile = null;
                f.Dispose();
            }
        }

        public override void Flush()
        {
            if (_currentFile != null)
            {
                _currentFile.Flush();
            }
        }

        protected override string[] GetSupportedAttributes()
        {
            return new[]
                   {
                       "MaxFiles",
                       "MaxSize",
                       "MaxAge"
                   };
        }

        public override bool IsThreadSafe
        {
            get
            {
                // Returning false makes the trace infrastructure serialize calls into this
                // listener; the size and stream fields have no locking of their own.
                return false;
            }
        }

        /// <summary>
        /// Runs on the first write rather than in the constructor, because attributes from
        /// configuration are filled into Attributes after the listener is built; a missing or
        /// unparsable attribute keeps its default.
        /// </summary>
        void LoadAttribsOnce()
        {
            if (!_attribsLoaded)
            {
                _attribsLoaded = true;
                int value;
                if (Int32.TryParse(
                    Attributes["MaxFiles"],
                    out value))
                {
                    MaxFiles = value;
                }
                if (Int32.TryParse(
                    Attributes["MaxSize"],
                    out value))
                {
                    MaxSize = value;
                }
                TimeSpan ts;
                if (TimeSpan.TryParse(
                    Attributes["MaxAge"],
                    out ts))
                {
                    MaxAge = ts;
                }
            }
        }

        public int MaxFiles
        { get; set; }

        public int MaxSize
        { get; set; }

        public TimeSpan? MaxAge
        { get; set; }

        public string FileName
        { get; set; }

        public RotatingFileTraceListener()
            : this(null)
        { }

        /// <summary>
        /// initializeData is the base file name and defaults to "Log"; the other defaults are 7
        /// files, 10 MiB (10485760 bytes) and one day.
        /// </summary>
        public RotatingFileTraceListener(string initializeData)
        {
            MaxFiles = 7;
            MaxSize = 10 * 1024 * 1024;
            MaxAge = new TimeSpan(1, 0, 0, 0);

            if (String.IsNullOrEmpty(initializeData))
            {
                FileName = "Log";
            }
            else
            {
                FileName = initializeData;
            }
        }

        void WriteToFile(
            object message,
            bool endLine)
        {
            if (message != null)
            {
                // Any failure while opening, rotating or writing drops the message silently.
                try
                {
                    LoadAttribsOnce();

                    // Rotates when nothing is open, when MaxSize is positive and has been reached,
                    // or when MaxAge is set and has elapsed; a MaxSize of zero or less turns size
                    // rotation off.
                    if (_currentFile == null ||
                        (MaxSize > 0 && _currentSize >= MaxSize) ||
                        (MaxAge != null && (DateTime.Now - _currentStart) >= MaxAge))
                    {
                        // close current file if there is anything open
                        Dispose();

                        // The stamp uses hyphens in place of colons so it is valid in a file name,
                        // and being year-first and fixed-width it sorts by time, e.g.
                        // "Log.<stamp>.log".
                        var fileName = $"{FileName}.{DateTime.Now.ToString(DateFormat)}.log";
                        // A relative FileName is placed beside the entry assembly, or beside the
                        // executing assembly when there is no entry assembly.
                        if (!Path.IsPathRooted(FileName))
                        {
                            fileName = Path.Combine(
                                            Path.GetDirectoryName(
                                                (Assembly.GetEntryAssembly() ??
                                                 Assembly.GetExecutingAssembly()).Location),
                                            fileName);
                        }
                        var directory = Path.GetDirectoryName(
                                            fileName);
                        
                        Directory.CreateDirectory(directory);
                        var baseName = Path.GetFileNameWithoutExtension(
                            FileName);
                        // Listed before the new file is opened, so the count excludes it unless a
                        // file of the same name already existed.
                        var existing = Directory.GetFiles(directory, $"{baseName}*.log", SearchOption.TopDirectoryOnly);

                        // Create a new file, or append to the one named for the same millisecond
                        _currentSize = 0;
                        _currentStart = DateTime.Now;
                        _currentFile = new FileStream(
                            fileName,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.Read);

                        if (existing != null &&
                            existing.Length >= MaxFiles)
                        {
                            Array.Sort(existing);
                            // Names sort oldest first by their stamp; deleting Length - MaxFiles +
                            // 1 of them leaves room for the new file, e.g. MaxFiles 7 with 7
                            // existing deletes the single oldest, leaving 6 plus the new one.
                            for (int i = 0; i <= existing.Length - MaxFiles; ++i)
                            {
                                // A file that cannot be deleted is skipped so it does not block
                                // logging.
                                try
                                {
                                    File.Delete(existing[i]);
                                }
                                catch
                                { }
                            }
                        }
                    }

                    var str = message.ToString();
                    if (endLine)
                    {
                        str += NewLine;
                    }

                    var bytes = Encoding.GetBytes(str);
                    _currentFile.Write(
                        bytes,
                        0,
                        bytes.Length);

                    _currentSize += bytes.Length;
                }
                catch
                { }
            }
        }

        public override void Write(
            string message)
        {
            WriteToFile(
                message,
                false);
        }

        public override void Write(
            object o)
        {
            WriteToFile(
                o,
                false);
        }

        public override void WriteLine(
            string message)
        {
            WriteToFile(
                message,
                true);
        }

        public override void WriteLine(
            object o)
        {
            WriteToFile(
                o,
                true);
        }

        bool _attribsLoaded;
        FileStream _currentFile;
        int _currentSize;
        DateTime _currentStart;

        const string NewLine = "\r\n";
        const string DateFormat = "yyyy-MM-ddTHH-mm-ss-fff";
        static readonly Encoding Encoding = Encoding.UTF8;
    }
}
