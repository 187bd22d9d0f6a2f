/*
 * Starts the built host, blocks until it shuts down, and returns the exit code stored in the
 * shared IRunCommandExitCode. Any exception during start or run flushes the log and returns
 * AgentExitWithError instead.
 */
using Garrera.Gateway.CloudIntegration;
using Garrera.Connector.CommandLine.InstallCommand;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Threading.Tasks;


namespace Garrera.Connector.CommandLine.RunCommand;

internal class RunHandler
{
    internal async Task<int> RunAsync(IHost host)
    {
        var monitorManager = host.Services.GetRequiredService<IMonitorManager>();

        // Every registered ISpecificProxyMonitor is handed to the monitor manager before the host
        // starts.
        foreach (var specificMonitor in host.Services.GetServices<ISpecificProxyMonitor>())
        {
            monitorManager.RegisterMonitor(specificMonitor);
        }

        var applicationExitCode = host.Services.GetRequiredService<IRunCommandExitCode>();

        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

        lifetime.ApplicationStopped.Register(() =>
        {
            Log.CloseAndFlush();
        });

        try
        {
            await host.StartAsync();
            await host.WaitForShutdownAsync();
        }
        catch (Exception)
        {
            Log.CloseAndFlush();
            return (int)RunCommandExitCodes.AgentExitWithError;
        }

        // This is 0 when nothing set it, since an int property defaults to 0.
        return applicationExitCode.ExitCodeToEndApplicationWith;
    }
}
