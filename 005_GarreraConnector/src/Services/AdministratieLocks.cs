using System.Threading;
using System.Collections.Concurrent;

namespace Garrera.Connector.Services
{
    public class AdministratieLocks : IAdministratieLocks
    {
        private readonly IDictionary<string, ReaderWriterLockSlim> _administratieLocks;

        public AdministratieLocks()
        {
            _administratieLocks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
        }

        public void RegisterAdministratie(string adminCode)
        {
            adminCode = adminCode.ToUpper();
            if (_administratieLocks.ContainsKey(adminCode))
            {
                _administratieLocks.Remove(adminCode);
            }
            _administratieLocks.Add(adminCode.ToUpper(), new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion));
        }

        public ReaderWriterLockSlim GetAdministrationLocker(string adminCode)
        {
            if (_administratieLocks.TryGetValue(adminCode.ToUpper(), out var locker))
            { 
                return locker;
            }
            RegisterAdministratie(adminCode);
            return _administratieLocks[adminCode.ToUpper()];
        }
    }
}
