/*
 * Hosts one driver or one monitor behind a singleton WCF service that accepts concurrent calls,
 * and returns each request's response over the caller's callback channel. ExecuteOperationAsync
 * saves that channel, runs ExecuteOperation and reports completion through an OperationContext.
 * The driver and monitor contexts reach the same channel through PerformCallback. Expected
 * failures become response statuses. FatalDriverException travels out of the operation to
 * HandleError, which raises FatalError so the process can stop. The class also installs itself as
 * the error handler of every channel dispatcher and sends other errors as a DriverFaultContract
 * fault.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Print3d;
using DriverWrapperContracts;
using Nordeno.Threading;

namespace DriverHost
{
    /// <summary>
    /// One instance serves every call and calls may overlap, so _driver, _monitor and
    /// _callbackChannel are shared across threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     UseSynchronizationContext = false,
                     IncludeExceptionDetailInFaults = true)]
    internal sealed class DriverHostService : IServiceContract, IErrorHandler, IServiceBehavior, IDriverHost, IDisposable
    {
        /// <summary>
        /// Set to 1 by the first Dispose, so later calls return early. PerformCallback reads it to
        /// treat an aborted channel as shutdown rather than as a fatal error.
        /// </summary>
        private int _disposed;

        private readonly Print3d.LogBase _log;
        private readonly ExecutionContext _context;

        /// <summary>
        /// Taken from the first ExecuteOperationAsync call and reused for every later callback,
        /// including those the wrapper contexts make.
        /// </summary>
        private IServiceCallbackContract _callbackChannel;

        /// <summary>
        /// At most one of _driver and _monitor is set: a LoadRequest fails while either is present,
        /// and unloading clears whichever was loaded.
        /// </summary>
        private DriverInstance _driver;
        private MonitorInstance _monitor;

        public DriverHostService(Print3d.LogBase log, ExecutionContext context)
        {
            _log = log;
            _context = context;
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
                return;

            if (_driver is DriverInstance driver) { driver.Dispose(); _driver = null; }
            if (_monitor is MonitorInstance monitor) { monitor.Dispose(); _monitor = null; }
        }

        public event Action<Exception> FatalError;

        /// <summary>
        /// Waits up to 20 seconds for a driver wrapper or a monitor to appear. When a monitor is
        /// hosted it returns null, so the callers' null-conditional calls do nothing and
        /// GetProcessors returns null. A timeout throws FatalDriverException, which stops the host
        /// through HandleError.
        /// </summary>
        private IDriverWrapper GetDriverWrapper()
        {
            // If the driver was just loaded asynchronously we need some time to let it complete.
            var wrapper = _driver?.Wrapper;
            if (wrapper == null && _monitor == null)
            {
                const int timeout = 20;
                if (!SpinWait.SpinUntil(() => (wrapper = _driver?.Wrapper) != null || _monitor != null, TimeSpan.FromSeconds(timeout)))
                    throw new FatalDriverException(string.Format("The driver wrapper cannot be obtained within {0}.", TimeSpan.FromSeconds(timeout)));
            }
            return wrapper;
        }

        /// <summary>
        /// Every request comes through here, and its response reaches the client only through the
        /// completion callback, not as a return value.
        /// </summary>
        void IServiceContract.ExecuteOperationAsync(OperationRequest request)
        {
            try
            {
                // Save the callback channel.
                if (_callbackChannel == null)
                    _callbackChannel = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IServiceCallbackContract>();

                using (var context = new OperationContext(this, request))
                {
                    var response = ExecuteOperation(request);
                    context.NotifyCompleted(response);
                }
            }
            catch (FatalDriverException)
            {
                // Fatal errors pass through unchanged so that HandleError can raise FatalError.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from reading the callback channel, is logged
                // and rewrapped as FatalDriverException so it also stops the host.
                Log.FatalError(ex.ToString());
                throw new FatalDriverException("Operation failed: " + TaskHelper.GetBaseException(ex).Message);
            }
        }

        /// <summary>
        /// Load requests create the driver or monitor, unload requests dispose it, and everything
        /// else goes to the loaded wrapper. Expected exceptions are turned into a response with a
        /// matching status and message, so only FatalDriverException escapes.
        /// </summary>
        private OperationResponse ExecuteOperation(OperationRequest request)
        {
            OperationResponse response = null;

            try
            {
                if (request is LoadRequest)
                {
                    if (_driver != null || _monitor != null)
                        throw new FatalDriverException("Another driver is already hosted by this instance.");

                    var loadRequest = (LoadRequest) request;
                    // When both paths are given the driver path wins; the monitor path is used
                    // only when the driver path is null or empty.
                    if (!string.IsNullOrEmpty(loadRequest.DriverPath))
                    {
                        var ctx = new DriverWrapperContext(this);
                        // Version.Parse throws on a malformed ApiVersion before any field is set,
                        // and the general catch below turns that into a Failed response.
                        ctx.ApiVersion = System.Version.Parse(_context.ApiVersion);
                        ctx.DeviceId = _context.DeviceId;
                        ctx.DeviceModelId = _context.DeviceModelId;
                        // Assigned before Load runs, so if Load throws the instance stays hosted,
                        // and any further LoadRequest is refused until it is unloaded or the host
                        // is disposed.
                        _driver = new DriverInstance(ctx);
                        response = _driver.Load(loadRequest);
                    }
                    else if (!string.IsNullOrEmpty(loadRequest.MonitorPath))
                    {
                        var ctx = new MonitorWrapperContext(this);
                        ctx.ApiVersion = System.Version.Parse(_context.ApiVersion);
                        ctx.DeviceId = _context.DeviceId;
                        ctx.DeviceModelId = _context.DeviceModelId;
                        _monitor = new MonitorInstance(ctx);
                        response = _monitor.Load(loadRequest);
                    }
                    else
                        throw new FatalDriverException("Unspecified loading object.");
                }
                else if (request is UnloadRequest)
                {
                    var unloadRequest = (UnloadRequest) request;
                    if (_driver is DriverInstance driver)
                    {
                        // The wrapper handles the unload request before it is disposed; clearing
                        // the field lets a later LoadRequest succeed.
                        response = driver.Unload(unloadRequest);
                        driver.Dispose();
                        _driver = null;
                    }
                    else if (_monitor is MonitorInstance monitor)
                    {
                        response = monitor.Unload(unloadRequest);
                        monitor.Dispose();
                        _monitor = null;
                    }
                }
                else if (_driver is DriverInstance driver)
                    response = driver.Wrapper.ExecuteOperation(request);
                else if (_monitor is MonitorInstance monitor)
                    response = monitor.Wrapper.ExecuteOperation(request);
                else
                    throw new FatalDriverException("Cannot execute operation when neither driver nor monitor are loaded.");

                // A missing response is treated as fatal, not as a failed operation.
                if (response == null)
                    throw new FatalDriverException("Operation must return a response.");
                // Completed is always accepted, and Waiting only when the caller does not wait for
                // completion or allows partial completion. For example, WaitForCompletion true,
                // WaitCanPartiallyComplete false and status Waiting throw
                // InvalidOperationException, which the general catch turns into a Failed response.
                if (response.Status != OperationStatus.Completed &&
                    !(response.Status == OperationStatus.Waiting && (!request.WaitForCompletion || request.WaitCanPartiallyComplete)))
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                        "Unexpected operation status '{0}'.", response.Status));
            }
            catch (TimeoutException ex)
            {
                Log.Error("{0}: {1}", request.ToLogHeader(), ex.ToString());
                response = new OperationResponse
                {
                    Status = OperationStatus.Timeout,
                    FailureReason = TaskHelper.GetBaseException(ex).Message
                };
            }
            catch (AlreadyProcessedException ex)
            {
                // This exception is thrown if the driver finds out that the requested operation
                // has already been performed (e.g. we wanted to abort an operation that is not running any more).
                response = new OperationResponse
                {
                    Status = OperationStatus.AlreadyProcessed,
                    FailureReason = TaskHelper.GetBaseException(ex).Message
                };
            }
            catch (NotSupportedOperationException ex)
            {
                // This exception is thrown if the driver does not support the requested operation.
                response = new OperationResponse
                {
                    Status = OperationStatus.NotSupported,
                    FailureReason = TaskHelper.GetBaseException(ex).Message
                };
            }
            catch (OperationCanceledException ex)
            {
                // This exception is thrown when the driver or an extension (e.g. for a delegated operation) cancels the operation.
                response = new OperationResponse
                {
                    Status = OperationStatus.Cancelled,
                    FailureReason = TaskHelper.GetBaseException(ex).Message
                };
            }
            catch (FatalDriverException ex)
            {
                Log.Error("{0}: {1}", request.ToLogHeader(), ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                // Remaining errors, including the status check above, become a Failed response
                // carrying the innermost message.
                Log.Error("{0}: {1}", request.ToLogHeader(), ex.ToString());
                response = new OperationResponse
                {
                    Status = OperationStatus.Failed,
                    FailureReason = TaskHelper.GetBaseException(ex).Message
                };
            }
            return response;
        }

        void IServiceContract.AbortOperationAsync(int operationId)
        {
            // While a monitor is hosted GetDriverWrapper returns null and the request is ignored.
            GetDriverWrapper()?.AbortOperationAsync(operationId);
        }
        void IServiceContract.PauseOperationAsync(int operationId)
        {
            GetDriverWrapper()?.PauseOperationAsync(operationId);
        }
        void IServiceContract.ResumeOperationAsync(int operationId)
        {
            GetDriverWrapper()?.ResumeOperationAsync(operationId);
        }
        void IServiceContract.NotifyDelegatedOperationProgressChanged(int operationId, string report)
        {
            GetDriverWrapper()?.NotifyDelegatedOperationProgressChanged(operationId, report);
        }

        Print3d.ProcessorInformation[] IServiceContract.GetProcessors()
        {
            return GetDriverWrapper()?.Processors;
        }

        /// <summary>
        /// Only FatalDriverException raises FatalError. Other errors get the default handling, and
        /// the host keeps running.
        /// </summary>
        bool IErrorHandler.HandleError(Exception error)
        {
            // FatalError lets Program stop and abort the host. Returning false keeps WCF's default
            // handling of the error. Mono hands in the operation's exception wrapped in a
            // TargetInvocationException.
            error = (error as System.Reflection.TargetInvocationException)?.InnerException ?? error;
            if (error is FatalDriverException)
                FatalError?.Invoke(error);
            return false;
        }

        void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // This handler is used to report faults from the service channel to the proxy channel.
            if (!(error is FaultException))
            {
                // An error that is not already a fault is sent as a DriverFaultContract fault with
                // the innermost exception's message. Existing FaultExceptions keep the fault WCF
                // built.
                var faultException = new FaultException<DriverFaultContract>(new DriverFaultContract(), error.GetBaseException().Message);
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), "http://www.nordeno.com/DriverHostService/DriverFaultContract");
            }
        }

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {}

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Registers this instance on every channel dispatcher, which is how HandleError and
            // ProvideFault get called.
            foreach (ChannelDispatcherBase baseDispatcher in serviceHostBase.ChannelDispatchers)
                ((ChannelDispatcher)baseDispatcher).ErrorHandlers.Add(this);
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {}

        public LogBase Log => _log;

        /// <summary>
        /// Runs the callback synchronously on the saved channel. Typed faults become the
        /// not-supported, cancelled and timeout exceptions that ExecuteOperation turns into
        /// statuses. Any other failure becomes FatalDriverException, which stops the host, except
        /// an aborted channel after Dispose, which is only logged.
        /// </summary>
        void IDriverHost.PerformCallback(Action<IServiceCallbackContract> action)
        {
            try
            {
                action(_callbackChannel);
            }
            catch (FaultException<NotSupportedOperationFaultContract> ex)
            {
                // This exception is thrown if the driver does not support the requested action.
                throw new NotSupportedOperationException(ex.Message, ex);
            }
            catch (FaultException<OperationCanceledFaultContract> ex)
            {
                // This exception is thrown if the driver was stopped, for example.
                throw new OperationCanceledException(ex.Message, ex);
            }
            catch (FaultException<TimeoutFaultContract> ex)
            {
                // This exception is thrown if a call to a device times out.
                throw new TimeoutException(ex.Message, ex);
            }
            catch (FaultException<DriverFaultContract> ex)
            {
                // This exception might be thrown in case of internal driver failures.
                // We cannot expose driver specific exceptions, so use the common one.
                throw new DriverException(ex.Message, ex);
            }
            catch (CommunicationObjectAbortedException ex) when (_disposed != 0)
            {
                // The communication has been aborted because we are shutting down.
                Log.Warning("Driver callback failed: {0}", ex);
            }
            catch (Exception ex)
            {
                throw new FatalDriverException("Driver callback failed.", ex);
            }
        }
    }
}
