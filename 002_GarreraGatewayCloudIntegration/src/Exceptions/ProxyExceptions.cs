/*
 * Exceptions for proxy failures, retries and database server access; the database ones derive from
 * SybaseException.
 */
using System;
using Garrera.Gateway.CloudContracts;

namespace Garrera.Gateway.CloudIntegration.Exceptions
{
    public class ProxyException : Exception
    {
        public ProxyException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Derives from Exception rather than ProxyException, so a catch of ProxyException does not
    /// catch it.
    /// </summary>
    public class ProxyRetryException : Exception
    {
        public ProxyRetryException(string message) : base(message) { }
        public ProxyRetryException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class GarreraDatabaseServerInaccessableException : SybaseException
    {
        /// <summary>
        /// Unlike the two exceptions below, it takes no native error.
        /// </summary>
        public GarreraDatabaseServerInaccessableException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class GarreraDatabaseServerInvalidLoginException : SybaseException
    {
        /// <summary>
        /// Stores the server's native error code in NativeError, a member inherited from
        /// SybaseException.
        /// </summary>
        public GarreraDatabaseServerInvalidLoginException(string message, Exception innerException, int nativeError) : base(message, innerException)
        {
            NativeError = nativeError;
        }
    }

    public class GarreraDatabaseServerTooManyConnectionsException : SybaseException
    {
        /// <summary>
        /// Follows the same pattern as the invalid-login exception and keeps the native error on
        /// the inherited NativeError.
        /// </summary>
        public GarreraDatabaseServerTooManyConnectionsException(string message, Exception innerException, int nativeError) : base(message, innerException)
        {
            NativeError = nativeError;
        }
    }
}
