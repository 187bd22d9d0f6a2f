/*
 * Keeps one JSON-RPC conversation with a puerto instance running over a client WebSocket,
 * reconnecting after failures with a capped exponential backoff. Each attempt connects with a
 * bearer token and a cookie, registers the local RPC handlers, starts listening, and runs a pinger
 * task that calls the remote "pingPong" method. The attempt ends when the conversation completes
 * or the pinger faults. Close cancels the token shared by the policy and the conversation, which
 * stops everything. ForceReconnect cancels only the current attempt's token, so the pinger throws
 * and the policy reconnects. When the policy finishes, the channel removes itself through the
 * unregister callback.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Polly;
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Connector.Service.DataChannel.Handlers;

using Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Connector.Service.DataChannel;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.Handlers;
using PuertoInstance = Garrera.Gateway.CloudContracts.SocketFrames.AskForOpenDataChannel.PuertoInstance;

namespace Garrera.Connector.Service.DataChannel
{
    /// <summary>
    /// represends a data channel between the connector and the puerto
    /// </summary>
    class DataChannelFromConnectorToPuerto
    {
        /// <summary>
        /// Key under which the owning collection stores this channel; it is passed back to
        /// _unRegisterDataChannel when the policy ends.
        /// </summary>
        private readonly Guid _dataChannelUid;
        private readonly PuertoInstance _puertoToConnectTo;
        /// <summary>
        /// Shared with the owner and cancelled here only when the final failure is a
        /// DataChannelUnAuthorizedException.
        /// </summary>
        private readonly CancellationTokenSource _bocasConversationRetryToken;
        private readonly Action<Guid> _unRegisterDataChannel;
        private readonly OperationalContext _operationalContext;
        private readonly IAdministratieLocks _administrationLocks;
        /// <summary>
        /// Lives for the whole channel: it is passed to the retry policy and also disposes the
        /// current conversation when cancelled, so Close stops both the current attempt and further
        /// retries.
        /// </summary>
        private readonly CancellationTokenSource _dataChannelCancellationToken;
        /// <summary>
        /// Replaced with a new source at the start of every attempt, so ForceReconnect only affects
        /// the attempt that is running.
        /// </summary>
        private CancellationTokenSource _forceReconnect;
        /// <summary>
        /// Local handler for the "pingPong" call made by the puerto; each call stamps
        /// LastPingReceived, which the pinger checks for staleness.
        /// </summary>
        private Action PingPong;
        private Task _webSocketRunning;
        /// <summary>
        /// Counts connection attempts, including the first, and is used only in log messages.
        /// </summary>
        private int _connectCount;
        /// <summary>
        /// Incremented per attempt so each pinger task logs under its own number.
        /// </summary>
        int pingerIdNext = 0;

        public DataChannelFromConnectorToPuerto(
            Guid dataChannelUid,
            PuertoInstance puertoToConnectTo,
            CancellationTokenSource bocasConversationRetryToken,
            Action<Guid> unRegisterDataChannel,
            OperationalContext operationalContext,
            IAdministratieLocks administrationLocks)
        {
            _dataChannelUid = dataChannelUid;
            _puertoToConnectTo = puertoToConnectTo;
            _bocasConversationRetryToken = bocasConversationRetryToken;
            _unRegisterDataChannel = unRegisterDataChannel;
            _operationalContext = operationalContext;
            _administrationLocks = administrationLocks;
            _dataChannelCancellationToken = new CancellationTokenSource();
            PingPong = () =>
            {
                LastPingReceived = DateTimeOffset.Now;
            };
        }

        /// <summary>
        /// Stays DateTimeOffset.MinValue until the puerto first calls pingPong; the pinger skips
        /// the timeout check until then.
        /// </summary>
        public DateTimeOffset LastPingReceived { get; private set; }

        /// <summary>
        /// Factory signature used by DataChannelsToPuerto; the remaining constructor arguments are
        /// supplied by the container that builds the delegate.
        /// </summary>
        public delegate DataChannelFromConnectorToPuerto Factory(Guid dataChannelUid, PuertoInstance puertoToConnectTo, CancellationTokenSource bocasConversationRetryToken, Action<Guid> unRegisterDataChannel);

        public async Task ConnectAndStartTalkWithRetryAsync()
        {
            // The retry delay is 2^min(attempt, 8) / 10 seconds, for example 0.2 s after attempt
            // 1, 0.8 s after attempt 3, and 25.6 s from attempt 8 onward. Only the four listed
            // exception types are retried. Any other exception, or cancellation of the channel
            // token, ends the policy with a captured failure instead of throwing.
            var policyResult = await Policy
                .Handle<WebSocketException>()
                .Or<DataChannelForceReconnectException>()
                .Or<ConnectionLostException>()
                .Or<InvalidOperationException>()
                .WaitAndRetryForeverAsync(
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt > 8 ? 8 : retryAttempt) / 10), (exception,calculatedWaitDuration) =>
                {
                    _operationalContext.Monitor.RetryException(exception, calculatedWaitDuration, $"Datachannel {_dataChannelUid} has failed and will be retried after {calculatedWaitDuration.TotalSeconds} seconds.");
                })
                               .ExecuteAndCaptureAsync(async cancelled =>
                               {
                                   _connectCount++;
                                   _forceReconnect = new CancellationTokenSource();
                                   // The socket is owned by this attempt and disposed when it
                                   // ends, whether it ends normally or with an exception.
                                   using (var ws = await ConnectAsync(cancelled))
                                   {
                                       _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} successfully connected, reconnects: {_connectCount}");
                                       var conversation = new StreamJsonRpc.JsonRpc(new WebSocketMessageHandler(ws))
                                       {
                                           TraceSource = new TraceSource("DataChannel", SourceLevels.Warning)
                                       };
                                       try
                                       {
                                           var dataChannelTraceListener = new DataChannelTraceListener(_operationalContext.Monitor);
                                           conversation.TraceSource.Listeners.Add(dataChannelTraceListener);

                                           // A plain SynchronizationContext posts work to the
                                           // thread pool, so incoming RPC calls are dispatched
                                           // there.
                                           conversation.SynchronizationContext = new SynchronizationContext();
                                           // if cancelled we dispose the conversation; the registration ends with this attempt
                                           using var cancelRegistration = _dataChannelCancellationToken.Token.Register(() =>
                                           {
                                               try
                                               {
                                                   if (!conversation.IsDisposed)
                                                   {
                                                       conversation.Dispose();
                                                   }
                                               }
                                               catch (Exception ex)
                                               {
                                                   _operationalContext.Monitor.Error(ex.Message);
                                               }
                                           });
                                           conversation.Disconnected += Conversation_Disconnected;
                                           // Local handlers that are still running are not
                                           // cancelled when the socket closes; they run to
                                           // completion.
                                           conversation.CancelLocallyInvokedMethodsWhenConnectionIsClosed = false;

                                           RegisterHandlerAvailableOnConnector(conversation);
                                           RegisterHandlerAvailableOnPuerto(conversation);
                                           // Handlers must be registered before listening starts,
                                           // because StreamJsonRpc does not accept new local
                                           // targets afterwards.
                                           conversation.StartListening();
                                           _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} started listening");
                                           pingerIdNext++;
                                           // Pinger loop: each pass waits up to 10 s for the
                                           // remote pingPong reply. The reply is an int that sets
                                           // the delay in seconds before the next ping. Any
                                           // failure goes through handle, which faults this task
                                           // with DataChannelForceReconnectException.
                                           var pingPuerto = Task.Run(async () =>
                                           {
                                               var pingId = pingerIdNext;
                                               _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} pinger {pingId} started, reconnects: {_connectCount}");

                                               void handle(Exception ex)
                                               {
                                                   _operationalContext.Monitor.Error($"Datachannel {_dataChannelUid:D} Pinger {pingId} faulted: {ex.Message} {ex.GetType().Name}, reconnects: {_connectCount}");
                                                   throw new DataChannelForceReconnectException();
                                               }
                                               var stop = false;
                                               // A ForceReconnect sets the flag, and the loop acts
                                               // on it at the start of its next pass.
                                               _forceReconnect.Token.Register(() =>
                                               {
                                                   stop = true;
                                               });
                                               while (true)
                                               {
                                                   if (stop)
                                                       handle(new Exception("Manual forced disconnect"));
                                                   // A normal exit: the attempt was cancelled, or the
                                                   // conversation was already disposed, for example by
                                                   // Close.
                                                   if (cancelled.IsCancellationRequested || conversation.IsDisposed)
                                                   {
                                                       _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} pinger {pingId} canceled A1, reconnects: {_connectCount}");
                                                       break;
                                                   }

                                                   _operationalContext.Monitor.DataChannelIdle(LastPingReceived.ToString("HH:mm:ss") + $" #{_connectCount}");
                                                   // Declared inside the loop, so every call gets a
                                                   // fresh 10-second timeout no matter what the
                                                   // previous reply returned.
                                                   var wait = 10;
                                                   // The check is skipped until the first ping has
                                                   // arrived. After that, more than 180 seconds without
                                                   // a ping from the puerto forces a reconnect.
                                                   if (LastPingReceived != DateTimeOffset.MinValue)
                                                   {
                                                       const int allowedTimeNoPingReceived = 3 *  60 /*180*/;
                                                       var timeSinceLastPing = (DateTimeOffset.Now - LastPingReceived);
                                                       if (timeSinceLastPing.TotalSeconds > allowedTimeNoPingReceived)
                                                           handle(new Exception("Received puerto ping too late, disconnect"));

                                                   }

                                                   // continue pinging here
                                                   try
                                                   {
                                                       var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(wait));
                                                       wait = await conversation.InvokeWithCancellationAsync<int>("pingPong", null, cancel.Token);
                                                   }
                                                   catch (OperationCanceledException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (StreamJsonRpc.RemoteInvocationException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (RemoteMethodNotFoundException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (ArgumentNullException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (ArgumentException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (ObjectDisposedException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (ConnectionLostException ex)
                                                   {
                                                       handle(ex);
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       handle(ex);
                                                   }

                                                   // Uses the delay returned by the puerto; for
                                                   // example, a reply of 30 means the next ping is sent
                                                   // 30 seconds later.
                                                   await Task.Delay(TimeSpan.FromSeconds(wait));
                                               }
                                               _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} pinger {pingId} closed, reconnects: {_connectCount}");
                                           });
                                           try
                                           {
                                               // Whichever finishes first ends the wait: the
                                               // conversation (the remote side closed it, or it was
                                               // disposed) or the pinger.
                                               await Task.WhenAny(conversation.Completion, pingPuerto);
                                               // A faulted pinger means the connection is
                                               // considered dead. The conversation is disposed and
                                               // awaited until it has shut down, then a retriable
                                               // exception is thrown so the policy reconnects.
                                               if (pingPuerto.Exception != null)
                                               {
                                                   try
                                                   {
                                                       if (!conversation.IsDisposed)
                                                       {
                                                           conversation.Dispose();
                                                       }
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       _operationalContext.Monitor.Error(ex.Message);
                                                   }

                                                   await conversation.Completion;
                                                   throw new DataChannelForceReconnectException("Pinger failed", pingPuerto.Exception);
                                               }
                                               // Reached when the conversation completes or the
                                               // pinger exits without a fault. The attempt then
                                               // returns normally, so the policy treats it as
                                               // success and does not reconnect.
                                               _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} ended, reconnects: {_connectCount}");
                                           }
                                           catch (Exception ex)
                                           {
                                               _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} thrown {ex.Message}, reconnects: {_connectCount}");
                                               throw;
                                           }
                                       }
                                       finally
                                       {
                                           conversation?.Dispose();
                                       }
                                       _operationalContext.Monitor.Info($"Datachannel {_dataChannelUid:D} finished, reconnects: {_connectCount}");
                                   } // using websocket
                               }, _dataChannelCancellationToken.Token);

            // ExecuteAndCaptureAsync reports the outcome instead of throwing. An unauthorized
            // failure cancels the shared retry token, and any other failure is logged. Either way
            // the channel removes itself from its owner.
            if (policyResult != null)
            {
                if (policyResult.Outcome == OutcomeType.Failure)
                {
                    if (policyResult.FinalException is DataChannelUnAuthorizedException)
                    {
                        _bocasConversationRetryToken.Cancel();
                    }
                    else
                    {
                        _operationalContext.Monitor.ExceptionThrown(policyResult.FinalException, $"Datachannel {_dataChannelUid:D} failure, reconnects: {_connectCount}");
                    }
                }
                _unRegisterDataChannel(_dataChannelUid);
            }
        }

        private void Conversation_Disconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {

            _operationalContext.Monitor.Info($"Datachannel disconnected. {e.Reason}");
        }

        internal void Close()
        {
            _dataChannelCancellationToken.Cancel();
        }

        internal void ForceReconnect()
        {
            // Cancelling this token stops the pinger of the current attempt, which throws, and the
            // retry policy then opens a fresh socket.
            _forceReconnect.Cancel();
        }


        /// <summary>
        /// Exposes the connector-side methods to the puerto: the pingPong delegate plus the public
        /// methods of each handler object added as an RPC target.
        /// </summary>
        private void RegisterHandlerAvailableOnConnector(JsonRpc conversation)
        {
            conversation.AddLocalRpcMethod("pingPong", PingPong);
            conversation.AddLocalRpcTarget(new CallStoredProcedureHandler(_operationalContext.RepositoryFactory, _administrationLocks, _operationalContext.GarreraUserRights, _operationalContext.VrijeRubriekenService, _operationalContext.VastegegevensCacheService, _operationalContext.Monitor));
            conversation.AddLocalRpcTarget(new GarreraJobHandler(_operationalContext.TaskBoard, _operationalContext.Monitor, _operationalContext.Config));
            conversation.AddLocalRpcTarget(new PingConnectorHandler(_operationalContext.Monitor));
            conversation.AddLocalRpcTarget(new PlaceStoredProcedureHandler(_operationalContext.RepositoryFactory, _operationalContext.Monitor)); 
            conversation.AddLocalRpcTarget(new FetchParametersFromStoredProcedureHandler(_operationalContext.RepositoryFactory, _operationalContext.Monitor));
            conversation.AddLocalRpcTarget(new FilesHandler(_operationalContext.TaskBoard, _operationalContext.Monitor));
            conversation.AddLocalRpcTarget(new DigitaalArchiefHandler(_operationalContext.RepositoryFactory, _administrationLocks, _operationalContext.GarreraUserRights, _operationalContext.Monitor));
        }

        private void RegisterHandlerAvailableOnPuerto(JsonRpc conversation)
        {
        }

        public async Task<WebSocket> ConnectAsync(CancellationToken cancelled)
        {
            var ws = new ClientWebSocket();
            // The access token and cookie come from the PuertoInstance this channel was created
            // for, so every reconnect reuses the same values.
            ws.Options.SetRequestHeader("Authorization", $"Bearer {_puertoToConnectTo.AccessToken}");

            // Reads the keep-alive interval in seconds from configuration key
            // "DataChannelKeepAliveInternal", defaulting to 5.
            var keepAliveInterval = _operationalContext.Config.GetValue<int>("DataChannelKeepAliveInternal", 5);
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveInterval);
            ws.Options.Cookies = new CookieContainer();
            // The cookie is scoped to path "/" on the host of ConnectUri, so it is only sent to
            // that host.
            ws.Options.Cookies.Add(new Cookie(_puertoToConnectTo.ARRCookie.Name, _puertoToConnectTo.ARRCookie.Value, "/", _puertoToConnectTo.ConnectUri.Host));

            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_operationalContext.Config.GetValue<int>("DataChannelConnectTimeoutInSeconds", 30)));
            // The connect attempt is cancelled by either the configured timeout (default 30 s) or
            // the caller's token, whichever fires first.
            using var connectTimeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(connectTimeout.Token, cancelled);
            try
            {
                await ws.ConnectAsync(_puertoToConnectTo.ConnectUri, connectTimeoutTokenSource.Token);
                return ws;
            }
            catch (OperationCanceledException)
            {
                ws.Dispose();
                throw new DataChannelForceReconnectException();
            }
            catch (WebSocketException ex)
            {
                ws.Dispose();
                var messagecode = ex.WebSocketErrorCode.ToString("G");
                _operationalContext.Monitor.ExceptionThrown(ex, "Connect datachannel failed -  " + messagecode);
                // A 401 is detected in two ways: through an inner WebException carrying an
                // HttpWebResponse, or by the exact message text when there is no inner exception.
                // Either case becomes DataChannelUnAuthorizedException. Any other
                // WebSocketException is rethrown for the policy to retry.
                if (ex.InnerException is WebException en)
                {
                    if (en.Response is HttpWebResponse rs)
                        if (rs.StatusCode == HttpStatusCode.Unauthorized)
                        { throw new DataChannelUnAuthorizedException(); }
                }
                if (ex.InnerException == null && ex.Message == "The server returned status code '401' when status code '101' was expected.")
                {
                    throw new DataChannelUnAuthorizedException();
                }
                throw ex;
            }
            catch (Exception ex)
            {
                ws.Dispose();
                throw ex;
            }
        }
    }

}
