/*
 * Internal exception raised when the inspector WebSocket upgrade is answered with 401. The retry
 * policy does not handle it, so it ends the loop and cancels the shared Bocas retry token.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.MonitorChannel
{
    internal class InspectorChannelUnAuthorizedException : Exception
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

        /// <summary>
        /// Protected constructor for runtime deserialization.
        /// </summary>
        protected InspectorChannelUnAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
