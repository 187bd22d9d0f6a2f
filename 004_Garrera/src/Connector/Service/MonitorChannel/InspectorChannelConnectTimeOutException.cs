/*
 * Exception raised when opening the inspector channel's WebSocket is cancelled, by either the
 * connect timer or the caller's token; the retry policy treats it as retryable.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.Service.MonitorChannel
{
    public class InspectorChannelConnectTimeOutException : Exception
    {
        public InspectorChannelConnectTimeOutException()
        {
        }

        public InspectorChannelConnectTimeOutException(string message) : base(message)
        {
        }

        public InspectorChannelConnectTimeOutException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected InspectorChannelConnectTimeOutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
