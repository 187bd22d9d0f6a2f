/*
 * Receives one framed message and expects its type name to equal typeof(T).Name. An
 * AnswerException from the other side is either thrown as ProxyCommandException or passed to
 * ExceptionEventHandler, depending on throwOnError.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Gateway.CloudIntegration.Protocols
{
    public class BocasProtocol : BaseProtocol
    {
        /// <summary>
        /// Must be set whenever Receive is called with throwOnError false and an AnswerException
        /// can arrive, because it is invoked without a null check.
        /// </summary>
        public Action<AnswerException> ExceptionEventHandler { get; set; }

        public BocasProtocol(WebSocket socket, CancellationToken cancellationToken, int websocketReceiveTimeoutInSeconds, ISimpleMonitor monitor = null) : base(socket, cancellationToken, websocketReceiveTimeoutInSeconds, monitor)
        {
        }

        public async Task<T> Receive<T>(bool throwOnError = false)
        {
            var header = await ReceiveHeader();
            if (header.MessageType == typeof(T).Name)
            {
                return Convertor<T>(await ReceiveBody(header));
            }

            if (header.MessageType == nameof(AnswerException))
            {
                var exceptionResponse = Convertor<AnswerException>(await ReceiveBody(header));
                if (throwOnError)
                {
                    throw new ProxyCommandException(exceptionResponse);
                }

                // After the handler runs, execution falls through to the ProtocolErrorException
                // below, so the caller still gets an exception.
                ExceptionEventHandler.Invoke(exceptionResponse);
            }
            throw new ProtocolErrorException($"Protocol receive error, expected {typeof(T).Name} but got {header.MessageType}");
        }
    }
}
