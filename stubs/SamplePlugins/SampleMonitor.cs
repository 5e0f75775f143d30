// Stand-in for a printer monitor plug-in, which these machines lack. On load it reports device
// states (the same one twice, then another); on a print it looks up the print request and reports
// the print's details and an event.
using System;
using DriverWrapperContracts;

namespace SamplePlugins
{
    public sealed class SampleMonitor : IMonitorWrapper, IDisposable
    {
        private readonly IMonitorWrapperContext _context;

        public SampleMonitor(IMonitorWrapperContext context)
        {
            _context = context;
        }

        public OperationResponse ExecuteOperation(OperationRequest request)
        {
            _context.Log.Trace("Sample monitor runs {0}.", request.ToLogHeader());
            if (request is LoadRequest)
            {
                _context.NotifyDeviceStateChanged("<state>Idle</state>");
                _context.NotifyDeviceStateChanged("<state>Idle</state>");
                _context.NotifyDeviceStateChanged("<state>Heating</state>");
            }
            else if (request is PrintRequest print)
            {
                if (_context.TryGetPrintRequest(print.UploadId) == null)
                    throw new DriverException("Unknown upload " + print.UploadId + ".");
                _context.NotifyPrintDetailsStateChanged(print.UploadId, new PrintDetailsState { XmlReport = "<queued/>" });
                ((INotifyEvent)_context).NotifyEvent(new NotifyEventRequest { Name = "PrintSeen" });
            }
            return OperationResponse.Completed;
        }

        public void Dispose() => _context.Log.Trace("Sample monitor disposed.");
    }
}
