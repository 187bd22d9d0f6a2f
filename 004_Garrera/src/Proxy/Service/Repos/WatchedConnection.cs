/*
 * Pairs a SQL Anywhere connection with a usage counter and releases both together.
 */
using System;
using Sap.Data.SQLAnywhere;

namespace Garrera.Proxy.Service.Repos
{
    internal class WatchedConnection : IDisposable
    {
        private readonly IUsageCounter _usageCounter;

        public SAConnection Connection { get; private set; }

        public WatchedConnection(SAConnection connection, IUsageCounter usageCounter)
        {
            _usageCounter = usageCounter;
            Connection = connection;
        }

        /// <summary>
        /// The counter is decremented and the connection disposed only on the first call.
        /// Connection is then null, so later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
            {
                _usageCounter.Decrement();
                Connection.Dispose();
                Connection = null;
            }
        }
    }
}
