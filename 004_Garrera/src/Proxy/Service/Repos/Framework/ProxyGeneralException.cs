/*
 * Defines a serializable general-purpose exception type for the proxy, with the standard
 * constructors, including the protected one that rebuilds it from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Proxy.Service.Repos.Framework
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

        public ProxyGeneralException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ProxyGeneralException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
