using System;
using System.IO;
using System.Threading;
using Database.NET.Engine.Core.PageIos;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Structures;

namespace Database.NET.Engine.Core
{
    /// <summary>
    /// The base structure of data storage.
    /// Pages are pre allocated chunks of data in which can store other data NodeTypes.
    /// </summary>
    class Page : IIPage
    {
        /// <summary>
        /// Backing store for the page is allocated with exactly this many bytes in Setup, and every
        /// write must fit inside it.
        /// </summary>
        private int _size;
        private IPageIo _pageIo;
        /// <summary>
        /// A write takes this lock and keeps it until Commit or Retrieve releases it, so one
        /// thread's writes to the page pile up under a single hold.
        /// </summary>
        private ReaderWriterLockSlim _readWriterLockSlim = new ReaderWriterLockSlim();
        private byte[] _data;


        public bool Locked { get; private set; }
        public long Position { get; private set; }
        public PageChange PageChanges { get; private set; }
        public bool RolledBack { get; set; }

        
        #region helpers

        /// <summary>
        /// The lock uses the default no-recursion policy, so entering it twice on one thread would
        /// throw; repeated writes in one transaction therefore enter only once. Locked lets
        /// UnlockPage release exactly once.
        /// </summary>
        private void LockPage()
        {
            if (!_readWriterLockSlim.IsWriteLockHeld)
            {
                _readWriterLockSlim.EnterWriteLock();
                Locked = true;
            }
        }

        private void UnlockPage()
        {
            if (Locked)
            {
                // Releasing the write lock also drops the pending change ranges, because the page
                // has just been persisted or reloaded.
                PageChanges = null;
                _readWriterLockSlim.ExitWriteLock();
                Locked = false;
            }
        }

        private void EnterReadLock()
        {
            // A thread holding the write lock reads its own uncommitted bytes without a read lock,
            // since a nested EnterReadLock would throw under the no-recursion policy.
            if (!_readWriterLockSlim.IsReadLockHeld && !_readWriterLockSlim.IsWriteLockHeld)
            {
                _readWriterLockSlim.EnterReadLock();
            }
        }

        private void ExitReadLock()
        {
            // Only release what EnterReadLock actually took; reads made under the write lock skip
            // this.
            if (_readWriterLockSlim.IsReadLockHeld)
            {
                _readWriterLockSlim.ExitReadLock();
            }
        }

        #endregion
        
        #region Read

        /// <summary>
        /// A read operation that takes care of entering and exiting the page's read lock
        /// </summary>
        /// <typeparam name="T">Return value of the func</typeparam>
        /// <param name="func">A reeference to a read function</param>
        /// <returns>Returns a typed value from the read_function.</returns>
        internal T Read<T>(Func<T> func, int position, int dataSize)
        {
            return SafeRead<T>(func);
        }

        private T SafeRead<T>(Func<T> func)
        {
            EnterReadLock();
            try
            {
                return func();
            }
            finally
            {
                ExitReadLock();
            }
        }

        #endregion

        #region Write

        /// <summary>
        /// A write operation that takes the page's write lock, which is released when the page is committed
        /// </summary>
        /// <param name="func">Returns the data to be written</param>
        /// <param name="position">The position of the date to be written</param>
        internal void Write(Func<byte[]> func, int position, IITransaction transaction)
        {
            // The data is produced before the lock is taken, so func runs outside the page's write
            // lock.
            byte[] data = func();

            LockPage();

            // copy the bytes to the in-memory representation of the page
            Buffer.BlockCopy(data, 0, _data, position, data.Length);

            AddChange(transaction, position, data.Length);
        }

        public void Write(byte[] data, int position, int offset, int count, IITransaction transaction)
        {
            LockPage();

            // copy the bytes to the in-memory representation of the page
            Buffer.BlockCopy(data, offset, _data, position, count);

            AddChange(transaction, position, count);
        }

        /// <summary>
        /// Copies straight into the buffer without taking the lock or recording a change range.
        /// </summary>
        void IIPage.WriteLogData(long position, byte[] data)
        {
            Buffer.BlockCopy(data, 0, _data, Convert.ToInt32(position), data.Length);
        }

        void IIPage.WriteLogData(long position, byte[] data, int length)
        {
            Buffer.BlockCopy(data, 0, _data, Convert.ToInt32(position), length);
        }

