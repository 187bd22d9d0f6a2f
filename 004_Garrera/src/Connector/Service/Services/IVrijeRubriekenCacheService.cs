using System.Collections.Generic;
using Garrera.Proxy.Service.Repos;

namespace Garrera.Connector.Service.Services
{
    /// <summary>
    /// Gives free-field metadata per administration code, read through a repo the caller supplies.
    /// </summary>
    internal partial interface IVrijeRubriekenCacheService
    {
    }
}
