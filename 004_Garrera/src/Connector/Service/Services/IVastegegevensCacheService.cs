using Garrera.Proxy.Service.Repos;
using System.Collections.Concurrent;

namespace Garrera.Connector.Service.Services
{
    /// <summary>
    /// Gives per-administration settings read from the accounting database.
    /// </summary>
    internal partial interface IVastegegevensCacheService
    {
    }
}
