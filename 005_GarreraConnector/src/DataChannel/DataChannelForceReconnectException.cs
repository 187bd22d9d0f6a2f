/*
 * Exception type carrying a message and an optional inner exception, with the usual four
 * constructors, including the protected one used by runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.DataChannel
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

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        protected DataChannelForceReconnectException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
