/*
 * Raised by InspectorChannelAgentHandler.ConnectAsync when connecting is cancelled or exceeds
 * ConnectTimeoutInSeconds; the inspector retry policy handles this type, so it leads to another
 * attempt.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.MonitorChannel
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

        /// <summary>
        /// Protected constructor for runtime deserialization.
        /// </summary>
        protected InspectorChannelConnectTimeOutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
