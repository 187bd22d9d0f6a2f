/*
 * Forwards the proxy's log calls to an inspector connected over a StreamJsonRpc conversation. Each
 * log method wraps its text in an InspectorItem with a LogArea and adds it to a blocking queue.
 * StartSender runs a background loop that takes items in order and awaits IAgentLogger.Info on the
 * proxy obtained from conversation.Attach. The loop ends on cancellation, on a disposed
 * conversation or on the first send failure, and then disposes the conversation. Through
 * IAgentInspector, the eight Log switches can be read as a snapshot and replaced with
 * GetInspectorSettings and SetInspectorSettings.
 */
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using StreamJsonRpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Polly;

namespace Garrera.Proxy.Service.Monitoring
{
    public class MonitorToInspector : ISpecificProxyMonitor, IAgentInspector
    {
        /// <summary>
        /// The conversation is disposed by the sender loop when the loop stops. The token ends both
        /// the blocking Take and the loop.
        /// </summary>
        private JsonRpc _conversation;
        private CancellationToken _cancelled;
        /// <summary>
        /// The collection has no size limit. If StartSender is never called, Add keeps queuing and
        /// items pile up in memory. When the sender loop stops it closes the conversation, so the
        /// channel unregisters this sink and nothing more is queued.
        /// </summary>
        private InspectorQueue _inspectorQueue = new InspectorQueue();
        /// <summary>
        /// Proxy created by Attach. Each call on it is sent as a JSON-RPC request over the
        /// conversation.
        /// </summary>
        private IAgentLogger _agentLogger;
        /// <summary>
        /// Holds the task that runs the sender loop. Every exception raised by a send is caught
        /// inside the loop.
        /// </summary>
        private Task _senderTask;

        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }

        /// <summary>
        /// Uses BlockingCollection's default constructor, which is backed by a ConcurrentQueue.
        /// Items therefore come out in the order they were added, and Add never blocks because the
        /// queue is unbounded.
        /// </summary>
        public class InspectorQueue : BlockingCollection<InspectorItem>
        {
            public InspectorQueue()
            {

            }

        }

        public MonitorToInspector(JsonRpc conversation, CancellationToken cancelled)
        {
            // Defaults forward verbose and request messages and leave dependencies and performance
            // counters off, until SetInspectorSettings replaces them.
            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;

            _conversation = conversation;
            _cancelled = cancelled;
            // Attached here so the proxy exists before StartSender begins sending.
            _agentLogger = conversation.Attach<IAgentLogger>();
        }

        /// <summary>
        /// Must be called for anything to leave the queue. Each call starts another loop that
        /// competes for the same items.
        /// </summary>
        internal void StartSender()
        {
            _senderTask = Task.Run(async () =>
            {
                while (true)
                {
                    InspectorItem item = null;
                    try
                    {
                        // Take blocks until an item arrives or the token is cancelled.
                        // Cancellation throws, the catch leaves item null, and the check below
                        // ends the loop.
                        item = _inspectorQueue.Take(_cancelled);
                    }
                    catch (OperationCanceledException)
                    {
                        // The token has been cancelled...
                    }
                    // Checked even when an item was taken, so an item taken at the moment of
                    // cancellation or disposal is dropped instead of sent.
                    if ((item == null) || _cancelled.IsCancellationRequested || _conversation.IsDisposed)
                    {
                        break;
                    }
                    try
                    {
                        // Awaiting each send keeps one item in flight at a time, so items reach
                        // the inspector in queue order.
                        await _agentLogger.Info(item);
                    }
                    catch (ConnectionLostException exception)
                    {
                        // Any send failure stops forwarding for good; the conversation is then
                        // closed below.
                        Console.WriteLine("AgentLogger faulted: " + exception.Message);
                        break;
                    }
                    catch (RemoteRpcException exception)
                    {
                        Console.WriteLine("AgentLogger faulted: " + exception.Message);
                        break;
                    }
                    catch (ObjectDisposedException exception)
                    {
                        Console.WriteLine("AgentLogger faulted: " + exception.Message);
                        break;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("AgentLogger faulted: " + exception.Message);
                        break;
                    }
                }
                Console.WriteLine("Stopped forwarding inspector log");
                // The conversation may already be disposed, which is one of the reasons the loop
                // ends.
                if (!_conversation.IsDisposed)
                {
                    _conversation.Dispose();
                }
            });
        }

