/*
 * Keeps one inspector channel open: a WebSocket to the URI in an AskForAgentInspection, carrying a
 * JSON-RPC conversation that exposes a MonitorToInspector, which is registered with the monitor
 * manager. ConnectAndStartTalkWithRetryAsync wraps connect-and-talk in a Polly policy that retries
 * forever on socket failures, connect timeouts and lost connections. The loop ends when the
 * conversation closes normally, when another exception type is thrown, or through StopComms. While
 * connected, a background pinger calls the remote pingPong every five seconds, and the remote
 * side's own pingPong calls update LastPingReceived. When the loop ends, the handler passes its
 * own uid to the unregister callback, and an unauthorized answer also cancels the shared Bocas
 * retry token.
 */
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Options;
using Polly;
using StreamJsonRpc;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using Garrera.Connector.Monitoring;
using Polly.Retry;

namespace Garrera.Connector.MonitorChannel
{
    using DataChannel;
    
    internal class InspectorChannelAgentHandler
    {
        /// <summary>
        /// Key under which the owner stored this handler; handed back to _unRegisterDataChannel
        /// when the retry loop ends.
        /// </summary>
        private readonly Guid _dataChannelUid;
        private readonly AskForAgentInspection _monitorToConnectTo;
        /// <summary>
        /// Same source that the owning dictionary gives to every handler; it is cancelled here only
        /// when connecting is refused as unauthorized.
        /// </summary>
        private readonly CancellationTokenSource _bocasConversationRetryToken;
        private readonly Action<Guid> _unRegisterDataChannel;
        private readonly OperationalContext _operationalContext;
        private readonly IOptions<DatachannelOptions> _dataChannelOptions;
        /// <summary>
        /// Owned by this handler and passed as the Polly execution token; StopComms cancels it,
        /// which disposes the live conversation.
        /// </summary>
        private readonly CancellationTokenSource _monitorChannelCancellationTokenSource;

        public InspectorChannelAgentHandler(Guid dataChannelUid,
                                                AskForAgentInspection monitorToConnectTo,
                                                CancellationTokenSource bocasConversationRetryToken,
                                                Action<Guid> unRegisterDataChannel,
                                                OperationalContext operationalContext,
                                                IOptions<DatachannelOptions> dataChannelOptions)
        {
            _dataChannelUid = dataChannelUid;
            _monitorToConnectTo = monitorToConnectTo;
            _bocasConversationRetryToken = bocasConversationRetryToken;
            _unRegisterDataChannel = unRegisterDataChannel;
            _operationalContext = operationalContext;
            _dataChannelOptions = dataChannelOptions;
            _monitorChannelCancellationTokenSource = new CancellationTokenSource();

            // Local method the remote side can call as pingPong; each call stamps LastPingReceived
            // with the current UTC time.
            PingPong = new(() =>
            {
                LastPingReceived = DateTimeOffset.UtcNow;
            });
        }

        /// <summary>
        /// Holds default(DateTimeOffset) until the first remote pingPong arrives.
        /// </summary>
        public DateTimeOffset LastPingReceived { get; private set; }

