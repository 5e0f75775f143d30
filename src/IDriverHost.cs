/*
 * Gives wrapper and operation contexts the host's log and callback channel.
 */
using DriverWrapperContracts;

namespace DriverHost
{
    internal interface IDriverHost
    {
        Print3d.LogBase Log { get; }

        void PerformCallback(System.Action<IServiceCallbackContract> action);
    }
}
