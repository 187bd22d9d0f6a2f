/*
 * Runs as the host's background service. It logs the connector, host and ERP context, raises its
 * own process priority, checks that the root directory can be read and written, and creates the
 * cache and data directories. It then hands control to the worker until shutdown. When the
 * connector runs as a Windows service and a process id is set in an environment variable, the
 * worker's token is also cancelled through a watcher on that process. A failed permission check
 * sets exit code 1 and requests shutdown instead of running the worker, and any other exception is
 * logged and rethrown.
 */
using Garrera.Connector.Common.FileSytem;
using Garrera.Connector.Context;
using Garrera.Connector.Services;
using Garrera.Connector.Utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Garrera.Connector.CommandLine.RunCommand;

internal class ConnectorMain : BackgroundService
{
    private readonly ILogger<ConnectorMain> _logger;
    private readonly ProcessEndWatcher.Factory _processEndWatcherFactory;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IRunCommandExitCode _runCommandExitCode;
    private readonly IContext _context;
    private readonly Serilog.Core.Logger _log;
    private ProcessEndWatcher? _windowsServiceWatcher;
    private readonly IWorker _worker;

    public ConnectorMain(ILogger<ConnectorMain> logger, IWorker worker, ProcessEndWatcher.Factory processEndWatcherFactory, IHostApplicationLifetime hostApplicationLifetime, IRunCommandExitCode runCommandExitCode, IContext context)
    {
        _logger = logger;
        _worker = worker;
        _processEndWatcherFactory = processEndWatcherFactory;
        _hostApplicationLifetime = hostApplicationLifetime;
        _runCommandExitCode = runCommandExitCode;
        _context = context;
    }

    private CancellationTokenSource _agentMainCancellationToken = new CancellationTokenSource();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("Begin executing ConnectorMain");

            // These WriteToLog calls read context properties and so trigger their first lazy
            // lookups, such as the startup-type parse and registry reads; anything they throw
            // lands in the outer catch.
            _context.Connector.WriteToLog();

            _context.Host.WriteToLog();

            _context.GarreraErp.WriteToLog();

            using (Process currentProc = Process.GetCurrentProcess())
            {
                try
                {
                    // A failure to change the priority is only logged, and startup continues.
                    currentProc.PriorityClass = ProcessPriorityClass.AboveNormal;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to change Windows process priority");
                }
            }

            _logger.LogDebug("Upgraded Process Priority to above normal");

            // The permission check runs before directory creation, so the subdirectories are only
            // created under a root the process can read and write.
            if (!IOUtil.ValidateReadAndWritePermissionsOnDirectory(ConnectorWellKnownDirectory.ConnectorRootPath.GetDirectory()))
            {
                _logger.LogError("The root directory does not has the needed NTFS permissions set. Run Garrera.Connector.exe install to set appriopiate NTFS rights.");

                // This exit code is not critical
                _runCommandExitCode.ExitCodeToEndApplicationWith = 1;

                // StopApplication only requests shutdown, so the worker is not started.
                _hostApplicationLifetime.StopApplication();
                return;
            }

            _logger.LogDebug("Validated read and write permissions on the root folder");

            IOUtil.EnsureExists(ConnectorWellKnownDirectory.Cache.GetDirectory());
            IOUtil.EnsureExists(ConnectorWellKnownDirectory.LocalData.GetDirectory());
            IOUtil.EnsureExists(ConnectorWellKnownDirectory.OfflineData.GetDirectory());

            // This starts as the host's stopping token and is replaced by a linked token below
            // when a process is watched, so either source cancels the worker.
            var cancellationToken = stoppingToken;

            // Both conditions must hold: a missing or non-numeric variable makes TryParse fail and
            // no watcher is created.
            if (_context.Connector.IsWindowsService && Int32.TryParse(Environment.GetEnvironmentVariable("KINGCONNECTOR__PARENTPID"), out int parentPid))
            {
                _windowsServiceWatcher = _processEndWatcherFactory(parentPid);
                // The linked token is built before WatchProcess is called, so the worker gets a
                // token that already includes the watcher's cancellation.
                cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _windowsServiceWatcher.CancellationToken).Token;
                _logger.LogDebug("Started listening for the status of process PID {processId}", parentPid);
                _windowsServiceWatcher.WatchProcess();
            }

            await _worker.RunAsync(cancellationToken);
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "The application hit an unhandled exception and therefor is exited.");
            // Rethrowing after logging keeps the exception on the task returned by ExecuteAsync
            // instead of swallowing it.
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogTrace("AgentMain StopAsync is called");

        // The base StopAsync signals stoppingToken and waits for ExecuteAsync to finish or for
        // cancellationToken to fire.
        await base.StopAsync(cancellationToken);
    }
}
