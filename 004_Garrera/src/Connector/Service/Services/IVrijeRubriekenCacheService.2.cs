using System.Collections.Generic;
using Garrera.Proxy.Service.Repos;

namespace Garrera.Connector.Service.Services
{
    /// <summary>
    /// Gives free-field metadata per administration code, read through a repo the caller supplies.
    /// </summary>
    internal interface IVrijeRubriekenCacheService
    {
        /// <summary>
        /// The caller passes in and keeps ownership of the repo used for any lookup.
        /// </summary>
        List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode);
    }
}
