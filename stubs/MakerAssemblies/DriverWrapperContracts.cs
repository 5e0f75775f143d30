// Stand-in for the maker's DriverWrapperContracts assembly: the WCF contracts between the
// controlling process and DriverHost, and the contracts between DriverHost and its plug-ins.
// Only the members that DriverHost and the stand-ins call.
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Print3d;

namespace DriverWrapperContracts
{
    /// <summary>
    /// What the controlling process calls on DriverHost. Operations report their outcome through
    /// the callback contract.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceCallbackContract))]
    public interface IServiceContract
    {
        [OperationContract(IsOneWay = true)]
        void ExecuteOperationAsync(OperationRequest request);

        [OperationContract(IsOneWay = true)]
        void AbortOperationAsync(int operationId);

        [OperationContract(IsOneWay = true)]
        void PauseOperationAsync(int operationId);

        [OperationContract(IsOneWay = true)]
        void ResumeOperationAsync(int operationId);

        [OperationContract(IsOneWay = true)]
        void NotifyDelegatedOperationProgressChanged(int operationId, string report);

        [OperationContract]
        ProcessorInformation[] GetProcessors();
    }

    /// <summary>
    /// What DriverHost calls back on the controlling process. Notifications are one-way; their
    /// order numbers let the receiver put them in order. A call that returns something waits for
    /// its answer, so the controlling process can refuse it with one of the fault contracts.
    /// </summary>
    public interface IServiceCallbackContract
    {
        [OperationContract(IsOneWay = true)]
        void NotifyOperationCompleted(int operationId, int orderNo, OperationResponse response);

        [OperationContract(IsOneWay = true)]
        void NotifyOperationProgressChanged(int operationId, int orderNo, OperationProgressDto progress);

        [OperationContract, FaultContract(typeof(DriverFaultContract)), FaultContract(typeof(NotSupportedOperationFaultContract)), FaultContract(typeof(OperationCanceledFaultContract)), FaultContract(typeof(TimeoutFaultContract))]
        PrintRequest TryGetPrintRequest(string uploadId);

        [OperationContract(IsOneWay = true)]
        void NotifyPropertiesChanged(Property[] properties);

        [OperationContract(IsOneWay = true)]
        void NotifyProcessorsReleased(int operationId, Guid[] processorIds);

        [OperationContract(IsOneWay = true)]
        void NotifyPrintDetailsStateChanged(string uploadId, int operationId, PrintDetailsState state);

        [OperationContract, FaultContract(typeof(DriverFaultContract)), FaultContract(typeof(NotSupportedOperationFaultContract)), FaultContract(typeof(OperationCanceledFaultContract)), FaultContract(typeof(TimeoutFaultContract))]
        NotifyEventResponse NotifyEvent(NotifyEventRequest request);

        [OperationContract, FaultContract(typeof(DriverFaultContract)), FaultContract(typeof(NotSupportedOperationFaultContract)), FaultContract(typeof(OperationCanceledFaultContract)), FaultContract(typeof(TimeoutFaultContract))]
        OperationResponse DelegateOperation(OperationRequest request);

        [OperationContract(IsOneWay = true)]
        void NotifyDeviceStateChanged(DeviceStateDto state);
    }

    /// <summary>
    /// An operation for the hosted plug-in. Its subclasses travel as an OperationRequest.
    /// </summary>
    [System.Runtime.Serialization.KnownType(typeof(LoadRequest))]
    [System.Runtime.Serialization.KnownType(typeof(UnloadRequest))]
    [System.Runtime.Serialization.KnownType(typeof(PrintRequest))]
    public class OperationRequest
    {
        public int OperationId { get; set; }
        public bool WaitForCompletion { get; set; }
        public bool WaitCanPartiallyComplete { get; set; }

        public string ToLogHeader()
        {
            return string.Format("{0} #{1}", GetType().Name, OperationId);
        }
    }

    public class LoadRequest : OperationRequest
    {
        public string DriverPath { get; set; }
        public string MonitorPath { get; set; }
    }

    public class UnloadRequest : OperationRequest
    {}

    /// <summary>
    /// Prints the upload that UploadId names.
    /// </summary>
    public class PrintRequest : OperationRequest
    {
        public string UploadId { get; set; }
    }

    public enum OperationStatus
    {
        Completed,
        Waiting,
        Failed,
        Timeout,
        AlreadyProcessed,
        NotSupported,
        Cancelled
    }

    public class OperationResponse
    {
        public static OperationResponse Completed => new OperationResponse { Status = OperationStatus.Completed };

        public OperationStatus Status { get; set; }
        public string FailureReason { get; set; }
    }

