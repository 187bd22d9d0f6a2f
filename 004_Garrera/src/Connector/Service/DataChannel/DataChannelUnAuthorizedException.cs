/*
 * Internal exception type with the usual four constructors; each forwards its arguments to
 * Exception unchanged and adds no fields, so callers can tell it apart only by its type.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.Service.DataChannel
{
    class DataChannelUnAuthorizedException : Exception
    {
        public DataChannelUnAuthorizedException()
        {
        }

        public DataChannelUnAuthorizedException(string message) : base(message)
        {
        }

        public DataChannelUnAuthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DataChannelUnAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
