// Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus (the Windows
// service manager), with only the members this project calls. Mono's own class throws
// NotImplementedException from Refresh() and crashes in its finalizer when its constructor throws,
// so this plain in-process one takes its place: every service is Running until it is stopped,
// Stop leaves it Stopped and Start leaves it Running; the state is kept per service name for the
// whole process.
using System;
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> services = new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        private readonly string name;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Invalid service name.", "name");
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (services)
                {
                    ServiceControllerStatus status;
                    return services.TryGetValue(name, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        public void Refresh()
        {
        }

        public void Stop()
        {
            lock (services) services[name] = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            lock (services) services[name] = ServiceControllerStatus.Running;
        }
    }
}
