/*
 * Contract that builds the repositories, each bound to the system database or to one
 * administration database and carrying the given proxy monitor.
 */
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service.Repos.DataAccess;

namespace Garrera.Proxy.Service.Repos
{
    interface IRepositoryFactory
    {
        IEnvironmentRepo BuildEnvironmentRepoForQSysteem(IProxyMonitor monitor);
        IEnvironmentRepo BuildEnvironmentRepoForAdmin(string adminCode, IProxyMonitor monitor);
        Connector.Service.Repos.IDigitaalArchiefRepo BuildDigitaalArchiefRepoForAdmin(string adminCode, IProxyMonitor monitor);

        /// <summary>
        /// The GarreraInfo repos take explicit credentials, unlike the other builders.
        /// </summary>
        IGarreraInfoRepo BuildGarreraInfoRepoForQSysteem(string userid, string accesscode, IProxyMonitor monitor);
        IGarreraInfoRepo BuildGarreraInfoRepoForAdmin(string userid, string accesscode, string adminCode, IProxyMonitor monitor);
        GarreraManagementRepo BuildManagementRepoForAdmin(string databasename, IProxyMonitor monitor);
        /// <summary>
        /// Impersonate defaults to AsUser, so callers that pass nothing get AsUser and must name
        /// AsWebServiceUser or AsDba explicitly.
        /// </summary>
        StoredProcCallingRepo BuildStoredProcCaller(string databasename, IProxyMonitor monitor, Impersonate impersonate=Impersonate.AsUser);
        void ClearAllConnectionPools();
    }
}
