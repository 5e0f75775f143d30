/*
 * Gives a loaded driver wrapper its device settings, the host's log and calls back to the client.
 * Each call goes through IDriverHost.PerformCallback, so channel faults reach the driver as the
 * mapped exceptions or as FatalDriverException.
 */
using System;
using DriverWrapperContracts;
using Print3d;

namespace DriverHost
{
    internal sealed class DriverWrapperContext : IDriverWrapperContext, INotifyEvent, IExtensionWrapperContext
    {
        private readonly IDriverHost _host;

        public DriverWrapperContext(IDriverHost host)
        {
            _host = host;
        }

        Version IDriverWrapperContext.ApiVersion => ApiVersion;
        public Version ApiVersion { get; set; }

        Guid IDriverWrapperContext.DeviceId => DeviceId;
        public Guid DeviceId { get; set; }
        
        Guid IDriverWrapperContext.DeviceModelId => DeviceModelId;
        public Guid DeviceModelId { get; set; }

        LogBase IDriverWrapperContext.Log => Log;
        public Print3d.LogBase Log => _host.Log;

        /// <summary>
        /// PerformCallback runs the lambda before it returns, so the captured local already holds
        /// the reply. It stays null only if the client returned null or the callback failed after
        /// the host was disposed.
        /// </summary>
        PrintRequest IDriverWrapperContext.TryGetPrintRequest(string uploadId)
        {
            PrintRequest request = null;
            _host.PerformCallback(callbackChannel => request = callbackChannel.TryGetPrintRequest(uploadId));
            return request;
        }

        void IDriverWrapperContext.NotifyPropertiesChanged(Property[] properties)
        {
            _host.PerformCallback(callbackChannel => callbackChannel.NotifyPropertiesChanged(properties));
        }

        void IDriverWrapperContext.NotifyProcessorsReleased(int operationId, Guid[] processorIds)
        {
            _host.PerformCallback(callbackChannel => callbackChannel.NotifyProcessorsReleased(operationId, processorIds));
        }

        void IDriverWrapperContext.NotifyPrintDetailsStateChanged(int operationId, PrintDetailsState state)
        {
            // A driver's print is identified by operation id, so null is passed as the upload id;
            // the monitor context does the reverse.
            _host.PerformCallback(callbackChannel => callbackChannel.NotifyPrintDetailsStateChanged(null, operationId, state));
        }

        NotifyEventResponse INotifyEvent.NotifyEvent(NotifyEventRequest request)
        {
            NotifyEventResponse response = null;
            _host.PerformCallback(callbackChannel => response = callbackChannel.NotifyEvent(request));
            return response;
        }

        OperationResponse IExtensionWrapperContext.DelegateOperation(OperationRequest request)
        {
            OperationResponse response = null;
            _host.PerformCallback(callbackChannel => response = callbackChannel.DelegateOperation(request));
            return response;
        }
    }
}
