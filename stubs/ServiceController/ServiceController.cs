// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager client) on
// non-Windows machines: there is no Windows service manager here, so no services are installed.
// Only the members the Connector calls (InstallHandler, UninstallHandler, GarreraErpContext):
//   ServiceController.GetServices()  -> always an empty array
//   new ServiceController(name), ServiceName
//   Status, Start(), Stop(), WaitForStatus(status) -> InvalidOperationException "Service X was not found
//     on computer '.'.", as the real class does for a service that is not installed
//   Dispose() (from Component)

using System;
using System.ComponentModel;

namespace System.ServiceProcess
{
    public class ServiceController : Component
    {
        private const string LocalMachine = ".";

        // Win32 ERROR_SERVICE_DOES_NOT_EXIST, the inner error the real class reports for a missing service.
        private const int ErrorServiceDoesNotExist = 1060;

        private readonly string _name;

        public ServiceController(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (name.Length == 0)
            {
                throw new ArgumentException("Invalid value '' for parameter 'name'.", nameof(name));
            }

            _name = name;
        }

        /// <summary>The services installed on this machine: none.</summary>
        public static ServiceController[] GetServices() => Array.Empty<ServiceController>();

        public string ServiceName => _name;

        public ServiceControllerStatus Status => throw NotFound();

        public void Start() => throw NotFound();

        public void Stop() => throw NotFound();

        /// <summary>Waits without a time limit; the service cannot be found, so this throws at once.</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            if (!Enum.IsDefined(desiredStatus))
            {
                throw new ArgumentException($"Invalid value '{(int)desiredStatus}' for parameter 'desiredStatus'.", nameof(desiredStatus));
            }

            throw NotFound();
        }

        private InvalidOperationException NotFound()
            => new InvalidOperationException(
                $"Service {_name} was not found on computer '{LocalMachine}'.",
                new Win32Exception(ErrorServiceDoesNotExist, "The specified service does not exist as an installed service."));
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }
}
