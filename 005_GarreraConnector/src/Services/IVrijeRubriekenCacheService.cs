/*
 * Returns the VrijeRubriekMeta list for an admin code, loaded through the given repo.
 */
using Garrera.Connector.Repos;
using System.Collections.Generic;

namespace Garrera.Connector.Services
{
    internal interface IVrijeRubriekenCacheService
    {
        List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode);
    }
}
