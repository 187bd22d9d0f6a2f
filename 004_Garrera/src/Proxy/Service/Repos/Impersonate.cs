/*
 * Identities that a stored procedure caller can be built to run as.
 */
namespace Garrera.Proxy.Service.Repos
{
    public enum Impersonate
    {
        AsUser,
        AsWebServiceUser,
        AsDba,
    }
}
