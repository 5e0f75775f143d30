// Stand-in for a printer driver plug-in, which these machines lack. Its print reports progress,
// looks up the print request and uses each call of its context; it logs the abort, pause, resume
// and delegated progress that reach it.
using System;
using DriverWrapperContracts;
using Print3d;

namespace SamplePlugins
{
    public sealed class SampleDriver : IDriverWrapper, IDisposable
    {
        private static readonly Guid ExtruderId = new Guid("00000000-0000-0000-0000-000000000001");
        private readonly IDriverWrapperContext _context;

        public SampleDriver(IDriverWrapperContext context)
        {
            _context = context;
        }

        public ProcessorInformation[] Processors => new[] { new ProcessorInformation { Id = ExtruderId, Name = "Extruder" } };

        public OperationResponse ExecuteOperation(OperationRequest request)
        {
            _context.Log.Trace("Sample driver runs {0}.", request.ToLogHeader());
            if (!(request is PrintRequest print))
                return OperationResponse.Completed;

            if (_context.TryGetPrintRequest(print.UploadId) == null)
                throw new DriverException("Unknown upload " + print.UploadId + ".");
            var operation = DriverWrapperContracts.OperationContext.Current;
            operation.NotifyProgressChanged("<progress percent=\"0\"/>");
            _context.NotifyPropertiesChanged(new[] { new Property { Name = "Job", Value = print.UploadId } });
            _context.NotifyPrintDetailsStateChanged(print.OperationId, new PrintDetailsState { XmlReport = "<printing/>" });
            ((INotifyEvent)_context).NotifyEvent(new NotifyEventRequest { Name = "PrintStarted" });
            ((IExtensionWrapperContext)_context).DelegateOperation(new OperationRequest { OperationId = print.OperationId });
            operation.NotifyProgressChanged("<progress percent=\"100\"/>");
            _context.NotifyProcessorsReleased(print.OperationId, new[] { ExtruderId });
            return OperationResponse.Completed;
        }

        public void AbortOperationAsync(int operationId) => _context.Log.Trace("Sample driver aborts #{0}.", operationId);

        public void PauseOperationAsync(int operationId) => _context.Log.Trace("Sample driver pauses #{0}.", operationId);

        public void ResumeOperationAsync(int operationId) => _context.Log.Trace("Sample driver resumes #{0}.", operationId);

        public void NotifyDelegatedOperationProgressChanged(int operationId, string report) => _context.Log.Trace("Sample driver got delegated progress of #{0}: {1}", operationId, report);

        public void Dispose() => _context.Log.Trace("Sample driver disposed.");
    }
}
