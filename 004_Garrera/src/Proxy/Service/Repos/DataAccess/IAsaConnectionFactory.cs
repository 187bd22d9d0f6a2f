/*
 * Contract for creating WatchedConnection objects to the system database or to one administration
 * database, at user, web service user or DBA level, and for clearing all connection pools.
 */
namespace Garrera.Proxy.Service.Repos.DataAccess
{
    internal interface IAsaConnectionFactory
    {
        /// <summary>
        /// GarreraInfo connections take explicit credentials; the other methods take none.
        /// </summary>
        WatchedConnection GetQSysteemConnectionForGarreraInfo(string userid, string accesscode);
        WatchedConnection GetAdminConnectionForGarreraInfo(string userid, string accesscode, string adminCode);

        /// <summary>
        /// System-level connections need no admin code, while the admin-level methods below each
        /// take one.
        /// </summary>
        WatchedConnection GetConnectionSysteemDba();
        WatchedConnection GetConnectionSysteemUser();

        WatchedConnection GetConnectionAdminDba(string garreraAdminCode);
        WatchedConnection GetConnectionAdminUser(string garreraAdminCode);
        WatchedConnection GetConnectionAdminWebServiceUser(string garreraAdminCode);

        void ClearAllConnectionPools();
    }
}
