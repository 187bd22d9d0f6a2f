/*
 * Creates watched database connections, either to the QSysteem database or to one administration's
 * database, as the DBA, the user or the web service user. The info connections take an explicit
 * user id and access code, plus an admin code for the admin variant. ClearAllConnectionPools
 * clears every pool.
 */
namespace Garrera.Connector.Repos.DataAccess
{
    internal interface IAsaConnectionFactory
    {
        WatchedConnection GetQSysteemConnectionForGarreraInfo(string userid, string accesscode);

        WatchedConnection GetAdminConnectionForGarreraInfo(string userid, string accesscode, string adminCode);

        WatchedConnection GetConnectionSysteemDba();
        WatchedConnection GetConnectionSysteemUser();

        WatchedConnection GetConnectionAdminDba(string garreraAdminCode);
        WatchedConnection GetConnectionAdminUser(string garreraAdminCode);
        WatchedConnection GetConnectionAdminWebServiceUser(string garreraAdminCode);

        void ClearAllConnectionPools();
    }
}
