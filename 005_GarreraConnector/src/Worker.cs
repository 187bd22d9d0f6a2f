/*
 * Keeps a conversation with the Bocas endpoint running. Each attempt builds a home service for the
 * configured endpoint, logs in and stops tasks left on the task board. It then listens until the
 * conversation ends and closes the shared context's data and inspector channels. A Polly policy
 * retries the attempt on any exception with a capped exponential delay. Run starts this loop in
 * the background and returns at once, while RunAsync awaits it.
 */
using Garrera.Connector.DataChannel;
using Garrera.Connector.Services;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Connector.Common.Configuration;
using Microsoft.Extensions.Options;

namespace Garrera.Connector
{
	internal class Worker : IWorker
	{
		private readonly IConfiguration _config;
        private readonly IProxyMonitor _monitor;
		private readonly TaskBoard _taskBoard;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly DataChannelsToPuerto _postOffice;
        private readonly OperationalContext _operationalContext;
        private readonly HomeService.Factory _homeServiceFactory;
        private readonly IOptions<BocasConversationOptions> _bocasOptions;
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// Holds the background task started by Run; RunAsync does not use it.
        /// </summary>
        private Task _socketListenerTask;
		private readonly CancellationTokenSource _serviceStoppingCancellationToken = new CancellationTokenSource();

		public Worker(
			IConfiguration config, 
            IProxyMonitor monitor,
			TaskBoard taskBoard, 
			IAdministratieLocks administratieLocks,
            DataChannelsToPuerto postOffice,
			OperationalContext operationalContext,
			HomeService.Factory homeServiceFactory,
            IOptions<BocasConversationOptions> bocasOptions,
            ILogger<Worker> logger)
		{
			_config = config;
            _monitor = monitor;
			_taskBoard = taskBoard;
            _administratieLocks = administratieLocks;
            _postOffice = postOffice;
			_operationalContext = operationalContext;
            _homeServiceFactory = homeServiceFactory;
            _bocasOptions = bocasOptions;
            _logger = logger;
		}

        public void Run(CancellationToken cancellationToken = default)
        {
            _socketListenerTask = Task.Run(async () => await CircuitBreakedInitAndRunConversationAsync(cancellationToken));
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            await CircuitBreakedInitAndRunConversationAsync(cancellationToken);
        }

        private async Task InitAndRunConversationAsync(CancellationToken cancellationToken)
        {
            // Returning here counts as a successful attempt, so the retry policy stops instead of
            // starting another conversation.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var uri = _bocasOptions.Value.Endpoint;
            if (string.IsNullOrWhiteSpace(uri))
            {
                // The retry policy handles this exception, so an empty endpoint makes the worker
                // retry at the capped delay rather than stop.
                throw new BocasLoginFailedException($"BocasEndpoint is empty");
            }
            if (!uri.EndsWith("/"))
            {
                // An endpoint ending in ".../api" becomes ".../api/"; one that already ends in a
                // slash is left unchanged.
                uri += "/";
            }

            _monitor.Info("Connect to: " + uri);
            var home = _homeServiceFactory(uri, _administratieLocks);

            await home.LoginAsync("someuser@mail.example", "<password>", cancellationToken);
            _monitor.Info("Start of socket conversation");
            // Runs after a successful login and before listening, so tasks left on the board from
            // an earlier conversation are stopped before a new one starts.
            await _taskBoard.StopAllRunningTasksAsync();
            try
            {
                await home.StartConversation(cancellationToken, _operationalContext).ListenAsync();
            }
            finally
            {
                // Also when ListenAsync throws, so the channels are closed before the retry.
                _operationalContext.DataChannelsToPuerto.CloseAllRunningDataChannels();
                _operationalContext.InspectorChannels.CloseAllRunningMonitorChannels();
            }
            _monitor.Info("End of socket conversation");
        }

        private async ValueTask<bool> CircuitBreakedInitAndRunConversationAsync(CancellationToken cancellationToken)
        {
            var policy = Polly.Policy.Handle<BocasLoginFailedException>()
                .Or<BocasInitiatedRetryException>()
                .Or<ProxyRetryException>()
                .Or<Exception>()
                .WaitAndRetryForeverAsync(
                    SleepDurationProvider,
                    (exception, timespan) =>
                    {
                        // A refused TCP connection shows up as a SocketException inside an
                        // HttpRequestException inside the thrown exception, and is logged as one
                        // short error line. Every other failure goes to the monitor together with
                        // the coming delay.
                        if (exception.InnerException is HttpRequestException httpEx 
                            && httpEx.InnerException is SocketException socketEx
                            && socketEx.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            _logger.LogError("Cannot contact Bocas");
                        }
                        else
                        {
                            _monitor.RetryException(exception, timespan, "The conversation has ended, retrying...");
                        }
                    });

            // ExecuteAndCaptureAsync returns the outcome instead of rethrowing. The method
            // therefore yields true once an attempt finishes without throwing, and false when the
            // policy ends with a captured exception, such as a cancellation during the wait.
            var result = await policy.ExecuteAndCaptureAsync(InitAndRunConversationAsync, cancellationToken);
            _monitor.Info("Initial conversation is set up.");

            return (result.Outcome == OutcomeType.Successful);
        }

        /// <summary>
        /// Calculates the sleep duration for the next try
        /// </summary>
        /// <param name="retryAttempt">The amount of retries already done</param>
        /// <returns>A TimeSpan representing the sleep duration before the next retry</returns>
        private static TimeSpan SleepDurationProvider(int retryAttempt)
        {
            // Delays double from 0.2 s at attempt 1 (2^1/10) to 25.6 s at attempt 8 (2^8/10). The
            // exponent stops at 8, so attempt 9 and every later one waits 25.6 s.
            var exponent = retryAttempt > 8 ? 8 : retryAttempt;
            return TimeSpan.FromSeconds(Math.Pow(2, exponent) / 10);
        }
    }
}
