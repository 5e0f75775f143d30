using System.ServiceModel;
using System.ServiceModel.Description;
using DriverWrapperContracts;

namespace DriverHost
{
    public static class Configuration
    {
        /// <summary>
        /// Where the host of a host id listens, and the names of its events. The endpoint is on
        /// loopback net.tcp, since Mono carries no duplex session over named pipes.
        /// </summary>
        public static class Service
        {
            /// <summary>
            /// The port is this plus the host id.
            /// </summary>
            public const int BasePort = 20000;

            /// <param name="service">The implementation on the host's side; null on the client's.</param>
            public static ServiceEndpoint CreateEndpoint(int hostId, object service)
            {
                return new ServiceEndpoint(service == null ? ContractDescription.GetContract(typeof(IServiceContract)) : ContractDescription.GetContract(typeof(IServiceContract), service),
                                           new NetTcpBinding(SecurityMode.None),
                                           new EndpointAddress(string.Format("net.tcp://localhost:{0}/DriverHost", BasePort + hostId)));
            }

            public static string GetStopEventName(int hostId) => "DriverHost." + hostId + ".Stop";

            public static string GetReadyEventName(int hostId) => "DriverHost." + hostId + ".Ready";
        }
    }
}