        /// <summary>
        /// Only prints to the console. Nothing is queued for the inspector.
        /// </summary>
        public void Idle()
        {
            Console.WriteLine("Idle");
        }

        /// <summary>
        /// Information maps to LogArea.Information. The other level methods map their level by
        /// name, except Verbose, which becomes LogArea.Debug.
        /// </summary>
        public void Info(string text)
        {
            var item = new InspectorItem()
            {
                Text = text, 
                LogArea = LogArea.Information 
            };
            this._inspectorQueue.Add(item);
        }

        public void Error(string text)
        {
            var item = new InspectorItem()
            {
                Text = text, 
                LogArea = LogArea.Error 
            }; 
            this._inspectorQueue.Add(item);
        }

        public void Verbose(string text)
        {
            var item = new InspectorItem()
            {
                Text = text, 
                LogArea = LogArea.Debug 
            };
            this._inspectorQueue.Add(item);
        }

        public void Critical(string text)
        {
            var item = new InspectorItem()
            {
                Text = text, 
                LogArea = LogArea.Critical
            }; 
            this._inspectorQueue.Add(item);
        }

        public void Warning(string text)
        {
            var item = new InspectorItem()
            {
                Text = text, 
                LogArea = LogArea.Warning
            };
            this._inspectorQueue.Add(item);
        }

        public void Dependency(string dependencyTypeName,
            string target,
            string dependencyName,
            string data,
            DateTimeOffset startTime,
            TimeSpan duration,
            string resultCode,
            bool success)
        {
            // Dependencies are sent under LogArea.Information with a "DEPENDENCY:" prefix and one
            // field per line.
            InspectorItem item = new InspectorItem()
            {
                Text = $"DEPENDENCY: DependencyTypeName: {dependencyTypeName}\nTarget: {target}\nDependencyName: {dependencyName}\nData: {data}\nStartTime: {startTime}\nDuration: {duration}\nResultCode: {resultCode}\nSuccess: {success}", 
                LogArea = LogArea.Information
            }; 
            this._inspectorQueue.Add(item);
        }
        public void Request(string replyBody)
        {
            // Requests get their own LogArea.Request, so the inspector can separate them from
            // other information.
            var item = new InspectorItem()
            {
                Text = "REQUEST: " + replyBody, 
                LogArea = LogArea.Request
            }; 
            this._inspectorQueue.Add(item);
        }

        /// <summary>
        /// Performance counters are not forwarded.
        /// </summary>
        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }

        public void ExceptionThrown(Exception exception, string text)
        {
            // Unlike the other sinks, this does not use Expand. It sends the type name, the
            // message and only the first inner exception's message. For example, text "t" with
            // InvalidOperationException("x") and no inner exception gives "EXCEPTION: t
            // [InvalidOperationException] x, Innerexception: ".
            var item = new InspectorItem()
            {
                Text = "EXCEPTION: " + text + " [" + exception.GetType().Name + "] " + exception.Message + ", Innerexception: " + exception.InnerException?.Message, 
                LogArea = LogArea.Critical
            };
            _inspectorQueue.Add(item);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // Same layout as ExceptionThrown, with the "c"-formatted delay put ahead of the text.
            // It is sent as Critical as well.
            var item = new InspectorItem()
            {
                Text = $"RETRY EXCEPTION: {timeSpan:c}: {text} [{exception.GetType().Name}] {exception.Message}, Innerexception: {exception.InnerException?.Message}",
                LogArea = LogArea.Critical
            };
            _inspectorQueue.Add(item);
        }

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
        /// Overwrites all eight switches in one call and completes synchronously. A null settings
        /// object throws on the first read.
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

        /// <summary>
        /// Returns a copy, so changing the returned object does not change this monitor's switches.
        /// </summary>
        public Task<InspectorSettings> GetInspectorSettings()
        {
            var returnValue = new InspectorSettings()
            {
                LogInfo = this.LogInfo,
                LogError = this.LogError,
                LogVerbose = this.LogVerbose,
                LogCritical = this.LogCritical,
                LogWarning = this.LogWarning,
                LogDependency = this.LogDependency,
                LogRequest = this.LogRequest,
                LogPerformanceCounter = this.LogPerformanceCounter
            };
            return Task.FromResult(returnValue);
        }

        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
        {
        }
    }
}
