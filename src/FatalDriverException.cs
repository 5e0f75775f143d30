/*
 * Marks an error that must stop the host: DriverHostService rethrows it past operation handling,
 * and HandleError raises FatalError for it.
 */
using System;
using System.Runtime.Serialization;

namespace DriverHost
{
    [Serializable]
    public sealed class FatalDriverException : Exception
    {
        public FatalDriverException(string message)
            : base(message)
        {}

        public FatalDriverException(string message, Exception innerException)
            : base(message, innerException)
        {}

        private FatalDriverException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}
    }
}
