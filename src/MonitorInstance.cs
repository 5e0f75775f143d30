/*
 * Owns one monitor wrapper. Load creates it from the monitor path and sends it the load request,
 * and Unload forwards the unload request. Dispose releases the wrapper if it is disposable and
 * clears it even when that throws.
 */
using System;
using System.ServiceModel;
using DriverWrapperContracts;
using Print3d;

namespace DriverHost
{
    internal sealed class MonitorInstance : IDisposable
    {
        private readonly IMonitorWrapperContext _context;

        public MonitorInstance(IMonitorWrapperContext context)
        {
            _context = context;
        }

        public void Dispose()
        {
            try
            {
                if (Wrapper is IDisposable)
                    ((IDisposable)Wrapper).Dispose();
            }
            finally
            {
                Wrapper = null;
            }
        }

        public IMonitorWrapper Wrapper { get; private set; }

        public OperationResponse Load(LoadRequest request)
        {
            // No need to dispose the wrapper here; it will be done when the host is disposed.
            Wrapper = DriverWrapperContracts.Configuration.LoadMonitorWrapper(_context, request.MonitorPath);
            _context.Log.Trace("Loading monitor \"{0}\"...", request.MonitorPath);
            // Wrapper is set before this call, so a monitor whose load throws is still released by
            // Dispose.
            var status = Wrapper.ExecuteOperation(request);
            _context.Log.Trace("Loaded monitor.");
            return status;
        }

        public OperationResponse Unload(UnloadRequest request)
        {
            // Returns Completed when nothing is loaded, including after Dispose.
            if (Wrapper == null)
                return OperationResponse.Completed;

            _context.Log.Trace("Unloading monitor...");
            var status = Wrapper.ExecuteOperation(request);
            _context.Log.Trace("Unloaded monitor.");
            return status;
        }
    }
}
