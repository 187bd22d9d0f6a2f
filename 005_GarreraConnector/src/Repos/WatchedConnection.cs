/*
 * Pairs an SAConnection with a usage counter and ties their lifetimes together: disposing
 * decrements the counter, disposes the connection and sets Connection to null. Repeated Dispose
 * calls do nothing more.
 */
using Sap.Data.SQLAnywhere;
using System;

namespace Garrera.Connector.Repos
{
    internal class WatchedConnection : IDisposable
    {
        private readonly IUsageCounter _usageCounter;

        public WatchedConnection(SAConnection connection, IUsageCounter usageCounter)
        {
            _usageCounter = usageCounter;
            Connection = connection;
        }

        public SAConnection Connection { get; private set; }

        #region Dispose

        /// <summary>
        /// Guards Dispose so the counter is decremented at most once per instance.
        /// </summary>
        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // decrement usage now that we are not using the connection
                    if (Connection != null)
                    {
                        _usageCounter.Decrement();
                        Connection.Dispose();
                        Connection = null;
                    }
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
