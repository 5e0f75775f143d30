/*
 * Ties callbacks to a single request. Progress reports and the final completion carry the
 * request's operation id and a sequence number for that request, and are sent through
 * IDriverHost.PerformCallback.
 */
using DriverWrapperContracts;
using Nordeno.ServiceModel;

namespace DriverHost
{
    internal sealed class OperationContext : DriverWrapperContracts.OperationContext
    {
        private readonly IDriverHost _host;
        private readonly OperationRequest _operationRequest;
        /// <summary>
        /// Incremented on each callback, so two progress reports and then completion are numbered
        /// 0, 1 and 2 and the client can order them.
        /// </summary>
        private int _callbackOrderNo;

        public OperationContext(IDriverHost host, OperationRequest operationRequest)
        {
            _host = host;
            _operationRequest = operationRequest;
        }

        public OperationRequest Request => _operationRequest;

        public override void NotifyProgressChanged(string report)
        {
            _host.PerformCallback(channel => channel.NotifyOperationProgressChanged(_operationRequest.OperationId, _callbackOrderNo++,
                                                                                   new OperationProgressDto
                                                                                   {
                                                                                       XmlReport = report
                                                                                   }));
        }

        /// <summary>
        /// Called by ExecuteOperationAsync once the response is ready; it takes the next number
        /// after any progress reports.
        /// </summary>
        public void NotifyCompleted(OperationResponse response)
        {
            _host.PerformCallback(channel => channel.NotifyOperationCompleted(_operationRequest.OperationId, _callbackOrderNo++, response));
        }
    }
}
