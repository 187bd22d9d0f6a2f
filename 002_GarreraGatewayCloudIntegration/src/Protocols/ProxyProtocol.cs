/*
 * Serves requests over the framed socket. Handlers are registered per request type, keyed by the
 * parameter type's short name. Listen then loops: it reads a header and body, dispatches to the
 * matching handler, and the handler replies under the result type's name or with an
 * AnswerException. Handlers run one after another because Listen awaits each before reading the
 * next message. When the loop ends, the exit reason decides between a normal close and a
 * ProxyRetryException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Gateway.CloudIntegration.Extensions;
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudIntegration.Protocols
{

    public class ProxyProtocol : BaseProtocol
    {
        /// <summary>
        /// Add through IDictionary throws ArgumentException for a key that already exists, so two
        /// TParam types with the same short name cannot both be registered.
        /// </summary>
        private readonly IDictionary<string, RemoteCall> _actions = new ConcurrentDictionary<string, RemoteCall>();

        public ProxyProtocol(WebSocket socket, CancellationToken websocketCloseCancellationToken, int webSocketReceiveTimeoutInSeconds, ISimpleMonitor monitor = null)
            : base(socket, websocketCloseCancellationToken, webSocketReceiveTimeoutInSeconds, monitor)
        {
        }

        /// <summary>
        /// When above zero, a handler that has not answered within this many seconds is answered
        /// with an AnswerException instead.
        /// </summary>
        public int ReplyMustArriveInNumberOfSeconds { get; set; }

        public void Register<TParam, TResult>(Func<TParam, TResult> remoteCall)
        {
            _actions.Add(typeof(TParam).Name,
                new RemoteCall
                {
                    AsyncCall = async (body, regRemoteCall) =>
                    {
                        // Conversion runs outside the try, so a body that fails to deserialize
                        // escapes AsyncCall and ends Listen instead of being answered with an
                        // AnswerException.
                        var param = Convertor<TParam>(body);
                        try
                        {
                            // With a positive limit, the handler runs on the thread pool, and a
                            // TaskTimedOutException after that many seconds is caught below and
                            // answered as an AnswerException. With zero or less, it runs inline on
                            // the listen loop with no limit.
                            var result = ReplyMustArriveInNumberOfSeconds > 0
                                ? await Task.Run(() => remoteCall(param)).WithTimeout(ReplyMustArriveInNumberOfSeconds)
                                : remoteCall(param);
                            // The reply is sent under ResultTypeName, so a caller waiting in
                            // Receive<TResult> matches it.
                            await base.Send(regRemoteCall.ResultTypeName, result);
                        }
                        catch (Exception ex)
                        {
                            var serializedException = JsonConvert.SerializeObject(ex, Formatting.Indented);
                            var answerException = new AnswerException
                            {
                                RequestTypeName = regRemoteCall.RequestTypeName,
                                ResultTypeName = regRemoteCall.ResultTypeName,
                                RemoteExceptionMessage = ex.Message,
                                SerializedException = serializedException
                            };
                            // Sent under the type name AnswerException, which
                            // BocasProtocol.Receive recognises as an error reply.
                            await base.Send(answerException);
                        }
                    },
                    RequestTypeName = typeof(TParam).Name,
                    ResultTypeName = typeof(TResult).Name,

                });
        }

        public async Task Listen()
        {
            // The open check is made only before each message; a socket failing mid-receive ends
            // the loop through an exception instead.
            while (IsOpen())
            {
                var header = await ReceiveHeader();
                var body = await ReceiveBody(header);

                // Messages without a handler are dropped, but their body has already been read, so
                // the header-body framing stays aligned.
                if (_actions.TryGetValue(header.MessageType, out RemoteCall remoteCall))
                {
                    await remoteCall.AsyncCall(body, remoteCall);
                }
            }

            // A cancelled token means a requested shutdown, so only the output side is closed with
            // a normal status.
            if (CancellationToken.IsCancellationRequested)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Service stopping", CancellationToken.None);
            }
            else
            {
                _monitor?.Info($"Websocket state was {Enum.GetName(typeof(WebSocketState), _socket.State)}");
                // Any state other than CloseSent is treated as an abort and reported with
                // ProxyRetryException.
                if (_socket.State != WebSocketState.CloseSent)
                {
                    throw new ProxyRetryException("Socket was aborted");
                }

            }
        }
    }
}
