/*
 * Each job command is wrapped in a GarreraJobTask, together with the configured timeout and window
 * setting and a callback that writes info messages to the monitor, and then queued. The background
 * loop takes tasks in arrival order, hands each to the TaskBoard and waits for it to finish.
 * Meanwhile the caller awaits that task's own result and turns it into a reply stamped with the
 * connector's informational version.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CloudContracts.Garrera5Commands;
using Garrera.Connector.Context;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Garrera.Connector.DataChannel.Handlers;

/// <summary>
/// Queues Garrera jobs and runs them one at a time on a single background loop started in the
/// constructor.
/// </summary>
internal class GarreraJobHandler : IGarreraJobHandler
{
    private readonly TaskBoard _taskBoard;
    private readonly IProxyMonitor _monitor;
    private readonly IConfiguration _configuration;
    private readonly IContext _context;
    private readonly IOptions<GarreraJobOptions> _garreraJobOptions;

    /// <summary>
    /// ConcurrentQueue lets callers enqueue from any thread while the loop dequeues, without a
    /// lock, in first-in first-out order.
    /// </summary>
    private readonly ConcurrentQueue<GarreraJobTask> _queue;
    private readonly Task _executor;

    public GarreraJobHandler(TaskBoard taskBoard, IProxyMonitor monitor, IConfiguration configuration, IContext context, IOptions<GarreraJobOptions> garreraJobOptions)
    {
        _taskBoard = taskBoard;
        _monitor = monitor;
        _configuration = configuration;
        _context = context;
        _garreraJobOptions = garreraJobOptions;
        _queue = new ConcurrentQueue<GarreraJobTask>();
        // The loop starts as soon as the handler is constructed and has no exit condition.
        _executor = Task.Run(GarreraJobExecutorAsync);
    }

    public async Task<GarreraJobReply> CallGarreraJob(GarreraJobCommand command)
    {
        bool showWindow = _garreraJobOptions.Value.ShowWindow;

        // With the default of 60 seconds, this becomes a one-minute TimeSpan handed to the task.
        TimeSpan timeout = TimeSpan.FromSeconds(_garreraJobOptions.Value.TimeoutInSeconds);
        var task = new GarreraJobTask(command, _context, info => _monitor.Info(info), timeout, showWindow);
        _queue.Enqueue(task);

        // The wait covers both the time spent queued behind earlier jobs and the job's own run.
        GarreraJobTaskResult result = await task.WaitForResultAsync();

        // Success means an empty or whitespace error text.
        GarreraJobReply reply = new()
        {
            ProxyVersion = _context.Connector.AssemblyInformationalVersion,
            Output = result?.Output,
            Errors = result?.Errors,
            Statistics = result?.Statistics,
            ExecutedSuccessfully = string.IsNullOrWhiteSpace(result?.Errors)
        };
        return reply;
    }

    public async Task GarreraJobExecutorAsync()
    {
        while (true)
        {
            if (_queue.TryDequeue(out var task))
            {
                _taskBoard.RunTask(task);
                // A failed job reaches its caller through WaitForResultAsync; the loop goes on.
                await Task.WhenAny(task.RunningTask);
            }
            else
            {
                // When the queue is empty the loop polls every 500 ms, so a job arriving at an
                // idle queue can wait up to about half a second before it starts.
                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }
        }
    }
}

public class GarreraJobOptions
{
    /// <summary>
    /// This is the configuration section name; when they are unset, ShowWindow is false and the
    /// timeout is 60 seconds.
    /// </summary>
    public const string SectionName = "GarreraJobs";

    public bool ShowWindow { get; set; }
    public int TimeoutInSeconds { get; set; } = 60;
}
