/*
 * Returns the Vastegegevens for an admin code, read through the given repo.
 */
using Garrera.Connector.Repos;

namespace Garrera.Connector.Services
{
    internal interface IVastegegevensCacheService
    {
        Vastegegevens GetMeta(StoredProcCallingRepo repo, string adminCode);

    }
}
