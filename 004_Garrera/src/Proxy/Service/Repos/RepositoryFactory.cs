/*
 * Builds repositories on connections from the injected connection factory, choosing each
 * connection by database name and role. Every builder that takes a name first checks, ignoring
 * case, whether it is QSysteem. If so it asks for a QSysteem connection, and otherwise for a
 * connection to that administration. BuildStoredProcCaller also picks a user, DBA or
 * web-service-user connection from its Impersonate argument. The GarreraInfo builders instead pass
 * the caller's userid and accesscode through to the factory. The only state is the connection
 * factory, which every builder and ClearAllConnectionPools share.
 */
using Garrera.Connector.Service.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service.Repos.DataAccess;
using System;

namespace Garrera.Proxy.Service.Repos
{
    #region Implementations

    internal class RepositoryFactory : IRepositoryFactory
    {
        /// <summary>
        /// This is the only source of connections for every repo built here, and it is shared by
        /// all calls on this instance.
        /// </summary>
        private readonly IAsaConnectionFactory _connectionFactory;

        public RepositoryFactory(IAsaConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// The comparison is culture-invariant and ignores case, so "qsysteem" or "QSYSTEEM" also
        /// match. A null name throws NullReferenceException here, so each builder that routes by
        /// name fails before any connection is requested.
        /// </summary>
        public static bool IsQSysteem(string databasename)
        {
            return databasename.Equals(@"QSysteem", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// This always uses the QSysteem DBA connection and takes no name to route on.
        /// </summary>
        public IEnvironmentRepo BuildEnvironmentRepoForQSysteem(IProxyMonitor monitor)
        {
            return new EnvironmentRepo(_connectionFactory.GetConnectionSysteemDba(), monitor);
        }

        /// <summary>
        /// An adminCode of "QSysteem" in any casing gets the same QSysteem DBA connection as
        /// BuildEnvironmentRepoForQSysteem. Any other code gets the DBA connection of that
        /// administration.
        /// </summary>
        public IEnvironmentRepo BuildEnvironmentRepoForAdmin(string adminCode, IProxyMonitor monitor)
        {
            WatchedConnection connection;

            if (IsQSysteem(adminCode))
            {
                connection = _connectionFactory.GetConnectionSysteemDba();
            }
            else
            {
                connection = _connectionFactory.GetConnectionAdminDba(adminCode);
            }

            return new EnvironmentRepo(connection, monitor);
        }

        /// <summary>
        /// The routing is the same as in BuildEnvironmentRepoForAdmin, and the repo always gets DBA
        /// rights.
        /// </summary>
        public IDigitaalArchiefRepo BuildDigitaalArchiefRepoForAdmin(string adminCode, IProxyMonitor monitor)
        {
            WatchedConnection connection;
            if (IsQSysteem(adminCode))
            {
                connection = _connectionFactory.GetConnectionSysteemDba();
            }
            else
            {
                connection = _connectionFactory.GetConnectionAdminDba(adminCode);
            }
            return new DigitaalArchiefRepo(connection, monitor);
        }


        /// <summary>
        /// Unlike the role-based builders, the connection is requested with the caller's own userid
        /// and accesscode.
        /// </summary>
        public IGarreraInfoRepo BuildGarreraInfoRepoForQSysteem(string userid, string accesscode, IProxyMonitor monitor)
        {
            return new GarreraInfoRepo(_connectionFactory.GetQSysteemConnectionForGarreraInfo(userid, accesscode), monitor);
        }

        /// <summary>
        /// The credentials and the administration code all go to the factory, and no QSysteem check
        /// is made here.
        /// </summary>
        public IGarreraInfoRepo BuildGarreraInfoRepoForAdmin(string userid, string accesscode, string adminCode, IProxyMonitor monitor)
        {
            return new GarreraInfoRepo(_connectionFactory.GetAdminConnectionForGarreraInfo(userid, accesscode, adminCode), monitor);
        }

        /// <summary>
        /// This returns the concrete GarreraManagementRepo rather than an interface, and routes by
        /// name like the other admin builders.
        /// </summary>
        public GarreraManagementRepo BuildManagementRepoForAdmin(string databasename, IProxyMonitor monitor)
        {
            WatchedConnection connection;
            if (IsQSysteem(databasename))
            {
                connection = _connectionFactory.GetConnectionSysteemDba();
            }
            else
            {
                connection = _connectionFactory.GetConnectionAdminDba(databasename);
            }
            
            return new GarreraManagementRepo(connection, monitor);
        }

        /// <summary>
        /// The role defaults to AsUser. For QSysteem, AsWebServiceUser is refused with an
        /// exception. For an administration, each of the three handled roles maps to its own
        /// connection.
        /// </summary>
        public StoredProcCallingRepo BuildStoredProcCaller(string databasename, IProxyMonitor monitor, Impersonate impersonate = Impersonate.AsUser)
        {
            WatchedConnection connection = null;

            if (IsQSysteem(databasename))
            {
                // An Impersonate value that no case handles leaves connection null, and the repo is then
                // built on a null connection.
                switch (impersonate)
                {
                    case Impersonate.AsUser:
                        connection = _connectionFactory.GetConnectionSysteemUser();
                        break;
                    case Impersonate.AsDba:
                        connection = _connectionFactory.GetConnectionSysteemDba();
                        break;
                    case Impersonate.AsWebServiceUser:
                        throw new Exception(@"WebServiceUser niet beschikbaar op QSysteem");
                }
            }
            else
            {
                switch (impersonate)
                {
                    case Impersonate.AsUser:
                        connection = _connectionFactory.GetConnectionAdminUser(databasename);
                        break;
                    case Impersonate.AsDba:
                        connection = _connectionFactory.GetConnectionAdminDba(databasename);
                        break;
                    case Impersonate.AsWebServiceUser:
                        connection = _connectionFactory.GetConnectionAdminWebServiceUser(databasename);
                        break;
                }
            }

            return new StoredProcCallingRepo(connection, monitor);
        }

        /// <summary>
        /// This forwards straight to the connection factory, which owns the pools.
        /// </summary>
        public void ClearAllConnectionPools()
        {
            _connectionFactory.ClearAllConnectionPools();
        }
    }

    #endregion Implementations
}
