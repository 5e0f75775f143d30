using System;
using System.ServiceModel;
using DriverWrapperContracts;
using Print3d;

namespace DriverHost
{
    /// <summary>
    /// Owns the loaded driver wrapper from Load until Dispose.
    /// </summary>
    internal sealed class DriverInstance : IDisposable
    {
        private readonly IDriverWrapperContext _context;

        public DriverInstance(IDriverWrapperContext context)
        {
            _context = context;
        }

        public void Dispose()
        {
            try
            {
                // Wrapper is cleared in finally, so even a throwing Dispose leaves no wrapper
                // behind.
                if (Wrapper is IDisposable)
                    ((IDisposable)Wrapper).Dispose();
            }
            finally
            {
                Wrapper = null;
            }
        }

        public IDriverWrapper Wrapper { get; private set; }

        public OperationResponse Load(LoadRequest request)
        {
            // No need to dispose the wrapper here; it will be done when the host is disposed.
            Wrapper = DriverWrapperContracts.Configuration.LoadDriverWrapper(_context, request.DriverPath);
            // The wrapper is published before the load operation runs. GetDriverWrapper can
            // therefore see it mid-load, and a failed load is still disposed later.
            _context.Log.Trace("Loading driver \"{0}\"...", request.DriverPath);
            var status = Wrapper.ExecuteOperation(request);
            _context.Log.Trace("Loaded driver.");
            return status;
        }

        public OperationResponse Unload(UnloadRequest request)
        {
            // After Dispose, unloading reports Completed without calling the plug-in.
            if (Wrapper == null)
                return OperationResponse.Completed;

            _context.Log.Trace("Unloading driver...");
            var status = Wrapper.ExecuteOperation(request);
            _context.Log.Trace("Unloaded driver.");
            return status;
        }
    }
}
