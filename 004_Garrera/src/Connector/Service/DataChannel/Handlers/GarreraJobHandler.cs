/*
 * Runs job commands one at a time on a background loop. The constructor starts GarreraJobExecutor
 * at once, and it polls a concurrent queue for the life of the handler. CallGarreraJob reads its
 * settings from configuration on each call, wraps the command in a task, enqueues it and waits for
 * that task's result. The loop hands each dequeued task to the TaskBoard and waits for it to
 * finish before taking the next, so jobs never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.Tasks;
using Microsoft.Extensions.Configuration;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class GarreraJobHandler : IGarreraJobHandler
    {
        private readonly TaskBoard _taskBoard;
        private readonly IProxyMonitor _monitor;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Shared between callers, who enqueue, and the single executor loop, which dequeues. The
        /// concurrent queue makes this safe across threads.
        /// </summary>
        private readonly ConcurrentQueue<GarreraJobTask> _queue;
        /// <summary>
        /// The loop never ends; this field only holds on to its task.
        /// </summary>
        private readonly Task _executor;

        public GarreraJobHandler(TaskBoard taskBoard, IProxyMonitor monitor, IConfiguration configuration)
        {
            _taskBoard = taskBoard;
            _monitor = monitor;
            _configuration = configuration;
            _queue = new ConcurrentQueue<GarreraJobTask>();
            _executor = Task.Run(GarreraJobExecutor);
        }

        public async Task<GarreraJobReply> CallGarreraJob(GarreraJobCommand command)
        {
            // van de appsettings.json
            var allowGarreraJobWindows = _configuration.GetValue<bool>("AllowGarreraJobWindow", false);
            // The setting is read as seconds and defaults to 60 when it is absent.
            var timeout = TimeSpan.FromSeconds(_configuration.GetValue<int>("GarreraJobTaskTimeoutInSeconds", 60));

            var infoLogFunc = new Action<string>(info => _monitor.Info(info));

            var garreraJobTask = new GarreraJobTask(command, infoLogFunc, timeout, allowGarreraJobWindows);

            _queue.Enqueue(garreraJobTask);
            var garreraJobTaskResult = await garreraJobTask.WaitForResult();

            var reply = new GarreraJobReply
            {
                ProxyVersion = Bootstrap.Instance.InformationalAssemblyVersion,
                Output = garreraJobTaskResult?.Output,
                Errors = garreraJobTaskResult?.Errors,
                Statistics = garreraJobTaskResult?.Statistics,
                ExecutedSuccessfully = garreraJobTaskResult != null && string.IsNullOrWhiteSpace(garreraJobTaskResult.Errors)
            };
            return reply;
        }

        /// <summary>
        /// When the queue is empty, the loop sleeps 500 ms before polling again, so a new job can
        /// wait up to about half a second before it starts.
        /// </summary>
        public async Task GarreraJobExecutor()
        {
            while (true)
            {
                var garreraJobTaskQueueSuccess = _queue.TryDequeue(out var garreraJobTask);

                if (garreraJobTaskQueueSuccess == false)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500));
                    continue;
                }

                // WhenAny on a single task finishes when that task does, without rethrowing its
                // exception. The next job is only dequeued once this one is done.
                _taskBoard.RunTask(garreraJobTask);
                // Fouten komen bij de aanroeper via WaitForResult; de lus moet blijven draaien.
                await Task.WhenAny(garreraJobTask.RunningTask);
            }

            // ReSharper disable once FunctionNeverReturns
        }
    }
}
