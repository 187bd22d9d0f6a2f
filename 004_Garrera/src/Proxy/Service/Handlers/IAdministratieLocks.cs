/*
 * Contract that registers administrations by code and hands out a ReaderWriterLockSlim for each
 * admin code.
 */
using System.Threading;

namespace Garrera.Proxy.Service.Handlers
{
    public interface IAdministratieLocks
    {
        void RegisterAdministratie(string adminCode);
        ReaderWriterLockSlim GetAdministrationLocker(string adminCode);
    }
}
