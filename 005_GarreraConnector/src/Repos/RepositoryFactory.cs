/*
 * Creates repositories on WatchedConnections taken from the injected IAsaConnectionFactory,
 * choosing the kind of connection from the database name and the requested role. A name equal to
 * QSysteem, in any letter case, is routed to the system connections; any other name is treated as
 * an admin database. GarreraInfoRepo and GarreraManagementRepo dispose the connection they
 * receive, so whoever takes those repos must dispose them. ClearAllConnectionPools only forwards
 * to the connection factory.
 */
using Garrera.Connector.Repos.DataAccess;
using Garrera.Gateway.CloudIntegration;
using System;

namespace Garrera.Connector.Repos
{
    internal class RepositoryFactory : IRepositoryFactory
    {
        private readonly IAsaConnectionFactory _connectionFactory;

        public RepositoryFactory(IAsaConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Exact, case-insensitive comparison: "qsysteem" matches but "QSysteem2" does not. A null
        /// name throws NullReferenceException.
        /// </summary>
        public static bool IsQSysteem(string databasename)
        {
            return databasename.Equals("QSysteem", StringComparison.InvariantCultureIgnoreCase);
        }

        public IEnvironmentRepo BuildEnvironmentRepoForQSysteem(IProxyMonitor monitor)
        {
            return new EnvironmentRepo(_connectionFactory.GetConnectionSysteemDba(), monitor);
        }
        
        public IEnvironmentRepo BuildEnvironmentRepoForAdmin(string adminCode, IProxyMonitor monitor)
        {
            // Admin repos connect as dba; the QSysteem name switches to the system dba connection
            // instead of an admin database.
            WatchedConnection conn = IsQSysteem(adminCode) ? _connectionFactory.GetConnectionSysteemDba() : _connectionFactory.GetConnectionAdminDba(adminCode);
            return new EnvironmentRepo(conn, monitor);
        }

        public IDigitaalArchiefRepo BuildDigitaalArchiefRepoForAdmin(string adminCode, IProxyMonitor monitor)
        {
            WatchedConnection conn = IsQSysteem(adminCode) ? _connectionFactory.GetConnectionSysteemDba() : _connectionFactory.GetConnectionAdminDba(adminCode);
            return new DigitaalArchiefRepo(conn, monitor);
        }

        /// <summary>
        /// The user id and access code go to the factory, which opens the connection with them
        /// instead of using one of the dba connections.
        /// </summary>
        public IGarreraInfoRepo BuildGarreraInfoRepoForQSysteem(string userid, string accesscode, IProxyMonitor monitor)
        {
            return new GarreraInfoRepo(_connectionFactory.GetQSysteemConnectionForGarreraInfo(userid, accesscode), monitor);
        }
        public IGarreraInfoRepo BuildGarreraInfoRepoForAdmin(string userid, string accesscode, string adminCode, IProxyMonitor monitor)
        {
            return new GarreraInfoRepo(_connectionFactory.GetAdminConnectionForGarreraInfo(userid, accesscode, adminCode), monitor);
        }

        public  GarreraManagementRepo BuildManagementRepoForAdmin(string databasename, IProxyMonitor monitor)
        {
            WatchedConnection conn = IsQSysteem(databasename) ? _connectionFactory.GetConnectionSysteemDba() :
                                        _connectionFactory.GetConnectionAdminDba(databasename);
            return new GarreraManagementRepo(conn, monitor);
        }

        /// <summary>
        /// The role defaults to AsUser. On QSysteem, AsWebServiceUser throws. For any other name,
        /// each role maps to the matching admin connection.
        /// </summary>
        public StoredProcCallingRepo BuildStoredProcCaller(string databasename, IProxyMonitor monitor, Impersonate impersonate = Impersonate.AsUser)
        {
            WatchedConnection conn = null;
            if (IsQSysteem(databasename))
            {
                switch (impersonate)
                {
                    case Impersonate.AsUser:
                        conn = _connectionFactory.GetConnectionSysteemUser();
                        break;
                    case Impersonate.AsWebServiceUser:
                        throw new Exception("WebServiceUser niet beschikbaar op QSysteem");
                    case Impersonate.AsDba:
                        conn = _connectionFactory.GetConnectionSysteemDba();
                        break;
                    // An Impersonate value outside the three cases leaves conn null, and the repo
                    // is still created with it.
                    default:
                        break;
                }
            }
            else
            {
                switch (impersonate)
                {
                    case Impersonate.AsUser:
                        conn = _connectionFactory.GetConnectionAdminUser(databasename);
                        break;
                    case Impersonate.AsWebServiceUser:
                        conn = _connectionFactory.GetConnectionAdminWebServiceUser(databasename);
                        break;
                    case Impersonate.AsDba:
                        conn = _connectionFactory.GetConnectionAdminDba(databasename);
                        break;
                    // Same as on QSysteem: an unknown role leaves conn null.
                    default:
                        break;
                }
            }
            return new StoredProcCallingRepo(conn, monitor);
        }

        public void ClearAllConnectionPools()
        {
            _connectionFactory.ClearAllConnectionPools();
        }

    }
}
