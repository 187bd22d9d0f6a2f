/*
 * Returns the rights of one gebruiker within one admin code.
 */
namespace Garrera.Connector.Services
{
    public interface IGarreraUserRightsCacheService
    {
        string[] GetUserRightsForUser(string gebruiker, string adminCode);
    }
}
