/*
 * Defines a serializable exception type with the usual constructors: none, a message, and a
 * message with an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.Repos.Framework
{
    [Serializable]
    class ProxyGeneralException : Exception
    {
        public ProxyGeneralException()
        {
        }
        public ProxyGeneralException(string message) : base(message)
        {
        }

        public ProxyGeneralException(string message,  Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data.
        /// </summary>
        protected ProxyGeneralException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        } 
    }    
}
