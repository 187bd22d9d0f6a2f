/*
 * Keeps an inspector channel to the cloud open. ConnectAndStartTalkWithRetryAsync wraps each
 * attempt in a Polly retry-forever policy. Each attempt opens a WebSocket through ConnectAsync,
 * builds a JSON-RPC conversation over it, registers a monitor and the local RPC handlers, starts a
 * five-second pinger and waits for the conversation to complete. Connection failures, connect
 * timeouts and lost connections are retried with a growing delay, while an unauthorized handshake
 * ends the loop and cancels the caller's retry token. StopComms cancels the token that every
 * attempt receives, which disposes the live conversation, and when the loop ends the data channel
 * id goes to the unregister callback.
 */
using Garrera.Connector.Service.MonitorChannel;
using Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.Monitoring;
using Microsoft.Extensions.Configuration;
using Polly;
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Connector.Service.InspectorChannel
{
    /// <summary>
    /// 
    /// When the inspector channel has faulted and is unavailable, additional attempts have to
    /// be made to ask for the agent to be inspected before the cloud will re-request it
    /// 
    /// </summary>
    class InspectorChannelAgentHandler
    {
        /// <summary>
        /// Builds a handler from the four per-request values; the OperationalContext constructor
        /// parameter is not among them, so whatever produces this delegate has to supply it.
        /// </summary>
        public delegate InspectorChannelAgentHandler Factory(Guid dataChannelUid, AskForAgentInspection monitorToConnectTo, CancellationTokenSource bocasConversationRetryToken, Action<Guid> unRegisterDataChannel);

        private readonly Guid _dataChannelUid;
        private readonly AskForAgentInspection _monitorToConnectTo;
        /// <summary>
        /// Cancelled only when the final failure is InspectorChannelUnAuthorizedException; the
        /// source comes from the caller, so that cancellation is visible outside this class.
        /// </summary>
        private readonly CancellationTokenSource _bocasConversationRetryToken;
        private readonly Action<Guid> _unRegisterDataChannel;
        private readonly OperationalContext _operationalContext;
        /// <summary>
        /// Token passed to every retry attempt; StopComms cancels it, and the callback registered
        /// in the current attempt then disposes the conversation.
        /// </summary>
        private readonly CancellationTokenSource _monitorChannelCancellationTokenSource;
        /// <summary>
        /// Handler for the remote pingPong call; it only stamps LastPingReceived.
        /// </summary>
        private Action PingPong;
        private Task _webSocketRunning;

        public InspectorChannelAgentHandler(
            Guid dataChannelUid,
            AskForAgentInspection monitorToConnectTo,
            CancellationTokenSource bocasConversationRetryToken, Action<Guid> unRegisterDataChannel,
            OperationalContext operationalContext)
        {
            _dataChannelUid = dataChannelUid;
            _monitorToConnectTo = monitorToConnectTo;
            _bocasConversationRetryToken = bocasConversationRetryToken;
            _unRegisterDataChannel = unRegisterDataChannel;
            _operationalContext = operationalContext;
            _monitorChannelCancellationTokenSource = new CancellationTokenSource();
            PingPong = () =>
            {
                LastPingReceived = DateTimeOffset.UtcNow;
            };
        }

        /// <summary>
        /// UTC time of the last pingPong call received from the remote side; holds the default
        /// value until the first one arrives.
        /// </summary>
        public DateTimeOffset LastPingReceived { get; private set; }

        public async Task ConnectAndStartTalkWithRetryAsync(IMonitorManager monitorManager)
        {
            // Retries forever on the three connection exception types, waiting 2 + 2n seconds
            // before retry n: 4 s, then 6 s, then 8 s, with no cap. Any other exception, including
            // InspectorChannelUnAuthorizedException, is not retried and ends the loop as a
            // captured failure.
            var policy = Policy
                .Handle<WebSocketException>()
                .Or<InspectorChannelConnectTimeOutException>()
                .Or<ConnectionLostException>()
                .WaitAndRetryForeverAsync(
                retryAttempt => TimeSpan.FromSeconds(2 + (retryAttempt * 2)),
                (exception, calculatedWaitDuration) =>
                {
                    _operationalContext.Monitor.RetryException(exception, calculatedWaitDuration,
                        $"Inspector has failed and will be retried after {calculatedWaitDuration.TotalSeconds} seconds.");
                });

            // ExecuteAndCaptureAsync returns the outcome instead of throwing, so the code after it
            // runs whether the loop ended by a normal return or by an exception the policy does
            // not handle.
            var policyResult = await policy
                .ExecuteAndCaptureAsync(async (cancelled) =>
                {

                    try
                    {
                        using (var ws = await ConnectAsync(cancelled))
                        {
                            _operationalContext.Monitor.Info("Inspector channel connected");
                            using (var conversation = new JsonRpc(new WebSocketMessageHandler(ws))
                            {
                                TraceSource = new TraceSource("InspectorChannel", SourceLevels.Warning)
                            })
                            {
                                // Local methods invoked by the remote side are not cancelled when
                                // the connection closes.
                                conversation.CancelLocallyInvokedMethodsWhenConnectionIsClosed = false;

                                // Cancelling the token disposes the conversation, which ends the
                                // await on Completion below and lets the attempt finish. The
                                // IsDisposed check avoids a second dispose, and any error is
                                // logged rather than thrown from the callback.
                                cancelled.Register(() =>
                                {
                                    try
                                    {
                                        if (!conversation.IsDisposed)
                                        {
                                            conversation.Dispose();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _operationalContext.Monitor.Error(e.Message);
                                    }
                                    _operationalContext.Monitor.Info("Inspector channel polly canceled (B)");
                                });

                                conversation.Disconnected += Conversation_Disconnected;

                                var monitor = new MonitorToInspector(conversation, cancelled);
                                // The monitor target, the InspectorAgentHandler target and the
                                // pingPong method are all added before StartListening, since
                                // StreamJsonRpc accepts local targets only before listening
                                // starts.
                                conversation.AddLocalRpcTarget(monitor);

                                // The handler registers itself as an RPC target in its
                                // constructor, so the conversation keeps it reachable without a
                                // local variable.
                                new InspectorAgentHandler(conversation, _operationalContext, monitor);

                                RegisterHandlerAvailableOnConnector(conversation);

                                // Unregistered in the finally below whichever way the attempt
                                // ends, so the manager holds this monitor only for the life of one
                                // attempt.
                                monitorManager.RegisterMonitor(monitor);


                                using (var inspectorChannelTraceListener = new InspectorChannelTraceListener(_operationalContext))
                                {
                                    conversation.TraceSource.Listeners.Add(inspectorChannelTraceListener);
                                }

                                try
                                {
                                    conversation.StartListening();
                                    monitor.StartSender();

                                    _operationalContext.Monitor.Info("Inspector channel started");
                                    StartPinger(conversation, cancelled);
                                    // If Completion finishes without an exception, the attempt
                                    // returns normally, so the policy does not retry and the loop
                                    // ends.
                                    await conversation.Completion;

                                    _operationalContext.Monitor.Info("Inspector channel closed");

                                }
                                catch (WebSocketException)
                                {
                                    // WebSocket errors are rethrown without logging here; the
                                    // policy's retry callback reports them.
                                    throw;

                                }
                                catch (Exception e)
                                {
                                    // Other failures are logged and rethrown, and the policy
                                    // decides from the type whether to retry.
                                    _operationalContext.Monitor.ExceptionThrown(e, "Inspector channel failed");
                                    throw;
                                }
                                finally
                                {
                                    monitorManager.UnRegisterMonitor(monitor);
                                }
                            }
                            _operationalContext.Monitor.Info("Inspector channel finished");
                        }
                    }
                    catch (Exception)
                    {
                        // ** MUST RE-THROW **
                        // So that the Policy knows to retry the request
                        throw;
                    }
                }, _monitorChannelCancellationTokenSource.Token);


            if (policyResult != null)
            {
                // An unauthorized final failure cancels the caller's token instead of logging; any
                // other captured failure is logged with its message and type name.
                if (policyResult.Outcome == OutcomeType.Failure)
                {
                    if (policyResult.FinalException is InspectorChannelUnAuthorizedException)
                    {
                        _bocasConversationRetryToken.Cancel();
                    }
                    else
                    {
                        var type = policyResult.FinalException.GetType().Name;
                        _operationalContext.Monitor.Error($"Retry failed due to {policyResult.FinalException.Message} ({type})");
                    }
                }
                // Runs for success and failure alike, so the owner drops this data channel id
                // whenever the retry loop ends.
                _unRegisterDataChannel(_dataChannelUid);
            }
        }

        private void Conversation_Disconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {
            _operationalContext.Monitor.Info($"Inspector channel disconnected. {e.Reason}");
        }

        /// <summary>
        /// Fire-and-forget loop that waits five seconds, then calls pingPong on the remote side. It
        /// stops when the token is cancelled, the conversation is disposed or any invocation
        /// throws, logging the error in that last case. The loop never restarts itself, so each
        /// attempt starts its own pinger.
        /// </summary>
        private void StartPinger(JsonRpc conversation, CancellationToken cancellationToken)
        {
            Task.Run(async () =>
            {
                _operationalContext.Monitor.Info($"Inspector channel pinger started");
                while (true)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // Cancellation during the delay ends the loop through the catch above; this
                    // check covers a token cancelled or a conversation disposed just as the delay
                    // ended.
                    if (cancellationToken.IsCancellationRequested || conversation.IsDisposed)
                        break;

                    try
                    {
                        await conversation.InvokeAsync("pingPong");
                    }
                    catch (ConnectionLostException e)
                    {
                        _operationalContext.Monitor.Error($"Pinger faulted: {e.Message}");
                        break;
                    }
                    catch (RemoteRpcException e)
                    {
                        _operationalContext.Monitor.Error($"Pinger faulted: {e.Message}");
                        break;
                    }
                    catch (Exception e)
                    {
                        _operationalContext.Monitor.Error($"Pinger faulted: {e.Message}");
                        break;
                    }
                }
                _operationalContext.Monitor.Info($"Inspector channel pinger closed");
            });
        }

        public void StopComms()
        {
            // The source is created once per handler, so after this cancel every later attempt on
            // this handler sees a cancelled token.
            _monitorChannelCancellationTokenSource.Cancel();
        }


        private void RegisterHandlerAvailableOnConnector(JsonRpc conversation)
        {
            // Exposes PingPong to the remote side under the name of IProxyMonitorHost.pingPong, so
            // each incoming ping updates LastPingReceived.
            conversation.AddLocalRpcMethod(nameof(IProxyMonitorHost.pingPong), PingPong);
        }



        public async Task<WebSocket> ConnectAsync(CancellationToken cancelled)
        {
            // Opens the WebSocket with the bearer token and the optional cookie from the
            // inspection request, bounded by a connect timeout.
            var ws = new ClientWebSocket();

            ws.Options.SetRequestHeader("Authorization", $"Bearer {_monitorToConnectTo.AccessToken}");
            // Read as a whole number of seconds; a missing key gives 0, and a zero
            // KeepAliveInterval turns off the client's keep-alive pings.
            var keepAliveInSeconds = _operationalContext.Config.GetValue<int>("DataChannelKeepAliveInternal");
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveInSeconds);
            if (_monitorToConnectTo.ARRCookie != null)
            {
                // The cookie is scoped to path / and to the host of ConnectUri, so it is sent with
                // the handshake request.
                ws.Options.Cookies = new CookieContainer();
                ws.Options.Cookies.Add(new Cookie(_monitorToConnectTo.ARRCookie.Name, _monitorToConnectTo.ARRCookie.Value, "/", _monitorToConnectTo.ConnectUri.Host));
            }

            // The connect timeout defaults to 10 seconds when the key is missing; the linked
            // source trips when either this timer or the caller's token fires.
            var timer = new CancellationTokenSource(
                TimeSpan.FromSeconds(_operationalContext.Config.GetValue<int>("MonitorChannelConnectTimeoutInSeconds", 10)));

            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancelled);
            try
            {
                await ws.ConnectAsync(_monitorToConnectTo.ConnectUri, linkedTokenSource.Token);
                return ws;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either source is reported as a connect timeout, which the
                // retry policy handles.
                throw new InspectorChannelConnectTimeOutException();
            }
            catch (WebSocketException ex)
            {
                // A 401 response on the handshake becomes InspectorChannelUnAuthorizedException,
                // which the policy does not handle, so retrying stops; other WebSocket errors are
                // rethrown and retried.
                if (ex.InnerException is WebException we)
                {
                    if (
                        we.Response is HttpWebResponse httpWebResponse
                        && httpWebResponse.StatusCode == HttpStatusCode.Unauthorized
                    )
                    {
                        throw new InspectorChannelUnAuthorizedException();
                    }
                }
                throw ex;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
