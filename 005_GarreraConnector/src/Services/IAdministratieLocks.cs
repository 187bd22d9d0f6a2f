/*
 * Registers admin codes and returns a reader-writer lock for each code.
 */
using System.Threading;

namespace Garrera.Connector.Services
{
    public interface IAdministratieLocks
    {
        void RegisterAdministratie(string adminCode);
        ReaderWriterLockSlim GetAdministrationLocker(string adminCode);
    }
}
