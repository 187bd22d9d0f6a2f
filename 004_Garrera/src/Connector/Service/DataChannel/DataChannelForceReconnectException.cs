/*
 * Exception type with the usual four constructors (empty, message, message plus inner exception,
 * and the protected serialization constructor), each passing its arguments straight to Exception
 * and adding no state.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.Service.DataChannel
{
    public class DataChannelForceReconnectException : Exception
    {
        public DataChannelForceReconnectException()
        {
        }

        public DataChannelForceReconnectException(string message) : base(message)
        {
        }

        public DataChannelForceReconnectException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DataChannelForceReconnectException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
