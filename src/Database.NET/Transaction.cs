/*
 * Groups page writes and resource locks into one unit bound to the thread that created it. Callers
 * register changed pages, raw byte changes and locked resources through IITransaction. Commit
 * turns each page's changed ranges into log entries, writes all entries through the transaction
 * log, commits the pages to the stream, finalizes the log and releases the locks. Dispose without
 * a prior Commit calls RoleBack, which retrieves each page from the stream and rolls back and
 * releases each resource.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Structures;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Database.NET
{
    public class Transaction : IITransaction, ITransaction, IDisposable
    {
        /// <summary>
        /// Static, so one lock is shared by every Transaction and commits of different transactions
        /// never interleave their log and page writes.
        /// </summary>
        private static object _locket = new object();
        private ITransactionLog _transactionLog;
        private System.IO.Stream _stream;

        private bool _committed;
        private bool _disposed;

        private HashSet<IIPage> _pages = new HashSet<IIPage>();
        private HashSet<ILockableResource> _lockableResources = new HashSet<ILockableResource>();
        private List<TransactionLogEntry> _logs = new List<TransactionLogEntry>(10);

        /// <summary>
        /// Captured at construction; the members compare against it and throw when called from any
        /// other thread.
        /// </summary>
        private int _threadId = Thread.CurrentThread.ManagedThreadId;

        internal Transaction(System.IO.Stream stream, ITransactionLog transactionLog)
        {
            _stream = stream;
            _transactionLog = transactionLog;
        }

        void IITransaction.AddChange(long position, byte[] data)
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new TransactionException("Transactions cannot be used accross mulitple threads.");
            }

            // A null page gives the entry page position -2, marking a change not tied to any page.
            AddChange(null, position, data);
        }

        void IITransaction.RegisterChangedPage(IIPage page)
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            if (!_committed)
            {
                // The set ignores a page registered twice, so its ranges are logged once per
                // Commit.
                _pages.Add(page);
            }
            else
            {
                throw new Exception("The transaction has already been commited");
            }
        }

        void IITransaction.UnregisterPage(IIPage page)
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            // A page removed here is left out of both Commit and RoleBack; unlike registering,
            // this is allowed after commit.
            _pages.Remove(page);
        }

        private void AddChange(IIPage page, long position, byte[] data)
        {
            if (_disposed)
            {
                throw new Exception("Transaction has been disposed");
            }

            if (!_committed)
            {
                long pagePosition = page?.Position ?? -2;

                // A pageless change replaces an earlier one at the same position with the same
                // length, so writing 8 bytes at 100 twice logs only the later data.
                if (pagePosition == -2)
                {
                    int logToRemove = -1;

                    for (int index = 0; index < _logs.Count; index++)
                    {
                        TransactionLogEntry log = _logs[index];

                        if (log.PagePosition == pagePosition && log.ChangePosition == position && log.Data.Length == data.Length)
                        {
                            logToRemove = index;
                            break;
                        }
                    }

                    if (logToRemove != -1)
                    {
                        _logs.RemoveAt(logToRemove);
                    }
                }

                _logs.Add(new TransactionLogEntry(pagePosition, position, data));
            }
            else
            {
                throw new Exception("The transaction has already been commited");
            }
        }

        void IITransaction.LockResource(ILockableResource lockableResource)
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            if (!_committed)
            {
                if (!_lockableResources.Contains(lockableResource))
                {
                    _lockableResources.Add(lockableResource);
                }
            }
            else
            {
                throw new Exception("The transaction has already been commited");
            }
        }

        public virtual void Commit()
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            lock (_locket)
            {
                foreach (var page in _pages)
                {
                    PageChange pageChange = page.PageChanges;

                    // Walks the page's linked list of changed ranges; a range from 16 to 24
                    // becomes an 8-byte entry read from the page at offset 16.
                    while (pageChange != null)
                    {
                        byte[] data = ((Page)page).Read(pageChange.StartPosition, pageChange.EndPosition - pageChange.StartPosition);

                        _logs.Add(new TransactionLogEntry(page.Position, pageChange.StartPosition, data));

                        pageChange = pageChange.NextPageChange;
                    }
                }

                // Every entry reaches the log before any page is committed, and CommitLogChanges
                // runs only after all page commits.
                _transactionLog.WriteLogs(_stream, _logs);

                foreach (var page in _pages)
                {
                    page.Commit(_stream);
                }

                _transactionLog.CommitLogChanges(_stream);

                foreach (var lockableResource in _lockableResources)
                {
                    lockableResource.ReleaseLock();
                }

                // Set last, so an exception in any step above leaves the transaction uncommitted
                // and Dispose then rolls it back.
                _committed = true;
            }
        }

        public void Dispose()
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            _disposed = true;
            if (!_committed)
            {
                RoleBack();
            }
        }

        public void RoleBack()
        {
            if (_threadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("Transactions cannot be used accross mulitple threads.");
            }

            foreach (var page in _pages)
            {
                page.Retrieve(_stream);
                ((Page)page).RolledBack = true;
            }

            foreach (var lockableResource in _lockableResources)
            {
                // Each resource is rolled back against the stream before its lock is released.
                lockableResource.RoleBack(_stream);
                lockableResource.ReleaseLock();
            }
        }
    }
}
