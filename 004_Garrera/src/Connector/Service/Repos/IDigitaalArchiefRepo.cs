/*
 * Contract that looks up a DigitaalArchief by integer id; callers should dispose the repo after
 * use.
 */
using System;

namespace Garrera.Connector.Service.Repos
{
    internal interface IDigitaalArchiefRepo : IDisposable
    {
        DigitaalArchief GetDigitaalArchief(int digitaalArchiefId);
    }
}
