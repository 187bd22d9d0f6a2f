/*
 * Part of a partial interface that fetches Vastegegevens for an admin code through a given stored
 * procedure repo.
 */
using Garrera.Proxy.Service.Repos;

namespace Garrera.Connector.Service.Services
{
    internal partial interface IVastegegevensCacheService
    {
        Vastegegevens GetMeta(StoredProcCallingRepo repo, string adminCode);
    }
}
