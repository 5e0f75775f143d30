using System;
using System.Collections.Concurrent;
using DriverWrapperContracts;
using Print3d;

namespace DriverHost.Tests
{
    /// <summary>
    /// Test double of a driver or monitor plug-in, loaded from this assembly's path like any
    /// plug-in. It runs what the test sets and records what reaches it.
    /// </summary>
    public sealed class TestPlugin : IDriverWrapper, IMonitorWrapper, IDisposable
    {
        public static Func<object, OperationRequest, OperationResponse> Execute;
        public static ConcurrentQueue<string> Calls;

        private readonly object _context;

        public TestPlugin(object context)
        {
            _context = context;
        }

        public OperationResponse ExecuteOperation(OperationRequest request)
        {
            Calls.Enqueue(request.GetType().Name);
            return Execute(_context, request);
        }

        public void AbortOperationAsync(int operationId) => Calls.Enqueue("abort " + operationId);
        public void PauseOperationAsync(int operationId) => Calls.Enqueue("pause " + operationId);
        public void ResumeOperationAsync(int operationId) => Calls.Enqueue("resume " + operationId);
        public void NotifyDelegatedOperationProgressChanged(int operationId, string report) => Calls.Enqueue("progress " + operationId + " " + report);
        public ProcessorInformation[] Processors => new[] { new ProcessorInformation { Name = "Extruder" } };
        public void Dispose() => Calls.Enqueue("dispose");
    }
}
