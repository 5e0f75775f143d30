using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Nordeno.Runtime.InteropServices;
using Nordeno.ServiceModel;
using Print3d;
using DriverWrapperContracts;
using static DriverHost.Configuration.Service;

namespace DriverHost
{
    /// <summary>
    /// Serves the endpoint until the controlling process signals stop, or until a fatal service
    /// error aborts the host.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var context = ExecutionContext.FromArguments(args);
            // The log is created first so both global exception handlers can write to it. The
            // handlers are removed in finally, before the log is disposed.
            using (var log = CreateLog(context))
            {
                EventHandler<UnobservedTaskExceptionEventArgs> unobservedTaskExceptionHandler = (sender, e) =>
                {
                    log.FatalError("Unobserved {0}: {1}", e.Exception.GetBaseException().GetType().Name, e.Exception.GetBaseException().Message);
                };
                UnhandledExceptionEventHandler unhandledExceptionHandler = (sender, e) =>
                {
                    if (e.ExceptionObject is Exception ex)
                        log.FatalError("Unhandled {0}: {1}", ex.GetBaseException().GetType().Name, ex.GetBaseException().Message);
                };
                try
                {
                    // Let's handle unobserved task exceptions explicitly as we do for unhandled exceptions.
                    TaskScheduler.UnobservedTaskException += unobservedTaskExceptionHandler;
                    AppDomain.CurrentDomain.UnhandledException += unhandledExceptionHandler;

                    // Let's have a UI culture aware service call operation.
                    var uiCultureAwareServiceOperation = new UICultureAwareServiceOperation(CultureInfo.GetCultureInfo(context.CultureName));

                    Exception serviceFatalException = null;
                    using (var service = new DriverHostService(log, context))
                    {
                        var serviceHost = new ServiceHost(service);
                        // Mono does not add the singleton's own service behaviour, which
                        // registers the error handler.
                        if (!serviceHost.Description.Behaviors.Contains(typeof(DriverHostService)))
                            serviceHost.Description.Behaviors.Add(service);
                        var endpoint = Configuration.Service.CreateEndpoint(context.HostId, service);
                        endpoint.Behaviors.Add(uiCultureAwareServiceOperation);
                        endpoint.Behaviors.Add(XmlInsecureStringValidator.Default);
                        serviceHost.AddServiceEndpoint(endpoint);
                        log.Trace("Opening host at {0}...", endpoint.Address);

                        // Both wait handles must already exist, created by the controlling
                        // process. OpenExisting throws otherwise.
                        using (var stopEvent = EventWaitHandle.OpenExisting(GetStopEventName(context.HostId)))
                        {
                            // A fatal service error reuses the stop event to wake the wait below.
                            Action<Exception> serviceFatalExceptionHandler = e =>
                            {
                                serviceFatalException = e;
                                stopEvent.Set();
                            };
                            service.FatalError += serviceFatalExceptionHandler;
                            try
                            {
                                serviceHost.Open();
                                log.Trace("Ready to host.");

                                // Signalled only after Open succeeds, so the controlling process
                                // can connect once it sees this event.
                                using (var readyEvent = EventWaitHandle.OpenExisting(GetReadyEventName(context.HostId)))
                                    readyEvent.Set();

                                // Wait until the host process wants to stop us.
                                stopEvent.WaitOne();
                            }
                            finally
                            {
                                // Unsubscribed before the stop event is disposed, so a late fatal
                                // error cannot Set a closed handle.
                                service.FatalError -= serviceFatalExceptionHandler;
                            }
                        }

                        // After a fatal error the host is aborted instead of closed. The exception
                        // is rethrown, so Main never returns 0 in that case.
                        if (serviceFatalException == null)
                        {
                            log.Trace("Closing host...");
                            Print3d.Utilities.CloseConnection(serviceHost);
                            log.Trace("Closed host.");
                        }
                        else
                        {
                            log.Trace("Aborting host...");
                            serviceHost.Abort();
                            log.Trace("Aborted host.");
                            throw new AggregateException(serviceFatalException);
                        }
                    }
                }
                finally
                {
                    TaskScheduler.UnobservedTaskException -= unobservedTaskExceptionHandler;
                    AppDomain.CurrentDomain.UnhandledException -= unhandledExceptionHandler;
                }
            }
            return 0;
        }

        private static Log CreateLog(ExecutionContext context)
        {
            // Without a mutex name the shared log cannot be created, so startup fails here.
            if (string.IsNullOrEmpty(context.LogMutexName))
                throw new InvalidOperationException("Invalid startup arguments.");

            LogDestinations destinations = context.LogDestinations;

            var log = new Log(context.LogMutexName, null); // Share it to avoid concurrent log usage in case of multiple concurrent drivers within our service.

            try
            {
                // Select those log destinations that can be established successfully.

                // Attempt attaching a console first in case we need to override the flag when the console attach attempt fails.
                if (destinations.HasFlag(LogDestinations.Console) && !NativeMethods.AttachConsole(uint.MaxValue))
                {
                    // Must be read right after the failed call, before another call can overwrite the
                    // last error.
                    var errorCode = Marshal.GetLastWin32Error();
                    // Access is denied if process has already attached to a console.
                    if (errorCode != 5)
                    {
                        // The handle is invalid when the environment does not have outbound console callbacks enabled (e.g. session zero process tree).
                        if (errorCode == 6 || errorCode == 31)
                            destinations &= ~LogDestinations.Console;
                        else
                            MarshalEx.ThrowExceptionForWin32Error(errorCode);
                    }
                }

                if (destinations.HasFlag(LogDestinations.TextFile))
                {
                    log.FlushToDisk = context.LogFlushToDisk;
                    log.OpenFile(context.LogPath);
                }

                // OR-ed in, so destinations the log already had are kept.
                log.Destinations |= destinations;

                return log;
            }
            catch
            {
                // The caller's using is not reached yet, so the log is disposed here.
                log.Dispose();
                throw;
            }
        }
    }
}
