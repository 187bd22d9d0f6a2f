/*
 * Exception type with the standard constructor set: none, message, message with inner exception,
 * and the protected serialization form.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.DataChannel
{
    public class DataChannelPingerException : Exception
    {
        public DataChannelPingerException()
        {
        }

        public DataChannelPingerException(string message) : base(message)
        {
        }

        public DataChannelPingerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used by runtime serialization to restore the exception.
        /// </summary>
        protected DataChannelPingerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
