/*
 * Exception raised when the inspector channel's WebSocket handshake returns 401; the retry policy
 * does not handle it, so it ends retrying and cancels the caller's retry token.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.Service.MonitorChannel
{
    class InspectorChannelUnAuthorizedException : Exception
    {
        public InspectorChannelUnAuthorizedException()
        {
        }

        public InspectorChannelUnAuthorizedException(string message) : base(message)
        {
        }

        public InspectorChannelUnAuthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected InspectorChannelUnAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