        void IIPage.WriteLogData(long position, byte[] data, int dataOffset, int length)
        {
            Buffer.BlockCopy(data, dataOffset, _data, Convert.ToInt32(position), length);
        }

        /// <summary>
        /// Keeps PageChanges as a list of ranges with an exclusive end, merging any overlapping or
        /// touching range into the new one. Example: with 10-20 recorded, writing 15-30 removes
        /// 10-20 and appends 10-30; writing 12-18 changes nothing. The page is registered with the
        /// transaction even when the range is already covered.
        /// </summary>
        private void AddChange(IITransaction transaction, int position, int length)
        {
            if (transaction != null)
            {
                transaction.RegisterChangedPage(this);
            }

            PageChange lastChange = null;
            int endPosition = position + length;
            for (PageChange pageChange = PageChanges; pageChange != null; pageChange = pageChange.NextPageChange)
            {
                bool remove = false;
                // Strict comparisons here; a range equal to an existing one is caught by the
                // covered check below.
                if (position < pageChange.StartPosition && endPosition > pageChange.EndPosition)
                {
                    // The new position covers the old position
                    // the change should be removed
                    remove = true;
                }
                else
                {
                    if (position >= pageChange.StartPosition && endPosition <= pageChange.EndPosition)
                    {
                        // the new position is covered by the old position
                        // nothing changes, just returns
                        return;
                    }

                    // Using <= also merges ranges that only touch. Example: 10-20 recorded,
                    // writing 20-25 yields 10-25.
                    if (position >= pageChange.StartPosition && position <= pageChange.EndPosition)
                    {
                        // the new position falls on the old position extend the new position start position
                        position = pageChange.StartPosition;
                        remove = true;
                    }
                    else if (endPosition >= pageChange.StartPosition && endPosition <= pageChange.EndPosition)
                    {
                        // the end position falls on the current change set
                        // extend the end position
                        endPosition = pageChange.EndPosition;
                        remove = true;
                    }
                }

                if (remove)
                {
                    // lastChange stays on the last kept node, so unlinking keeps the list intact
                    // while the loop continues to the removed node's successor.
                    if (lastChange != null)
                    {
                        lastChange.NextPageChange = pageChange.NextPageChange;
                    }
                    else
                    {
                        PageChanges = pageChange.NextPageChange;
                    }
                }
                else
                {
                    lastChange = pageChange;
                }
            }

            // The merged range always goes at the tail.
            if (lastChange != null)
            {
                lastChange.NextPageChange = new PageChange(position, endPosition);
            }
            else
            {
                PageChanges = new PageChange(position, endPosition);
            }
        }

        #endregion



        #region Read

        public byte[] Read(int position, int length)
        {
            return Read(
                func: () => {
                    byte[] data = new byte[length];
                    Buffer.BlockCopy(_data, position, data, 0, length);
                    return data;
                },
                position: position,
                dataSize: length
            );
        }

        #endregion

        #region IIPage

        long IIPage.Position
        {
            get { return Position; }
            set { Position = value; }
        }

        /// <summary>
        /// Exposes the live buffer, not a copy.
        /// </summary>
        byte[] IIPage.Data => _data;

        int IIPage.Size => _size;

        IPageIo IIPage.PageIo => _pageIo;

        void IIPage.Setup(int size, IPageIo pageIo)
        {
            _size = size;
            _data = new byte[size];
            _pageIo = pageIo;
        }

        /// <summary>
        /// The whole page is written at Position while holding the stream lock. The write lock is
        /// released only afterwards, so no other writer changes the page before it is persisted.
        /// </summary>
        void IIPage.Commit(Stream stream)
        {
            lock (stream)
            {
                // store the data
                stream.Position = Position;
                _pageIo.Write(stream, _data);
            }

            UnlockPage();
        }

        void IIPage.Retrieve(Stream stream)
        {
            // The write lock keeps readers off _data while the buffer is being replaced.
            // UnlockPage then clears the stale change ranges.
            LockPage();
            try
            {
                lock (stream)
                {
                    stream.Position = Position;

                    _data = _pageIo.Read(stream, ((IIPage)this).Size);
                }
            }
            finally
            {
                UnlockPage();
            }
        }

        #endregion
    }
}