    public class OperationProgressDto
    {
        public string XmlReport { get; set; }
    }

    public class DeviceStateDto
    {
        public DateTime Timestamp { get; set; }
        public int Order { get; set; }
        public string XmlReport { get; set; }
    }

    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class PrintDetailsState
    {
        public string XmlReport { get; set; }
    }

    public class NotifyEventRequest
    {
        public string Name { get; set; }
    }

    public class NotifyEventResponse
    {
        public bool Handled { get; set; }
    }

    public class DriverFaultContract
    {}

    public class NotSupportedOperationFaultContract
    {}

    public class OperationCanceledFaultContract
    {}

    public class TimeoutFaultContract
    {}

    /// <summary>
    /// The requested operation has already been performed.
    /// </summary>
    public class AlreadyProcessedException : Exception
    {
        public AlreadyProcessedException(string message)
            : base(message)
        {}
    }

    public class NotSupportedOperationException : Exception
    {
        public NotSupportedOperationException(string message, Exception innerException = null)
            : base(message, innerException)
        {}
    }

    public class DriverException : Exception
    {
        public DriverException(string message, Exception innerException = null)
            : base(message, innerException)
        {}
    }

    public interface IDriverWrapper
    {
        OperationResponse ExecuteOperation(OperationRequest request);
        void AbortOperationAsync(int operationId);
        void PauseOperationAsync(int operationId);
        void ResumeOperationAsync(int operationId);
        void NotifyDelegatedOperationProgressChanged(int operationId, string report);
        ProcessorInformation[] Processors { get; }
    }

    public interface IMonitorWrapper
    {
        OperationResponse ExecuteOperation(OperationRequest request);
    }

    public interface IDriverWrapperContext
    {
        Version ApiVersion { get; }
        Guid DeviceId { get; }
        Guid DeviceModelId { get; }
        LogBase Log { get; }
        PrintRequest TryGetPrintRequest(string uploadId);
        void NotifyPropertiesChanged(Property[] properties);
        void NotifyProcessorsReleased(int operationId, Guid[] processorIds);
        void NotifyPrintDetailsStateChanged(int operationId, PrintDetailsState state);
    }

    public interface IMonitorWrapperContext
    {
        Version ApiVersion { get; }
        Guid DeviceId { get; }
        Guid DeviceModelId { get; }
        LogBase Log { get; }
        PrintRequest TryGetPrintRequest(string uploadId);
        void NotifyDeviceStateChanged(string xmlReport);
        void NotifyPrintDetailsStateChanged(string uploadId, PrintDetailsState state);
    }

    /// <summary>
    /// Implemented by the contexts whose plug-in may raise events in the controlling process.
    /// </summary>
    public interface INotifyEvent
    {
        NotifyEventResponse NotifyEvent(NotifyEventRequest request);
    }

    /// <summary>
    /// Implemented by the contexts whose plug-in may delegate an operation to the controlling
    /// process.
    /// </summary>
    public interface IExtensionWrapperContext
    {
        OperationResponse DelegateOperation(OperationRequest request);
    }

    /// <summary>
    /// The host's context of one operation. From its creation until its disposal it is Current on
    /// the flow that runs the operation, so the plug-in can report progress through it.
    /// </summary>
    public abstract class OperationContext : IDisposable
    {
        private static readonly System.Threading.AsyncLocal<OperationContext> _current = new System.Threading.AsyncLocal<OperationContext>();
        private readonly OperationContext _previous;

        protected OperationContext()
        {
            _previous = _current.Value;
            _current.Value = this;
        }

        public static OperationContext Current => _current.Value;

        public abstract void NotifyProgressChanged(string report);

        public void Dispose()
        {
            if (_current.Value == this)
                _current.Value = _previous;
        }
    }

    /// <summary>
    /// Loads plug-ins. A plug-in is the first public class of the assembly at the path that
    /// implements the wrapper interface; it is created with the context as its one argument.
    /// </summary>
    public static class Configuration
    {
        public static IDriverWrapper LoadDriverWrapper(IDriverWrapperContext context, string path)
        {
            return Load<IDriverWrapper>(context, path);
        }

        public static IMonitorWrapper LoadMonitorWrapper(IMonitorWrapperContext context, string path)
        {
            return Load<IMonitorWrapper>(context, path);
        }

        private static T Load<T>(object context, string path)
        {
            var type = Assembly.LoadFrom(path).GetExportedTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
                       ?? throw new InvalidOperationException(string.Format("No {0} in \"{1}\".", typeof(T).Name, path));
            return (T)Activator.CreateInstance(type, context);
        }
    }
}
