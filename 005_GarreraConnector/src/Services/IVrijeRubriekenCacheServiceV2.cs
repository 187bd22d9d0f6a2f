/*
 * A variant that looks up VrijeRubriekMetaV2 entries by a VrijeRubriekMetaKey instead of a plain
 * admin code, using the given repo.
 */
using Garrera.Connector.Repos;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garrera.Connector.Services
{
    internal interface IVrijeRubriekenCacheServiceV2
    {
        List<VrijeRubriekMetaV2> GetMeta(StoredProcCallingRepo repo, VrijeRubriekMetaKey key);
    }
}
