// Stand-in for the controlling process, the device service that starts DriverHost, which these
// machines lack. It creates the host's stop and ready events, runs DriverHost.Program.Main on a
// thread of its own process (named events are process-local in Mono), connects with a duplex
// session, sends requests and prints every callback as one line. Its callbacks never throw.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DriverWrapperContracts;
using Nordeno.Threading;
using Print3d;
using static DriverHost.Configuration.Service;

namespace ControllingProcess
{
    [CallbackBehavior(UseSynchronizationContext = false)]
    public sealed class Controller : IServiceCallbackContract, IDisposable
    {
        private readonly Action<string> _print;
        private readonly EventWaitHandle _stopEvent;
        private readonly EventWaitHandle _readyEvent;
        private readonly Thread _main;
        private readonly ConcurrentDictionary<string, PrintRequest> _printRequests = new ConcurrentDictionary<string, PrintRequest>();
        private readonly DuplexChannelFactory<IServiceContract> _factory;
        private int _lastOperationId;

        /// <param name="args">DriverHost's arguments.</param>
        /// <param name="print">Takes each line that the controlling process prints.</param>
        public Controller(string[] args, Action<string> print)
        {
            _print = print;
            var hostId = DriverHost.ExecutionContext.FromArguments(args).HostId;
            _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GetStopEventName(hostId));
            _readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GetReadyEventName(hostId));
            _main = new Thread(() =>
            {
                try
                {
                    print("main returned " + DriverHost.Program.Main(args));
                }
                catch (Exception ex)
                {
                    print("main threw " + TaskHelper.GetBaseException(ex).GetType().Name + ": " + TaskHelper.GetBaseException(ex).Message);
                }
            });
            _main.Start();
            // Connects once the host is ready, and gives up when Main ends first or after 30 seconds.
            for (var tries = 0; !_readyEvent.WaitOne(100); tries++)
                if (!_main.IsAlive || tries == 300)
                    return;
            var endpoint = CreateEndpoint(hostId, null);
            _factory = new DuplexChannelFactory<IServiceContract>(new InstanceContext(this), endpoint);
            Service = _factory.CreateChannel();
            print("connected to " + endpoint.Address);
        }

        public IServiceContract Service { get; }

        /// <summary>
        /// Sends the request with the next operation id, and returns that id. A print request is
        /// kept for the plug-in's look-up unless known is false.
        /// </summary>
        public int Send(OperationRequest request, bool known = true)
        {
            request.OperationId = Interlocked.Increment(ref _lastOperationId);
            if (request is PrintRequest print && known)
                _printRequests[print.UploadId] = print;
            _print("sent #" + request.OperationId + " " + request.GetType().Name);
            Service.ExecuteOperationAsync(request);
            return request.OperationId;
        }

        /// <summary>
        /// Runs one typed command. Returns false on stop.
        /// </summary>
        public bool Run(string command)
        {
            var words = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var argument = words.Length > 1 ? words[1] : null;
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "load-driver": Send(new LoadRequest { DriverPath = argument }); break;
                    case "load-monitor": Send(new LoadRequest { MonitorPath = argument }); break;
                    case "load": Send(new LoadRequest()); break;
                    case "print": Send(new PrintRequest { UploadId = argument }); break;
                    case "print-unknown": Send(new PrintRequest { UploadId = argument }, false); break;
                    case "abort": Service.AbortOperationAsync(int.Parse(argument)); break;
                    case "pause": Service.PauseOperationAsync(int.Parse(argument)); break;
                    case "resume": Service.ResumeOperationAsync(int.Parse(argument)); break;
                    case "progress": Service.NotifyDelegatedOperationProgressChanged(int.Parse(argument), words[2]); break;
                    case "processors": _print("processors: " + string.Join(", ", (Service.GetProcessors() ?? new ProcessorInformation[0]).Select(p => p.Id + " " + p.Name))); break;
                    case "unload": Send(new UnloadRequest()); break;
                    case "stop": Stop(); return false;
                    case null: break;
                    default: _print("commands: load-driver PATH, load-monitor PATH, load, print|print-unknown UPLOADID, abort|pause|resume ID, progress ID REPORT, processors, unload, stop"); break;
                }
            }
            catch (Exception ex)
            {
                _print("error: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Aborts the channel (Close times out on Mono), sets the stop event and waits for Main.
        /// </summary>
        public void Stop()
        {
            _factory?.Abort();
            _stopEvent.Set();
            _main.Join();
        }

        /// <summary>
        /// Waits for Main to end by itself, as it does after a fatal error.
        /// </summary>
        public bool WaitForMain(TimeSpan timeout) => _main.Join(timeout);

        public void Dispose()
        {
            Stop();
            _stopEvent.Dispose();
            _readyEvent.Dispose();
        }

        private T Callback<T>(Func<T> answer, Func<T, string> line)
        {
            var result = default(T);
            try
            {
                result = answer();
                _print(line(result));
            }
            catch (Exception ex)
            {
                _print("callback error: " + ex.Message);
            }
            return result;
        }

        void IServiceCallbackContract.NotifyOperationCompleted(int operationId, int orderNo, OperationResponse response) =>
            Callback(() => response, r => "completed #" + operationId + " order " + orderNo + ": " + r.Status + (r.FailureReason == null ? "" : " (" + r.FailureReason + ")"));

        void IServiceCallbackContract.NotifyOperationProgressChanged(int operationId, int orderNo, OperationProgressDto progress) =>
            Callback(() => progress, p => "progress #" + operationId + " order " + orderNo + ": " + p.XmlReport);

        PrintRequest IServiceCallbackContract.TryGetPrintRequest(string uploadId) =>
            Callback(() => _printRequests.TryGetValue(uploadId, out var request) ? request : null, r => "print request " + uploadId + ": " + (r == null ? "unknown" : "#" + r.OperationId));

        void IServiceCallbackContract.NotifyPropertiesChanged(Property[] properties) =>
            Callback(() => properties, p => "properties: " + string.Join(", ", p.Select(property => property.Name + "=" + property.Value)));

        void IServiceCallbackContract.NotifyProcessorsReleased(int operationId, Guid[] processorIds) =>
            Callback(() => processorIds, p => "processors released #" + operationId + ": " + string.Join(", ", p));

        void IServiceCallbackContract.NotifyPrintDetailsStateChanged(string uploadId, int operationId, PrintDetailsState state) =>
            Callback(() => state, s => "print details " + (uploadId ?? "#" + operationId) + ": " + s.XmlReport);

        NotifyEventResponse IServiceCallbackContract.NotifyEvent(NotifyEventRequest request) =>
            Callback(() => new NotifyEventResponse { Handled = true }, r => "event " + request.Name + ": handled");

        OperationResponse IServiceCallbackContract.DelegateOperation(OperationRequest request) =>
            Callback(() => OperationResponse.Completed, r => "delegated " + request.ToLogHeader() + ": " + r.Status);

        void IServiceCallbackContract.NotifyDeviceStateChanged(DeviceStateDto state) =>
            Callback(() => state, s => "device state order " + s.Order + ": " + s.XmlReport);

        public static void Main(string[] args)
        {
            using (var controller = new Controller(args, Console.WriteLine))
            {
                string command;
                while ((command = Console.ReadLine()) != null && controller.Run(command))
                {}
            }
        }
    }
}
