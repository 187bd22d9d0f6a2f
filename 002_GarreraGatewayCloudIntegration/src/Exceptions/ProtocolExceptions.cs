/*
 * Exceptions for the socket protocol: a socket that is not open, a socket closed by the peer, a
 * protocol error, and a command the remote answered with an AnswerException.
 */
using System;
using System.Net.WebSockets;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Gateway.CloudIntegration
{
    public class SocketNotOpenException : Exception
    {
        public SocketNotOpenException(string message) : base(message) { }
        public SocketNotOpenException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SocketClosedByRemotePartyException : Exception
    {
        /// <summary>
        /// The close status and description are interpolated into the message, and null values
        /// print as empty text.
        /// </summary>
        public SocketClosedByRemotePartyException(WebSocketCloseStatus? closeStatus, string closeStatusDescription)
            : base($"Socket closed by remote party: {closeStatus} {closeStatusDescription}") { }
    }

    public class ProtocolErrorException : Exception
    {
        public ProtocolErrorException(string message) : base(message) { }
    }

    public class ProxyCommandException : Exception
    {
        /// <summary>
        /// The message comes from the remote's RemoteExceptionMessage, and the full answer stays
        /// available as ExceptionResponse.
        /// </summary>
        public ProxyCommandException(AnswerException exceptionResponse) : base(exceptionResponse.RemoteExceptionMessage)
        {
            ExceptionResponse = exceptionResponse;
        }

        public AnswerException ExceptionResponse { get; }
    }
}
