// Stand-in for the maker's Nordeno.Threading, Nordeno.ServiceModel and
// Nordeno.Runtime.InteropServices assemblies. Only the members that DriverHost calls.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Nordeno.Threading
{
    public static class TaskHelper
    {
        /// <summary>
        /// The exception inside the task and invocation wrappers around it.
        /// </summary>
        public static Exception GetBaseException(Exception exception)
        {
            while ((exception is AggregateException || exception is TargetInvocationException) && exception.InnerException != null)
                exception = exception.InnerException;
            return exception;
        }
    }
}

namespace Nordeno.ServiceModel
{
    /// <summary>
    /// Runs every service operation of the endpoint under the given UI culture.
    /// </summary>
    public sealed class UICultureAwareServiceOperation : IEndpointBehavior, ICallContextInitializer
    {
        private readonly CultureInfo _uiCulture;

        public UICultureAwareServiceOperation(CultureInfo uiCulture)
        {
            _uiCulture = uiCulture;
        }

        void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.CallContextInitializers.Add(this);
        }

        object ICallContextInitializer.BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            var previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = _uiCulture;
            return previous;
        }

        void ICallContextInitializer.AfterInvoke(object correlationState)
        {
            Thread.CurrentThread.CurrentUICulture = (CultureInfo)correlationState;
        }

        void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {}

        void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {}

        void IEndpointBehavior.Validate(ServiceEndpoint endpoint)
        {}
    }

    /// <summary>
    /// Refuses a call whose string arguments carry insecure XML: a document type declaration,
    /// which can expand entities or reach external resources.
    /// </summary>
    public sealed class XmlInsecureStringValidator : IEndpointBehavior
    {
        public static readonly XmlInsecureStringValidator Default = new XmlInsecureStringValidator();

        void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Mono runs no parameter inspectors, so the check wraps each operation's invoker.
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.Invoker = new ValidatingInvoker(operation.Invoker);
        }

        private sealed class ValidatingInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _invoker;

            public ValidatingInvoker(IOperationInvoker invoker)
            {
                _invoker = invoker;
            }

            public bool IsSynchronous => _invoker.IsSynchronous;

            public object[] AllocateInputs() => _invoker.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                Validate(inputs);
                return _invoker.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                Validate(inputs);
                return _invoker.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => _invoker.InvokeEnd(instance, out outputs, result);

            private static void Validate(object[] inputs)
            {
                foreach (var input in inputs)
                    if (input is string text && text.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new FaultException("A string argument carries a document type declaration.");
            }
        }

        void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {}

        void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {}

        void IEndpointBehavior.Validate(ServiceEndpoint endpoint)
        {}
    }
}

namespace Nordeno.Runtime.InteropServices
{
    public static class MarshalEx
    {
        public static void ThrowExceptionForWin32Error(int errorCode)
        {
            throw new Win32Exception(errorCode);
        }
    }

    public static class NativeMethods
    {
        /// <summary>
        /// Stand-in for kernel32's AttachConsole. These machines have no Windows console to attach
        /// to: the process writes to the console it was started with, so this reports success.
        /// </summary>
        public static bool AttachConsole(uint processId)
        {
            return true;
        }
    }
}
