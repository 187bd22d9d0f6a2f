/*
 * Disposable contract that returns key-value info and a byte response to a challenge string.
 */
using System;
using System.Collections.Generic;

namespace Garrera.Proxy.Service.Repos
{
    interface IGarreraInfoRepo : IDisposable
    {
        Dictionary<string, string> Info();
        byte[] WhoAmI(string challenge);
    }
}
