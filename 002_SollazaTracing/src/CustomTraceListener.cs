using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Sollaza.Tracing {
    public class CustomTraceListener : TraceListener {
        string _fileNamePrefix = "";
        int _fileCount = DEFAULT_FILE_COUNT;
        string _fileLocation = "";
        StreamWriter _writer;

        /// <summary>
        /// Default number of log files to retain.
        /// </summary>
        const int DEFAULT_FILE_COUNT = 10;


        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTraceListener" /> class.
        /// </summary>
        public CustomTraceListener() {
            // Set sensible defaults.
            AddPidTid = true;
            AddMethod = true;
        }


        /// <summary>
        /// Sets the filename prefix.
        /// </summary>
        public string FileNamePrefix {
            // Takes effect only before the first write opens the file; an empty prefix is replaced
            // by the executable name.
            set { _fileNamePrefix = value; }
        }

        /// <summary>
        /// Sets the location of the log file.
        /// </summary>
        /// <value>The location of the log file.</value>
        public string FileLocation {
            set { _fileLocation = value; }
        }

        public bool AddPidTid
        {
            get;
            set;
        }

        public bool AddMethod
        {
            get;
            set;
        }


        /// <summary>
        /// Write passes the message through unformatted; only WriteLine adds the timestamp, ids and
        /// method prefix.
        /// </summary>
        public override void Write(string message) {
            // Lock until done so multiple threads don't access the trace listener at the same time and we never skip a message.
            lock(this) {
                if (_writer == null)
                    OpenLogFile();

                _writer.Write(message);
            }
        }

        public override void WriteLine(string message) {
            // Lock until done so multiple threads don't access the trace listener at the same time and we never skip a message.
            lock(this) {
                if (_writer == null)
                    OpenLogFile();

                _writer.WriteLine(FormatMessage(message));
            }
        }

        public override void Close() {
            // Lock until done so multiple threads don't access the trace listener at the same time and close/open/close/open... .
            lock(this) {
                // The writer is set to null, so a write after Close reopens the log.
                if (_writer != null) {
                    _writer.Close();
                    _writer = null;
                }
            }

            base.Close();
        }


        string FormatMessage(string message) {
            // The "s" format gives a sortable local time such as 2000-01-31T14:05:09 with no zone
            // offset.
            return string.Format("{0}, {1}, {2}, {3}", DateTime.Now.ToString("s"), GetPidTid(), GetMethodName(), message);
        }

        void OpenLogFile() {
            // Construct path to local application data \Sollaza\Tracing\Logs.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path = Path.Combine(path, @"Sollaza\Tracing\Logs", _fileLocation);

            // Create directories if it doesn't exist.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // Check if log filename prefix is blank. If so, then we will use the executable name.
            if (_fileNamePrefix == string.Empty)
                _fileNamePrefix = Path.GetFileName(Environment.GetCommandLineArgs()[0]);

            // Count the number of log files we have.
            var info = new DirectoryInfo(path);
            // The count also includes any other file whose name begins with the prefix, so such
            // files shift the next index and count against the limit.
            var filesCount = info.EnumerateFiles(_fileNamePrefix + "*").Count();

            // Pick the file to write to.
            string fileName = "";

            // Picks the least recently written file matching the prefix; it is only reused once
            // the count has reached the limit, so with 10 files the oldest of .0 to .9 is
            // overwritten.
            var file = info.EnumerateFiles(_fileNamePrefix + "*").OrderBy(f => f.LastWriteTime).FirstOrDefault();
            if (file == null) {
                // No files.
                fileName = _fileNamePrefix + ".0.log";

            } else if (filesCount < _fileCount) {
                // We have enough space so let's create a new... whatever. Use count as filename index.
                fileName = _fileNamePrefix + "." + filesCount + ".log";

            } else {
                // We can simply overwrite the file since we don't care about the logs after _fileCount is reached.
                fileName = file.Name;
            }

            // Create and open file for writing.
            fileName = Path.Combine(path, fileName);
            // This StreamWriter overload overwrites any existing file, so a reused slot starts
            // empty.
            _writer = new StreamWriter(fileName);

            // We want to ensure the listener flushes the data to disk after every write.
            _writer.AutoFlush = true;
        }


        string GetPidTid() {
            if (AddPidTid) {
                // It is necessary to include the PID to prevent TID overlaps.
                return string.Format("{0}/{1}", Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId);
            }

            return string.Empty;
        }

        string GetMethodName() {
            if (AddMethod) {
                // Get original methodbase. Class.Method format.
                int originalFunctionStackOffset = 5;       // CustomTraceListener::GetMethodName->FormatMessage->Trace::WriteLine-CallingFunction
                // Frame 5 assumes the path WriteLine, FormatMessage, GetMethodName plus the Trace
                // and TraceInternal frames; inlining or another entry point shifts it.
                StackFrame sf = new StackFrame(originalFunctionStackOffset);
                MethodBase mb = sf.GetMethod();
                // If frame 5 still belongs to Trace, the call came through one more Trace
                // overload, so one frame further up is the caller.
                if(mb.ReflectedType == typeof(System.Diagnostics.Trace)) {
                    originalFunctionStackOffset = 6;    // +1 For WriteLineIf
                    sf = new StackFrame(originalFunctionStackOffset);
                    mb = sf.GetMethod();
                }

                // ReflectedType is null for global or dynamic methods, which would throw here.
                return string.Format("{0}.{1}", mb.ReflectedType.FullName, mb.Name);
            }

            return string.Empty;
        }
    }
}
