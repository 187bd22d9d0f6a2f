/*
 * Forwards monitor output to a remote inspector over a JSON-RPC connection through a
 * producer-consumer queue. Each output method wraps its text in an item tagged with a log area and
 * adds it to the queue without waiting. StartSender runs a background loop that takes items in
 * order and sends each through a logger proxy on the connection, so nothing is sent before
 * StartSender is called. The loop stops for good on cancellation, a disposed connection or the
 * first failed send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using StreamJsonRpc;

namespace Garrera.Connector.Monitoring
{
    public class MonitorToInspector : ISpecificProxyMonitor, IAgentInspector
    {
        private readonly JsonRpc _conversation;
        private readonly CancellationToken _cancelled;
        private readonly IAgentLogger _agentLogger;
        /// <summary>
        /// A default BlockingCollection is backed by a first-in first-out queue with no size limit,
        /// so Add never blocks and items pile up while nothing consumes them.
        /// </summary>
        private readonly InspectorQueue _inspectorQueue = new InspectorQueue();

        private Task _senderTask;

        public MonitorToInspector(JsonRpc conversation, CancellationToken cancelled)
        {
            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;

            this._conversation = conversation;
            this._cancelled = cancelled;
            // The attached proxy turns each IAgentLogger call into a JSON-RPC request on the
            // connection passed in.
            _agentLogger = conversation.Attach<IAgentLogger>();
        }

        public class InspectorQueue : BlockingCollection<InspectorItem>
        { }

        internal void StartSender()
        {
            // Each call starts another consumer loop; only the most recent task is kept in the
            // field.
            _senderTask = Task.Run(async () =>
            {
                while (true)
                {
                    InspectorItem item = null;
                    try
                    {
                        // Take blocks until an item arrives; cancelling the token makes it throw,
                        // which is caught so item stays null and the loop exits below.
                        item = _inspectorQueue.Take(_cancelled);
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    // Also checked after a successful take, so an item taken just as the token is
                    // cancelled or the connection is disposed is dropped, not sent.
                    if (item == null || _cancelled.IsCancellationRequested || _conversation.IsDisposed)
                    {
                        break;
                    }


                    try
                    {
                        // Awaiting each send before taking the next keeps items in queue order
                        // with one request in flight.
                        await _agentLogger.Info(item);

                    }
                    catch (ConnectionLostException ex)
                    {
                        // Every failure ends the loop after writing its message to the console;
                        // the failed item is lost, and later items stay queued with no consumer.
                        Console.WriteLine("AgentLogger faulted: " + ex.Message);
                        break;
                    }
                    catch (RemoteRpcException ex)
                    {
                        Console.WriteLine("AgentLogger faulted: " + ex.Message);
                        break;
                    }
                    catch (ObjectDisposedException ex)
                    {
                        Console.WriteLine("AgentLogger faulted: " + ex.Message);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("AgentLogger faulted: " + ex.Message);
                        break;
                    }
                }

                Console.WriteLine("Stopped forwarding inspector log");
            });
        }

        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }


        /// <summary>
        /// Writes only to the console; nothing is queued for the inspector.
        /// </summary>
        public void Idle()
        {
            Console.WriteLine("Idle");
        }

        public void Info(string text)
        {
            var item = new InspectorItem
            {
                Text = text,
                LogArea = LogArea.Info
            };
            _inspectorQueue.Add(item);
        }

        public void Error(string text)
        {
            var item = new InspectorItem
            {
                Text = text,
                LogArea = LogArea.Error
            };
            _inspectorQueue.Add(item);
        }

        public void Verbose(string text)
        {
            var item = new InspectorItem
            {
                Text = text,
                LogArea = LogArea.Verbose
            };
            _inspectorQueue.Add(item);
        }

        public void Critical(string text)
        {
            var item = new InspectorItem
            {
                Text = text,
                LogArea = LogArea.Critical
            };
            _inspectorQueue.Add(item);
        }

        public void Warning(string text)
        {
            var item = new InspectorItem
            {
                Text = text,
                LogArea = LogArea.Warning
            };
            _inspectorQueue.Add(item);
        }

        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
            // Dependency records go to the Info area, with each field on its own line after a
            // DEPENDENCY prefix.
            var item = new InspectorItem
            {
                Text = $"DEPENDENCY: DependencyTypeName: {dependencyTypeName}\nTarget: {target}\nDependencyName: {dependencyName}\nData: {data}\nStartTime: {startTime}\nDuration: {duration}\nResultCode: {resultCode}\nSuccess: {success}",
                LogArea = LogArea.Info
            };
            _inspectorQueue.Add(item);
        }

        public void Request(string replyBody)
        {
            // Request bodies go to the DataFlow area with a REQUEST prefix.
            var item = new InspectorItem
            {
                Text = "REQUEST: " + replyBody,
                LogArea = LogArea.DataFlow
            };
            _inspectorQueue.Add(item);
        }

        /// <summary>
        /// Performance counters and idle notifications send nothing.
        /// </summary>
        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }


        public void ExceptionThrown(Exception exception, string text)
        {
            // Only the outer exception's type name and message and the first inner exception's
            // message are sent, with no stack trace; with no inner exception the text after
            // Innerexception is empty.
            var item = new InspectorItem
            {
                Text = $"EXCEPTION: {text} [{exception.GetType().Name}] {exception.Message}, Innerexception: {exception.InnerException?.Message}",
                LogArea = LogArea.Critical
            };
            _inspectorQueue.Add(item);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // The delay uses the constant format, so 90 seconds reads 00:01:30; retries go to the
            // Critical area like exceptions.
            var item = new InspectorItem
            {
                Text = $"RETRY EXCEPTION: {timeSpan:c}: {text} [{exception.GetType().Name}] {exception.Message}, Innerexception: {exception.InnerException?.Message}",
                LogArea = LogArea.Critical
            };
            _inspectorQueue.Add(item);
        }

        /// <summary>
        /// Identity values are not forwarded to the inspector.
        /// </summary>
        public void SetProxyUid(Guid proxyUid)
        {
        }

        public void SetGarreraUid(Guid garreraUid)
        {
        }

        public void SetLicentie(LicentieNummer licentieNr)
        {
        }

        public void SetProxyVersion(string proxyVersion)
        {
        }

        public void SetGarreraVersion(string garreraVersion)
        {
        }

        /// <summary>
        /// Called by the remote side to replace all eight level flags at once; this class does not
        /// read them, so they only affect callers that check them.
        /// </summary>
        public Task SetInspectorSettings(InspectorSettings settings)
        {
            LogInfo = settings.LogInfo;
            LogError = settings.LogError;
            LogVerbose = settings.LogVerbose;
            LogCritical = settings.LogCritical;
            LogWarning = settings.LogWarning;
            LogDependency = settings.LogDependency;
            LogRequest = settings.LogRequest;
            LogPerformanceCounter = settings.LogPerformanceCounter;
            return Task.CompletedTask;
        }

        public Task<InspectorSettings> GetInspectorSettings()
        {
            // Returns a new object holding the current flag values, so later changes here do not
            // alter what was returned.
            return Task.FromResult(new InspectorSettings
            {
                LogInfo = LogInfo,
                LogError = LogError,
                LogVerbose = LogVerbose,
                LogCritical = LogCritical,
                LogWarning = LogWarning,
                LogDependency = LogDependency,
                LogRequest = LogRequest,
                LogPerformanceCounter = LogPerformanceCounter
            });
        }


        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
        {
        }

    }
}
