/*
 * Disposable repository that loads a DigitaalArchief by its integer id.
 */
using System;

namespace Garrera.Connector.Repos
{
    internal interface IDigitaalArchiefRepo : IDisposable 
    {
        DigitaalArchief GetDigitaalArchief(int digitaalArchiefId);
    }
}
