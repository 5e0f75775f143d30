using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ControllingProcess;
using DriverWrapperContracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverHost.Tests
{
    /// <summary>
    /// DriverHost run by the stand-in controlling process. Keeps the
    /// callback lines and Main's end that the controlling process prints.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private static int _lastHostId = 100;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Session(params string[] args)
        {
            var hostArgs = new[] { "hostId=" + Interlocked.Increment(ref _lastHostId), "apiVersion=1.0", "logMutex=DriverHost.Tests" };
            Controller = new Controller(hostArgs.Concat(args).ToArray(), line =>
            {
                if (!line.StartsWith("sent ") && !line.StartsWith("connected "))
                    _lines.Add(line);
            });
        }

        public Controller Controller { get; }

        /// <summary>
        /// The next line, or null after 30 seconds.
        /// </summary>
        public string Next() => _lines.TryTake(out var line, TimeSpan.FromSeconds(30)) ? line : null;

        /// <summary>
        /// The line that tells how Main ended, or null when it does not end.
        /// </summary>
        public string MainEnd()
        {
            string line;
            while ((line = Next()) != null && !line.StartsWith("main "))
            {}
            return line;
        }

        public void Dispose() => Controller.Dispose();
    }
}
