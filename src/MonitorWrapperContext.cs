/*
 * Gives a loaded monitor its device settings, the host's log and calls back to the client. It
 * keeps the last device state report so that only changed reports are sent. Each report goes out
 * in one shared DeviceStateDto, stamped with the time and an increasing Order.
 */
using System;
using DriverWrapperContracts;

namespace DriverHost
{
    internal sealed class MonitorWrapperContext : IMonitorWrapperContext, INotifyEvent
    {
        private readonly IDriverHost _host;
        /// <summary>
        /// Is 1 while a device state report is being handled; a second concurrent report throws
        /// FatalDriverException instead of waiting.
        /// </summary>
        private int _handlingState;

        private readonly DeviceStateDto _state = new DeviceStateDto();

        public MonitorWrapperContext(IDriverHost host)
        {
            _host = host;
        }

        Version IMonitorWrapperContext.ApiVersion => ApiVersion;
        public Version ApiVersion { get; set; }

        Guid IMonitorWrapperContext.DeviceId => DeviceId;
        public Guid DeviceId { get; set; }
        
        Guid IMonitorWrapperContext.DeviceModelId => DeviceModelId;
        public Guid DeviceModelId { get; set; }

        Print3d.LogBase IMonitorWrapperContext.Log => Log;
        public Print3d.LogBase Log => _host.Log;

        PrintRequest IMonitorWrapperContext.TryGetPrintRequest(string uploadId)
        {
            PrintRequest request = null;
            _host.PerformCallback(callbackChannel => request = callbackChannel.TryGetPrintRequest(uploadId));
            return request;
        }

        void IMonitorWrapperContext.NotifyDeviceStateChanged(string xmlReport)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _handlingState, 1, 0) != 0)
                throw new FatalDriverException("Cannot handle a concurrent device state.");

            try
            {
                // Ordinal compare: a repeat of the last sent report is dropped without touching
                // Order. For example, reports A, A, B make two callbacks, with B's Order one above
                // A's.
                if (StringComparer.Ordinal.Equals(_state.XmlReport, xmlReport))
                    return;

                _state.Timestamp = DateTime.UtcNow;
                _state.Order++;
                _state.XmlReport = xmlReport;

                // The same DeviceStateDto instance is updated and sent every time. A report that
                // fails to reach the controlling process is forgotten, so a retry sends it again
                // with the next Order.
                try
                {
                    _host.PerformCallback(callbackChannel => callbackChannel.NotifyDeviceStateChanged(_state));
                }
                catch
                {
                    _state.XmlReport = null;
                    throw;
                }
            }
            finally
            {
                // Cleared whether the report was sent, skipped or failed, so the next report is
                // accepted.
                _handlingState = 0;
            }
        }

        void IMonitorWrapperContext.NotifyPrintDetailsStateChanged(string uploadId, PrintDetailsState state)
        {
            // Monitor prints are identified by upload id, so -1 is passed as the operation id.
            _host.PerformCallback(callbackChannel => callbackChannel.NotifyPrintDetailsStateChanged(uploadId, -1, state));
        }

        NotifyEventResponse INotifyEvent.NotifyEvent(NotifyEventRequest request)
        {
            NotifyEventResponse response = null;
            _host.PerformCallback(callbackChannel => response = callbackChannel.NotifyEvent(request));
            return response;
        }
    }
}
