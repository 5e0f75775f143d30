// Stand-in for the maker's Print3d assembly: the shared log, the processor description and the
// connection helper. Only the members that DriverHost and the stand-ins call.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace Print3d
{
    [Flags]
    public enum LogDestinations
    {
        None = 0,
        Console = 1,
        TextFile = 2
    }

    /// <summary>
    /// Writes one line a call. The message is a format with its arguments; without arguments it is
    /// written as it is.
    /// </summary>
    public abstract class LogBase
    {
        public void Trace(string format, params object[] args) => Write("TRACE", format, args);
        public void Warning(string format, params object[] args) => Write("WARNING", format, args);
        public void Error(string format, params object[] args) => Write("ERROR", format, args);
        public void FatalError(string format, params object[] args) => Write("FATAL", format, args);

        private void Write(string level, string format, object[] args)
        {
            WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, args.Length == 0 ? format : string.Format(format, args)));
        }

        protected abstract void WriteLine(string line);
    }

    /// <summary>
    /// A log that writes to the console and/or a text file, as Destinations says. The named mutex
    /// lets one writer at a time, in any process, append its line to the file.
    /// </summary>
    public sealed class Log : LogBase, IDisposable
    {
        private readonly Mutex _mutex;
        private readonly string _source;
        private FileStream _file;

        /// <param name="source">Put in front of every line, unless null.</param>
        public Log(string mutexName, string source)
        {
            _mutex = new Mutex(false, mutexName);
            _source = source;
        }

        public LogDestinations Destinations { get; set; }

        /// <summary>
        /// Forces every line through the operating system's cache onto the disk.
        /// </summary>
        public bool FlushToDisk { get; set; }

        public void OpenFile(string path)
        {
            _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }

        protected override void WriteLine(string line)
        {
            if (_source != null)
                line = _source + " " + line;
            _mutex.WaitOne();
            try
            {
                if (Destinations.HasFlag(LogDestinations.Console))
                    Console.WriteLine(line);
                if (Destinations.HasFlag(LogDestinations.TextFile) && _file != null)
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine);
                    _file.Seek(0, SeekOrigin.End);
                    _file.Write(bytes, 0, bytes.Length);
                    _file.Flush(FlushToDisk);
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            _file?.Dispose();
            _mutex.Dispose();
        }
    }

    public class ProcessorInformation
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public static class Utilities
    {
        /// <summary>
        /// Closes the connection, or aborts it when it cannot be closed.
        /// </summary>
        public static void CloseConnection(ICommunicationObject connection)
        {
            try
            {
                connection.Close();
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
            {
                connection.Abort();
            }
        }
    }
}
