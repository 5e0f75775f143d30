using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Print3d;
using Xunit;

namespace DriverHost.Tests
{
    public class DriverHostTests
    {
        /// <summary>
        /// Loads TestPlugin as the driver and asserts that the load completes as operation #1, so a
        /// test's later requests get #2 onward, as its expected lines spell out.
        /// </summary>
        private static Session LoadedDriver()
        {
            var session = new Session();
            Assert.Equal(new[] { "completed #1 order 0: Completed" }, session.Run(new LoadRequest { DriverPath = Session.PluginPath }));
            return session;
        }

        [Fact]
        public void StartsReadyAndStopsWithExitCodeZero()
        {
            // Each run gets its own temp folder, so the host.log read below can hold only this
            // run's text.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (var session = new Session("log=Console,TextFile", "logPath=" + Path.Combine(folder, "host.log")))
            {
                Assert.NotNull(session.Controller.Service);
                session.Controller.Stop();
                // MainEnd skips lines until one that starts with "main ", so it returns null only
                // if no such line comes within 30 seconds of the previous one.
                Assert.Equal("main returned 0", session.MainEnd());
            }
            // The log file is read only after the using block has disposed the controller.
            Assert.Contains("Ready to host.", File.ReadAllText(Path.Combine(folder, "host.log")));
            Directory.Delete(folder, true);

            // Main gets hostId but none of the other arguments that Session adds, and it throws
            // instead of returning a code.
            var error = Assert.Throws<InvalidOperationException>(() => Program.Main(new[] { "hostId=1" }));
            Assert.Equal("Invalid startup arguments.", error.Message);
        }

        [Fact]
        public void RunsAnOperationWithProgressAndCompletionInOrder()
        {
            using (var session = LoadedDriver())
            {
                // Replaces the Session default of an immediate Completed. The lambda runs inside
                // the plug-in's ExecuteOperation, where OperationContext.Current belongs to
                // operation #2, so both reports carry #2.
                TestPlugin.Execute = (context, request) =>
                {
                    DriverWrapperContracts.OperationContext.Current.NotifyProgressChanged("<half/>");
                    DriverWrapperContracts.OperationContext.Current.NotifyProgressChanged("<full/>");
                    return OperationResponse.Completed;
                };
                // The progress reports and the completion of one operation share an order count
                // from 0, so the completion comes third with order 2.
                Assert.Equal(new[] { "progress #2 order 0: <half/>", "progress #2 order 1: <full/>", "completed #2 order 2: Completed" },
                             session.Run(new PrintRequest { UploadId = "u1" }));
            }
        }

        [Fact]
        public void MapsThePluginsOutcomeToTheStatus()
        {
            using (var session = LoadedDriver())
            {
                // Runs one request with the scripted outcome and requires exactly one line back,
                // ending in the mapped status. The operation id is not checked, because it grows
                // with each call (#2, #3 and so on). A thrown exception maps to a status followed
                // by its message in parentheses.
                void Expect(string status, Func<OperationResponse> outcome, bool waitForCompletion = false, bool waitCanPartiallyComplete = false)
                {
                    TestPlugin.Execute = (context, request) => outcome();
                    var lines = session.Run(new OperationRequest { WaitForCompletion = waitForCompletion, WaitCanPartiallyComplete = waitCanPartiallyComplete });
                    Assert.EndsWith(" order 0: " + status, Assert.Single(lines));
                }

                Expect("Timeout (late)", () => throw new TimeoutException("late"));
                Expect("NotSupported (no)", () => throw new NotSupportedOperationException("no"));
                Expect("Cancelled (stop)", () => throw new OperationCanceledException("stop"));
                Expect("AlreadyProcessed (done)", () => throw new AlreadyProcessedException("done"));
                Expect("Failed (bad)", () => throw new Exception("bad"));
                // Waiting is passed on as is when WaitForCompletion is false, or when both flags
                // are true. With WaitForCompletion alone, as in the last case, the host reports
                // Failed.
                var waiting = new OperationResponse { Status = OperationStatus.Waiting };
                Expect("Waiting", () => waiting);
                Expect("Waiting", () => waiting, true, true);
                Expect("Failed (Unexpected operation status 'Waiting'.)", () => waiting, true);
            }
        }

