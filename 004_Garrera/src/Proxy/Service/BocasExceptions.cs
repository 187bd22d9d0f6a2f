/*
 * Declares two internal exception types, each with the usual set of constructors. These are a
 * parameterless one, one with a message, one with a message and inner exception, and the
 * SerializationInfo constructor that is used when an instance is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector
{
    [Serializable]
    internal class BocasInitiatedRetryException : Exception
    {
        internal BocasInitiatedRetryException()
        {
        }

        internal BocasInitiatedRetryException(string message) : base(message)
        {
        }

        internal BocasInitiatedRetryException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This serialization constructor is protected, whereas the matching one in
        /// BocasLoginFailedException is internal.
        /// </summary>
        protected BocasInitiatedRetryException(SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    internal class BocasLoginFailedException : Exception
    {
        internal BocasLoginFailedException()
        {
        }

        internal BocasLoginFailedException(string message) : base(message)
        {
        }

        internal BocasLoginFailedException(string message, Exception inner) : base(message, inner)
        {
        }

        internal BocasLoginFailedException(SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
