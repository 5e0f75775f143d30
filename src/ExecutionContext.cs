using System;
using System.Collections.Generic;
using Print3d;

namespace DriverHost
{
    /// <summary>
    /// What the controlling process passes on the command line, one name=value argument each:
    /// hostId=1 apiVersion=1.0 deviceId=GUID deviceModelId=GUID culture=en-US logMutex=NAME
    /// log=Console,TextFile logFlush=true logPath=FILE. Only hostId is required; names are case
    /// insensitive, and a missing argument is empty, false or Guid.Empty.
    /// </summary>
    public sealed class ExecutionContext
    {
        public int HostId { get; private set; }
        public string ApiVersion { get; private set; }
        public Guid DeviceId { get; private set; }
        public Guid DeviceModelId { get; private set; }
        public string CultureName { get; private set; }
        public string LogMutexName { get; private set; }
        public LogDestinations LogDestinations { get; private set; }
        public bool LogFlushToDisk { get; private set; }
        public string LogPath { get; private set; }

        public static ExecutionContext FromArguments(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                var pair = arg.Split(new[] { '=' }, 2);
                values[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            string Get(string name) => values.TryGetValue(name, out var value) ? value : "";

            return new ExecutionContext
            {
                HostId = int.Parse(Get("hostId")),
                ApiVersion = Get("apiVersion"),
                DeviceId = Get("deviceId") == "" ? Guid.Empty : Guid.Parse(Get("deviceId")),
                DeviceModelId = Get("deviceModelId") == "" ? Guid.Empty : Guid.Parse(Get("deviceModelId")),
                CultureName = Get("culture"),
                LogMutexName = Get("logMutex"),
                LogDestinations = Get("log") == "" ? LogDestinations.None : (LogDestinations)Enum.Parse(typeof(LogDestinations), Get("log"), true),
                LogFlushToDisk = Get("logFlush") != "" && bool.Parse(Get("logFlush")),
                LogPath = Get("logPath")
            };
        }
    }
}
