/*
 * Stops the GarreraConnector service if it is running or starting, deletes it with sc.exe, and
 * then removes its registry subtree. When no service of that name exists, only the registry
 * cleanup runs and Success is returned. A nonzero sc.exe exit code returns early with a mapped
 * code and leaves the registry untouched.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;


namespace Garrera.Connector.CommandLine.UninstallCommand;

/// <summary>
/// Removes the GarreraConnector Windows service through sc.exe, then deletes its registry subtree.
/// </summary>
internal class UninstallHandler
{
    private const string WindowsServiceName = "GarreraConnector";
    private readonly ILogger<UninstallHandler> _logger;
    private readonly UninstallCommandLineOptions _options;

    public UninstallHandler(ILogger<UninstallHandler> logger, UninstallCommandLineOptions options)
    {
        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// Uninstallation as a Windows Service
    /// </summary>
    internal int UninstallWindowsService()
    {
        // string.Equals here is ordinal and case-sensitive.
        var service = ServiceController.GetServices().SingleOrDefault(svc => svc.ServiceName.Equals(WindowsServiceName));

        if (service is not null)
        {
            // WaitForStatus has no timeout, so this blocks until the service reports Stopped.
            if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped);
            }

            var exitStatus = UninstallService(WindowsServiceName);

            if (exitStatus != 0)
            {
                return (int)TransformScReturnCodeToUninstallCommandReturnCode(exitStatus);
            }
        }


        RemoveRegistryKeyOfGARRERAConnector();

        return (int)UninstallCommandExitCodes.Success;
    }

    /// <summary>
    /// Opens the 32-bit view of HKLM for writing; a missing parent key is skipped, and false stops
    /// DeleteSubKeyTree from throwing when the subkey is absent.
    /// </summary>
    private void RemoveRegistryKeyOfGARRERAConnector()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using RegistryKey? quadrantRegKey = hklm.OpenSubKey(@"SOFTWARE\Quadrant", true);

        if (quadrantRegKey is not null)
        {
            quadrantRegKey.DeleteSubKeyTree(WindowsServiceName, false);
        }
    }

    /// <summary>
    /// Exit code 5 maps to NoPermissions, and every other nonzero code maps to Unknown; for
    /// example, exit code 2 gives Unknown.
    /// </summary>
    private UninstallCommandExitCodes TransformScReturnCodeToUninstallCommandReturnCode(int scCommandExitCode)
    {
        // https://ss64.com/nt/syntax-returncodes.html.

        // Access denied
        if (scCommandExitCode == 5)
        {
            return UninstallCommandExitCodes.NoPermissions;
        }

        return UninstallCommandExitCodes.Unknown;
    }

    /// <summary>
    /// Runs sc.exe from the SystemX86 folder and blocks until it exits; its exit code is passed
    /// back unchanged.
    /// </summary>
    private int UninstallService(string svcName)
    {
        // Uninstall using Win32 API directly is not practical. Just leverage the sc.exe tool which is built-in.
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

        using Process process = Process.Start(Path.Combine(windowsPath, "sc.exe"), "delete " + svcName);
        process.WaitForExit();
        // Success is only reported when sc.exe returns 0.
        if (process.ExitCode == 0)
        {
            Console.WriteLine("Uninstalled Garrera Connector Windows Service");
        }

        return process.ExitCode;
    }
}
