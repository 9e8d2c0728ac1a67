/*
 * Reads and writes log entries inside the chain of log pages. SetPosition chooses the page and
 * offset to start at, and both read and write report the page and offset where they stopped.
 */
using System.Collections.Generic;
using System.IO;

namespace Database.NET.Engine.Core.Transactions
{
    internal interface ITransactionLogStream
    {
        void SetPosition(long pagePosition, long pageOffset);
        (bool grew, long page, long offset) WriteTransactionLogEntries(Stream stream, IList<TransactionLogEntry> transactionLogEntries);
        IList<TransactionLogEntry> ReadTransactionLogEntries(Stream stream, out long pagePosition, out long pageOffset);
        void Initilize(long initialPagePosition);
    }
}
