/*
 * Keeps one ReaderWriterLockSlim per administration code, upper-casing the code on every call so
 * lookups ignore case. RegisterAdministratie always stores a fresh lock. GetAdministrationLocker
 * returns the stored lock, creating one on first use.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Garrera.Proxy.Service.Handlers
{
    public class AdministratieLocks : IAdministratieLocks
    { 
        private readonly IDictionary<string, ReaderWriterLockSlim> _administratieLocks;
        
        public AdministratieLocks()
        {
            _administratieLocks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
        }

        /// <summary>
        /// After this call, any lock handed out earlier for the code is no longer stored, so later
        /// lookups get the new instance.
        /// </summary>
        public void RegisterAdministratie(string adminCode)
        {
            adminCode = adminCode.ToUpper();
            if (_administratieLocks.ContainsKey(adminCode))
            {
                _administratieLocks.Remove(adminCode);
            }

            _administratieLocks[adminCode.ToUpper()] = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        }

        public ReaderWriterLockSlim GetAdministrationLocker(string adminCode)
        {
            if (_administratieLocks.TryGetValue(adminCode.ToUpper(), out var administrationLocker))
            {
                return administrationLocker;
            }

            // When two threads miss at once, GetOrAdd keeps the first lock stored, so both get the
            // same instance. The cast holds because the constructor always stores a
            // ConcurrentDictionary.
            return ((ConcurrentDictionary<string, ReaderWriterLockSlim>)_administratieLocks).GetOrAdd(adminCode.ToUpper(), _ => new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion));
        }
    }
}