        [Fact]
        public void RelaysAbortPauseResumeDelegatedProgressAndProcessors()
        {
            using (var session = LoadedDriver())
            {
                // These calls go straight to the service rather than through Send, so they print
                // no lines. The test instead watches TestPlugin.Calls.
                session.Controller.Service.AbortOperationAsync(7);
                session.Controller.Service.PauseOperationAsync(7);
                session.Controller.Service.ResumeOperationAsync(7);
                session.Controller.Service.NotifyDelegatedOperationProgressChanged(7, "<p/>");
                Assert.Equal("Extruder", session.Controller.Service.GetProcessors().Single().Name);
                // Polls for up to 30 seconds until Calls holds five entries: the load plus the
                // four relays.
                Assert.True(SpinWait.SpinUntil(() => TestPlugin.Calls.Count == 5, TimeSpan.FromSeconds(30)));
                // The entries are sorted, so the order in which they arrive is not checked.
                // Ordinal sorting puts "LoadRequest" first, because capital letters come before
                // lower-case ones.
                Assert.Equal(new[] { "LoadRequest", "abort 7", "pause 7", "progress 7 <p/>", "resume 7" }, TestPlugin.Calls.OrderBy(call => call, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void RelaysTheDriversCallsToTheControllingProcess()
        {
            using (var session = LoadedDriver())
            {
                // Each context call made during the operation shows up as a line before the
                // completion, in call order. TryGetPrintRequest("u1") finds the request of
                // operation #2, so the driver-side lines below carry #2.
                TestPlugin.Execute = (context, request) =>
                {
                    var driver = (IDriverWrapperContext)context;
                    var print = driver.TryGetPrintRequest("u1");
                    driver.NotifyPropertiesChanged(new[] { new Property { Name = "Job", Value = "u1" } });
                    driver.NotifyProcessorsReleased(print.OperationId, new[] { Guid.Empty });
                    driver.NotifyPrintDetailsStateChanged(print.OperationId, new PrintDetailsState { XmlReport = "<printing/>" });
                    // The event comes back handled, so the delegated operation runs, and its
                    // Completed response becomes the plug-in's result. The null branch is not
                    // reached in this test.
                    var handled = ((INotifyEvent)context).NotifyEvent(new NotifyEventRequest { Name = "Started" }).Handled;
                    return handled ? ((IExtensionWrapperContext)context).DelegateOperation(new OperationRequest { OperationId = 9 }) : null;
                };
                Assert.Equal(new[] { "print request u1: #2", "properties: Job=u1", "processors released #2: " + Guid.Empty, "print details #2: <printing/>",
                                     "event Started: handled", "delegated OperationRequest #9: Completed", "completed #2 order 0: Completed" },
                             session.Run(new PrintRequest { UploadId = "u1" }));
            }
        }

        [Fact]
        public void RelaysTheMonitorsReportsDroppingIdenticalStatesAndAborts()
        {
            // There is no LoadedDriver here; the plug-in is loaded as a monitor, so its load is
            // operation #1.
            using (var session = new Session())
            {
                TestPlugin.Execute = (context, request) =>
                {
                    var monitor = (IMonitorWrapperContext)context;
                    if (request is LoadRequest)
                    {
                        // Of the three states, the repeated idle is dropped, so only idle and hot
                        // arrive, with orders 1 and 2.
                        monitor.NotifyDeviceStateChanged("<idle/>");
                        monitor.NotifyDeviceStateChanged("<idle/>");
                        monitor.NotifyDeviceStateChanged("<hot/>");
                    }
                    else
                    {
                        // For a monitor, print details are keyed by the upload id, so the line
                        // reads "u1" rather than the "#2" seen in the driver test.
                        monitor.NotifyPrintDetailsStateChanged(monitor.TryGetPrintRequest("u1").UploadId, new PrintDetailsState { XmlReport = "<queued/>" });
                        ((INotifyEvent)context).NotifyEvent(new NotifyEventRequest { Name = "Seen" });
                    }
                    return OperationResponse.Completed;
                };
                Assert.Equal(new[] { "device state order 1: <idle/>", "device state order 2: <hot/>", "completed #1 order 0: Completed" },
                             session.Run(new LoadRequest { MonitorPath = Session.PluginPath }));
                // The abort never reaches the monitor plug-in: the final Calls hold no abort
                // entry.
                session.Controller.Service.AbortOperationAsync(1);
                Assert.Equal(new[] { "print request u1: #2", "print details u1: <queued/>", "event Seen: handled", "completed #2 order 0: Completed" },
                             session.Run(new PrintRequest { UploadId = "u1" }));
                // Stopping ends Main, which disposes the plug-in, so "dispose" is the last
                // recorded call.
                session.Controller.Stop();
                Assert.Equal("main returned 0", session.MainEnd());
                Assert.Equal(new[] { "LoadRequest", "PrintRequest", "dispose" }, TestPlugin.Calls);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnloadsAndDisposesEvenAPluginWhoseLoadFailed(bool driver)
        {
            using (var session = new Session())
            {
                // Load throws, and the host reports Failed with the message. The later unload
                // still reaches the plug-in, which is then disposed. The theory runs this for both
                // a driver load and a monitor load.
                TestPlugin.Execute = (context, request) => request is LoadRequest ? throw new DriverException("no printer") : OperationResponse.Completed;
                Assert.Equal(new[] { "completed #1 order 0: Failed (no printer)" },
                             session.Run(driver ? new LoadRequest { DriverPath = Session.PluginPath } : new LoadRequest { MonitorPath = Session.PluginPath }));
                Assert.Equal(new[] { "completed #2 order 0: Completed" }, session.Run(new UnloadRequest()));
                Assert.Equal(new[] { "LoadRequest", "UnloadRequest", "dispose" }, TestPlugin.Calls);
            }
        }

        /// <summary>
        /// Cases: a LoadRequest with neither path set; two driver loads into one host; an unload
        /// with nothing loaded. Each ends with Main throwing FatalDriverException.
        /// </summary>
        [Theory]
        [InlineData("Unspecified loading object.", "load")]
        [InlineData("Another driver is already hosted by this instance.", "load-driver", "load-driver")]
        [InlineData("Operation must return a response.", "unload")]
        public void FatalErrorsAbortTheHostAndEndMain(string error, params string[] requests)
        {
            using (var session = new Session())
            {
                // SelectMany is lazy, so the requests are sent only when Last() enumerates the
                // sequence. Each Run also stops at a "main " line, so the final line is Main's
                // end.
                var lines = requests.SelectMany(name => session.Run(name == "load" ? new LoadRequest() :
                                                                    name == "unload" ? (OperationRequest)new UnloadRequest() : new LoadRequest { DriverPath = Session.PluginPath }));
                Assert.Equal("main threw FatalDriverException: " + error, lines.Last());
            }
        }

        [Fact]
        public void PerformCallbackTranslatesFaultsAndIsFatalOnOtherFailures()
        {
            // The callback action throws the given error in place of a failed call to the
            // controlling process. Fault contracts come back as the matching exceptions, and an
            // aborted channel becomes FatalDriverException. After Dispose, the same abort throws
            // nothing, so Thrown returns null.
            var service = new DriverHostService(new Log("DriverHost.Tests", null), null);
            Exception Thrown(Exception callbackError) => Record.Exception(() => ((IDriverHost)service).PerformCallback(channel => throw callbackError));

            Assert.IsType<NotSupportedOperationException>(Thrown(new FaultException<NotSupportedOperationFaultContract>(new NotSupportedOperationFaultContract())));
            Assert.IsType<OperationCanceledException>(Thrown(new FaultException<OperationCanceledFaultContract>(new OperationCanceledFaultContract())));
            Assert.IsType<TimeoutException>(Thrown(new FaultException<TimeoutFaultContract>(new TimeoutFaultContract())));
            Assert.IsType<DriverException>(Thrown(new FaultException<DriverFaultContract>(new DriverFaultContract())));
            Assert.IsType<FatalDriverException>(Thrown(new CommunicationObjectAbortedException()));
            service.Dispose();
            Assert.Null(Thrown(new CommunicationObjectAbortedException()));
        }

        [Fact]
        public async Task ConcurrentDeviceStateIsFatal()
        {
            // The first device state is held inside PerformCallback until Release is set. A second
            // call made meanwhile is fatal, and once the first call ends, the same call succeeds.
            var host = new BlockingHost();
            IMonitorWrapperContext context = new MonitorWrapperContext(host);
            var first = Task.Run(() => context.NotifyDeviceStateChanged("<idle/>"));
            host.Entered.Wait();
            Assert.Throws<FatalDriverException>(() => context.NotifyDeviceStateChanged("<hot/>"));
            host.Release.Set();
            await first;
            context.NotifyDeviceStateChanged("<hot/>");
        }

        private sealed class BlockingHost : IDriverHost
        {
            /// <summary>
            /// Entered tells the test that the callback has started. Release lets the callback
            /// finish, and it also ends on its own after five seconds.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            public LogBase Log => null;

            public void PerformCallback(Action<IServiceCallbackContract> action)
            {
                Entered.Set();
                Release.Wait(TimeSpan.FromSeconds(5));
            }
        }
    }
}
