/*
 * Guards a resource with a ReaderWriterLockSlim. Reads run under a shared lock unless the calling
 * thread already holds one. Writes take the exclusive lock after registering the resource with a
 * transaction, and keep it until ReleaseLock.
 */
using System;
using System.Threading;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Structures;

namespace Database.NET.Engine.Structures
{
    abstract class LockableResource : ILockableResource
    {
        private ReaderWriterLockSlim _accessLock = new ReaderWriterLockSlim();

        protected LockableResource()
        {
        }

        protected T ReadLock<T>(Func<T> func)
        {
            // The held checks are per thread, so a nested call runs the delegate without
            // re-entering the lock, which the default no-recursion policy would reject.
            if (!_accessLock.IsReadLockHeld && !_accessLock.IsWriteLockHeld)
            {
                _accessLock.EnterReadLock();
                try
                {
                    return func();
                }
                finally
                {
                    _accessLock.ExitReadLock();
                }
            }
            return func();
        }

        protected void ReadLock(Action action)
        {
            if (!_accessLock.IsReadLockHeld && !_accessLock.IsWriteLockHeld)
            {
                _accessLock.EnterReadLock();
                try
                {
                    action();
                }
                finally
                {
                    _accessLock.ExitReadLock();
                }
            }
            else
            {
                action();
            }
        }

        protected void WriteLock(IITransaction transaction)
        {
            if (!_accessLock.IsWriteLockHeld)
            {
                // The write lock is not exited here. A thread that holds only a read lock gets a
                // LockRecursionException from EnterWriteLock.
                transaction.LockResource(this);
                _accessLock.EnterWriteLock();
            }
        }

        void ILockableResource.ReleaseLock()
        {
            _accessLock.ExitWriteLock();
        }

        public virtual void RoleBack(System.IO.Stream stream)
        {
        }
    }
}
