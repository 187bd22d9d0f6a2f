/*
 * Installs the connector on the local machine. Install runs the steps in a fixed order and stops
 * at the first failure, returning that step's code as an int. First it checks that the root
 * directory, two levels above the process base directory, has the Bin and External subdirectories.
 * It then grants BUILTIN\Users full control over that root and writes the connector executable
 * path to the 32-bit HKLM registry view. Unless the ERP context reports standalone mode, it then
 * creates or reconfigures the Windows service by running sc.exe and starts it. sc.exe exit code 5
 * is reported as NoPermissions, and any other nonzero code as Unknown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Garrera.Connector.Common.FileSytem;
using Garrera.Connector.Context;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Garrera.Connector.CommandLine.InstallCommand
{
    internal class InstallHandler
    {
        private SecurityIdentifier LocalSystemSecurityIdentifier = new SecurityIdentifier("S-1-5-18");
        /// <summary>
        /// Key name of the service, used both for the lookup through ServiceController and as the
        /// name argument to every sc.exe call.
        /// </summary>
        private const string WindowsServiceName = "GarreraConnector";

        private readonly ILogger<InstallHandler> _logger;
        private readonly InstallCommandLineOptions _options;
        private readonly IGarreraErpContext _garreraErpContext;
        /// <summary>
        /// File names joined to the well-known directories to form the service binPath and the
        /// registry ExeLocation value.
        /// </summary>
        private const string WindowsServiceExecutableFileName = "Garrera.Connector.WindowsService.exe";
        private const string ConnectorExecutableFileName = "Garrera.Connector.exe";

        public InstallHandler(ILogger<InstallHandler> logger, InstallCommandLineOptions options, IGarreraErpContext garreraErpContext)
        {
            _logger = logger;
            _options = options;
            _garreraErpContext = garreraErpContext;
        }

        /// <summary>
        /// Returns 0 only if every step succeeds. The directory check comes before any ACL change,
        /// so a wrong layout leaves the machine untouched. The registry write returns nothing, so
        /// an exception there passes out of Install and skips the service step.
        /// </summary>
        internal int Install()
        {
            _logger.LogDebug("Entering InstallHandler.Install");

            if (!CheckDirectoryStructure(out var directoryCheckExitcode))
            {
                _logger.LogError("Install command failed because the root directory is missing some directories");
                return (int)directoryCheckExitcode;
            }

            if (!SetPermissionsToRootDirectory(out var setFilepermissionExitcode))
            {
                _logger.LogError("Install command failed because the file permissions could not be set");
                return (int)setFilepermissionExitcode;
            }


            SetRegistryValueWithLocationOfGARRERAConnector();

            // In standalone mode the service is neither created nor started; only the directory,
            // permission and registry steps apply.
            if (!_garreraErpContext.IsStandaloneByRegistry) {
                var windowsServiceExitCode = InstallWindowsService();
                if (windowsServiceExitCode != (int)InstallCommandExitCodes.Success)
                {
                    return windowsServiceExitCode;
                }
            }

            _logger.LogDebug("Exiting InstallHandler.Install");

            return (int)InstallCommandExitCodes.Success;
        }



        /// <summary>
        /// A service that already exists is reconfigured in this order: failure actions, binary
        /// path, delayed auto start, display name. This lets a repeated install update an existing
        /// service in place. A missing service is created instead. The first nonzero sc.exe exit
        /// code ends the method, and the steps before it stay applied.
        /// </summary>
        private int InstallWindowsService()
        {
            // The string comparison is ordinal and case-sensitive, so a service counts as existing
            // only when its name matches exactly. SingleOrDefault throws if more than one service
            // matches.
            var service = ServiceController.GetServices().SingleOrDefault(svc => svc.ServiceName.Equals(WindowsServiceName));

            if (service != null)
            {
                _logger.LogInformation("The Windows Service is already created, we're re-configuring this Windows Service now.");

                var scReturnCode = SetServiceFailureSettings(WindowsServiceName);
                if (scReturnCode != 0)
                {
                    _logger.LogError("Install command failed because the Windows Service failure settings could not be set");
                    return (int)TransformScReturnCodeToInstallCommandReturnCode(scReturnCode);
                }

                // Points an existing service at the executable in the current install's
                // WindowsService directory, so moving the install folder and running install again
                // retargets it.
                scReturnCode = SetExecutablePath(WindowsServiceName, GetPathToWindowsServiceExecutable());
                if (scReturnCode != 0)
                {
                    _logger.LogError("Install command failed because the Windows Service executable could not be set");
                    return (int)TransformScReturnCodeToInstallCommandReturnCode(scReturnCode);
                }

                scReturnCode = SetAutoStart(WindowsServiceName);
                if (scReturnCode != 0)
                {
                    _logger.LogError("Install command failed because the Windows Service auto-start setting could not be set");
                    return (int)TransformScReturnCodeToInstallCommandReturnCode(scReturnCode);
                }

                scReturnCode = SetDisplayName(WindowsServiceName, "GARRERA Connector");
                if (scReturnCode != 0)
                {
                    _logger.LogError("Install command failed because the Windows Service display name could not be set");
                    return (int)TransformScReturnCodeToInstallCommandReturnCode(scReturnCode);
                }
            }
            else
            {
                _logger.LogInformation("The Windows Service does not exist. Installing now.");

                var installReturnCode = InstallService(WindowsServiceName, GetPathToWindowsServiceExecutable());
                if (installReturnCode != 0)
                {
                    _logger.LogError("Failed to install the Windows Service.");
                    return (int)TransformScReturnCodeToInstallCommandReturnCode(installReturnCode);
                }

                // A fresh controller for the newly created service, so the status check below has
                // an instance to read.
                service = new ServiceController(WindowsServiceName);
            }

            // Starts the service only if the option allows it and the service is in the Stopped
            // state; a running or pending service is left alone. ServiceController.Start returns
            // without waiting for the Running state.
            if (!_options.DoNotStartAfterInstallation && service.Status == ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation("The Garrera Connector Windows Service is started.");
                service.Start();
            }

            return (int)InstallCommandExitCodes.Success;
        }



        private void RegisterEventSources()
        {
            _logger.LogInformation("We're registering the event sources 'GarreraConnectorAgentWindowsService' and 'GarreraConnectorAgent'.");
            try
            {
                if (!EventLog.SourceExists("GarreraConnectorAgentWindowsService"))
                {
                    EventLog.CreateEventSource("GarreraConnectorAgentWindowsService", "Application");
                }
                if (!EventLog.SourceExists("GarreraConnectorAgent"))
                {
                    EventLog.CreateEventSource("GarreraConnectorAgent", "Application");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to register the event sources");
            }
        }

        /// <summary>
        /// The full executable path that sc.exe receives in quotes as binPath, both on create and
        /// on reconfigure.
        /// </summary>
        private string GetPathToWindowsServiceExecutable()
        {
            return Path.Combine(Common.FileSytem.ConnectorWellKnownDirectory.WindowsService.GetDirectory(), WindowsServiceExecutableFileName);
        }
        /// <summary>
        /// The value stored as ExeLocation in the registry.
        /// </summary>
        private string GetPathToGarreraConnectorExecutable()
        {
            return Path.Combine(Common.FileSytem.ConnectorWellKnownDirectory.Connector.GetDirectory(), ConnectorExecutableFileName);
        }

        /// <summary>
        /// Takes the grandparent of the process base directory; for example, a base of
        /// C:\App\bin\x\ gives the root C:\App. When the base sits less than two levels below a
        /// drive root, Parent becomes null and this method or its callers throw.
        /// </summary>
        private DirectoryInfo GetRootDirectory()
        {
            var currentDirectory = new DirectoryInfo(AppContext.BaseDirectory);
            var rootDirectory = currentDirectory.Parent.Parent;
            return rootDirectory;
        }

        /// <summary>
        /// Adds an allow rule to the root's current ACL and keeps the existing rules. Any
        /// exception, such as a missing right to change the ACL, is logged and reported as
        /// UnableToSetFilePermissions with a false result.
        /// </summary>
        private bool SetPermissionsToRootDirectory(out InstallCommandExitCodes setFilePermissionExitCode)
        {
            var directory = GetRootDirectory();
            _logger.LogInformation("Setting file-permissions on directory " + directory.FullName);

            try
            {
                // The built-in Users group has a fixed SID, so no domain SID is needed.
                var builtInUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, domainSid: null);
                var security = directory.GetAccessControl();

                // With container and object inheritance and PropagationFlags.None, the rule
                // applies to the root itself and to every subfolder and file below it.
                var accessRule = new FileSystemAccessRule(builtInUsers, FileSystemRights.FullControl, 
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                    PropagationFlags.None, AccessControlType.Allow);
                security.AddAccessRule(accessRule);
                directory.SetAccessControl(security);

                _logger.LogInformation($"Setting file-permissions on directory {directory.FullName} is succeeded for user {builtInUsers}");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to set file permissions on directory " + directory.FullName);
                setFilePermissionExitCode = InstallCommandExitCodes.UnableToSetFilePermissions;
                return false;
            }

            setFilePermissionExitCode = InstallCommandExitCodes.Success;
            return true;
        }

        /// <summary>
        /// Opens the 32-bit registry view, so on 64-bit Windows the value is stored under
        /// WOW6432Node. CreateSubKey opens the key if it already exists, so a repeated install
        /// overwrites ExeLocation. Nothing here catches exceptions.
        /// </summary>
        private void SetRegistryValueWithLocationOfGARRERAConnector() 
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) 
            {
                using (var localKey = hklm.CreateSubKey(@"SOFTWARE\Quadrant\GarreraConnector", true)) 
                {
                    localKey.SetValue("ExeLocation", GetPathToGarreraConnectorExecutable());
                }
            }
        }

        /// <summary>
        /// Compares the names of the root's direct subdirectories with the well-known Bin and
        /// External names. The comparison is case-sensitive. Bin is checked first, so a root
        /// missing both reports NoBinDirectory. The Select is lazy, so each Contains lists the
        /// directory again.
        /// </summary>
        private bool CheckDirectoryStructure(out InstallCommandExitCodes checkDirectoryStructureExitCode)
        {
            _logger.LogInformation("Checking directory structure");
            var directory = GetRootDirectory();
            var subDirectories = directory.GetDirectories().Select(dir => dir.Name);

            var requiredBinDirectory = ConnectorWellKnownDirectory.Bin.GetDirectoryName();
            if (!subDirectories.Contains(requiredBinDirectory))
            {
                _logger.LogError("No " + requiredBinDirectory + " directory found in directory " + directory.FullName);
                checkDirectoryStructureExitCode = InstallCommandExitCodes.NoBinDirectory;
                return false;
            }

            var requiredExternalsDirectory = ConnectorWellKnownDirectory.External.GetDirectoryName();
            if (!subDirectories.Contains(requiredExternalsDirectory))
            {
                _logger.LogError("No " + requiredExternalsDirectory + " directory found in directory " + directory.FullName);
                checkDirectoryStructureExitCode = InstallCommandExitCodes.NoExternalsDirectory;
                return false;
            }

            checkDirectoryStructureExitCode = InstallCommandExitCodes.Success;

            return true;
        }

        /// <summary>
        /// Only exit code 5 is distinguished; any other nonzero code becomes Unknown.
        /// </summary>
        private InstallCommandExitCodes TransformScReturnCodeToInstallCommandReturnCode(int scCommandExitCode)
        {
            if (scCommandExitCode == 5)
            {
                // Access denied
                return InstallCommandExitCodes.NoPermissions;
            }

            return InstallCommandExitCodes.Unknown;
        }

        /// <summary>
        /// Creates the service with delayed automatic start. The failure actions are set only if
        /// creation returned 0, so the method returns 0 or the code of the first failing sc.exe
        /// call. sc.exe is started from the 32-bit system folder and waited on synchronously.
        /// </summary>
        private int InstallService(string svcName, string exePath)
        {
            var proc = Process.Start(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "sc.exe"),
                $"create {svcName} binPath=\"{exePath}\" start=delayed-auto DisplayName=\"Garrera Connector\"");
            proc.WaitForExit();

            var returnCode = proc.ExitCode;

            if (returnCode == 0)
            {
                returnCode = SetServiceFailureSettings(svcName);
            }

            return returnCode;
        }

        /// <summary>
        /// Blocks until sc.exe exits. The console message is printed whatever the exit code, and
        /// the caller has to check the returned value.
        /// </summary>
        private static int SetAutoStart(string svcName)
        {
            var proc = Process.Start(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "sc.exe"),
                $"config {svcName} start=delayed-auto");
            proc.WaitForExit();

            Console.WriteLine($"Set Windows Service '{svcName}' to auto start (delayed)");

            return proc.ExitCode;
        }

        /// <summary>
        /// Returns the sc.exe exit code; the display name is quoted, so names with spaces are
        /// passed as one argument.
        /// </summary>
        private static int SetDisplayName(string svcName, string displayName)
        {
            var proc = Process.Start(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "sc.exe"),
                $"config {svcName} DisplayName=\"{displayName}\"");
            proc.WaitForExit();

            return proc.ExitCode;
        }

        /// <summary>
        /// Blocks until sc.exe exits. The message is printed even when the change failed.
        /// </summary>
        private static int SetExecutablePath(string svcName, string newPath)
        {
            var proc = Process.Start(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "sc.exe"),
                $"config {svcName} binPath=\"{newPath}\"");
            proc.WaitForExit();

            Console.WriteLine($"Set Windows Service '{svcName}' executable path to {newPath}");

            return proc.ExitCode;
        }

        /// <summary>
        /// Makes the service restart 60000 ms (60 s) after the first, second and each later
        /// failure. reset=2678400 seconds, which is 31 days × 86400, resets the failure count after
        /// that long without a failure.
        /// </summary>
        private static int SetServiceFailureSettings(string svcName)
        {
            var proc = Process.Start(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "sc.exe"),
                $"failure {svcName} actions=restart/60000/restart/60000/restart/60000 reset=2678400");
            proc.WaitForExit();

            Console.WriteLine($"Set Windows Service '{svcName}' failure settings to restart at all failures");

            return proc.ExitCode;
        }
    }
}
