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
    /// DriverHost run by the stand-in controlling process, with the test plug-in reset. Keeps the
    /// callback lines and Main's end that the controlling process prints.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private static int _lastHostId = 100;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Session(params string[] args)
        {
            TestPlugin.Execute = (context, request) => OperationResponse.Completed;
            TestPlugin.Calls = new ConcurrentQueue<string>();
            var hostArgs = new[] { "hostId=" + Interlocked.Increment(ref _lastHostId), "apiVersion=1.0", "logMutex=DriverHost.Tests" };
            Controller = new Controller(hostArgs.Concat(args).ToArray(), line =>
            {
                if (!line.StartsWith("sent ") && !line.StartsWith("connected "))
                    _lines.Add(line);
            });
        }

        public static string PluginPath => typeof(TestPlugin).Assembly.Location;

        public Controller Controller { get; }

        /// <summary>
        /// Sends the request and returns the lines that it brings up to its completion, or up to
        /// Main's end; the last is null when neither comes.
        /// </summary>
        public string[] Run(OperationRequest request)
        {
            var completion = "completed #" + Controller.Send(request) + " ";
            var lines = new List<string>();
            string line;
            do
                lines.Add(line = Next());
            while (line != null && !line.StartsWith(completion) && !line.StartsWith("main "));
            return lines.ToArray();
        }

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
