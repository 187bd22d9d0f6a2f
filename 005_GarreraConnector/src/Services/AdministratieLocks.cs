/*
 * Hands out one ReaderWriterLockSlim per administration code, keyed by the upper-cased code so
 * that "adm1" and "ADM1" share a lock; a null code throws NullReferenceException.
 */
using System.Threading;
using System.Collections.Concurrent;

namespace Garrera.Connector.Services
{
    public class AdministratieLocks : IAdministratieLocks
    {
        private readonly ConcurrentDictionary<string, ReaderWriterLockSlim> _administratieLocks;

        public AdministratieLocks()
        {
            _administratieLocks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
        }

        public void RegisterAdministratie(string adminCode)
        {
            adminCode = adminCode.ToUpper();
            // Replaces any lock already stored for this code, so a caller still holding the
            // earlier instance no longer shares a lock with new callers.
            _administratieLocks[adminCode.ToUpper()] = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        }

        public ReaderWriterLockSlim GetAdministrationLocker(string adminCode)
        {
            // The lookup is tried first; an unregistered code still gets a lock, created on demand
            // by GetOrAdd.
            if (_administratieLocks.TryGetValue(adminCode.ToUpper(), out var locker))
            { 
                return locker;
            }
            return _administratieLocks.GetOrAdd(adminCode.ToUpper(), _ => new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion));
        }
    }
}
