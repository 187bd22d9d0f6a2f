/*
 * Disposable repository that returns Info as key-value pairs and a byte answer to a WhoAmI
 * challenge.
 */
using System;
using System.Collections.Generic;

namespace Garrera.Connector.Repos
{
    internal interface IGarreraInfoRepo : IDisposable
    {
        Dictionary<string, string> Info();

        byte[] WhoAmI(string challenge);
    }
}