        public async Task ConnectAndStartTalkWithRetryAsync(IMonitorManager monitorManager)
        {
            var policyResult = await Policy
                .Handle<WebSocketException>()
                .Or<InspectorChannelConnectTimeOutException>()
                .Or<ConnectionLostException>()
                .WaitAndRetryForeverAsync(retryAttempt =>
                    {
                        // Back-off grows by two seconds per attempt with no cap: attempt 1 waits 4
                        // s, attempt 2 waits 6 s, attempt 10 waits 22 s.
                        return TimeSpan.FromSeconds(2 + retryAttempt * 2);
                    },
                    (exception, calculatedWaitDuration) =>
                    {
                        // Runs before each wait, so every handled failure is reported together
                        // with the delay that follows it.
                        _operationalContext.Monitor
                            .RetryException(exception, calculatedWaitDuration, $"Inspector has failed and will be retried after {calculatedWaitDuration.TotalSeconds} seconds.");
                    }
                )
                .ExecuteAndCaptureAsync(
                    async cancelled =>
                    {
                        try
                        {
                            // Each attempt connects its own socket and disposes it when the
                            // attempt ends; connect timeouts arrive here as
                            // InspectorChannelConnectTimeOutException and are retried.
                            using var ws = await ConnectAsync(cancelled);

                            _operationalContext.Monitor.Info("Inspector channel connected");

                            using (var conversation = new JsonRpc(new WebSocketMessageHandler(ws))
                            {
                                TraceSource = new TraceSource("InspectorChannel", SourceLevels.Warning)
                            })
                            {
                                // Keeps local methods, such as pingPong and those on the monitor
                                // target, running when the connection closes instead of cancelling
                                // them.
                                conversation.CancelLocallyInvokedMethodsWhenConnectionIsClosed = false;

                                // Cancelling the execution token, as StopComms does, disposes the
                                // conversation; that completes conversation.Completion and so ends
                                // the await below.
                                cancelled.Register(() =>
                                {
                                    try
                                    {
                                        if (!conversation.IsDisposed)
                                        {
                                            conversation.Dispose();
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        _operationalContext.Monitor.Error(exc.Message);
                                    }
                                    _operationalContext.Monitor.Info("Inspector channel polly canceled (B)");
                                });

                                // Subscribed before StartListening, like the RPC targets below,
                                // because StreamJsonRpc refuses new local targets once listening
                                // has started.
                                conversation.Disconnected += Conversation_Disconnected;

                                var monitor = new MonitorToInspector(conversation, cancelled);

                                conversation.AddLocalRpcTarget(monitor);
                                
                                new InspectorAgentHandler(conversation, _operationalContext, monitor);

                                RegisterHandlerAvailableOnConnector(conversation);

                                // Paired with UnRegisterMonitor in the finally below, so the
                                // manager holds this monitor only while this attempt's
                                // conversation runs.
                                monitorManager.RegisterMonitor(monitor);

                                using (var monitorChannelTraceListener = new InspectorChannelTraceListener(_operationalContext))
                                {
                                    conversation.TraceSource.Listeners.Add(monitorChannelTraceListener);
                                }

                                try
                                {
                                    // Listening starts only after every handler is attached. The
                                    // pinger then runs in the background, and the await blocks
                                    // until the conversation ends, either normally or with an
                                    // exception.
                                    conversation.StartListening();
                                    monitor.StartSender();
                                    _operationalContext.Monitor.Info("Inspector channel started");
                                    StartPinger(conversation, cancelled);
                                    await conversation.Completion;
                                    _operationalContext.Monitor.Info("Inspector channel closed");
                                }
                                catch (WebSocketException)
                                {
                                    // Rethrown without logging here; the policy's retry callback
                                    // already reports it.
                                    throw;
                                }
                                catch (Exception exc)
                                {
                                    // Other failures are logged and then rethrown, so handled
                                    // types such as ConnectionLostException still reach the retry
                                    // policy.
                                    _operationalContext.Monitor.ExceptionThrown(exc, "Inspector channel failed");
                                    throw;
                                }
                                finally
                                {
                                    monitorManager.UnRegisterMonitor(monitor);
                                }
                            }

                            // Reached only after a normal close; the delegate then returns, and
                            // the policy counts the attempt as successful and does not retry.
                            _operationalContext.Monitor.Info("Inspector channel finished");
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                , _monitorChannelCancellationTokenSource.Token);

            if (policyResult is not null)
            {
                // Because handled exceptions are retried forever, Failure here means the final
                // exception was not one of the three handled types, for example
                // InspectorChannelUnAuthorizedException.
                if (policyResult.Outcome == OutcomeType.Failure)
                {
                    if (policyResult.FinalException is InspectorChannelUnAuthorizedException)
                    {
                        // A 401 is not retried here, and cancelling the shared token stops that
                        // retry as well.
                        _bocasConversationRetryToken.Cancel();
                    }
                    else
                    {
                        var exceptionName = policyResult.FinalException.GetType().Name;
                        _operationalContext.Monitor.Error($"Retry failed due to {policyResult.FinalException.Message} ({exceptionName})");
                    }
                }

                // Runs on both success and failure, so the owner drops this handler whenever the
                // loop ends.
                _unRegisterDataChannel.Invoke(_dataChannelUid);
            }
        }

        private void Conversation_Disconnected(object? sender, JsonRpcDisconnectedEventArgs e)
        {
            _operationalContext.Monitor.Info($"Inspector channel disconnected. {e.Reason}");
        }

        /// <summary>
        /// Fire-and-forget loop that pings the remote side every five seconds. It stops on
        /// cancellation, once the conversation is disposed, or at the first failed call, which it
        /// logs without closing the conversation.
        /// </summary>
        private void StartPinger(JsonRpc conversation, CancellationToken cancellationToken)
        {
            _ = Task.Run(async () =>
            {
                _operationalContext.Monitor.Info("Inspector channel pinger started");

                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        // Cancellation during the delay throws TaskCanceledException, which ends
                        // the loop just as the check above does.
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    // Checked after the wait because the cancellation callback may have disposed
                    // the conversation in the meantime.
                    if (conversation.IsDisposed)
                    {
                        break;
                    }

                    try
                    {
                        // Any exception from the remote call ends the pinger; the three catch
                        // blocks differ only in the type they match.
                        await conversation.InvokeAsync("pingPong");
                    }
                    catch (ConnectionLostException exc)
                    {
                        _operationalContext.Monitor.Error("Pinger faulted: " + exc.Message);
                        break;
                    }
                    catch (RemoteRpcException exc)
                    {
                        _operationalContext.Monitor.Error("Pinger faulted: " + exc.Message);
                        break;
                    }
                    catch (Exception exc )
                    {
                        _operationalContext.Monitor.Error("Pinger faulted: " + exc.Message);
                        break;
                    }
                }

                _operationalContext.Monitor.Info("Inspector channel pinger closed");
            });
        }

        public void StopComms()
        {
            // Only cancels; the conversation and the retry loop then end through the callback
            // registered on this token.
            _monitorChannelCancellationTokenSource.Cancel();
        }

        private void RegisterHandlerAvailableOnConnector(JsonRpc conversation)
        {
            // Exposes PingPong under the same name that StartPinger invokes on the other side.
            conversation.AddLocalRpcMethod("pingPong", PingPong);
        }

        private Action PingPong;

        /// <summary>
        /// Builds a ClientWebSocket with a bearer token, a keep-alive interval and an optional ARR
        /// cookie, then connects within ConnectTimeoutInSeconds; on any failure the socket is
        /// disposed before the exception leaves.
        /// </summary>
        public async Task<WebSocket> ConnectAsync(CancellationToken cancelled)
        {
            ClientWebSocket clientWebSocket = new ClientWebSocket();

            clientWebSocket.Options.SetRequestHeader("Authorization", "Bearer " + _monitorToConnectTo.AccessToken);
            // Keeps the status code of a refused upgrade on the socket (HttpStatusCode below).
            clientWebSocket.Options.CollectHttpResponseDetails = true;

            var keepAliveInSeconds = _dataChannelOptions.Value.KeepAliveInSeconds;
            clientWebSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveInSeconds);

            //if an ARRCookie is set in the AskForAgentInspection, add the cookie to the request.
            if (_monitorToConnectTo.ARRCookie is not null)
            {
                // The cookie is scoped to path / on the connect URI's host, so it goes out with
                // the upgrade request.
                clientWebSocket.Options.Cookies = new();

                clientWebSocket.Options.Cookies.Add(new Cookie(
                    _monitorToConnectTo.ARRCookie.Name,
                    _monitorToConnectTo.ARRCookie.Value,
                    "/",
                    _monitorToConnectTo.ConnectUri.Host
                ));
            }

            // The linked source trips on whichever comes first, the configured timeout or the
            // caller's token, so both surface as InspectorChannelConnectTimeOutException, which
            // the policy retries.
            using var timingOut = new CancellationTokenSource(TimeSpan.FromSeconds(_dataChannelOptions.Value.ConnectTimeoutInSeconds));
            using var timingOutOrAborted = CancellationTokenSource.CreateLinkedTokenSource(timingOut.Token, cancelled);

            try
            {
                await clientWebSocket.ConnectAsync(_monitorToConnectTo.ConnectUri, timingOutOrAborted.Token);
                return clientWebSocket;
            }
            catch (OperationCanceledException)
            {
                clientWebSocket.Dispose();
                throw new InspectorChannelConnectTimeOutException();
            }
            catch (WebSocketException exc)
            {
                // Only a 401 (on the socket, or in the inner WebException of .NET Framework)
                // becomes the non-retried exception; other status codes rethrow and are retried.
                var status = clientWebSocket.HttpStatusCode;
                clientWebSocket.Dispose();
                if (status == HttpStatusCode.Unauthorized)
                {
                    throw new InspectorChannelUnAuthorizedException();
                }
                if (exc.InnerException is WebException webException)
                {
                    if (webException.Response is HttpWebResponse webResponse)
                    {
                        if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            //when Unauthorized is returned, no retries must be done
                            throw new InspectorChannelUnAuthorizedException();
                        }
                    }
                }

                // A bare throw keeps the original WebSocketException and its stack, and the policy
                // retries it.
                throw;
            }
            catch (Exception)
            {
                clientWebSocket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Autofac delegate factory: the caller supplies these four arguments, and Autofac resolves
        /// OperationalContext and the options from the container. Each call yields a new handler
        /// because the type is registered without a lifetime.
        /// </summary>
        public delegate InspectorChannelAgentHandler Factory(
            Guid dataChannelUid,
            AskForAgentInspection monitorToConnectTo,
            CancellationTokenSource bocasConversationRetryToken,
            Action<Guid> unRegisterDataChannel
        );
    }
}
