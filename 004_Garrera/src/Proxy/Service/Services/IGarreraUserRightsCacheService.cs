/*
 * Contract that returns a user's rights within one administration as strings.
 */
namespace Garrera.Proxy.Service.Services
{
    public interface IGarreraUserRightsCacheService
    {
        string[] GetUserRightsForUser(string gebruiker, string adminCode);
    }
}
