/*
 * Builds repositories scoped either to the QSysteem database or to one admin code or database
 * name, each tied to an IProxyMonitor. The info repositories also take a user id and access code.
 * The stored procedure caller connects as the user unless another Impersonate value is passed.
 */
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Connector.Repos
{
    internal interface IRepositoryFactory
    {
        IEnvironmentRepo BuildEnvironmentRepoForQSysteem(IProxyMonitor monitor);

        IEnvironmentRepo BuildEnvironmentRepoForAdmin(string adminCode, IProxyMonitor monitor);

        IDigitaalArchiefRepo BuildDigitaalArchiefRepoForAdmin(string adminCode, IProxyMonitor monitor);

        IGarreraInfoRepo BuildGarreraInfoRepoForQSysteem(string userid, string accesscode, IProxyMonitor monitor);

        IGarreraInfoRepo BuildGarreraInfoRepoForAdmin(string userid, string accesscode, string adminCode, IProxyMonitor monitor);

        GarreraManagementRepo BuildManagementRepoForAdmin(string databasename, IProxyMonitor monitor);

        StoredProcCallingRepo BuildStoredProcCaller(string databasename, IProxyMonitor monitor, Impersonate impersonate = Impersonate.AsUser);

        void ClearAllConnectionPools();
    }

    /// <summary>
    /// Selects the account a stored procedure caller connects as; AsUser is the default in
    /// BuildStoredProcCaller.
    /// </summary>
    public enum Impersonate
    {
        AsUser,
        AsWebServiceUser,
        AsDba
    }
}
