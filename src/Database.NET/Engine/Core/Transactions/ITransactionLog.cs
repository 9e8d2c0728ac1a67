/*
 * Write-ahead log contract: WriteLogs stores entries, then CommitChanges or CommitLogChanges
 * applies them, and CommitSuccessful reports whether the last commit finished.
 */
using System.Collections.Generic;
using System.IO;

namespace Database.NET.Engine.Core.Transactions
{
    internal interface ITransactionLog
    {
        void WriteLogs(Stream stream, IList<TransactionLogEntry> logs);
        void CommitLogChanges(Stream stream);
        void CommitChanges(Stream stream);
        long LogSize { get; }
        bool CommitSuccessful { get; }
    }
}
